/*
 * Handler signature used by the ReceivedEvent of the socket connection interface.
 */
namespace PhotoBeamer
{
    public delegate void SocketIOMessageEventHandler(object sender, SocketIOMessageEventArgs e);
}
