using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
	/// <summary>
	/// Sample file data for a sample being sent to the server
	/// </summary>
	public class UploadSampleSendData : ISampleSend
	{
		private string _s3Path;
		/// <summary>
		/// Read-only view over an UploadSampleData; every property reads through to the wrapped
		/// object, so later changes to it are visible here.
		/// </summary>
		private readonly UploadSampleData _sample;

		/// <summary>
		/// Create a sample send wrapper from an UploadSampleData
		/// </summary>
		/// <param name="sample"></param>
		public UploadSampleSendData(UploadSampleData sample)
		{
			_sample = sample;
		}

		/// <summary>
		/// Local disk path
		/// </summary>
		public string LocalPath { get { return _sample.FileToUploadPath; } }

		/// <summary>
		/// The full path to the file
		/// </summary>
		public string AbsolutePath { get { return _sample.DataFile.Absolute_Path; } }

		/// <summary>
		/// The path to the root of the project
		/// </summary>
		public string RelativePath { get { return _sample.DataFile.Relative_Path; } }


		/// <summary>
		/// Size of the file in b
		/// </summary>
		public long FileSize
		{
			get
			{
				// A negative TotalBytes means the size is unknown, so the size recorded in
				// DataFile is used; zero is taken as a real size.
				return _sample.TotalBytes >= 0 ? _sample.TotalBytes : _sample.DataFile.File_Size;
			}
		}

		/// <summary>
		/// Sample file name
		/// </summary>
		public string FileName { get { return _sample.DataFile.File_Name; } }

		/// <summary>
		/// Content hash
		/// </summary>
		public string FileHash { get { return !string.IsNullOrEmpty(_sample.UploadHash) ? _sample.UploadHash : _sample.DataFile.File_Hash; } }

		/// <summary>
		/// Sample rate in hz
		/// </summary>
		public int SampleRate { get { return _sample.DataFile.Sample_Rate; } }

		/// <summary>
		/// SAS id
		/// </summary>
		public string SasId { get { return _sample.DataFile.Sas_Id; } }

		/// <summary>
		/// Content of MetaData.xml
		/// </summary>
		public string Metadata { get { return _sample.Metadata; } }

		/// <summary>
		/// Duration of the file in ms
		/// </summary>
		public long Duration { get { return _sample.DataFile.Duration; } }

		/// <summary>
		/// Amazon S3 key
		/// </summary>
		public string S3Path { get { return _sample.S3Path; } }
	}


}
