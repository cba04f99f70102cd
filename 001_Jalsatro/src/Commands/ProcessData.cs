using System;
using System.Runtime.Serialization;

namespace Jalsatro.Commands
{
    [Serializable]
    [DataContract]
    public abstract class ProcessData
    {
        private string _id;
        [DataMember]
        public string Id
        {
            get { return _id; }
            // Write-once: a second assignment throws, and Initialize will not replace an id that
            // is already set.
            protected set {
                if (_id != null) {
                    throw new InvalidOperationException("Id has already been set.");
                }
                _id = value;
            }
        }

        [DataMember]
        public DateTime CreationTime { get; protected set; }

        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            // Calling again does nothing, so an id and creation time are never regenerated.
            if (IsInitialized) {
                return;
            }

            // Deserialized data keeps its stored id and CreationTime; only new data gets fresh
            // ones.
            if (_id == null) {
                CreationTime = DateTime.Now;
                _id = ProcessIdGenerator.GetNewId(CreationTime);
            }

            IsInitialized = true;
        }
    }
}
