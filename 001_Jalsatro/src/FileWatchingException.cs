using System;
using System.Runtime.Serialization;

namespace Jalsatro
{
    /// <summary>
    /// Exception indicating an issue with file watching.
    /// Some problem catch the FileSystemWatcher.Event.Error.
    /// E.g. an underlying I/O error or when more than 64kbytes occur between polling events.
    /// </summary>
    public class FileWatchingException : ApplicationException
    {
        public FileWatchingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FileWatchingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Deserialization constructor. It lets the exception be rebuilt from serialized data, as
        /// ApplicationException supports.
        /// </summary>
        public FileWatchingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
