using System;
using System.Runtime.Serialization;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Data of a single transfer: its size and the progress made on it.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class NetworkOperationData
    {
        [DataMember]
        public long TotalBytes { get; set; }

        public long CompletedBytes { get; private set; }

        [field: NonSerialized]
        public event Action ProgressChanged;

        public void UpdateProgress(long completedBytes)
        {
            CompletedBytes = completedBytes;
            ProgressChanged?.Invoke();
        }
    }
}
