// Stand-in for the Windows Phone 8 (Silverlight) System.Windows types that the app's compiled code
// calls: Application with its host screen, Deployment and its UI dispatcher, MessageBox, Size,
// Thickness and Visibility. Only the members the app calls are here.
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        private static Application s_Current;
        private readonly SilverlightHost m_Host = new SilverlightHost();

        // As on the phone, the application object created last is the current one.
        public Application()
        {
            s_Current = this;
        }

        public static Application Current
        {
            get { return s_Current; }
        }

        public SilverlightHost Host
        {
            get { return m_Host; }
        }
    }

    public class Deployment
    {
        private static readonly Deployment s_Current = new Deployment();
        private readonly Dispatcher m_Dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return s_Current; }
        }

        public Dispatcher Dispatcher
        {
            get { return m_Dispatcher; }
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public static class MessageBox
    {
        // There is nobody to tap a button here: the box is printed and answered with OK.
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("[MessageBox] " + caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Size
    {
        public Size(double width, double height)
            : this()
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        private readonly Content m_Content = new Content();

        public Content Content
        {
            get { return m_Content; }
        }
    }

    // The screen of a WVGA phone: 480x800 logical pixels at a scale factor of 100.
    public class Content
    {
        public double ActualWidth
        {
            get { return 480; }
        }

        public double ActualHeight
        {
            get { return 800; }
        }

        public int ScaleFactor
        {
            get { return 100; }
        }
    }
}
