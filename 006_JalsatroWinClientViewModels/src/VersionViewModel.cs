/*
 * Shows the current version. Each Version message from the mediator replaces VersionInfo, which
 * notifies bindings only when the new value differs.
 */
using System;
using Courier;
using Jalsatro;

namespace Jalsatro.WinClient.ViewModels
{
	public class VersionViewModel : BaseViewModel
	{
		public VersionViewModel(Mediator mediator){
			mediator.RegisterForMessage<Version>(this.OnVersionChanged);
		}

		private void OnVersionChanged(Version version){
			VersionInfo = version;
		}

		/// <summary>
		/// Nothing assigns this until the first message arrives, so it starts at its default value.
		/// </summary>
		private Version _versionInfo;

		public Version VersionInfo
		{
			get
			{
				return _versionInfo;
			}
			set
			{
				if(_versionInfo == value)
				{
					return;
				}

				_versionInfo = value;
				OnPropertyChanged("VersionInfo");
			}
		}
	}
}
