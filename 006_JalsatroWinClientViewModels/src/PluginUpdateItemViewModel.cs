/*
 * Wraps an UpdatePluginPlan for display, exposing its image path, name and version as read-only
 * properties that read the plan on each access.
 */
using System;

namespace Jalsatro.WinClient.ViewModels
{
	public class PluginUpdateItemViewModel
	{
		public UpdatePluginPlan Update { get; }

		public string UpdateImage
		{
			get
			{
				return this.Update.ImagePath;
			}
		}

		public string UpdateName
		{
			get
			{
				return this.Update.Name;
			}
		}
		public string UpdateVersion
		{
			get
			{
				return this.Update.Version;
			}
		}

		public PluginUpdateItemViewModel(UpdatePluginPlan update)
		{
			this.Update = update;
		}
	}
}
