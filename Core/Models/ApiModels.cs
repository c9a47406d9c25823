namespace ELTATOR.Core.Models;

/// <summary>The account a device is bound to, as the server reports it.</summary>
public class LinkStatusResponse
{
    public bool Linked { get; set; }
    public int OwnerUserId { get; set; }
    public double RemainingGb { get; set; }
    public double TotalGb { get; set; }
    public string? Uuid { get; set; }
    public string ExpiresAt { get; set; } = string.Empty;
    public long TelegramId { get; set; }
    public long VkUserId { get; set; }
    public string VkName { get; set; } = string.Empty;
    public long GoogleUserId { get; set; }
    public string GoogleName { get; set; } = string.Empty;
}

public class PendingFriendsResponse
{
    public List<PendingFriend> Pending { get; set; } = new();
}

public class PendingFriend
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class InviteResponse
{
    public bool? Linked { get; set; }
    public string? Error { get; set; }
    public string? Status { get; set; }
    public string? PageUrl { get; set; }
}

public class DevicesResponse
{
    public List<DeviceInfoResponse> Devices { get; set; } = new();
}

public class DeviceInfoResponse
{
    public int DeviceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Blocked { get; set; }
    public bool IsCurrent { get; set; }
    public double LimitGb { get; set; }
    public string? LastSeen { get; set; }
}

public class FriendInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double LimitGb { get; set; }
    public bool IsPending { get; set; }
}

public class TariffItem
{
    public string Sku { get; set; } = string.Empty;
    /// <summary>combo, gb or vpn.</summary>
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public double Gb { get; set; }
    public int Days { get; set; }
}

public class PaymentHistoryItem
{
    public string OrderId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class PaymentResponse
{
    public string? ConfirmationUrl { get; set; }
    public string OrderId { get; set; } = string.Empty;
    public string? Error { get; set; }
}

public class PaymentStatusResponse
{
    public string Status { get; set; } = string.Empty;
}

public class PairRegistrationResponse
{
    public string PairToken { get; set; } = string.Empty;
}

public class OAuthResult
{
    public bool Success { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public LinkStatusResponse? Account { get; set; }
}

public class AppMessage
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public string? Url { get; set; }
    public string? UrlLabel { get; set; }
    /// <summary>UTC.</summary>
    public DateTime? CreatedAt { get; set; }
    public bool IsUnread { get; set; } = true;
}

public class LogUploadEntry
{
    public DateTime At { get; set; }
    public bool Ok { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string SizeText { get; set; } = string.Empty;
}

public class WhitelistResponse
{
    public List<string> Domains { get; set; } = new();
}
