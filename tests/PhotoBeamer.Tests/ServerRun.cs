/*
 * Lets tests run the app against an in-process PhotoBeamerServer and read what it logs. ServerRun
 * starts the server on TestPictures.Port with its own screens folder and versions, and keeps the
 * server's printed lines in a StringWriter. LaunchedApp builds an App, starts syncing and turns
 * the backend's connect, connect-failure and version events into state a test can wait on. Tests
 * create a ServerRun first, launch apps against it, and then dispose it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PhotoBeamer.Server;

namespace PhotoBeamer.Tests
{
    /// <summary>
    /// The replacement server, started on the port that the app is pointed at, with its printed
    /// lines kept for the test.
    /// </summary>
    internal sealed class ServerRun : IDisposable
    {
        private readonly StringWriter m_Log = new StringWriter();
        private readonly PhotoBeamerServer m_Server;
        /// <summary>
        /// A new folder is made for each run, so screens written by one test are never read by
        /// another.
        /// </summary>
        public readonly string Screens = TestPictures.NewFolder();

        public ServerRun(string latestVersion = "1.0.0.0", string minimumVersion = "1.0.0.0")
        {
            ServerOptions options = new ServerOptions();
            options.Port = TestPictures.Port;
            options.ScreensFolder = Screens;
            options.LatestVersion = Version.Parse(latestVersion);
            options.MinimumVersion = Version.Parse(minimumVersion);
            m_Server = new PhotoBeamerServer(options, m_Log);
            m_Server.Start();
        }

        public string[] Lines
        {
            // Reads the whole log under the writer's lock, splits it on newlines and trims each
            // entry. A trailing carriage return therefore cannot break exact matches such as
            // Assert.Contains.
            get { lock (m_Log) { return m_Log.ToString().Split('\n').Select(l => l.Trim()).ToArray(); } }
        }

        public bool Printed(Func<string, bool> line, int seconds)
        {
            // Polls the log until some line matches or the given number of seconds passes, and
            // returns false on timeout.
            return TestPictures.WaitFor(() => Lines.Any(line), seconds);
        }

        public void Dispose()
        {
            m_Server.Dispose();
        }
    }

    /// <summary>
    /// A launched app (App, as the phone starts it) and what its backend raised.
    /// </summary>
    internal sealed class LaunchedApp
    {
        public readonly App App = new App();
        /// <summary>
        /// Manual-reset events stay set once raised, so a wait that starts after the connection
        /// still succeeds.
        /// </summary>
        public readonly ManualResetEvent Connected = new ManualResetEvent(false);
        public readonly ManualResetEvent ConnectFailed = new ManualResetEvent(false);
        /// <summary>
        /// Stays null until the backend reports version info, and the last reported status wins.
        /// </summary>
        public Status? VersionStatus;

        public LaunchedApp()
        {
            App.StartSyncing();
            App.ViewerBackend.ImageServerConnected += (sender, e) => Connected.Set();
            App.ViewerBackend.ImageServerConnectFailed += (sender, e) => ConnectFailed.Set();
            App.ViewerBackend.ImageServerAppVersionInfo += (sender, e) => VersionStatus = e.Status;
        }

        public IViewerBackend Backend
        {
            get { return App.ViewerBackend; }
        }
    }
}
