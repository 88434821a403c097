using System;
using System.Threading.Tasks;

using SimpleJson;

namespace PhotoBeamer
{
    /// <summary>
    /// The live session channel to the node server, carried by a socket.io link: it joins the
    /// session, then tells the paired screens which image to show and which theme to use.
    /// </summary>
    public class NodeServerAPI : INodeServerAPI
    {
        public event NodeServerConnectedEventHandler Connected;
        public event ErrorEventHandler ConnectFailed;
        public event NodeServerConnectedEventHandler Disconnected;
        public event ErrorEventHandler Error;

        private readonly IXHRLongPolling m_LongPolling;

        public NodeServerAPI(IXHRLongPolling longPolling)
        {
            m_LongPolling = longPolling;
            m_LongPolling.Disconnected += LongPolling_Disconnected;
        }

        public bool IsConnected
        {
            get { return m_LongPolling.State == SocketIOConnectionState.Open; }
        }

        /// <summary>
        /// Opens the link within timeOut milliseconds and joins it to the account's session. The
        /// outcome is raised as Connected or ConnectFailed, not thrown.
        /// </summary>
        public async Task ConnectSessionAsync(string sessionID, string accountId, string secret, long timeOut)
        {
            try
            {
                await m_LongPolling.ConnectAsync((int)timeOut);
                JsonObject args = new JsonObject();
                args.Add("sessionId", sessionID);
                args.Add("accountId", accountId);
                args.Add("secret", secret);
                await m_LongPolling.SendEvent("connectSession", new object[] { args });
            }
            catch (Exception e)
            {
                if (ConnectFailed != null)
                    ConnectFailed(this, new ErrorEventArgs("Connecting to the node server failed", e));
                return;
            }
            if (Connected != null)
                Connected(this, new NodeServerConnectedEventArgs(true, false));
        }

        public async Task DisconnectSession()
        {
            await m_LongPolling.SendDisconnect();
        }

        public void SendGoto(string imageId, Direction direction, string[] predictedImageIds, byte[] encryptedImageSecret)
        {
            JsonObject args = new JsonObject();
            args.Add("imageId", imageId);
            args.Add("direction", direction.ToString());
            args.Add("predictedImageIds", predictedImageIds);
            // The same form as the session grant's image secret: hex bytes joined by dashes.
            args.Add("imageSecret", BitConverter.ToString(encryptedImageSecret));
            Send("goto", args);
        }

        public void SendChangeTheme(string filterName)
        {
            JsonObject args = new JsonObject();
            args.Add("filterName", filterName);
            Send("changeTheme", args);
        }

        /// <summary>
        /// Callers don't wait for the send; a failure is raised as Error.
        /// </summary>
        private async void Send(string eventName, JsonObject args)
        {
            try
            {
                // Socket.IO events carry their arguments as an array.
                await m_LongPolling.SendEvent(eventName, new object[] { args });
            }
            catch (Exception e)
            {
                if (Error != null)
                    Error(this, new ErrorEventArgs("Sending " + eventName + " failed", e));
            }
        }

        private void LongPolling_Disconnected(object sender, NodeServerConnectedEventArgs e)
        {
            if (Disconnected != null)
                Disconnected(this, e);
        }

        public void Dispose()
        {
            IDisposable disposable = m_LongPolling as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
