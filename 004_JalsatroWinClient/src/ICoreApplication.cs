using System;
using System.Threading.Tasks;
using System.Windows;
using Jalsatro.Messages;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Update;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// What the message hub asks of the application.
    /// </summary>
    public interface ICoreApplication
    {
        PersistableApplicationState ApplicationState { get; }
        UpdateChecker UpdateManager { get; }
        bool HasMainView { get; }
        SettingsViewModel Settings { get; }
        ActivityViewModel Activities { get; }

        Task Login(User user);
        void Logout();
        void CompleteLogout();
        bool ShowQuery(GenericQueryMessage query);
        void ChangeDisplayIcon(DisplayStatus status);
        void InitLocalSamplesList();
        void RunOnUi(Action action);
        void RunAsyncOnUi(Action action);
        void EnableLinks(UIElement element);
    }
}
