/*
 * Drives the sign-in form. On creation it first asks the business layer whether a session already
 * exists, and clears IsLoading only when it does not. The login command reads the bound Username
 * and Password and sends them to AuthenticateBusiness. On success it closes the view and
 * broadcasts the signed-in user through the mediator. The _loggingIn awaiter is shared by both
 * requests as a busy marker, so a check and a login never overlap, and failures are split into a
 * network error flag and an invalid-login flag for the view to show.
 */
using System;
using System.Security;
using Courier;
using Jalsatro.Extensions;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
    public class AuthenticateViewModel : BaseViewModel
    {
        private readonly AuthenticateBusiness _business;

        private readonly Mediator _mediator;

        private bool _isLoggingIn;

        private string _username;

        private SecureString _password;

        private bool invalidLogin;

        /// <summary>
        /// Set before each request and cleared in its finally block; both request methods return at
        /// once while it is active.
        /// </summary>
        private readonly ManualAwaiter _loggingIn = new ManualAwaiter(false);

        /// <summary>
        /// Read once when the instance is built; both account links below are formed from it, for
        /// example base B gives B/accounts/sign_up.
        /// </summary>
        private string _baseUrl = JalsatroServer.BaseUrl;

        private bool _networkError;

        public bool IsLoggingIn
        {
            get
            {
                return _isLoggingIn;
            }
            set
            {
                if (_isLoggingIn == value)
                {
                    return;
                }

                _isLoggingIn = value;
                OnPropertyChanged();
            }
        }

        public ManualAwaiter LoggingIn
        {
            get
            {
                return _loggingIn;
            }
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                if (_username == value)
                {
                    return;
                }

                _username = value;
                OnPropertyChanged();
            }
        }

        public SecureString Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password == value)
                {
                    return;
                }

                _password = value;
                OnPropertyChanged();
            }
        }

        public bool InvalidLogin
        {
            get
            {
                return invalidLogin;
            }
            set
            {
                // Unlike the other setters this one always raises a change, even when the value is
                // the same.
                invalidLogin = value;
                OnPropertyChanged();
            }
        }

        public bool NetworkError
        {
            get
            {
                return _networkError;
            }
            set
            {
                if (_networkError == value)
                {
                    return;
                }

                _networkError = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand LoginCommand { get; private set; }

        public System.Windows.Input.ICommand CancelCommand { get; private set; }

        public string ResetPasswordUrl
        {
            get
            {
                return string.Format("{0}/accounts/password/new", _baseUrl);
            }
        }

        public string SignUpUrl
        {
            get
            {
                return string.Format("{0}/accounts/sign_up", _baseUrl);
            }
        }

        public AuthenticateViewModel(AuthenticateBusiness business, Mediator mediator)
        {
            // Stays true while the stored session is checked, and is only cleared when that check
            // fails, so a signed-in user never has it cleared.
            IsLoading = true;

            LoginCommand = new DelegateCommand(
                _ =>
                {
                    DoLogin(Username, Password);
                },
                new LogPackage("Login", Log));

            CancelCommand = new DelegateCommand(
                _ =>
                {
                     OnCloseView(CloseViewEventArgs.Empty);
                },
                new LogPackage("Cancel login", Log));

            _business = business;
            _mediator = mediator;
            // Must come after _business and _mediator are assigned, since the check uses both.
            DoLoginCheck();
        }

        private async void DoLoginCheck()
        {
            if (_loggingIn.IsActive)
            {
                return;
            }

            _loggingIn.Set();
            try
            {
                var loggedIn = await _business.LoginCheck();
                if (loggedIn.Success)
                {
                    // On success the user is broadcast without closing the view or clearing
                    // IsLoading.
                    _mediator.BroadcastMessage(loggedIn.User);
                    return;
                }
                else
                {
                    IsLoading = false;
                }
            }
            finally
            {
                _loggingIn.Clear();
            }
        }

        private async void DoLogin(string username, SecureString password)
        {
            if (_loggingIn.IsActive)
            {
                return;
            }

            // An empty user name or a null password is rejected locally, with no request made and
            // the awaiter left untouched.
            if (string.IsNullOrEmpty(username) || password == null)
            {
                InvalidLogin = true;
                return;
            }

            // Both flags are cleared before the request so a message from an earlier attempt does
            // not linger while this one runs.
            InvalidLogin = false;
            NetworkError = false;

            _loggingIn.Set();

            try
            {
                // The password is passed on as the plain string that ToUnsecureString returns.
                var loggedIn = await _business.Login(username, password.ToUnsecureString());
                if (loggedIn.Success)
                {
                    OnCloseView(CloseViewEventArgs.Empty);
                    _mediator.BroadcastMessage(loggedIn.User);
                    return;
                }
                else
                {
                    if (loggedIn.NetworkError)
                    {
                        NetworkError = true;
                    }
                    else
                    {
                        InvalidLogin = true;
                    }
                }
            }
            finally
            {
                _loggingIn.Clear();
            }
        }
    }
}
