namespace ELTATOR.Core.Models;

public class OAuthStartResponse
{
    public string State { get; set; } = string.Empty;
    /// <summary>The sign-in page to open in the browser.</summary>
    public string Url { get; set; } = string.Empty;
}

public class SignInStatusResponse
{
    /// <summary>"pending", "ok", or an error code such as "expired" or "account_conflict".</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>With "ok": the account to apply.</summary>
    public LinkStatusResponse? Account { get; set; }
}
