using System;

namespace PhotoBeamer
{
    /// <summary>
    /// Exception raised during invalid SocketIO events or other errors
    /// </summary>
    public class SocketIOException : Exception
    {
        public SocketIOException() : base() { }
        public SocketIOException(string description) : base(description) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException, so its stack trace survives the wrap.
        /// </summary>
        public SocketIOException(string description, Exception innerException) : base(description,innerException) { }
    }
}
