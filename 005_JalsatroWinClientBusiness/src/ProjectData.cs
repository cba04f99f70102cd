using Jalsatro.Applications;
using Jalsatro.Extensions;
using System;
using System.Diagnostics;

namespace Jalsatro.WinClient.Business
{
	/// <summary>
	/// State, Uuid and Path are shown in the debugger so records are easy to tell apart.
	/// </summary>
	[DebuggerDisplay("Project: {Name} {State} {Uuid} {Path}")]
	public class ProjectData
	{
        public string Owner { get; set; }

		public AudioProjectType ProjectType { get; set; }

		/// <summary>
		/// This is only a "Jalsatro Given Name", for external projects use filepath
		/// (and others if we have them one day, case backlog item)
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Make sure to access AbsolutePath (not Path).
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// SORRY
		/// in Api version2 this is the server path,
		/// you should stick with "Path", instead of this guy,
		/// this guy is needed for algorithm uploading
		/// </summary>
		public string ServerPath { get; set; }

		public Guid Uuid { get; set; }

		public string FileHash { get; set; }

		public ProjectTrackingState State { get; set; }

        public ProjectMonitoringState MonitoringState { get; set; }

        internal string DebugOutput()
		{
			return string.Format("{0}-{1} {2}", State, Path, Uuid);
		}
	}

	public static class ProjectDataExtensions
	{
		public static string AbsolutePath(this ProjectData data)
		{
			// External projects keep an absolute path as stored; the other states keep it relative
			// to the user's Jalsatro directory.
			if (data.State == ProjectTrackingState.ExternalExisting || data.State == ProjectTrackingState.ExternalNew)
			{
				return data.Path;
			}
			
			// A null Path gives an empty string instead of throwing.
			return data.Path == null ? string.Empty : data.Path.AsAbsolutePath(JalsatroDirectory.GetCurrentUserDir());
		}

		/// <summary>
		/// Must match AbsolutePath: State decides the form that is stored, so set State before
		/// calling this.
		/// </summary>
		public static ProjectData SetAbsolutePath(this ProjectData data, string absolutePath)
		{
			bool isExternal = data.State == ProjectTrackingState.ExternalExisting || data.State == ProjectTrackingState.ExternalNew;
			data.Path = isExternal ? absolutePath : absolutePath.AsRelativePath(JalsatroDirectory.GetCurrentUserDir());
			return data;
		}

        public static ProjectSyncState ToSyncState(this ProjectTrackingState legacy)
        {
            switch (legacy) {
                case ProjectTrackingState.None:
                    return ProjectSyncState.None;
                case ProjectTrackingState.JalsatroNew:
                    return ProjectSyncState.LocalOnly;
                case ProjectTrackingState.JalsatroExisting:
                    return ProjectSyncState.SyncedWithServer;
                // A deleted Jalsatro project maps to New, so it is treated as a project that needs
                // syncing again.
                case ProjectTrackingState.JalsatroDeleted:
                    return ProjectSyncState.LocalOnly;
                case ProjectTrackingState.ExternalNew:
                    return ProjectSyncState.LocalOnly;
                case ProjectTrackingState.ExternalExisting:
                    return ProjectSyncState.SyncedWithServer;
            }
            // Reached for any state not listed above.
            return ProjectSyncState.None;
        }
    }
}
