/*
 * Tests the socket.io link XHRLongPolling and NodeServerAPI without a network, by passing
 * FakeNodeServer.Request as their request function. The fake answers the handshake POST, hands out
 * queued poll answers one at a time and records every posted packet. A test can therefore feed
 * packets in socket.io's text format and read what the link sent back. The tests cover connecting,
 * framed receives, sending, disconnects from the server and the network, malformed handshakes, and
 * the session join and goto messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimpleJson;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class SocketIOTests
    {
        /// <summary>
        /// The U+FFFD character that separates framed packets within one poll answer.
        /// </summary>
        private const string D = "\ufffd";

        /// <summary>
        /// A node server in the test's hands: it answers the handshake, hands out the queued poll
        /// answers and keeps what the link posts.
        /// </summary>
        private class FakeNodeServer
        {
            /// <summary>
            /// Session id, heartbeat timeout, close timeout and transports, separated by colons.
            /// xhr-polling must be among the transports.
            /// </summary>
            public string Handshake = "sid42:60:60:websocket,xhr-polling";
            public readonly BlockingCollection<string> Polls = new BlockingCollection<string>();
            public readonly BlockingCollection<string> Posts = new BlockingCollection<string>();
            public const string NetworkDown = "(network down)";

            public Task<string> Request(string url, string method, object data, string token, string nonce, string signature, CancellationToken cancellationToken, bool verbose)
            {
                // The handshake is the only POST to the base path. Every later request must use
                // the polling URL of session sid42.
                if (method == "POST" && url == "http://node/socket.io/1/")
                    return Task.FromResult(Handshake);
                Assert.StartsWith("http://node/socket.io/1/xhr-polling/sid42", url);
                if (method == "POST")
                {
                    Posts.Add((string)data);
                    // Every post is acknowledged with the body "1".
                    return Task.FromResult("1");
                }
                return Task.Run(() =>
                {
                    string answer;
                    // When no answer is queued within 2 seconds, the poll returns the no-op packet
                    // "8::", so the link just polls again.
                    if (!Polls.TryTake(out answer, 2000)) return "8::";
                    // NetworkDown makes this poll fail as a connection failure.
                    if (answer == NetworkDown) throw new System.Net.WebException("down", System.Net.WebExceptionStatus.ConnectFailure);
                    return answer;
                });
            }

            public string NextPostOtherThanHeartbeat()
            {
                string post;
                do
                {
                    // Heartbeats "2::" are skipped, and the test fails if a post takes longer than
                    // 5 seconds to arrive.
                    Assert.True(Posts.TryTake(out post, 5000));
                } while (post == "2::");
                return post;
            }
        }

        [Fact]
        public async Task TheLinkConnectsReceivesFramedEventsSendsAndIsClosedByTheServer()
        {
            FakeNodeServer server = new FakeNodeServer();
            // The first poll answer, "1::", is the connect packet that ConnectAsync waits for.
            server.Polls.Add("1::");
            XHRLongPolling link = new XHRLongPolling("http://node", server.Request);
            List<SocketIOMessageEventArgs> received = new List<SocketIOMessageEventArgs>();
            ManualResetEvent disconnected = new ManualResetEvent(false);
            link.ReceivedEvent += (sender, e) => { lock (received) received.Add(e); };
            link.Disconnected += (sender, e) => disconnected.Set();

            await link.ConnectAsync(5000);
            Assert.Equal(SocketIOConnectionState.Open, link.State);

            // An event without arguments comes with no data and the link goes on.
            server.Polls.Add("5:::{\"name\":\"ready\",\"args\":[]}");
            string eventPacket = "5:::{\"name\":\"shown\",\"args\":[{\"imageId\":\"7\"}]}";
            // One poll answer holds two framed packets, each written as D, length, D, packet.
            // "2::" has length 3, and the event follows with its own length. Only the event is
            // reported, which brings the count to two.
            server.Polls.Add(D + "3" + D + "2::" + D + eventPacket.Length + D + eventPacket);
            Assert.True(TestPictures.WaitFor(() => { lock (received) return received.Count == 2; }, 5));
            Assert.Equal("ready", received[0].EventName);
            // An event with an empty args array is delivered with null Data.
            Assert.Null(received[0].Data);
            Assert.Equal("shown", received[1].EventName);
            Assert.Equal("7", ((JsonObject)received[1].Data)["imageId"]);

            await link.SendEvent("changeTheme", new object[] { new JsonObject { { "filterName", "sepia" } } });
            // Events are posted as a 5::: packet carrying the name and args in JSON.
            Assert.Equal("5:::{\"name\":\"changeTheme\",\"args\":[{\"filterName\":\"sepia\"}]}", server.NextPostOtherThanHeartbeat());

            // A "0::" packet from the server closes the link and raises Disconnected, and any send
            // after that throws.
            server.Polls.Add("0::");
            Assert.True(disconnected.WaitOne(5000));
            Assert.Equal(SocketIOConnectionState.Closed, link.State);
            await Assert.ThrowsAsync<SocketIOException>(() => link.SendEvent("changeTheme", null));
        }

        [Fact]
        public async Task MalformedHandshakesAndAMissingConnectPacketFailTheConnectAndALostPollClosesTheLink()
        {
            // Each handshake is malformed: fields are missing, a timeout is not a number,
            // xhr-polling is absent, or the session id is empty.
            foreach (string handshake in new[] { "sid42", "sid42:x:60:xhr-polling", "sid42:60:60:websocket", ":60:60:xhr-polling" })
            {
                FakeNodeServer server = new FakeNodeServer();
                server.Handshake = handshake;
                XHRLongPolling link = new XHRLongPolling("http://node", server.Request);
                await Assert.ThrowsAsync<SocketIOException>(() => link.ConnectAsync(1000));
            }

            FakeNodeServer noConnect = new FakeNodeServer();
            // An error packet in place of "1::" as the first poll answer fails the connect with
            // the message checked below.
            noConnect.Polls.Add("7:::no");
            XHRLongPolling refused = new XHRLongPolling("http://node", noConnect.Request);
            SocketIOException e = await Assert.ThrowsAsync<SocketIOException>(() => refused.ConnectAsync(1000));
            Assert.Equal("Failed to establish socket.io connection", e.Message);

            FakeNodeServer lost = new FakeNodeServer();
            lost.Polls.Add("1::");
            XHRLongPolling lostLink = new XHRLongPolling("http://node", lost.Request);
            int disconnects = 0;
            lostLink.Disconnected += (sender, args) => Interlocked.Increment(ref disconnects);
            await lostLink.ConnectAsync(5000);
            lost.Polls.Add(FakeNodeServer.NetworkDown);
            Assert.True(TestPictures.WaitFor(() => lostLink.State == SocketIOConnectionState.Closed, 5));
            // The short pause gives a second Disconnected time to arrive, and the count must still
            // be one.
            Thread.Sleep(200);
            Assert.Equal(1, disconnects);
        }

        [Fact]
        public async Task TheNodeApiJoinsTheSessionAndSendsGotoWithTheSecretAsHex()
        {
            FakeNodeServer server = new FakeNodeServer();
            server.Polls.Add("1::");
            NodeServerAPI node = new NodeServerAPI(new XHRLongPolling("http://node", server.Request));
            NodeServerConnectedEventArgs connected = null;
            node.Connected += (sender, e) => connected = e;

            // Joining posts connectSession with the session id, account id and secret, then raises
            // Connected.
            await node.ConnectSessionAsync("s1", "a1", "secret", 5000);
            Assert.True(connected.Connected);
            Assert.True(node.IsConnected);
            Assert.Equal("5:::{\"name\":\"connectSession\",\"args\":[{\"sessionId\":\"s1\",\"accountId\":\"a1\",\"secret\":\"secret\"}]}", server.NextPostOtherThanHeartbeat());

            // The image secret bytes 0x0a and 0x1b are sent as upper-case hex pairs joined by a
            // dash: "0A-1B".
            node.SendGoto("i2", Direction.RIGHT, new[] { "i1", "i3" }, new byte[] { 0x0a, 0x1b });
            Assert.Equal("5:::{\"name\":\"goto\",\"args\":[{\"imageId\":\"i2\",\"direction\":\"RIGHT\",\"predictedImageIds\":[\"i1\",\"i3\"],\"imageSecret\":\"0A-1B\"}]}", server.NextPostOtherThanHeartbeat());

            // A server disconnect must also clear the API's IsConnected.
            server.Polls.Add("0::");
            Assert.True(TestPictures.WaitFor(() => !node.IsConnected, 5));

            ErrorEventArgs failed = null;
            // Every request throws, so the connect can never complete.
            NodeServerAPI unreachable = new NodeServerAPI(new XHRLongPolling("http://node", (u, m, d, t, n, s, c, v) => { throw new System.Net.WebException("down"); }));
            unreachable.ConnectFailed += (sender, e) => failed = e;
            // The failure is raised as ConnectFailed rather than as an exception from
            // ConnectSessionAsync.
            await unreachable.ConnectSessionAsync("s1", "a1", "secret", 1000);
            Assert.NotNull(failed);
        }
    }
}
