using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Imaging;
using Xunit;

// The app keeps one Application.Current, one dispatcher and static settings: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoBeamer.Tests
{
    /// <summary>
    /// Points the app's servers at a free port of this machine before any test runs, and writes
    /// the JPEGs and picture folders that the tests use.
    /// </summary>
    internal static class TestPictures
    {
        public static int Port;

        [ModuleInitializer]
        internal static void PointServersAtThisMachine()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("PHOTOBEAMER_IMAGE_SERVER", "http://127.0.0.1:" + Port + "/");
            Environment.SetEnvironmentVariable("PHOTOBEAMER_NODE_SERVER", "http://127.0.0.1:" + Port);
        }

        public static byte[] Jpeg(int width, int height, int color)
        {
            WriteableBitmap bitmap = new WriteableBitmap(width, height);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                bitmap.Pixels[i] = color;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.SaveJpeg(stream, width, height, 0, 95);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The JPEG with an EXIF block (APP1) right after its start marker that holds only the
        /// orientation tag, in Intel (little-endian) or Motorola (big-endian) byte order.
        /// </summary>
        public static byte[] WithOrientation(byte[] jpeg, int orientation, bool bigEndian)
        {
            Func<int, byte[]> u16 = v => bigEndian ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) };
            Func<int, byte[]> u32 = v => bigEndian ? new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
            MemoryStream tiff = new MemoryStream();
            tiff.Write(bigEndian ? new byte[] { 0x4d, 0x4d } : new byte[] { 0x49, 0x49 });
            tiff.Write(u16(0x2a));
            tiff.Write(u32(8));
            tiff.Write(u16(1));
            tiff.Write(u16(0x0112));
            tiff.Write(u16(3));
            tiff.Write(u32(1));
            tiff.Write(u16(orientation));
            tiff.Write(u16(0));
            tiff.Write(u32(0));
            byte[] exif = new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 };
            int length = 2 + exif.Length + (int)tiff.Length;
            MemoryStream result = new MemoryStream();
            result.Write(jpeg, 0, 2);
            result.Write(new byte[] { 0xff, 0xe1, (byte)(length >> 8), (byte)length });
            result.Write(exif);
            result.Write(tiff.ToArray());
            result.Write(jpeg, 2, jpeg.Length - 2);
            return result.ToArray();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "photobeamer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, byte[] jpeg, DateTime date)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, jpeg);
            File.SetLastWriteTime(path, date);
            return path;
        }

        /// <summary>
        /// Polls until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
