// Stand-in for the ELTATOR server's state: accounts, devices and payments, kept in memory.
using System.Text.Json;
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
    /// <summary>A device that redeems it becomes a friend device of this account.</summary>
    public string FriendToken { get; } = Guid.NewGuid().ToString("N");
    /// <summary>Null until the first invite request; the page is ready from the next one on.</summary>
    public string? InviteCode { get; set; }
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
    public bool Friend { get; set; }
    /// <summary>A friend device the owner has not yet named and limited.</summary>
    public bool Pending { get; set; }
}

public class Payment
{
    public string OrderId { get; init; } = Guid.NewGuid().ToString("N");
    public int AccountId { get; init; }
    public TariffItem Tariff { get; init; } = new();
    /// <summary>pending, succeeded or canceled.</summary>
    public string Status { get; set; } = "pending";
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>The server's whole state. Callers take <see cref="Gate"/> around every read and change.</summary>
public class Store
{
    public object Gate { get; } = new();
    public string DataDirectory { get; }
    public List<Account> Accounts { get; } = new();
    public List<Device> Devices { get; } = new();
    public List<Payment> Payments { get; } = new();

    public Store(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    /// <summary>A data file of this server's Data folder, read with the API's JSON naming.</summary>
    public T ReadData<T>(string fileName)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(DataDirectory, fileName)),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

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

    /// <summary>Runs <paramref name="action"/> on the hwid's account under <see cref="Gate"/>; an unbound hwid is refused.</summary>
    public IResult OnAccount(string? hwid, Func<Account, IResult> action)
    {
        lock (Gate)
        {
            var account = AccountOf(hwid);
            return account == null ? Error("Устройство не привязано к аккаунту", 403) : action(account);
        }
    }

    public static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

    /// <summary>This server's own address as the client reached it.</summary>
    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public static LinkStatusResponse Status(Account account) => new()
    {
        Linked = true,
        OwnerUserId = account.Id,
        RemainingGb = account.RemainingGb,
        TotalGb = account.TotalGb,
        Uuid = account.Uuid,
        // UTC without an offset: the client parses it with DateTime.TryParse and compares it with UtcNow.
        ExpiresAt = account.ExpiresAt.ToString("s"),
        TelegramId = account.TelegramId,
        VkUserId = account.VkUserId,
        VkName = account.VkName,
        GoogleUserId = account.GoogleUserId,
        GoogleName = account.GoogleName
    };
}
