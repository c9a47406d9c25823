using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ELTATOR.Core.Helpers;

/// <summary>
/// One line per connection over a named pipe: the sender writes its message, the listener answers
/// "OK" and then hands the message on.
/// </summary>
public class SingleInstanceChannel(string name)
{
    private const string DefaultName = "ELTATOR_SingleInstance_Pipe";

    /// <summary>True when a listener answers on the pipe within a short wait; it receives no message.</summary>
    public static bool HasPrimaryInstance(string name = DefaultName)
    {
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        try
        {
            client.Connect(200);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }

    /// <summary>Serves one sender at a time until cancelled (OperationCanceledException).</summary>
    public async Task ListenAsync(Action<string> onMessage, CancellationToken ct)
    {
        var server = CreateServer();
        try
        {
            while (true)
            {
                await server.WaitForConnectionAsync(ct);
                // The next instance opens before this one closes, so the pipe never vanishes
                // under a sender that is connecting meanwhile.
                string? message = null;
                await using (var current = server)
                {
                    server = CreateServer();
                    try
                    {
                        message = await new StreamReader(current, leaveOpen: true).ReadLineAsync(ct);
                        if (message != null) await current.WriteAsync("OK\n"u8.ToArray(), ct);
                    }
                    catch (IOException) { message = null; }
                }
                // Acknowledged first, so a sender that times out on a busy callback does not send twice.
                if (message != null) onMessage(message);
            }
        }
        finally { await server.DisposeAsync(); }
    }

    public async Task<bool> TrySendAsync(string message, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(cts.Token);
            await client.WriteAsync(Encoding.UTF8.GetBytes(message + "\n"), cts.Token);
            return await new StreamReader(client).ReadLineAsync(cts.Token) == "OK";
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException) { return false; }
    }

    private NamedPipeServerStream CreateServer()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The primary runs elevated; its default pipe DACL would give a non-elevated second launch
        // read access only, so the signed-in user gets full access.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
