/*
 * Lets a second launch pass a message to the process that is already running.
 * TrySignalExistingInstance sends through a shared channel. StartListening runs the channel's
 * listener on a pool thread; for each message it brings the main window forward through the UI
 * dispatcher, then raises MessageReceived for messages other than the default "SHOW".
 * StopListening cancels the token given to the listener.
 */
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Helpers;

public static class SingleInstanceHelper
{
    private static readonly SingleInstanceChannel Channel =
        new("ELTATOR_SingleInstance_Pipe");
    /// <summary>
    /// Set by StartListening and cleared by StopListening; its token is the only way to end the
    /// listener loop.
    /// </summary>
    private static CancellationTokenSource? _cts;

    public static event Action<string>? MessageReceived;

    public static void StartListening()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Task.Run(async () =>
        {
            try
            {
                await Channel.ListenAsync(
                    message =>
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            var mw = Application.Current.MainWindow;
                            if (mw != null)
                            {
                                mw.Show();
                                mw.ShowInTaskbar = true;
                                mw.WindowState = WindowState.Normal;
                                mw.Activate();
                                // Setting Topmost on and then off lifts the window above others
                                // without leaving it pinned on top.
                                mw.Topmost = true;
                                mw.Topmost = false;
                                mw.Focus();
                            }
                        });
                        // The window is raised for every message, but only non-empty messages
                        // other than "SHOW" reach subscribers. The event is raised outside the
                        // Dispatcher.Invoke call, so this code does not move handlers onto the UI
                        // thread.
                        if (!string.IsNullOrEmpty(message) && message != "SHOW")
                            MessageReceived?.Invoke(message);
                    },
                    ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any failure other than cancellation ends listening until StartListening is
                // called again.
                FileLogger.Error("INSTANCE_LISTENER_FAILED " + ex.GetType().Name, null);
            }
        }, ct);
    }

    public static Task<bool> TrySignalExistingInstance(string message = "SHOW", int timeoutMs = 2000)
        => Channel.TrySendAsync(message, timeoutMs);

    public static void StopListening()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
