using System;
using System.Linq;

namespace PhotoBeamer
{
    /// <summary>
    /// Event raised once a message is received from the server
    /// </summary>
    public class SocketIOMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Event Name raised
        /// </summary>
        string _eventName;

        /// <summary>
        /// Data send from node server
        /// </summary>
        object _data;


        /// <summary>
        /// Paramterized constructor for SocketIOMessageEventArgs
        /// </summary>
        /// <param name="eventName">EventName raised</param>
        /// <param name="data">Data from node</param>
        public SocketIOMessageEventArgs(string eventName, Object data)
        {
            // Values are kept as given, null included, and have no setter, so every handler of the
            // event sees the same name and payload.
            _data = data;
            _eventName = eventName;
        }


        /// <summary>
        /// Data send from node
        /// </summary>
        public Object Data
        {
            // Typed as object, so handlers must cast to the payload type the sender supplied; all
            // of them share this one reference.
            get { return _data; }
        }


        /// <summary>
        /// EventName Raised
        /// </summary>
        public string EventName
        {
            get { return _eventName; }
        }
    }

}
