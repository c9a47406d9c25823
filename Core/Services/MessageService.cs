using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>The inbox: messages fetched from the server into <see cref="InboxStore"/>, read state sent back as acks.</summary>
public class MessageService
{
    private readonly ApiClient _apiClient;
    private readonly SettingsService _settingsService;
    private readonly InboxStore _store;

    public event Action? UnreadChanged;

    public MessageService(ApiClient apiClient, SettingsService settingsService, InboxStore store)
    {
        _apiClient = apiClient;
        _settingsService = settingsService;
        _store = store;
    }

    public List<AppMessage> GetMessagesSnapshot() => _store.GetAll();

    /// <summary>A failure is only logged; the stored messages stay.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            _store.Replace(await _apiClient.GetMessagesAsync(_settingsService.Settings.Hwid) ?? new());
            UnreadChanged?.Invoke();
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"[MSG] Refresh failed: {ex.Message}");
        }
    }

    /// <summary>Marks the message read here at once, then sends the ack; a failed send is only logged.</summary>
    public async Task AckAsync(long id, string action)
    {
        try
        {
            if (_store.MarkRead(id)) UnreadChanged?.Invoke();
            await _apiClient.AckMessageAsync(_settingsService.Settings.Hwid, id, action);
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"[MSG] Ack {id} {action} failed: {ex.Message}");
        }
    }
}
