using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>The friends of this device's account, through <see cref="ApiClient"/> with the settings' hwid.</summary>
public class FriendService
{
    private readonly ApiClient _api;
    private readonly SettingsService _settingsService;

    public FriendService(ApiClient api, SettingsService settingsService)
    {
        _api = api;
        _settingsService = settingsService;
    }

    public Task<string> GetFriendTokenAsync() => _api.GetFriendTokenAsync(_settingsService.Settings.Hwid);

    public Task<List<FriendInfo>> GetFriendsAsync() => _api.GetFriendsAsync(_settingsService.Settings.Hwid);

    public Task SetupFriendAsync(string id, string name, double limitGb)
        => _api.SetupFriend(_settingsService.Settings.Hwid, id, name, limitGb);
}
