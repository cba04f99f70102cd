using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Jalsatro.WinClient.Extensions;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// The tray icon as the message hub uses it: balloons, and the popup with the main view.
    /// The icon is fetched on each use, since it is created after the hub.
    /// </summary>
    public class TaskbarInteractions
    {
        private readonly Func<MainTrayApp> _taskbarIcon;

        public TaskbarInteractions(Func<MainTrayApp> taskbarIcon)
        {
            _taskbarIcon = taskbarIcon;
        }

        public MainPopup Popup => _taskbarIcon()?.UiRoot;

        public void ShowBalloon(string title, string text, ToastIcon icon)
        {
            _taskbarIcon()?.ShowBalloonTip(title, text, icon.AsBalloonIcon());
        }

        public void ShowCustomBalloon(UIElement balloon)
        {
            _taskbarIcon()?.ShowCustomBalloon(balloon, PopupAnimation.Slide, null);
        }

        public void CloseBalloon()
        {
            _taskbarIcon()?.CloseBalloon();
        }

        public void HoldPopupOpen(bool hold)
        {
            _taskbarIcon()?.HoldPopupOpen(hold);
        }

        public void ClosePopup()
        {
            _taskbarIcon()?.ClosePopupFromCode();
        }
    }
}
