using System;
using System.Runtime.Serialization;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
	/// <summary>
	/// Serializable transfer state for one sample upload; the override properties take precedence
	/// over the values in DataFile when sending.
	/// </summary>
	[Serializable]
	[DataContract]
	public class UploadSampleData : UploadFileData<Sample>
	{
		/// <summary>
		/// Override the hash of the file to use for uploading
		/// </summary>
		[DataMember]
		public string UploadHash { get; set; }

		/// <summary>
		/// Override of the sample metadata
		/// </summary>
		[DataMember]
		public string Metadata { get; set; }

		/// <summary>
		/// Override of the full path to be used for server and S3
		/// </summary>
		[DataMember]
		public string S3Path { get; set; }

		/// <summary>
		/// AWS credentials
		/// </summary>
		public AwsUpload AwsData { get; set; }

		/// <summary>
		/// Raised by OnS3TransferCompleted once the file has reached S3; nothing fires if no
		/// handler is attached.
		/// </summary>
		public event Action S3TransferCompleted;

		public virtual void OnS3TransferCompleted()
		{
			if (S3TransferCompleted != null)
			{
				S3TransferCompleted();
			}
		}
	}
}
