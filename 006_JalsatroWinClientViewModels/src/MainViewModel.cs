/*
 * Chooses what fills the main content area, switching between the settings and activity view
 * models through the IsSettingsActive flag.
 */
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private BaseViewModel _primaryContent;

        private bool _isSettingsActive;

        public UserViewModel User { get; set; }

        public SettingsViewModel Settings { get; set; }

        public ActivityViewModel Activities { get; set; }

        public OutOfJalsatroViewModel OutOfJalsatro { get; set; }
    
        public BaseViewModel PrimaryContent
        {
            get
            {
                return _primaryContent;
            }
            set
            {
                if (_primaryContent == value)
                {
                    return;
                }

                _primaryContent = value;
                OnPropertyChanged();
            }
        }

        public bool IsSettingsActive
        {
            get
            {
                return _isSettingsActive;
            }
            set
            {
                if (_isSettingsActive == value)
                {
                    return;
                }

                _isSettingsActive = value;

                // PrimaryContent changes, and raises its own notification, before IsSettingsActive
                // raises its change.
                if (_isSettingsActive)
                {
                    PrimaryContent = Settings;
                }
                else
                {
                    PrimaryContent = Activities;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns to the activity view either way: when settings are open it goes through the
        /// IsSettingsActive setter so that flag is cleared and notified too, otherwise it sets
        /// PrimaryContent directly, which raises nothing if Activities is already shown.
        /// </summary>
        public void ActivateMainView()
        {
            if (this.IsSettingsActive)
            {
                this.IsSettingsActive = false;
            }
            else
            {
                this.PrimaryContent = this.Activities;
            }
        }
    }
}
