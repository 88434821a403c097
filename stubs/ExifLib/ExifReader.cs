// Replacement of the parts of ExifLib (no registry serves it) that the app calls: reading a
// JPEG's EXIF orientation. The EXIF parsing is handed on to the MetadataExtractor package.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    /// <summary>
    /// The EXIF orientation tag's raw values; Undefined when the JPEG has none. The phone's names
    /// differ between callers, so 6 and 8 stand under two names each.
    /// </summary>
    public enum ExifOrientation
    {
        Undefined = 0,
        TopLeft = 1,
        BottomRight = 3,
        TopRight = 6,
        RightTop = 6,
        BottomLeft = 8,
        LeftBottom = 8
    }

    public class ExifReader
    {
        private ExifReader(ExifOrientation orientation)
        {
            Orientation = orientation;
        }

        public ExifOrientation Orientation { get; private set; }

        /// <summary>
        /// Reads the JPEG's EXIF data; data that is no JPEG throws.
        /// </summary>
        public static ExifReader ReadJpeg(Stream stream, string fileName)
        {
            ExifIfd0Directory ifd0 = JpegMetadataReader.ReadMetadata(stream).OfType<ExifIfd0Directory>().FirstOrDefault();
            int orientation;
            if (ifd0 == null || !ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out orientation))
            {
                orientation = 0;
            }
            return new ExifReader((ExifOrientation)orientation);
        }
    }
}
