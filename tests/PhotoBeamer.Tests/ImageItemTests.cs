/*
 * Checks what ImageItem reads from a picture's bytes, with version-status parsing and month titles
 * alongside. The JPEGs made by TestPictures carry an EXIF orientation tag in either byte order,
 * and the tests tie that tag to a rotation in degrees and to a width and height swapped for
 * display. A checksum over the bytes and the name identifies a picture, scaled sizes keep the
 * aspect ratio, and the date converter turns a year-month-day string into a month title under a
 * fixed culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using ExifLib;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class ImageItemTests
    {
        private static IPicture Picture(byte[] jpeg, int width, int height, string name)
        {
            // Every mock picture gets the same date, so only the bytes and the name can change a
            // checksum.
            return new MockPicture(null, new DateTime(2014, 2, 25, 10, 30, 0), width, height, name, new MemoryStream(jpeg), null);
        }

        [Fact]
        public void TheExifOrientationIsReadInBothByteOrdersAndTurnsTheSize()
        {
            byte[] jpeg = TestPictures.Jpeg(64, 48, unchecked((int)0xFF808080));
            // EXIF orientation 6 is written in little-endian order and 8 in big-endian order; the
            // last argument chooses the byte order.
            byte[] intel = TestPictures.WithOrientation(jpeg, 6, false);
            byte[] motorola = TestPictures.WithOrientation(jpeg, 8, true);

            Assert.Equal(ExifOrientation.TopRight, ImageItem.fastOrientation(intel, intel.Length));
            Assert.Equal(ExifOrientation.BottomLeft, ImageItem.fastOrientation(motorola, motorola.Length));
            Assert.Equal(ExifOrientation.Undefined, ImageItem.fastOrientation(jpeg, jpeg.Length));
            // Three bytes that are not a JPEG at all give the enum's zero value.
            Assert.Equal((ExifOrientation)0, ImageItem.fastOrientation(new byte[] { 0xAB, 0xCD, 0xEF }, 3));

            ImageItem turned = new ImageItem(Picture(intel, 64, 48, "turned.jpg"));
            // Tag 6 gives 90 degrees and tag 8 gives 270. At 90 degrees the rotated size swaps
            // width and height, while Resolution keeps the stored 64 by 48.
            Assert.Equal(90, turned.Orientation);
            Assert.Equal(new Size(48, 64), turned.RotatedResolution);
            Assert.Equal(new Size(64, 48), turned.Resolution);
            Assert.Equal(270, new ImageItem(Picture(motorola, 64, 48, "m.jpg")).Orientation);
            Assert.Equal(0, new ImageItem(Picture(jpeg, 64, 48, "plain.jpg")).Orientation);
        }

        [Fact]
        public void TheChecksumNamesThePictureAndTheScaledSizeKeepsTheAspect()
        {
            byte[] jpeg = TestPictures.Jpeg(64, 48, unchecked((int)0xFF102030));
            string checksum = new ImageItem(Picture(jpeg, 64, 48, "a.jpg")).Checksum;

            // The checksum is 40 uppercase hexadecimal digits, or 20 bytes, and it is the same for
            // the same bytes and name.
            Assert.Matches("^[0-9A-F]{40}$", checksum);
            Assert.Equal(checksum, new ImageItem(Picture(jpeg, 64, 48, "a.jpg")).Checksum);
            // Only the name differs here, so the name is part of what is hashed.
            Assert.NotEqual(checksum, new ImageItem(Picture(jpeg, 64, 48, "b.jpg")).Checksum);

            ImageItem item = new ImageItem(Picture(jpeg, 64, 48, "a.jpg"));
            // The longer side is brought to 1000 and the other side scaled alike: 4000 by 3000
            // gives 1000 by 3000*1000/4000 = 750, and the portrait case is the same turned round.
            // 640 by 480 already fits within 1000 and stays as it is.
            Assert.Equal(new Size(1000, 750), item.CalculateScaledSize(1000, 4000, 3000));
            Assert.Equal(new Size(750, 1000), item.CalculateScaledSize(1000, 3000, 4000));
            Assert.Equal(new Size(640, 480), item.CalculateScaledSize(1000, 640, 480));
            // Smaller than any upload size: uploaded as it is.
            Assert.Equal(new Size(64, 48), item.HighestUploadableResolution());
        }

        [Fact]
        public void VersionStatusesAndMonthTitlesAreRead()
        {
            // The status string in the JSON maps to its Status value, and vid is kept as
            // CurrentVid.
            Assert.Equal(Status.OK, new ApplicationVersionInfo("{\"vid\": \"2.0\", \"status\": \"ok\"}").CurrentStatus);
            Assert.Equal(Status.UPDATE, new ApplicationVersionInfo("{\"vid\": \"2.0\", \"status\": \"update\"}").CurrentStatus);
            ApplicationVersionInfo expired = new ApplicationVersionInfo("{\"vid\": \"2.0\", \"status\": \"expired\"}");
            Assert.Equal(Status.EXPIRED, expired.CurrentStatus);
            Assert.Equal("2.0", expired.CurrentVid);

            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            // The month title depends on the UI culture, so it is fixed to en-US here and restored
            // in finally for later tests on this thread.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            try
            {
                DateToStringConverter converter = new DateToStringConverter();
                Assert.Equal("February 2014", converter.Convert("2014-02-25", typeof(string), null, null));
                // Month 13 and a bare year cannot be read as dates, so both give unknown.
                Assert.Equal("unknown", converter.Convert("2014-13-01", typeof(string), null, null));
                Assert.Equal("unknown", converter.Convert("2014", typeof(string), null, null));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
