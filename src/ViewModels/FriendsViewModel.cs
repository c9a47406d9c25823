using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public partial class FriendsViewModel : ObservableObject
{
    private readonly FriendService _friendService;

    [ObservableProperty] private string _friendToken = string.Empty;
    [ObservableProperty] private BitmapImage? _qrCodeImage;
    [ObservableProperty] private string _friendLink = string.Empty;
    [ObservableProperty] private ObservableCollection<FriendInfo> _friends = new();
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _newFriendName = string.Empty;
    /// <summary>
    /// Starting limit; SetupFriendAsync restores 5 after each successful setup.
    /// </summary>
    [ObservableProperty] private double _newFriendLimit = 5;
    [ObservableProperty] private FriendInfo? _selectedPendingFriend;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public FriendsViewModel(FriendService friendService)
    {
        _friendService = friendService;
    }

    [RelayCommand]
    private async Task GenerateTokenAsync()
    {
        try
        {
            FriendToken = await _friendService.GetFriendTokenAsync();
            FriendLink = $"eltator://connect/{FriendToken}";
            var pngBytes = Core.Helpers.QrCodeHelper.GeneratePng(FriendLink, 10);
            QrCodeImage = LoadBitmapFromBytes(pngBytes);
        }
        catch (Exception ex)
        {
            // The error text replaces the token, while FriendLink and QrCodeImage keep their
            // previous values.
            FriendToken = "Ошибка: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadFriendsAsync()
    {
        IsLoading = true;
        try
        {
            var list = await _friendService.GetFriendsAsync();
            // Assigning a new collection raises a change for the Friends property itself rather
            // than per-item events.
            Friends = new ObservableCollection<FriendInfo>(list);
        }
        catch { }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task SetupFriendAsync()
    {
        // With no selection or a blank name, the method returns without setting any status
        // message.
        if (SelectedPendingFriend == null || string.IsNullOrWhiteSpace(NewFriendName)) return;
        try
        {
            await _friendService.SetupFriendAsync(SelectedPendingFriend.Id, NewFriendName, NewFriendLimit);
            NewFriendName = string.Empty;
            NewFriendLimit = 5;
            SelectedPendingFriend = null;
            StatusMessage = string.Empty;
            // LoadFriendsAsync catches its own exceptions, so a failed reload never reaches the
            // catch below.
            await LoadFriendsAsync();
        }
        catch (Exception ex) { StatusMessage = "Ошибка: " + ex.Message; }
    }

    [RelayCommand]
    private void CopyLink()
    {
        if (!string.IsNullOrEmpty(FriendLink))
            Clipboard.SetText(FriendLink);
    }

    private static BitmapImage LoadBitmapFromBytes(byte[] pngBytes)
    {
        var image = new BitmapImage();
        using var ms = new MemoryStream(pngBytes);
        image.BeginInit();
        image.StreamSource = ms;
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream when the
        // method returns leaves the image usable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // A frozen image is read-only and can be used from other threads.
        image.Freeze();
        return image;
    }
}
