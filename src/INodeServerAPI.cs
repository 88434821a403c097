/*
 * Sets the contract for a disposable link to a node-server session. The link is opened with a
 * session id, account id, secret and time-out, then sends goto messages, each carrying predicted
 * image ids and an encrypted image secret, and theme changes. Events report connect, connect
 * failure, disconnect and errors.
 */
using System;
using System.Threading.Tasks;

namespace PhotoBeamer
{
  public interface INodeServerAPI : IDisposable
  {
    event NodeServerConnectedEventHandler Connected;
    event ErrorEventHandler ConnectFailed;
    event NodeServerConnectedEventHandler Disconnected;
    event ErrorEventHandler Error;

    bool IsConnected { get; }
    Task ConnectSessionAsync(string sessionID, string accountId, string secret, long timeOut);
    Task DisconnectSession();
    void SendGoto(string imageId, Direction direction, string[] predictedImageIds, byte[] encryptedImageSecret);
    void SendChangeTheme(string filterName);
  }
}
