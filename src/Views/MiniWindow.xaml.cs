/*
 * Binds straight to the dashboard view model and leaves expanding to the action the caller passed,
 * which the Expand button calls.
 */
using System.Windows;
using ELTATOR.App.ViewModels;

namespace ELTATOR.App.Views;

/// <summary>Компактное окно: статус, сервер, подключение; «Развернуть» возвращает полное окно.</summary>
public partial class MiniWindow : Window
{
    private readonly Action _expand;

    public MiniWindow(DashboardViewModel dashboard, Action expand)
    {
        InitializeComponent();
        DataContext = dashboard;
        _expand = expand;
    }

    private void OnExpand(object sender, RoutedEventArgs e) => _expand();
}
