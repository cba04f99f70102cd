/*
 * UpdatePluginPlan takes the image path, name and version from an UpdatePluginPlanData when it is
 * constructed; the data's IsUpdating flag is not copied.
 */
using System;

namespace Jalsatro {
	public class UpdatePluginPlan {
		public string ImagePath { get; set; }
		public string Name { get; set; }

		public string Version { get; set; }

		public UpdatePluginPlan(UpdatePluginPlanData updatePluginPlanData)  {
			ImagePath = updatePluginPlanData.ImagePath;
			Name = updatePluginPlanData.Name;
			Version = updatePluginPlanData.Version;
		}
	}

	public class UpdatePluginPlanData {
		public string ImagePath { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
		public bool IsUpdating { get; set; }
	}
}
