using ELTATOR.Core.Models;

namespace ELTATOR.ApiServer;

public class Account
{
    public int Id { get; init; }
    public string Uuid { get; set; } = Guid.NewGuid().ToString();
    public double RemainingGb { get; set; }
    public double TotalGb { get; set; }
    public DateTime ExpiresAt { get; set; }
    public long TelegramId { get; set; }
    public long VkUserId { get; set; }
    public string VkName { get; set; } = string.Empty;
    public long GoogleUserId { get; set; }
    public string GoogleName { get; set; } = string.Empty;
}

public class Device
{
    public int Id { get; init; }
    public string Hwid { get; init; } = string.Empty;
    public int AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Blocked { get; set; }
    public double LimitGb { get; set; }
    public DateTime? LastSeen { get; set; }
}

/// <summary>The server's whole state. Callers take <see cref="Gate"/> around every read and change.</summary>
public class Store
{
    public object Gate { get; } = new();
    public string DataDirectory { get; }
    public List<Account> Accounts { get; } = new();
    public List<Device> Devices { get; } = new();

    public Store(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    public Account CreateAccount(double gb, int days)
    {
        var account = new Account
        {
            Id = Accounts.Count + 1,
            RemainingGb = gb,
            TotalGb = gb,
            ExpiresAt = DateTime.UtcNow.AddDays(days)
        };
        Accounts.Add(account);
        return account;
    }

    /// <summary>Binds a hwid to an account; a device already known moves to it.</summary>
    public Device Bind(string hwid, Account account, string name)
    {
        var device = DeviceOf(hwid);
        if (device == null)
        {
            device = new Device { Id = Devices.Count == 0 ? 1 : Devices.Max(d => d.Id) + 1, Hwid = hwid, Name = name };
            Devices.Add(device);
        }
        device.AccountId = account.Id;
        return device;
    }

    public Device? DeviceOf(string? hwid) => Devices.FirstOrDefault(d => d.Hwid == hwid);

    public Account? AccountOf(string? hwid)
    {
        var device = DeviceOf(hwid);
        return device == null ? null : Accounts.FirstOrDefault(a => a.Id == device.AccountId);
    }

    public static LinkStatusResponse Status(Account account) => new()
    {
        Linked = true,
        OwnerUserId = account.Id,
        RemainingGb = account.RemainingGb,
        TotalGb = account.TotalGb,
        Uuid = account.Uuid,
        ExpiresAt = account.ExpiresAt.ToString("o"),
        TelegramId = account.TelegramId,
        VkUserId = account.VkUserId,
        VkName = account.VkName,
        GoogleUserId = account.GoogleUserId,
        GoogleName = account.GoogleName
    };
}
