using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SimpleJson;

namespace PhotoBeamer
{
    /// <summary>
    /// Implementation of XHR-polling transport for Socket.IO
    /// As explained in https://github.com/LearnBoost/socket.io-spec
    /// </summary>
    public class XHRLongPolling : IXHRLongPolling, IDisposable
    {
        private enum SocketIOMessageType
        {
            Disconnect = 0, // For end users this is used to simply discard the connection, although internally Socket.IO may send extra data with it.
            Connect = 1,    // Used when you wish to switch to a different endpoint, similar to joining and leaving rooms.
            Heartbeat = 2,  // Heartbeat packets are used to make sure the underlying transport is still connected. There are configuration options to configure the heartbeat interval.
            Message = 3,    // This is used to send a simple string to the server.
            Json = 4,       // This is similar to the message packet but with JSON encoding, first calling JSON.stringify on the data.
            Event = 5,      // This type is used when you wish to emit events which can take place on both the server and the client, similar to using socket.on() and socket.emit(). 
            Ack = 6,        // Used when either emitting message events (1:5 in the pictures) which flag that the message needs to be acknowledged or when sending an Acknowledgement packet itself (1:6).
            Error = 7,      // Simply an error packet for when things go wrong.
            NoOperation = 8
        }

        class Packet
        {
            public SocketIOMessageType _messageType;
            public string _dataAsJson;

            public Packet(SocketIOMessageType messageType, string dataAsJson)
            {
                _messageType = messageType;
                _dataAsJson = dataAsJson;
            }
        }

        private static readonly string XHR_POLLING_TRANSPORT = "xhr-polling";
        private static readonly string MESSAGE_DELIMITER = "�";
        private static readonly bool CONST_DEBUGPRINTS = false;

        private readonly string m_HandshakeUrl;  // E.g. http://server.example:3000/socket.io/1/
        private string m_XhrPollingUrl;          // E.g. http://server.example:3000/socket.io/1/xhr-polling/70b230f6-1f7c-4f7e-83c4-ea5aa9e41e0c

		public SocketIOConnectionState State { get { return m_ConnectionState; } }

        private SocketIOConnectionState m_ConnectionState;
        private string m_SocketIOSessionId;  // E.g. 70b230f6-1f7c-4f7e-83c4-ea5aa9e41e0c, identifier which server assigned for us
        private string m_TransportsAvailable;
        private System.Threading.ManualResetEvent m_ConnectedEvent = new System.Threading.ManualResetEvent(false);

        private int m_HeartBeatTimeOut = -1;
        private int m_CloseTimeOut = -1;
        private System.Threading.Timer m_HeartBeatTimer;
        /// <summary>
        /// This is a named mutex, so it is shared by every instance that uses the same name.
        /// </summary>
        private Mutex m_SendDataMutex = new Mutex(false, "SendData");
        private bool m_IsSending = false;
        private List<Packet> m_PacketsWaitingToBeSent = new List<Packet>();
        private HttpRequestAsyncDelegate m_HttpRequestAsync;

        public event NodeServerConnectedEventHandler Connected;
		public event NodeServerConnectedEventHandler Disconnected;
		public event SocketIOMessageEventHandler ReceivedEvent;

        public XHRLongPolling(string url)
            : this(url, ServerConnection.httpRequestAsync)
        {
        }

