using System.Windows;

namespace ELTATOR.App.Views;

/// <summary>Заставка при запуске: закрывается сама, App показывает главное окно по Closed.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            await Task.Delay(1500);
            Close();
        };
    }
}
