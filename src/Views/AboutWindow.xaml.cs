/*
 * Shows the app assembly's version in VersionText as the window is created.
 */
using System.Windows;

namespace ELTATOR.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = $"Версия {typeof(App).Assembly.GetName().Version}";
    }
}
