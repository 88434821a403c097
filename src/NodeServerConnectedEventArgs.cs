using System;

namespace PhotoBeamer
{
    /// <summary>
    /// Event raised once the Nodejs server is connected. (or not)
    /// </summary>
    public class  NodeServerConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Returns true only if node server is connected, otherwise false
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Returns true if there is an error while conencting to node server, otherwise false
        /// </summary>
        public bool Error { get; private set; }

        /// <summary>
        /// Parameterized constructor for NodeServerConnectedEventArgs
        /// </summary>
        public NodeServerConnectedEventArgs(bool connected, bool error)
        {
            // Both flags are stored exactly as passed and cannot change afterwards; nothing ties
            // one to the other, so a handler cannot infer Error from Connected.
            Connected = connected;
            Error = error;
        }
    }
}
