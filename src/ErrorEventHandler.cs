/*
 * Declares the callback signature for events that carry ErrorEventArgs, such as connect failures.
 */
namespace PhotoBeamer
{
  public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
}
