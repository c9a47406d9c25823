using ELTATOR.Core.Helpers;

namespace ELTATOR.Core.Services;

/// <summary>Restarts the connection when a watched engine program exits by itself.</summary>
public class RecoveryService
{
    private EngineProcess[] _watched = Array.Empty<EngineProcess>();
    private Func<Task>? _restart;

    public bool IsInRecoveryMode { get; private set; }

    public void Watch(Func<Task> restart, params EngineProcess[] engines)
    {
        Unwatch();
        // A restart that reaches Watch has its engine running: recovery is over before it reports Connected.
        IsInRecoveryMode = false;
        _restart = restart;
        _watched = engines;
        foreach (var engine in engines) engine.Exited += OnExited;
    }

    public void Unwatch()
    {
        foreach (var engine in _watched) engine.Exited -= OnExited;
        _watched = Array.Empty<EngineProcess>();
        _restart = null;
    }

    private async void OnExited()
    {
        var restart = _restart;
        if (restart == null || IsInRecoveryMode) return;
        Unwatch();
        IsInRecoveryMode = true;
        FileLogger.Warning("Engine exited, reconnecting");
        try
        {
            await restart();
        }
        catch (Exception ex)
        {
            FileLogger.Error("Recovery failed", ex);
        }
        finally
        {
            IsInRecoveryMode = false;
        }
    }
}
