/*
 * Abstract serializable record for one file upload: the original local path, a temporary copy
 * path, the path actually uploaded, the project and revision ids, and the file model of type T.
 * Each property is a DataMember, so all of them travel with the data contract.
 */
using System;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public abstract class UploadFileData<T> : NetworkOperationData where T : SupportingDataFile
    {
        [System.Runtime.Serialization.DataMember]
        public string LocalPath { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string TempCopyPath { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string FileToUploadPath { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Guid ProjectUuid { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Guid RevisionUuid { get; set; }

        [System.Runtime.Serialization.DataMember]
        public T DataFile { get; set; }
    }
}
