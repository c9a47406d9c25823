/*
 * On Loaded, fetches a friend token for this device's Hwid and shows the connect link and its QR
 * code. Copying is enabled only after both are set, and a failure shows the error text instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Views;

/// <summary>Ссылка eltator://connect/{токен} для друга этого аккаунта и её QR-код.</summary>
public partial class ConnectDeviceWindow : Window
{
    public ConnectDeviceWindow(ApiClient api, SettingsService settings)
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                var link = $"eltator://connect/{await api.GetFriendTokenAsync(settings.Settings.Hwid)}";
                LinkBox.Text = link;
                // OnLoad caching reads the whole PNG stream while the frame is created.
                QrImage.Source = BitmapFrame.Create(new MemoryStream(QrCodeHelper.GeneratePng(link, 10)),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                CopyButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // CopyButton stays disabled, so the error text can't be copied.
                LinkBox.Text = "Ошибка: " + ex.Message;
            }
        };
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText throws if another process holds the clipboard; the copy is then skipped.
        try { Clipboard.SetText(LinkBox.Text); }
        catch { }
    }
}
