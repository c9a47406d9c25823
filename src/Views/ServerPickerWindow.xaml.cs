/*
 * Binds the server picker to its view model and loads the server list once the window has loaded.
 * It closes with a true dialog result only when the view model reports the selection saved.
 */
using System.Windows;
using ELTATOR.App.ViewModels;

namespace ELTATOR.App.Views;

/// <summary>Выбор сервера; DialogResult = true, когда выбор сохранён.</summary>
public partial class ServerPickerWindow : Window
{
    private readonly ServerPickerViewModel _picker;

    public ServerPickerWindow(ServerPickerViewModel picker, bool isConnected)
    {
        InitializeComponent();
        DataContext = _picker = picker;
        if (isConnected) ReconnectHint.Visibility = Visibility.Visible;
        Loaded += (_, _) => picker.LoadServersCommand.Execute(null);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A false result leaves the window open.
        if (_picker.SaveSelection()) DialogResult = true;
    }
}
