// Replacement of the PhotoBeamer image server and node server (they can't be had): starts both on
// 127.0.0.1 and prints one line for each call and event that it handles, until Enter or Ctrl+C.
//   --port N               (default 8080)
//   --screens DIR          where each granted screen's shown photo is written (default ./screens)
//   --screen-size WxH      the size the screens report (default 1920x1080)
//   --latest-version V     the latest app version (default 1.0.0.0)
//   --minimum-version V    below it an app version has expired (default 1.0.0.0)
using System;
using System.Threading;

namespace PhotoBeamer.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServerOptions options = new ServerOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(args[i + 1]); break;
                    case "--screens": options.ScreensFolder = args[i + 1]; break;
                    case "--screen-size": options.ScreenSize = args[i + 1]; break;
                    case "--latest-version": options.LatestVersion = Version.Parse(args[i + 1]); break;
                    case "--minimum-version": options.MinimumVersion = Version.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            using (PhotoBeamerServer server = new PhotoBeamerServer(options, Console.Out))
            {
                server.Start();
                Console.WriteLine("PhotoBeamer server on http://127.0.0.1:" + options.Port + "/, screens in " + options.ScreensFolder);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
        }
    }
}
