/*
 * Lists the directions a goto message can carry; NONE means neither left nor right.
 */
namespace PhotoBeamer
{
  public enum Direction
  {
    NONE,
    LEFT,
    RIGHT
  }
}
