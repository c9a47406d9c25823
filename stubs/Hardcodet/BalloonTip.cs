// Stand-in for the part of Hardcodet.NotifyIcon.Wpf (not served) that MainWindow uses beyond what
// H.NotifyIcon.Wpf maps to the same XAML namespace: the BalloonIcon enum and ShowBalloonTip, handed
// on to H.NotifyIcon's ShowNotification.
global using Hardcodet.Wpf.TaskbarNotification;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>Same order and values as NotificationIcon.</summary>
public enum BalloonIcon { None, Info, Warning, Error }

public static class TaskbarIconBalloonExtensions
{
    public static void ShowBalloonTip(this TaskbarIcon icon, string title, string text, BalloonIcon symbol)
        => icon.ShowNotification(title, text, (NotificationIcon)symbol);
}