        public XHRLongPolling(string url, HttpRequestAsyncDelegate requestAsync)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }
            if (requestAsync == null)
            {
                throw new ArgumentNullException("requestAsync");
            }
            // The Socket.IO protocol path is appended to the given base URL, so the base should
            // not end with a slash.
            m_HandshakeUrl = url + "/socket.io/1/";
            m_HttpRequestAsync = requestAsync;
        }

        /// <summary>
        /// Connect to Socket.IO service
        /// </summary>
        /// <param name="timeOut">Timeout for connect operation</param>
        /// <returns>Async task</returns>
        public async Task ConnectAsync(int timeOut)
        {
            string handshakeResponse;

            bool bInvokeDisconnected = false;
            try
            {
                m_ConnectionState = SocketIOConnectionState.Opening;
                try
                {
                    handshakeResponse = await m_HttpRequestAsync(m_HandshakeUrl, "POST", null, null, null, null, CancellationToken.None, CONST_DEBUGPRINTS);
                }
                catch (Exception e)
                {
                    throw new SocketIOException("Failed to handshake", e);
                }

                try
                {
                    // The handshake response has the form
                    // "sessionId:heartbeatTimeout:closeTimeout:transports". Too few fields or
                    // non-numeric timeouts end up as the malformed-response exception.
                    var parts = handshakeResponse.Split(':');
                    m_SocketIOSessionId = parts[0];
                    // An empty heartbeat timeout means the server wants no heartbeats, so no timer
                    // is created below.
                    if (parts[1].Length==0)
                        m_HeartBeatTimeOut = -1;
                    else
                        m_HeartBeatTimeOut = int.Parse(parts[1]);
                    m_CloseTimeOut = int.Parse(parts[2]);
                    m_TransportsAvailable = parts[3];
                }
                catch (Exception e)
                {
                    throw new SocketIOException("Malformed handshake response: " + handshakeResponse, e);
                }

                if (!m_TransportsAvailable.Contains(XHR_POLLING_TRANSPORT))
                {
                    throw new SocketIOException("Server does not support " + XHR_POLLING_TRANSPORT + " socket.io transport.");
                }

                if (m_SocketIOSessionId.Length == 0)
                {
                    throw new SocketIOException("No session id from server");
                }
                m_XhrPollingUrl = m_HandshakeUrl + XHR_POLLING_TRANSPORT + "/" + m_SocketIOSessionId;

                try
                {
                    // The first poll must return a Connect packet, which switches the state to
                    // Open. Otherwise the check below fails the connect.
                    await PollOne();
                }
                catch (Exception e)
                {
                    throw new SocketIOException("Failed to establish socket.io connection", e);
                }

                if (m_ConnectionState != SocketIOConnectionState.Open)
                {
                    throw new SocketIOException("Failed to establish socket.io connection");
                }

                if (m_HeartBeatTimeOut != -1)
                {
                    // Heartbeats run on a thread-pool timer, so failures here cannot reach the
                    // caller; they are reported only through Disconnected. The callback skips
                    // sending unless the state is Open, so it stays quiet while closing.
                    m_HeartBeatTimer = new System.Threading.Timer(async (state) =>
                    {
                        try
                        {
							if( m_ConnectionState == SocketIOConnectionState.Open )
								await SendHeartbeat();
                        }
                        catch (Exception e)
                        {
                            if (Disconnected != null)
                            {
                                Disconnected(this, new NodeServerConnectedEventArgs(false,true));
                            }
                        }
                    });
                    // Fires immediately, then every half of the server heartbeat timeout, so at
                    // least one heartbeat lands inside each timeout window. For example, a timeout
                    // of 60 seconds gives a period of 60 * 1000 / 2 = 30000 ms.
                    m_HeartBeatTimer.Change(0, m_HeartBeatTimeOut * 1000 / 2);
                }
                // Not awaited: the loop runs for the life of the session, catches its own
                // exceptions, and reports them through Disconnected.
                PollingLoopAsync();

                // Waits at most timeOut for the Connect signal.
                await m_ConnectedEvent.WaitOneAsync(timeOut);
            }
            catch (Exception e)
            {
                bInvokeDisconnected = true;
                throw e;
            }
            finally
            {
                // A disconnect requested during connect leaves the state at Closing. The connect
                // finishes the close here, because the polling loop may not have done it.
                if (m_ConnectionState == SocketIOConnectionState.Closing)
                {
                    m_ConnectionState = SocketIOConnectionState.Closed;

                    m_ConnectedEvent.Reset();

                    if (m_HeartBeatTimer != null)
                    {
                        m_HeartBeatTimer.Dispose();
                        m_HeartBeatTimer = null;
                    }

                    if( Disconnected != null )
                        Disconnected(this, new NodeServerConnectedEventArgs(false, true));
                }
            }

            if (bInvokeDisconnected && Disconnected != null)
                Disconnected(this, new NodeServerConnectedEventArgs(false, true));
        }

        bool IsNetworkAvailable { get { return NetworkInterface.GetIsNetworkAvailable(); } }

        /// <summary>
        /// Send disconnect message to connection.
        /// Resolves successfully but ignores the call, if client is not connected
        /// </summary>
        /// <returns>Async task</returns>
        public async Task SendDisconnect()
        {
            if (m_ConnectionState != SocketIOConnectionState.Closed)
            {
                m_ConnectionState = SocketIOConnectionState.Closing;

                if (m_HeartBeatTimer != null)
                {
                    m_HeartBeatTimer.Dispose();
                    m_HeartBeatTimer = null;
                }

                // With no network, the disconnect packet is not sent and the state goes straight
                // to Closed. Otherwise the state stays Closing until the polling loop sees it and
                // completes the close.
                if (IsNetworkAvailable)
                    await SendPacket(SocketIOMessageType.Disconnect, null);
                else
                    m_ConnectionState = SocketIOConnectionState.Closed;
            }
        }

        private async Task SendHeartbeat()
        {
            if (m_ConnectionState == SocketIOConnectionState.Open)
            {
                await SendPacket(SocketIOMessageType.Heartbeat, null);
            }
        }

        /// <summary>
        /// Sends an event to the server, according to Socket.IO specification
        /// </summary>
        /// <param name="args">Data object to send. Can be null</param>
        /// <returns>Async task</returns>
        public async Task SendEvent(string eventName, object args)
        {
            if (eventName == null) throw new ArgumentNullException("eventName");

            if (m_ConnectionState == SocketIOConnectionState.Open)
            {
                var jsonObj = new JsonObject();
                jsonObj.Add("name", eventName);
                jsonObj.Add("args", args);
                var jsonString = SimpleJson.SimpleJson.SerializeObject(jsonObj);

                await SendPacket(SocketIOMessageType.Event, jsonString);
            }
            else
            {
                throw new SocketIOException("SendEvent: " + eventName + " - No connection");
            }
        }
        
        /// <summary>
        /// Send message to Socket.IO server. Use SendEvent to send named events to server
        /// </summary>
        /// <param name="messageType">Socket.IO message type, according to specification</param>
        /// <param name="dataAsJson">Data encoded as JSON string</param>
        /// <returns>Async task</returns>
        private async Task SendPacket(SocketIOMessageType messageType, string dataAsJson)
        {
            // Only one request posts at a time. The mutex guards the queue and m_IsSending. It is
            // released during the HTTP await so that other callers can still enqueue. Their
            // packets are picked up by the while loop of the call already sending, and those
            // callers return at once.
            m_SendDataMutex.WaitOne();

            try
            {
                m_PacketsWaitingToBeSent.Add(new Packet(messageType, dataAsJson));

                while (m_IsSending == false && m_PacketsWaitingToBeSent.Count > 0)
                {
                    m_IsSending = true;

                    var packetList = new List<Packet>();
                    const int numOfRetries = 3;

                    try
                    {
                        bool sent = false;
                        // Up to three attempts, on WebException only. Packets from a failed
                        // attempt stay in packetList, and newly queued ones are appended behind
                        // them, so send order is kept. The third failure is rethrown to the
                        // caller.
                        for (int i = numOfRetries; i > 0 && !sent; --i)
                        {
                            try
                            {
                                packetList.AddRange(m_PacketsWaitingToBeSent);
                                m_PacketsWaitingToBeSent.Clear();
                                try
                                {
                                    // The mutex is released for the await and taken again in the
                                    // finally. This keeps the outer finally's ReleaseMutex
                                    // balanced whether or not the send throws.
                                    m_SendDataMutex.ReleaseMutex();
                                    await SendPackets(packetList);
                                    packetList.Clear();
                                }
                                finally
                                {
                                    m_SendDataMutex.WaitOne();
                                }

                                sent = true;
                            }
                            catch (WebException we)
                            {
                                if (i <= 1)
                                    throw we;
                            }
                        }
                    }
                    finally
                    {
                        // Cleared even on failure, so the next SendPacket call can start a new
                        // send instead of only queueing.
                        m_IsSending = false;
                    }
                }
            }
            finally
            {
                m_SendDataMutex.ReleaseMutex();
            }
        }

        private async Task SendPackets(List<Packet> packetList)
        {
            string s = "";

            // A single packet goes unframed. With several packets, each is prefixed by delimiter,
            // length, delimiter. For example, a heartbeat plus a disconnect becomes D3D2::D1D0,
            // where D is MESSAGE_DELIMITER.
            bool multiple = packetList.Count > 1;
            foreach (Packet packet in packetList)
            {
                string type;


                // Only these three types can be encoded. Any other type throws here, before the
                // POST is made.
                switch (packet._messageType)
                {
                    case SocketIOMessageType.Disconnect:
                        type = "0";
                        break;
                    case SocketIOMessageType.Heartbeat:
                        type = "2::";
                        break;
                    case SocketIOMessageType.Event:
                        type = "5:::" + packet._dataAsJson;
                        break;
                    default:
                        throw new NotImplementedException("Sending message type " + packet._messageType + " not implemented");
                }

                if (multiple)
                    s = s + MESSAGE_DELIMITER + type.Length + MESSAGE_DELIMITER;
                s = s + type;
            }

            await m_HttpRequestAsync(m_XhrPollingUrl, "POST", s, null, null, null, CancellationToken.None, CONST_DEBUGPRINTS);
        }

        /// <summary>
        /// Continuously poll connection, until connection is closed
        /// </summary>
        private async void PollingLoopAsync()
        {
            bool bInvokeDisconnected = false;
            Exception disconnectException = null;

            try
            {
                // The loop ends on Closing too, so SendDisconnect stops polling after the current
                // request returns.
                while (m_ConnectionState != SocketIOConnectionState.Closed && m_ConnectionState != SocketIOConnectionState.Closing )
                {
                    try
                    {
                        await PollOne();
                    }
                    catch (WebException webEx)
                    {
                        // HTTP error statuses are tolerated and polling continues. Any other
                        // network failure ends the loop and raises Disconnected.
                        if (webEx.Status != WebExceptionStatus.ProtocolError)
                        {
                            throw webEx;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bInvokeDisconnected = true;
                disconnectException = ex;
            }
            finally
            {
                // A lost link is closed here like a requested disconnect, so its state and the
                // heartbeats stop too; Disconnected is raised once, with the error.
                if (m_ConnectionState == SocketIOConnectionState.Closing || bInvokeDisconnected)
                {
                    m_ConnectionState = SocketIOConnectionState.Closed;

                    m_ConnectedEvent.Reset();

                    if (m_HeartBeatTimer != null)
                    {
                        m_HeartBeatTimer.Dispose();
                        m_HeartBeatTimer = null;
                    }

                    if (Disconnected != null)
                        Disconnected(this, new NodeServerConnectedEventArgs(false, disconnectException != null));

                }
            }
        }

        /// <summary>
        /// Poll exactly one time and check for incoming packets
        /// </summary>
        /// <returns>Await task</returns>
        private async Task PollOne()
        {
            char[] delimiter = MESSAGE_DELIMITER.ToCharArray();
            string responseText;

            var now = DateTime.Now;
            long tick = now.Ticks;

            // The tick count gives every GET a distinct URL, so a cached response is never reused
            // for a new poll.
            responseText = await m_HttpRequestAsync(m_XhrPollingUrl + "?t=" + tick, "GET", null,null,null,null, CancellationToken.None, CONST_DEBUGPRINTS);
            
            //
            // Response can contain concatenated messages, e.g. ...[length]2:::[length]5:::{"name":"article"}
            // Split to array of elements. If there's only one messag, there is no concatenation.
            //
            string[] splitResponse = responseText.Split(delimiter);
            string[] responses;
            if (splitResponse.Length == 1)
            {
                responses = new string[]{ splitResponse[0] };
            }
            else
            {
                responses = new string[splitResponse.Length / 2];
                // Odd indexes hold lengths, and i / 2 maps them onto 0, 1, 2 and so on. Substring
                // trims each data element to its declared length.
                for (int i = 1; i < splitResponse.Length; i += 2)
                {
                    int length = int.Parse(splitResponse[i]);
                    responses[i / 2] = splitResponse[i + 1].Substring(0, length); // length: eat the length field, replace with data
                }
            }

            //
            // Parse each response element
            //
            foreach (string response in responses)
            {
                //
                // Parse Socket.IO message type. Format "[Socket.IO message type]:[Endpoint path](:[JSON encoded data])"
                //
                int qmIndex = response.IndexOf(':');
                string strReceivedType = qmIndex != -1 ? response.Substring(0, qmIndex) : response;
                // A non-numeric type throws FormatException. This propagates out of PollOne and,
                // in the polling loop, ends the session.
                int iReceivedType = int.Parse(strReceivedType);

                try
                {
                    // Only the cast of the event payload can raise the InvalidCastException caught
                    // below. Such an event is dropped and parsing continues with the next element.
                    SocketIOMessageType receivedType = (SocketIOMessageType)iReceivedType;

                    switch (receivedType)
                    {
                        case SocketIOMessageType.Disconnect:
                            // A server-side disconnect closes the session directly. The polling
                            // loop then exits because the state is Closed, without raising
                            // Disconnected a second time.
                            m_ConnectionState = SocketIOConnectionState.Closed;
                            m_ConnectedEvent.Reset();

                            if (m_HeartBeatTimer != null)
                            {
                                m_HeartBeatTimer.Dispose();
                                m_HeartBeatTimer = null;
                            }

                            // Report disconnect
                            if( Disconnected != null )
                                Disconnected(this, new NodeServerConnectedEventArgs(false, true));

                            break;
                        case SocketIOMessageType.Connect:
                            // Reaching Open depends on this packet. ConnectAsync checks for it
                            // after its first poll, and the handshake waits on m_ConnectedEvent.
                            m_ConnectionState = SocketIOConnectionState.Open;
                            m_ConnectedEvent.Set();
                            if (Connected != null)
                            {
                                Connected(this, null);
                            }
                            break;
                        case SocketIOMessageType.Event:
                            // Parse event name and data. Do not parse endpoint in the middle
                            if (ReceivedEvent != null)
                            {
                                // The layout is "5:[id]:[endpoint]:[json]". Skipping two more
                                // colons after the type lands on the JSON, whatever the id or
                                // endpoint contain.
                                int idx = response.IndexOf(':', qmIndex + 1);
                                int endpointEndIdx = response.IndexOf(':', idx + 1);
                                var jsonString = response.Substring(endpointEndIdx + 1);

                                var jsonObj = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(jsonString);
                                string eventName = (string)jsonObj["name"];
                                var eventArgs = (JsonArray)jsonObj["args"];
                                // Only the first argument is delivered, and it must be a JSON
                                // object; anything else is caught as InvalidCastException and
                                // ignored. An event without arguments is delivered with null.
                                var eventObj = eventArgs.Count > 0 ? (JsonObject)eventArgs[0] : null;  // Assume one JSON object
                                ReceivedEvent(this, new SocketIOMessageEventArgs(eventName, eventObj));
                            }
                            break;
                        case SocketIOMessageType.Ack:
                        case SocketIOMessageType.Error:
                        case SocketIOMessageType.NoOperation:
                        case SocketIOMessageType.Message:
                        case SocketIOMessageType.Json:
                        case SocketIOMessageType.Heartbeat:
                            break;
                    }
                }
                catch (InvalidCastException)
                {
                }
            }
        }

        public void Dispose()
		{
			if (m_ConnectedEvent != null)
			{
				m_ConnectedEvent.Dispose();
			}
			if (m_SendDataMutex != null)
			{
				m_SendDataMutex.Dispose();
			}
		}
    }
}
