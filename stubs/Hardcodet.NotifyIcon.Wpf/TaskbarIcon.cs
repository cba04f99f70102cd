// Stand-in for Hardcodet.NotifyIcon.Wpf, which is not served here. It hands on to H.NotifyIcon.Wpf,
// a served fork of the same tray icon: TaskbarIcon is H.NotifyIcon's, and balloon tips keep the
// Hardcodet names. Only what the app uses. Hardcodet created the shell icon when the TaskbarIcon was
// constructed, while H.NotifyIcon waits for a Loaded event that an icon outside a window never gets,
// so the constructor creates it.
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
        public TaskbarIcon()
        {
            ForceCreate(false);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
