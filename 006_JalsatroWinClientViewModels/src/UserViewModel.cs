/*
 * Tracks login state for the view. A User message from the mediator marks the user logged in and
 * stores the user. The logout command clears both values, logs out through AuthenticateBusiness,
 * then broadcasts Logout and DeletePluginLicense.
 */
using System.Windows.Input;
using Courier;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
	public class UserViewModel : BaseViewModel
	{
		private readonly AuthenticateBusiness _business;
		private readonly Mediator _mediator;

		public ICommand LogoutCommand { get; private set; }

		private bool _loggedIn;

		public bool LoggedIn
		{
			get
			{
				return _loggedIn;
			}
			set
			{
				if(_loggedIn == value)
				{
					return;
				}

				_loggedIn = value;
				OnPropertyChanged("LoggedIn");
			}
		}

		public UserViewModel(AuthenticateBusiness business, Mediator mediator)
		{
			_business = business;
			_mediator = mediator;
			_mediator.RegisterForMessage<User>(OnLoggedIn);

			// Local state is cleared before the business logout and the broadcasts, so handlers of
			// those messages already see LoggedIn as false and User as null.
			LogoutCommand = new DelegateCommand(obj =>
			{
				LoggedIn = false;
				User = null;
				_business.Logout();
				_mediator.BroadcastMessage("Logout");
				_mediator.BroadcastMessage("DeletePluginLicense");
			}, new LogPackage("Logout", Log));
		}

		private void OnLoggedIn(User user)
		{
			LoggedIn = true;
			User = user;
		}

		private User _user;

		public User User
		{
			get
			{
				return _user;
			}
			set
			{
				if(_user == value)
				{
					return;
				}
				_user = value;
				OnPropertyChanged("User");
			}
		}
	}
}
