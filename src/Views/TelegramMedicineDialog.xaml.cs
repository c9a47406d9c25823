/*
 * Once the window has loaded, fetches the MTProto proxy link into the text box and enables the
 * open button only if that succeeds. A failure puts the exception message in the box instead.
 * Opening hands the box's current text to UrlLauncher.
 */
using System.Windows;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Services;

namespace ELTATOR.App.Views;

/// <summary>Ссылка на MTProto-прокси из конфигурации и кнопка, открывающая её.</summary>
public partial class TelegramMedicineDialog : Window
{
    public TelegramMedicineDialog(MtProtoService mtProto)
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                LinkBox.Text = await mtProto.GetProxyLinkAsync();
                OpenButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                LinkBox.Text = ex.Message;
            }
        };
    }

    private void OnOpen(object sender, RoutedEventArgs e) => UrlLauncher.SafeOpen(LinkBox.Text);
}
