using log4net;

namespace Jalsatro
{
    /// <summary>
    /// Wraps log4net objects to be logged. 
    /// </summary>
    public class LogPackage
    {
        /// <summary>
        /// Pairs a message with the logger that should write it.
        /// </summary>
        public string Message { get; set; }

        public ILog Logger { get; set; }

        public LogPackage(string message, ILog logger)
        {
            Message = message;
            Logger = logger;
        }
    }
}
