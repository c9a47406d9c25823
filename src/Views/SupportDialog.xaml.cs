/*
 * Sends a support message typed by the user, tagged with this device's hwid from the settings, and
 * shows either success or the error text in the result label.
 */
using System.Windows;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Views;

/// <summary>Сообщение в поддержку от этого устройства.</summary>
public partial class SupportDialog : Window
{
    private readonly ApiClient _api;
    private readonly SettingsService _settings;

    public SupportDialog(ApiClient api, SettingsService settings)
    {
        InitializeComponent();
        _api = api;
        _settings = settings;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = MessageText.Text.Trim();
        // The text is trimmed first, so a message of only whitespace is refused here without any
        // request.
        if (text.Length == 0)
        {
            ResultText.Text = "Введите сообщение";
            return;
        }
        // The button is disabled during the await so repeated clicks cannot send the message
        // again, and the finally block re-enables it whether the send succeeds or fails.
        SendButton.IsEnabled = false;
        try
        {
            await _api.SendSupportMessageAsync(_settings.Settings.Hwid, text);
            MessageText.Clear();
            ResultText.Text = "Сообщение отправлено ✓";
        }
        catch (Exception ex)
        {
            ResultText.Text = "Ошибка: " + ex.Message;
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }
}
