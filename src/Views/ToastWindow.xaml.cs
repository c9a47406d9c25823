/*
 * Shows a connection notice with the server name near the bottom-right corner of the work area. A
 * five-second timer closes it, and a click closes it and then runs the caller's callback.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ELTATOR.App;

/// <summary>Уведомление о подключении в правом нижнем углу; закрывается через 5 с или по клику.</summary>
public partial class ToastWindow : Window
{
    private readonly Action _onClick;

    private ToastWindow(string serverName, Action onClick)
    {
        InitializeComponent();
        ServerText.Text = serverName;
        _onClick = onClick;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 12;
        Top = area.Bottom - Height - 12;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => Close();
        // Stopping the timer on close means a window already closed by a click gets no later Tick.
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    public static void ShowConnected(string serverName, Action onClick) => new ToastWindow(serverName, onClick).Show();

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        Close();
        _onClick();
    }
}
