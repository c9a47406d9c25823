namespace ELTATOR.Core.Models;

/// <summary>The settings file (settings.json in the app's data folder).</summary>
public class AppSettings
{
    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:5080";
    public string Hwid { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public bool IsLinked { get; set; }
    public bool IsSignedOut { get; set; }
    public int OwnerUserId { get; set; }
    public double RemainingGb { get; set; }
    public double TotalGb { get; set; }
    public string ExpiresAt { get; set; } = string.Empty;

    public ConnectionMode ConnectionMode { get; set; } = ConnectionMode.Auto;
    public bool BunkerEnabled { get; set; }
    public bool AutoSelectServer { get; set; } = true;
    public int SelectedServerIndex { get; set; } = -1;
    public string SelectedServerUid { get; set; } = string.Empty;
    public string SelectedServerName { get; set; } = string.Empty;

    public long VkAccountUserId { get; set; }
    public long GoogleAccountUserId { get; set; }
    /// <summary>0 = not linked.</summary>
    public long TelegramAccountId { get; set; }
    public string VkAccountName { get; set; } = string.Empty;
    public string GoogleAccountName { get; set; } = string.Empty;

    public bool NotifiedTraffic10Gb { get; set; }
    public bool NotifiedTraffic5Gb { get; set; }
    public bool NotifiedTraffic1Gb { get; set; }
    public bool NotifiedTraffic0Gb { get; set; }
    public bool NotifiedDays15 { get; set; }
    public bool NotifiedDays10 { get; set; }
    public bool NotifiedDays5 { get; set; }
    public bool NotifiedDays3 { get; set; }
    public bool NotifiedDays1 { get; set; }
}
