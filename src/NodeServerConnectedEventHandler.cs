/*
 * Handler signature shared by the node-server connect and disconnect events.
 */
namespace PhotoBeamer
{
    public delegate void NodeServerConnectedEventHandler(object sender, NodeServerConnectedEventArgs e);
}
