/*
 * Holds the settings window's state: the run-at-startup and Explorer-favorites toggles, child view
 * models for the other panes, and the startup and logout commands. Each toggle setter writes its
 * value to IApplicationState and then calls an optional callback supplied by the creator. Refresh
 * reloads both toggles from the stored state. It can also reset the folder shown by OutOfJalsatro,
 * which must then already be assigned.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Courier;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private readonly IApplicationState _applicationState;
        private readonly Action<bool> _runAtStartup;
        private readonly Action<bool> _setFavorite;

        public GlobalCommandViewModel Commands { get; set; }
        public VersionViewModel Version { get; set; }
        public UserViewModel User { get; set; }
        public OutOfJalsatroViewModel OutOfJalsatro { get; set; }
        public UnsyncedProjectsViewModel UnsyncedProjects { get; set; }
        /// <summary>
        /// Reads through OutOfJalsatro, so accessing it before that property is set throws.
        /// </summary>
        public Task<bool> JalsatroFolderMoved => OutOfJalsatro.JalsatroFolderMoved;

        private readonly Mediator _mediator;

        private bool _isStartupItem;
        /// <summary>
        /// The stored flag is the inverse, so setting true calls SetStartupItemDisabled(false). The
        /// optional runAtStartup callback then receives the new value.
        /// </summary>
        public bool IsStartupItem
        {
            get { return _isStartupItem; }
            set
            {
                if (_isStartupItem == value)
                {
                    return;
                }

                _isStartupItem = value;
                OnPropertyChanged("IsStartupItem");

                _applicationState.SetStartupItemDisabled(!_isStartupItem);

                if (_runAtStartup != null) _runAtStartup(_isStartupItem);
            }
        }

        private bool _isFavorite;
        public bool IsFavorite
        {
            get { return _isFavorite; }
            set
            {
                if (_isFavorite == value)
                {
                    return;
                }

                _isFavorite = value;
                OnPropertyChanged("IsFavorite");

                // Persists first, then calls the optional setFavorite callback with the same
                // value.
                _applicationState.SetShowInExplorerFavorites(_isFavorite);

                if (_setFavorite != null) _setFavorite(_isFavorite);
            }
        }

        private string _jalsatroFolder;
        private string _folderErrorMessage = string.Empty;
        private TaskCompletionSource<bool> _jalsatroFolderMoved = new TaskCompletionSource<bool>(false);
        private int _selectedView;
        public int SelectedView
        {
            get { return _selectedView; }
            set
            {
                if (_selectedView == value)
                {
                    return;
                }

                _selectedView = value;
                OnPropertyChanged("SelectedView");
            }
        }

        public DelegateCommand EnableStartup { get; private set; }
        public DelegateCommand DisableStartup { get; private set; }
        public DelegateCommand Logout { get; private set; }
        public IgnoredFoldersViewModel IgnoredFolders { get; set; }

        public SettingsViewModel(IApplicationState applicationState, Mediator mediator, Action<bool> runAtStartup, Action<bool> setFavorite)
        {
            _runAtStartup = runAtStartup;
            _setFavorite = setFavorite;
            _applicationState = applicationState;
            _mediator = mediator;

            // Called with false during construction because OutOfJalsatro is not yet assigned and
            // would throw on access.
            Refresh(false);

            EnableStartup = new DelegateCommand(_ => IsStartupItem = true, new LogPackage("Startup On", Log));
            DisableStartup = new DelegateCommand(_ => IsStartupItem = false, new LogPackage("Startup Off", Log));
            // Closes the settings view first and then forwards the same parameter to the global
            // Logout command when Commands has been set.
            Logout = new DelegateCommand(e =>
                        {
                            OnCloseView(CloseViewEventArgs.Empty);

                            if (Commands != null)
                            {
                                Commands.Logout.Execute(e);
                            }

                        },
                        new LogPackage("Settings logout", Log));
        }

        /// <summary>
        /// Writes the backing fields directly so the setters' side effects are skipped: a reload
        /// never writes values back to application state or invokes the callbacks. Notifications
        /// are then raised by hand so bindings refresh.
        /// </summary>
        public void Refresh(bool userFolder = true)
        {
            _isStartupItem = !_applicationState.GetStartupItemDisabled();
            _isFavorite = _applicationState.GetShowInExplorerFavorites();
            OnPropertyChanged("IsStartupItem");
            OnPropertyChanged("IsFavorite");

            if (userFolder)
            {
                OutOfJalsatro.JalsatroFolder = JalsatroDirectory.GetCurrentUserDir();
            }
        }
    }
}
