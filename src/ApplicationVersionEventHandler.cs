/*
 * Declares the callback signature for events that deliver ApplicationVersionEventArgs.
 */
namespace PhotoBeamer
{
  public delegate void ApplicationVersionEventHandler(object sender, ApplicationVersionEventArgs avea);
}
