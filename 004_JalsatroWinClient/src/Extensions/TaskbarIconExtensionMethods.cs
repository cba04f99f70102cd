/*
 * Translates the app's ToastIcon into the balloon icon type of the Hardcodet taskbar notification
 * library. Error, Warning, Info and None each map to the member of the same name.
 */
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient.Extensions
{
    public static class TaskbarIconExtensionMethods
    {
        public static Hardcodet.Wpf.TaskbarNotification.BalloonIcon AsBalloonIcon(this ToastIcon tbIcon)
        {
            Hardcodet.Wpf.TaskbarNotification.BalloonIcon balloonIcon;
            switch (tbIcon)
            {
                case ToastIcon.Error:
                    balloonIcon = Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error;
                    break;
                case ToastIcon.Warning:
                    balloonIcon = Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning;
                    break;
                case ToastIcon.Info:
                    balloonIcon = Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info;
                    break;
                case ToastIcon.None:
                    balloonIcon = Hardcodet.Wpf.TaskbarNotification.BalloonIcon.None;
                    break;
                // Any other value, such as an undefined number cast to ToastIcon, falls back to no
                // icon instead of throwing, so callers always get a usable balloon icon.
                default:
                    balloonIcon = Hardcodet.Wpf.TaskbarNotification.BalloonIcon.None;
                    break;
            }

            return balloonIcon;
        }
    }
}
