// Stand-in for Hardcodet.NotifyIcon.Wpf, which is not served here. It hands on to H.NotifyIcon.Wpf,
// a served fork of the same tray icon: TaskbarIcon is H.NotifyIcon's, and balloon tips keep the
// Hardcodet names. Only what the app uses.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
