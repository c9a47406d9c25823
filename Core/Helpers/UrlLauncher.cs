using System.Diagnostics;

namespace ELTATOR.Core.Helpers;

public static class UrlLauncher
{
    /// <summary>Opens an http or https URL in the default browser; other schemes and failures are only logged.</summary>
    public static void SafeOpen(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            FileLogger.Warning($"URL not opened: {url}");
            return;
        }
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { FileLogger.Warning($"URL open failed: {ex.Message}"); }
    }
}
