/*
 * Handler signature for thread-finished notifications, sharing ThreadEventArgs with the started
 * event.
 */
namespace PhotoBeamer.Views.ImageBrowser
{
    public delegate void ThreadFinishedEventHandler(object sender, ThreadEventArgs e);
}
