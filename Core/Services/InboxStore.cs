using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>The account's messages, kept in inbox.json in the data folder.</summary>
public class InboxStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private List<AppMessage> _messages;

    public InboxStore(SettingsService settingsService)
    {
        _path = Path.Combine(settingsService.DataDirectory, "inbox.json");
        _messages = JsonFile.Read<List<AppMessage>>(_path);
    }

    public List<AppMessage> GetAll()
    {
        lock (_gate) return _messages.ToList();
    }

    /// <summary>Takes the server's list; a message already read here stays read.</summary>
    public void Replace(List<AppMessage> fromServer)
    {
        lock (_gate)
        {
            var readHere = _messages.Where(m => !m.IsUnread).Select(m => m.Id).ToHashSet();
            foreach (var m in fromServer)
                if (readHere.Contains(m.Id)) m.IsUnread = false;
            _messages = fromServer;
            JsonFile.Write(_path, _messages);
        }
    }

    /// <summary>False when the message is unknown or already read.</summary>
    public bool MarkRead(long id)
    {
        lock (_gate)
        {
            var message = _messages.FirstOrDefault(m => m.Id == id);
            if (message == null || !message.IsUnread) return false;
            message.IsUnread = false;
            JsonFile.Write(_path, _messages);
            return true;
        }
    }
}
