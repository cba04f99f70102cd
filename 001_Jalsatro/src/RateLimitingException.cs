/*
 * Exception type for rate-limiting failures, derived from ApplicationException. It has
 * constructors for a message, a message with an inner exception, and serialized data.
 */
namespace Jalsatro
{
    using System;
    using System.Runtime.Serialization;

    public class RateLimitingException : ApplicationException
    {
        public RateLimitingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public RateLimitingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Used when the exception is rebuilt from serialized data.
        /// </summary>
        public RateLimitingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
