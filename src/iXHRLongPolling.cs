/*
 * Contract for a socket-style connection with a four-value state and connect and disconnect
 * notifications. It also delivers received events and offers async connect with a timeout,
 * disconnect, and sending of named events.
 */
using System;
using System.Threading.Tasks;

namespace PhotoBeamer
{
    public enum SocketIOConnectionState 
    {
        Closed,
        Closing,
        Open,
        Opening
    }

    public interface IXHRLongPolling
    {
        SocketIOConnectionState State { get; }
        event NodeServerConnectedEventHandler Connected;
        event NodeServerConnectedEventHandler Disconnected;
        event SocketIOMessageEventHandler ReceivedEvent;

        Task ConnectAsync(int timeOut);
        Task SendDisconnect();
        Task SendEvent(String eventName, Object args);
    }
}
