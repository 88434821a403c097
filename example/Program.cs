// Does the phone's part: creates the app and launches it as Windows Phone does once the welcome
// was accepted, then prints what the app's backend raises until Enter is pressed.
using System;

namespace PhotoBeamer.Example
{
    public static class Program
    {
        public static void Main()
        {
            App app = new App();
            app.StartSyncing();

            IViewerBackend backend = app.ViewerBackend;
            backend.ImageServerConnected += (sender, e) =>
            {
                AccountCredentials account = AccountCredentials.GetFromStorage();
                Console.WriteLine("image server connected, account " + (account != null ? account.AccountID : "?") + ", session ready");
            };
            backend.ImageServerConnectFailed += (sender, e) =>
                Console.WriteLine("could not connect to the image server: " + e.Description + " (" + (e.Exception != null ? e.Exception.Message : "") + ")");
            backend.ImageServerAppVersionInfo += (sender, e) =>
                Console.WriteLine("app version " + app.GetAppVersion() + ": " + e.Status);

            Console.WriteLine("PhotoBeamer " + app.GetAppVersion() + " started; press Enter to quit.");
            Console.ReadLine();
            app.ShutdownConnections();
        }
    }
}
