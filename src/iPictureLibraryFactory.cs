/*
 * Creates IPictureLibrary instances, so callers get a library without naming its concrete type.
 */
namespace PhotoBeamer
{
    public interface IPictureLibraryFactory
    {
        IPictureLibrary CreatePictureLibrary();
    }
}
