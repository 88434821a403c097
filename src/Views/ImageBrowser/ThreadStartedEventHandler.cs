/*
 * Handler signature for thread-started notifications, sharing ThreadEventArgs with the finished
 * event.
 */
namespace PhotoBeamer.Views.ImageBrowser
{
    public delegate void ThreadStartedEventHandler(object sender, ThreadEventArgs e);
}
