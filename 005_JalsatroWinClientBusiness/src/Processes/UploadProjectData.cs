/*
 * Holds the serializable, resumable state of one project upload: the project paths, cloud ids,
 * dependency maps, and the sample and AMXD uploads still pending. The derived flags read progress
 * from which fields are set. The project counts as uploaded once both UUIDs and
 * SessionDependencies exist, each list counts as received once it is non-null, and each stage is
 * done once its list is empty. UploadCompleted removes finished items, so AllUploaded becomes true
 * when both lists are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Jalsatro.Api.Models;
using Jalsatro.Commands;
using Jalsatro.WinClient.Business.Commands;

namespace Jalsatro.WinClient.Business.Processes
{
	[Serializable]
	[DataContract]
	public class UploadProjectData : ProcessData
	{
		[DataMember]
		public string SourceProjectFilePath { get; set; }

		[DataMember]
		public string TempProjectFilePath { get; set; }

		[DataMember]
		public Guid? ProjectUuid { get; set; } // cloud UUID for project

		[DataMember]
		public Guid? RevisionUuid { get; set; }

		[DataMember]
		public Dictionary<string, SampleDependency> SessionDependencies { get; set; }

		/// <summary>
		/// All of the 'Misc' that we are pulling out of the projects.
		/// </summary>
		[DataMember]
		public Dictionary<string, MiscDependency> SessionMisc { get; set; }	

		[DataMember]
		public List<UploadSampleData> SampleUploads { get; set; }

		/// <summary>
		/// All of the AMXDs still left to be uploaded
		/// </summary>
		[DataMember]
		public List<UploadAmxdData> AmxdUploads { get; set; } 
	    
	    public bool ProjectUploaded { get { return ProjectUuid.HasValue && RevisionUuid.HasValue && SessionDependencies != null; } }
	    public bool SampleListReceived { get { return ProjectUploaded && SampleUploads != null; } }
	    public bool AmxdListReceived { get { return ProjectUploaded && AmxdUploads != null; } }

		public bool SamplesUploaded { get { return SampleListReceived && (SampleUploads == null || !SampleUploads.Any()); } }
		public bool AmxdsUploaded { get { return AmxdListReceived && (AmxdUploads == null || !AmxdUploads.Any()); } }

	    public bool AllUploaded { get { return SamplesUploaded && AmxdsUploaded; } }

	    /// <summary>
	    /// Calls Initialize on the payload itself; the parameterless constructor does not.
	    /// </summary>
	    public UploadProjectData(string sourceProjectFilePath) {
			SourceProjectFilePath = sourceProjectFilePath;
			Initialize();
		}

		public UploadProjectData() { }

		public bool UploadCompleted(NetworkOperationData data)
		{
			var sampleData = data as UploadSampleData;
			if (sampleData != null)
			{
                try
                {
                    // The temp copy is deleted only when it differs from the source file and
                    // exists. A failed delete is ignored, so the item is still removed from the
                    // pending list.
                    if (sampleData.TempCopyPath != sampleData.LocalPath && File.Exists(sampleData.TempCopyPath))
                        File.Delete(sampleData.TempCopyPath);
                }
                catch {}

				// Returns false if this sample is no longer in the pending list.
				return SampleUploads.Remove(sampleData);
			}

			var amxdData = data as UploadAmxdData;
			// Data that is neither a sample upload nor an AMXD upload returns false without
			// changing either list.
			return amxdData != null && AmxdUploads.Remove(amxdData);
		}
	}
}
