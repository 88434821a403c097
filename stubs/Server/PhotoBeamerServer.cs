// Replacement of the PhotoBeamer image server and node server (see ../../../shared/PLAN.md for the
// contracts): accounts with their token and secret, moments, sessions and their grants to
// screens, images by checksum with their uploaded resolutions, and the Socket.IO 0.9 xhr-polling
// link that steers the screens. A screen is a file: {screens folder}/{client session id}.jpg holds
// the photo that the screen shows, decrypted with the granted image secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoBeamer.Server
{
    public class ServerOptions
    {
        public int Port = 8080;
        public string ScreensFolder = "screens";
        public string ScreenSize = "1920x1080";
        public Version LatestVersion = new Version(1, 0, 0, 0);
        public Version MinimumVersion = new Version(1, 0, 0, 0);
    }

    public class PhotoBeamerServer : IDisposable
    {
        private const string DELIMITER = "\ufffd";

        private class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) { Status = status; }
        }

        private class Account
        {
            public string Id, Token, Secret;
            public readonly Dictionary<string, List<string>> Moments = new Dictionary<string, List<string>>();
            public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
            public readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();
        }

        private class Session
        {
            public string Id, MomentId, ImageSecret;
            public readonly List<string> Screens = new List<string>();
        }

        private class Image
        {
            public string Id, Checksum;
            public int Width, Height;
            // Uploaded resolution ("WxH") -> bytes as uploaded, and whether they are encrypted.
            public readonly Dictionary<string, Tuple<byte[], bool>> Resolutions = new Dictionary<string, Tuple<byte[], bool>>();

            public string Highest()
            {
                return Resolutions.Keys.OrderByDescending(r => WidthOf(r)).FirstOrDefault();
            }

            public static int WidthOf(string resolution)
            {
                return int.Parse(resolution.Substring(0, resolution.IndexOf('x')));
            }
        }

        private class Connection
        {
            public string Id, AccountId, SessionId;
            public bool Greeted, Closed;
            public readonly List<string> Queue = new List<string>();
            public readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
        }

        private readonly ServerOptions m_Options;
        private readonly TextWriter m_Log;
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, Account> m_Accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Connection> m_Connections = new Dictionary<string, Connection>();
        // Screen (client session id) -> the account and image it shows.
        private readonly Dictionary<string, Tuple<Account, string>> m_Shown = new Dictionary<string, Tuple<Account, string>>();

        public PhotoBeamerServer(ServerOptions options, TextWriter log)
        {
            m_Options = options;
            m_Log = TextWriter.Synchronized(log);
            m_Listener.Prefixes.Add("http://127.0.0.1:" + options.Port + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(m_Options.ScreensFolder);
            m_Listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                foreach (Connection connection in m_Connections.Values) connection.Signal.Release();
            }
            m_Listener.Close();
        }

        private void Print(string line)
        {
            m_Log.WriteLine(line);
        }

        private async Task AcceptLoop()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            string answer;
            try
            {
                string body;
                byte[] bytes;
                using (MemoryStream buffer = new MemoryStream())
                {
                    await request.InputStream.CopyToAsync(buffer);
                    bytes = buffer.ToArray();
                    body = Encoding.UTF8.GetString(bytes);
                }
                string path = request.Url.AbsolutePath;
                if (path.StartsWith("/socket.io/1/"))
                    answer = await HandleSocketIO(request.HttpMethod, path.Substring("/socket.io/1/".Length), body);
                else if (path.StartsWith("/api/"))
                    answer = HandleApi(request, path.Substring("/api/".Length).TrimEnd('/').Split('/'), body, bytes);
                else
                    throw new HttpError(404, "no such route");
            }
            catch (HttpError e)
            {
                status = e.Status;
                answer = "{\"error\": " + JsonSerializer.Serialize(e.Message) + "}";
                Print(request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + status + " " + e.Message);
            }
            catch (Exception e)
            {
                status = 400;
                answer = "{\"error\": " + JsonSerializer.Serialize(e.Message) + "}";
                Print(request.HttpMethod + " " + request.Url.AbsolutePath + " -> 400 " + e.Message);
            }
            try
            {
                byte[] output = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = output.Length;
                await context.Response.OutputStream.WriteAsync(output, 0, output.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        // ---------------------------------------------------------------- image server

        private string HandleApi(HttpListenerRequest request, string[] route, string body, byte[] bytes)
        {
            string method = request.HttpMethod;
            if (route.Length == 1 && route[0] == "" && method == "GET")
            {
                Print("GET api/: definition");
                return "{\"routes\": [\"versions/{version}\", \"accounts\", \"accounts/{id}\", \"accounts/{id}/moments\", \"accounts/{id}/moments/{momentId}/images\", \"accounts/{id}/sessions\", \"accounts/{id}/sessions/{sessionId}\", \"accounts/{id}/synchronize\", \"accounts/{id}/images\"]}";
            }
            if (route.Length == 2 && route[0] == "versions" && method == "GET")
            {
                Version version = Version.Parse(route[1]);
                string versionStatus = version < m_Options.MinimumVersion ? "expired" : version < m_Options.LatestVersion ? "update" : "ok";
                Print("version " + version + ": " + versionStatus);
                return new JsonObject { { "vid", m_Options.LatestVersion.ToString() }, { "status", versionStatus } }.ToJsonString();
            }
            if (route[0] != "accounts")
                throw new HttpError(404, "no such route");
            if (route.Length == 1 && method == "POST")
            {
                Account created = new Account { Id = RandomId(), Token = RandomId(), Secret = RandomId() + RandomId() };
                lock (m_Lock) m_Accounts[created.Id] = created;
                Print("account " + created.Id + " created");
                return new JsonObject { { "id", created.Id }, { "token", created.Token }, { "secret", created.Secret } }.ToJsonString();
            }

            lock (m_Lock)
            {
                Account account = SignedAccount(request, route[1]);
                string kind = route.Length > 2 ? route[2] : null;
                if (kind == null && method == "DELETE")
                {
                    m_Accounts.Remove(account.Id);
                    Print("account " + account.Id + " deleted");
                    return "{}";
                }
                if (kind == "moments" && route.Length == 3 && method == "POST")
                {
                    JsonNode moment = JsonNode.Parse(body);
                    string momentId = RandomId();
                    account.Moments[momentId] = ImageIds(account, moment["imageIds"] as JsonArray);
                    Print("moment " + momentId + " created for account " + account.Id);
                    return new JsonObject { { "id", momentId } }.ToJsonString();
                }
                if (kind == "moments" && route.Length == 5 && route[4] == "images" && method == "POST")
                {
                    List<string> images = Find(account.Moments, route[3], "moment");
                    foreach (string imageId in ImageIds(account, (JsonArray)JsonNode.Parse(body)))
                        if (!images.Contains(imageId)) images.Add(imageId);
                    Print("moment " + route[3] + " holds " + images.Count + " images");
                    return "{}";
                }
                if (kind == "sessions" && route.Length == 3 && method == "POST")
                {
                    string momentId = (string)JsonNode.Parse(body)["momentId"];
                    Find(account.Moments, momentId, "moment");
                    Session session = new Session { Id = RandomId(), MomentId = momentId };
                    account.Sessions[session.Id] = session;
                    Print("session " + session.Id + " created for moment " + momentId);
                    return new JsonObject { { "id", session.Id } }.ToJsonString();
                }
                if (kind == "sessions" && route.Length == 4)
                {
                    Session session = Find(account.Sessions, route[3], "session");
                    if (method == "PUT")
                    {
                        JsonNode grant = JsonNode.Parse(body);
                        foreach (JsonNode screen in (JsonArray)grant["clientSessionIds"])
                            if (!session.Screens.Contains((string)screen)) session.Screens.Add((string)screen);
                        session.ImageSecret = (string)grant["imageSecret"];
                        Print("session " + session.Id + " granted to " + String.Join(",", session.Screens) + (session.ImageSecret != null ? " (encrypted)" : ""));
                        return "{}";
                    }
                    if (method == "GET")
                    {
                        Print("session " + session.Id + " size asked");
                        return session.Screens.Count > 0 ? new JsonObject { { "resolution", m_Options.ScreenSize } }.ToJsonString() : "{}";
                    }
                    if (method == "DELETE")
                    {
                        account.Sessions.Remove(session.Id);
                        Print("session " + session.Id + " deleted");
                        return "{}";
                    }
                }
                if (kind == "synchronize" && method == "PUT")
                {
                    JsonArray known = new JsonArray();
                    foreach (JsonNode checksum in (JsonArray)JsonNode.Parse(body))
                    {
                        Image image = account.Images.Values.FirstOrDefault(i => i.Checksum == (string)checksum);
                        if (image != null)
                            known.Add(new JsonObject { { "checksum", image.Checksum }, { "id", image.Id }, { "highestResolution", image.Highest() } });
                    }
                    Print("synchronize: " + known.Count + " known images");
                    return known.ToJsonString();
                }
                if (kind == "images" && method == "POST")
                {
                    JsonArray created = new JsonArray();
                    foreach (JsonNode item in (JsonArray)JsonNode.Parse(body))
                    {
                        string checksum = (string)item["checksum"];
                        Image image = account.Images.Values.FirstOrDefault(i => i.Checksum == checksum);
                        if (image == null)
                        {
                            image = new Image { Id = RandomId(), Checksum = checksum, Width = int.Parse((string)item["width"]), Height = int.Parse((string)item["height"]) };
                            account.Images[image.Id] = image;
                        }
                        created.Add(new JsonObject { { "checksum", checksum }, { "imageId", image.Id } });
                    }
                    Print("images: " + created.Count + " created");
                    return created.ToJsonString();
                }
                if (kind == "images" && method == "PUT")
                {
                    Image image = Find(account.Images, request.QueryString["imageIds"], "image");
                    string resolution = request.QueryString["resolutions"];
                    if (image.Resolutions.ContainsKey(resolution))
                        throw new HttpError(409, "image " + image.Id + " has " + resolution + " already");
                    bool encrypted = request.QueryString["type"] == "single-encrypted";
                    image.Resolutions[resolution] = Tuple.Create(bytes, encrypted);
                    Print("image " + image.Id + " uploaded at " + resolution + (encrypted ? " (encrypted)" : ""));
                    // A screen that shows this image shows its best resolution.
                    foreach (KeyValuePair<string, Tuple<Account, string>> shown in m_Shown.ToList())
                        if (shown.Value.Item1 == account && shown.Value.Item2 == image.Id)
                            ShowOnScreen(account, shown.Key, image.Id);
                    return new JsonObject { { "imageId", image.Id }, { "resolution", resolution } }.ToJsonString();
                }
            }
            throw new HttpError(404, "no such route");
        }

        /// <summary>
        /// The account that the request names, when the request is signed by it: the token, and
        /// the HMAC-SHA256 of the full URL and the nonce with the account's secret.
        /// </summary>
        private Account SignedAccount(HttpListenerRequest request, string accountId)
        {
            Account account = Find(m_Accounts, accountId, "account");
            string url = "http://" + request.UserHostName + request.RawUrl;
            string signature;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(account.Secret)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(url + request.Headers["X-Veldaren-Nonce"])));
            }
            if (request.Headers["X-Veldaren-Token"] != account.Token || request.Headers["X-Veldaren-Signature"] != signature)
                throw new HttpError(401, "wrong token or signature for account " + accountId);
            return account;
        }

        private static T Find<T>(Dictionary<string, T> items, string id, string what)
        {
            T item;
            if (id == null || !items.TryGetValue(id, out item))
                throw new HttpError(404, "no " + what + " " + id);
            return item;
        }

        private static List<string> ImageIds(Account account, JsonArray ids)
        {
            List<string> result = new List<string>();
            if (ids != null)
                foreach (JsonNode id in ids)
                    result.Add(Find(account.Images, (string)id, "image").Id);
            return result;
        }

        private static string RandomId()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        }

        // ---------------------------------------------------------------- node server

        private async Task<string> HandleSocketIO(string method, string path, string body)
        {
            if (path == "" && method == "POST")
            {
                Connection created = new Connection { Id = RandomId() };
                lock (m_Lock) m_Connections[created.Id] = created;
                Print("socket.io handshake " + created.Id);
                return created.Id + ":60:60:xhr-polling";
            }
            string[] parts = path.Split('/');
            Connection connection;
            lock (m_Lock)
            {
                if (parts.Length != 2 || parts[0] != "xhr-polling" || !m_Connections.TryGetValue(parts[1], out connection))
                    throw new HttpError(404, "no such connection");
            }
            if (method == "POST")
            {
                foreach (string packet in Unframe(body))
                    HandlePacket(connection, packet);
                return "1";
            }
            lock (m_Lock)
            {
                if (!connection.Greeted)
                {
                    connection.Greeted = true;
                    return "1::";
                }
            }
            // The long poll: the queued packets, or a no-op after 20 s with nothing queued.
            await connection.Signal.WaitAsync(TimeSpan.FromSeconds(20));
            lock (m_Lock)
            {
                if (connection.Queue.Count == 0)
                    return connection.Closed ? "0::" : "8::";
                string answer = connection.Queue.Count == 1 ? connection.Queue[0]
                    : String.Concat(connection.Queue.Select(p => DELIMITER + p.Length + DELIMITER + p));
                connection.Queue.Clear();
                return answer;
            }
        }

        private static IEnumerable<string> Unframe(string body)
        {
            if (!body.StartsWith(DELIMITER))
            {
                yield return body;
                yield break;
            }
            int position = 0;
            while (position < body.Length)
            {
                int end = body.IndexOf(DELIMITER, position + 1, StringComparison.Ordinal);
                int length = int.Parse(body.Substring(position + 1, end - position - 1));
                yield return body.Substring(end + 1, length);
                position = end + 1 + length;
            }
        }

        private void Close(Connection connection)
        {
            connection.Closed = true;
            connection.Queue.Add("0::");
            connection.Signal.Release();
        }

        private void HandlePacket(Connection connection, string packet)
        {
            lock (m_Lock)
            {
                if (packet.StartsWith("0"))
                {
                    Print("socket.io " + connection.Id + " disconnected");
                    Close(connection);
                    return;
                }
                // Incoming heartbeats are ignored here. This stub never sends a heartbeat and
                // never drops a connection for missing ones, unlike a Socket.IO 0.9 server, which
                // sends heartbeats at an interval and closes clients that stop answering.
                if (packet.StartsWith("2"))
                    return;
                // Every other packet type, including plain (3) and JSON (4) messages, is rejected
                // with 400 here, whereas a Socket.IO 0.9 server accepts them.
                if (!packet.StartsWith("5:"))
                    throw new HttpError(400, "packet not handled: " + packet);
                // Parsing starts at the first '{', which skips any message id. Unlike a Socket.IO
                // 0.9 server, this stub never answers an event that carries an id with an ack
                // packet.
                JsonNode message = JsonNode.Parse(packet.Substring(packet.IndexOf('{')));
                string name = (string)message["name"];
                JsonNode args = message["args"][0];
                if (name == "connectSession")
                {
                    Account account;
                    string sessionId = (string)args["sessionId"];
                    if (m_Accounts.TryGetValue((string)args["accountId"] ?? "", out account) && account.Secret == (string)args["secret"] && account.Sessions.ContainsKey(sessionId))
                    {
                        connection.AccountId = account.Id;
                        connection.SessionId = sessionId;
                        Print("connectSession: " + connection.Id + " joined session " + sessionId);
                    }
                    else
                    {
                        Print("connectSession: " + connection.Id + " refused for session " + sessionId);
                        Close(connection);
                    }
                }
                else if (name == "goto")
                {
                    Account account;
                    Session session;
                    if (connection.SessionId == null || !m_Accounts.TryGetValue(connection.AccountId, out account) || !account.Sessions.TryGetValue(connection.SessionId, out session))
                        throw new HttpError(403, "goto outside a session");
                    string imageId = (string)args["imageId"];
                    IEnumerable<string> predicted = ((JsonArray)args["predictedImageIds"]).Select(id => (string)id);
                    Print("goto " + imageId + " " + (string)args["direction"] + " predicted [" + String.Join(",", predicted) + "] on " + String.Join(",", session.Screens));
                    foreach (string screen in session.Screens)
                    {
                        m_Shown[screen] = Tuple.Create(account, imageId);
                        ShowOnScreen(account, screen, imageId);
                    }
                }
                else if (name == "changeTheme")
                {
                    Print("changeTheme " + (string)args["filterName"] + " in session " + connection.SessionId);
                }
                else
                {
                    Print("event not handled: " + name);
                }
            }
        }

        /// <summary>
        /// Writes the image's highest uploaded resolution, decrypted with the image secret that
        /// the screen was granted, as the photo that the screen shows.
        /// </summary>
        private void ShowOnScreen(Account account, string screen, string imageId)
        {
            Image image;
            if (!account.Images.TryGetValue(imageId, out image) || image.Highest() == null)
            {
                Print("screen " + screen + ": image " + imageId + " has no upload yet");
                return;
            }
            Tuple<byte[], bool> upload = image.Resolutions[image.Highest()];
            byte[] jpeg = upload.Item1;
            if (upload.Item2)
            {
                Session session = account.Sessions.Values.First(s => s.Screens.Contains(screen));
                using (Aes aes = Aes.Create())
                {
                    aes.Key = session.ImageSecret.Split('-').Select(b => Convert.ToByte(b, 16)).ToArray();
                    jpeg = aes.DecryptCbc(jpeg, new byte[16], PaddingMode.PKCS7);
                }
            }
            File.WriteAllBytes(Path.Combine(m_Options.ScreensFolder, screen + ".jpg"), jpeg);
            Print("screen " + screen + " shows image " + imageId + " at " + image.Highest());
        }
    }
}
