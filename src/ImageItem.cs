/*
 * Wraps one IPicture for sending: it hands out the full image or the thumbnail as byte arrays,
 * works out how large an upload may be, and derives an identifying checksum. Orientation, display
 * width and height, and a SHA-1 header checksum are filled together by one private pass over the
 * first 8192 bytes of the image stream, triggered by whichever lazy getter is read first; -1 and
 * null mark them as not yet filled. Orientation comes from a hand-written Exif parser, with
 * ExifLib as the fallback when that parser returns 0. Checksum builds on Orientation and
 * HeaderChecksum, so reading it also runs that pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

using ExifLib;

using PhotoBeamer.Views;

namespace PhotoBeamer
{
    public class ImageItem
    {
        /// <summary>
        /// Set to null in the constructor; nothing in this class sets or reads it afterwards.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Die maximale Auflösung, die vom BeamerServer geupdatet wurde
        /// </summary>
        public Size HighestResolution { get; set; }

        /// <summary>
        /// Auflösung des Originals, ist unbeeinflusst von Drehungen
        /// </summary>
        public Size Resolution { get; private set; }
        /// <summary>
        /// Die Auflösung des Originals; Höhe und Breite vertauscht, wenn notwendig.
        /// </summary>
        public Size RotatedResolution 
        {
            get
            {
                // Built from the lazy Width and Height, so it triggers the header pass and has its
                // sides swapped for 90 or 270 degrees, unlike Resolution; e.g. a 4000×3000 picture
                // at 90 degrees gives 3000×4000.
                return new Size(this.Width, this.Height);
            }
        }

        /// <summary>
        /// Das zugrundeliegende IPicture-Object
        /// </summary>
        public IPicture Picture { get; private set; }

        /// <summary>
        /// Hex SHA-1 of the first 8192 image bytes; stays null if the header pass throws before it
        /// is set, and HeaderChecksum then reruns the pass on every read and returns null.
        /// </summary>
        private string m_HeaderChecksum = null;

        private string m_Checksum = null;
        /// <summary>
        /// Lazy-Getter
        /// </summary>
        public string Checksum
        {
            get
            {
                if (m_Checksum == null)
                {
                    // Computed once on first read; the hash input uses Orientation and
                    // HeaderChecksum, so this also runs the header pass when those are still
                    // unset.
                    m_Checksum = PictureToChecksum(this.Picture);
                }
                return m_Checksum;
            }
        }

        /// <summary>
        /// -1 is the not-yet-read sentinel for all three; the header pass sets all three, falling
        /// back to orientation 0 when reading the header throws, so a single pass normally serves
        /// every getter.
        /// </summary>
        private int m_Orientation = -1;
        private int m_Width = -1;
        private int m_Height = -1;

        /// <summary>
        /// Lazy getter, umfasst m_Height, m_Width, m_Orientation.
        /// </summary>
        public int Height
        {
            get
            {
                // An unread value in any of Height, Width, Orientation or HeaderChecksum runs the
                // whole pass, which overwrites the others as well.
                if (m_Height == -1)
                    ObtainOrientationWidthHeightAndHeaderChecksum();
                return m_Height;
            }
        }
        /// <summary>
        /// Lazy getter, umfasst m_Height, m_Width, m_Orientation.
        /// </summary>
        public int Width
        {
            get
            {
                if (m_Width == -1)
                    ObtainOrientationWidthHeightAndHeaderChecksum();
                return m_Width;
            }
        }
        /// <summary>
        /// Lazy getter, umfasst m_Height, m_Width, m_Orientation.
        /// </summary>
        public int Orientation
        {
            get
            {
                if (m_Orientation == -1)
                    ObtainOrientationWidthHeightAndHeaderChecksum();
                return m_Orientation;
            }
        }
        public string HeaderChecksum 
        {
            get
            {
                if (m_HeaderChecksum == null)
                    ObtainOrientationWidthHeightAndHeaderChecksum();
                return m_HeaderChecksum;
            }
        }

        public ImageItem(IPicture picture)
        {
            // HighestResolution starts at 0×0 and Resolution is taken unrotated from the picture;
            // the Exif-based values stay at -1 or null until a lazy getter asks for them.
            this.ID = null;
            this.HighestResolution = new Size(0,0);
            this.Picture = picture;
            this.Resolution = new Size(picture.Width, picture.Height);
        }

        /// <summary>
        /// Holt den gesamten Datenstream der zu schickenden Datei
        /// </summary>
        public async Task<byte[]> GetFullsizeDataAsync()
        {
            return await GetData(this.Picture.GetImage());
        }

        /// <summary>
        /// Holt den gesamten Datenstream des Thumbnails
        /// </summary>
        public async Task<byte[]> GetThumbnailDataAsync()
        {
            return await GetData(this.Picture.GetThumbnail());
        }

        public Size HighestUploadableResolution()
        {
            Size size;
            // maxSize is the longest side an upload may have; the test below uses the rotated
            // Width and Height, so the result is in display orientation.
            int maxSize = Views.ImageViewer.ViewerBackend.GetScreenUploadSize();

            // E.g. with maxSize 2048 a 4000×3000 image is scaled to 2048×1536, while a 1600×1200
            // image is returned as is through RotatedResolution.
            if (this.Width > maxSize || this.Height > maxSize)
                size = CalculateScaledSize(maxSize, Width, Height);
            else
                size = this.RotatedResolution;
            return size;
        }

        /// <summary>
        /// Fits width×height inside a square of side boxSide while keeping the aspect ratio,
        /// pinning the longer side to boxSide; the int casts truncate the result to whole pixels.
        /// </summary>
        public Size CalculateScaledSize(double boxSide, double width, double height)
        {
            double scaleX, scaleY;
            
            bool needsScaling = width > boxSide || height > boxSide;
            if (needsScaling)
            {
                double ratio    = width  / height;
                // Always 1 because the box is square, so the branch below only asks whether the
                // image is wider than tall.
                double boxRatio = boxSide / boxSide;

                // Landscape: 4000×3000 in a 2048 box gives ratio 1.333, hence 2048×1536. Portrait
                // or square takes the else branch: 3000×4000 gives ratio 0.75, hence 1536×2048.
                if (ratio > boxRatio)
                {
                    scaleX    = boxSide;
                    scaleY    = boxSide / ratio;
                }
                else
                {
                    scaleX    = boxSide * ratio;
                    scaleY    = boxSide;
                }
            }
            else
            {
                // Nothing exceeds the box, so the size passes through unchanged apart from
                // truncation.
                scaleX = width;
                scaleY = height;
            }

            return new Size((int)scaleX, (int)scaleY);
        }

        /// <summary>
        /// Reads the whole stream into one buffer sized by stream.Length, starting from position 0
        /// whatever the current position is. A read may bring fewer bytes than asked, so it reads
        /// on until the buffer is full or the stream ends.
        /// </summary>
        private async Task<byte[]> GetData(Stream stream)
        {
            // The stream must support Length; the buffer is sized before the seek, so it holds the
            // whole stream, not just what lies past the current position.
            byte[] buffer = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            int read = 0;
            int count;
            // Bytes the stream fails to deliver before it ends stay zero in the returned array.
            while (read < buffer.Length && (count = await stream.ReadAsync(buffer, read, buffer.Length - read)) > 0)
                read += count;
            return buffer;
        }

        private string PictureToChecksum(IPicture picture)
        {
            var hasher = new SHA1Managed();
            var enc    = new UTF8Encoding();
            
            // The hash input is a plain concatenation with no separators: date, time,
            // milliseconds, orientation in degrees, header hash, then name. ToShortDateString and
            // ToLongTimeString follow the current culture, so the same picture can give another
            // checksum under another culture setting.
            string hashIn = "";
            var d = picture.Date;
            hashIn += d.ToShortDateString();
            hashIn += d.ToLongTimeString();
            hashIn += d.Millisecond.ToString();
            // Reading Orientation runs the header pass if needed, so HeaderChecksum on the next
            // line is normally filled already.
            hashIn += this.Orientation.ToString();
            hashIn += this.HeaderChecksum;
            // If Name throws, the checksum is built without it rather than failing.
            try { hashIn += picture.Name; } catch (Exception) { Debug.WriteLine("Name dieses Bildes ist nicht zugänglich."); }

            // ComputeHash fills hasher.Hash, read on the next line; BitConverter gives
            // dash-separated uppercase hex pairs, and dropping the dashes leaves 40 characters for
            // SHA-1's 20 bytes.
            hasher.ComputeHash(enc.GetBytes(hashIn.ToCharArray()));
            var output = BitConverter.ToString(hasher.Hash);
            output = output.Replace("-", "");
            
            Debug.WriteLine("checksumme: " + output);
            return output;
        }


        /// <summary>
        /// Walks a JPEG header in buffer to the Exif orientation tag without a full Exif parse.
        /// Every read is bounds-checked against buffersize; a failed check or an unexpected marker
        /// returns the raw value 0, which the caller takes as the signal to fall back to ExifLib,
        /// while a repeated start marker or a directory without the tag returns Undefined.
        /// </summary>
        public static ExifOrientation fastOrientation(byte[] buffer, int buffersize)
        {
            UInt32 offset = 0;                                                                          //pointer für das byte-array
            if (offset + 2 > buffersize) { Debug.WriteLine("puffer zu klein"); return 0; }
            // Big-endian 16-bit read of the first two bytes, which must be the JPEG start-of-image
            // marker.
            int marker = ((int)buffer[offset] << 8) + ((int)buffer[offset + 1]);                        //jpeg-header überprüfen
            //(<< ist der shift-operator)
            if (marker != 0xffd8) { Debug.WriteLine("keine exif-daten gefunden"); return 0; }

            offset += 2;
            while (true)
            {
                //überprüfen, ob a) offset > buffersize ist, b) overflow entsteht oder c) beides
                if (offset + 4 > buffersize) { Debug.WriteLine("Puffer zu klein"); return 0; }
                // Each segment starts with a 2-byte marker and a big-endian 2-byte length; the
                // length counts itself but not the marker.
                int chunk = ((int)buffer[offset] << 8) + ((int)buffer[offset + 1]);                     //chunk-type
                UInt32 chunk_len = (((UInt32)buffer[offset + 2]) << 8) + buffer[offset + 3];            //chunk-length

                if (chunk == 0xffd8)                                                                    //wiederholen, peinlich
                {
                    return ExifOrientation.Undefined;
                }
                if (chunk == 0xffe1)                                                                    //exif-chunk gefunden
                    break;

                // Skips marker and segment: e.g. a marker at offset 2 with length 16 puts the next
                // marker at 2 + 16 + 2 = 20.
                offset += chunk_len + 2;                                                                //anscheinend nicht gefunden, offset ändern
                if (offset > buffersize) { Debug.WriteLine("fast_orientation(): Some sort of overflow."); return 0; }
            }

            // Steps over the Exif segment's marker and length field to the six-byte preamble
            // checked next.
            offset += 4;

            if (offset + 6 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
            // The six bytes are packed big-endian into one 48-bit value so the preamble is
            // compared in a single test.
            UInt64 preamble = ((UInt64)buffer[offset] << 40) + ((UInt64)buffer[offset + 1] << 32) +
                ((UInt64)buffer[offset + 2] << 24) + ((UInt64)buffer[offset + 3] << 16) +
                ((UInt64)buffer[offset + 4] << 8) + buffer[offset + 5];
            if (preamble != 0x457869660000)  // Exif\0\0
            {
                Debug.WriteLine("fast_orientation(): No Exif header found.");
                return 0;
            }
            // offset now points at the TIFF header; the directory offset read below counts from
            // this position.
            offset += 6;

            //TIFF-Header, beginnt bei offset.
            if (offset + 2 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
            //prüfen, ob Big or Little Endian
            int tiff_endian = ((int)buffer[offset] << 8) + ((int)buffer[offset + 1]);
            // These are byte indices inside a 2- or 4-byte field: big-endian takes the bytes in
            // order, little-endian in reverse, so every later read assembles its field most
            // significant byte first.
            int endian_pos_a;
            int endian_pos_b;
            int endian32_pos_a;
            int endian32_pos_b;
            int endian32_pos_c;
            int endian32_pos_d;

            if (tiff_endian == 0x4d4d)                  //Motorola bytes-order, aka Big Endian
            {
                endian_pos_a = 0;
                endian_pos_b = 1;
                endian32_pos_a = 0;
                endian32_pos_b = 1;
                endian32_pos_c = 2;
                endian32_pos_d = 3;
            }
            else if (tiff_endian == 0x4949)               //Intel bytes-order, aka Little Endian
            {
                endian_pos_a = 1;
                endian_pos_b = 0;
                endian32_pos_a = 3;
                endian32_pos_b = 2;
                endian32_pos_c = 1;
                endian32_pos_d = 0;
            }
            else
            {
                Debug.WriteLine("hierarchie-endian: weder Big noch Little");
                return 0;
            }
            offset += 2;
            if (offset + 2 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
            // E.g. little-endian bytes 2A 00 are read with pos_a 1 and pos_b 0 as (0x00 << 8) +
            // 0x2A = 0x002A, the same value big-endian bytes 00 2A give.
            int tiff_check = ((buffer[offset + endian_pos_a] << 8) + (buffer[offset + endian_pos_b]));
            if (tiff_check != 0x002a)
            { Debug.WriteLine("fast_orientation(): Tag Mark incorrect.  Data likely corrupted."); return 0; }
            offset += 2;

            //goto erster Directory
            if (offset + 4 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
            UInt32 firstDir = ((UInt32)buffer[offset + endian32_pos_a] << 24) + ((UInt32)buffer[offset + endian32_pos_b] << 16) +
                ((UInt32)buffer[offset + endian32_pos_c] << 8) + (UInt32)buffer[offset + endian32_pos_d];
            // The four header bytes already passed (byte order and check value) are subtracted so
            // offset lands at TIFF start + firstDir; a firstDir of 8 leaves offset unchanged, with
            // the directory right after the header.
            offset += (firstDir - 4);

            //nach Orientierung-Tag 0x0112 suchen, 0x0001, 0x0003
            //Number of directory entries 12
            if (offset + 2 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
            // Count of the 12-byte directory entries that follow; each holds tag (2), format (2),
            // component count (4) and value (4).
            int num_entries = (((int)buffer[offset + endian_pos_a]) << 8) + ((int)buffer[offset + endian_pos_b]);
            offset += 2;

            //durchsuchen
            for (UInt32 entry = 0; entry < num_entries; ++entry)
            {
                if (offset + 2 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
                int tag = ((int)buffer[offset + endian_pos_a] << 8) + ((int)buffer[offset + endian_pos_b]);
                offset += 2;
                if (offset + 2 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
                int format = ((int)buffer[offset + endian_pos_a] << 8) + ((int)buffer[offset + endian_pos_b]);
                offset += 2;
                if (offset + 4 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
                int components = ((int)buffer[offset + endian32_pos_a] << 24) + ((int)buffer[offset + endian32_pos_b] << 16) +
                    ((int)buffer[offset + endian32_pos_c] << 8) + ((int)buffer[offset + endian32_pos_d]);
                offset += 4;
                if (offset + 4 > buffersize) { Debug.WriteLine("fast_orientation(): Data not read correctly."); return 0; }
                // Only the first two bytes of the 4-byte value field are read, in the 16-bit byte
                // order, since a single 16-bit value sits there; offset still advances by the full
                // 4.
                int value = ((int)buffer[offset + endian_pos_a] << 8) + ((int)buffer[offset + endian_pos_b]);
                offset += 4;

                // Matches only the orientation tag stored as one 16-bit value; the raw value
                // becomes the ExifOrientation directly.
                if (tag == 0x0112 && format == 3 && components == 1)        //orientation
                {
                    return (ExifOrientation)value;
                }
            }
            // Reached when the first directory has no such entry; later directories are not
            // searched.
            return ExifOrientation.Undefined;
        }


        /// <summary>
        /// Liest die Exif-Orientierung aus den ersten Bytes des Streams.
        /// </summary>
        /// <param name="stream">Der zu betrachtende Stream eines Bildes.</param>
        /// <returns>Die enum-Zahl der Orientierung.</returns>
        public static ExifOrientation fastOrientation(Stream stream)
        {
            // Only the first 8192 bytes are examined; the count returned by Read is not used, so
            // if the stream delivers fewer bytes the rest of the buffer stays zero and is parsed
            // as such.
            int PreviewSize = 0x2000;
            byte[] buffer = new byte[PreviewSize];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(buffer, 0, PreviewSize);
            return fastOrientation(buffer, PreviewSize);
        }

        /// <summary>
        /// Fills m_HeaderChecksum, m_Orientation, m_Width and m_Height from one read of the image
        /// header; an exception while reading sets orientation 0 but still lets the size be set
        /// after the try.
        /// </summary>
        private void ObtainOrientationWidthHeightAndHeaderChecksum()
        {
            try
            {
                Debug.WriteLine("getting image orientation");
                Stream stream = this.Picture.GetImage();

                int PreviewSize = 0x2000;
                byte[] buffer = new byte[PreviewSize];
                // header checksum, nur 0x2000 bytes sind exif-header
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(buffer, 0, PreviewSize);
                var hasher = new SHA1Managed();
                // Hashes the whole 8192-byte buffer, including zero bytes past the end of a
                // shorter image, to give the header checksum that PictureToChecksum folds into
                // Checksum.
                hasher.ComputeHash(buffer);
                m_HeaderChecksum = BitConverter.ToString(hasher.Hash);
                m_HeaderChecksum = m_HeaderChecksum.Replace("-", "");

                // The same buffer feeds the fast parser, so the header is read only once unless
                // the fallback runs.
                ExifOrientation current = fastOrientation(buffer, PreviewSize);
                if (current == 0) //dh failed
                {
                    Debug.WriteLine("slow exif reading");
                    // Rewinds because the Read above moved the stream position past the header.
                    stream.Seek(0, SeekOrigin.Begin);
                    ExifReader reader = ExifLib.ExifReader.ReadJpeg(stream, "Unknown");
                    current = reader.Orientation;
                }

                // BottomLeft gives 270, BottomRight 180 and TopRight 90 degrees; every other
                // value, Undefined included, gives 0.
                switch (current)
                {
                    case ExifOrientation.BottomLeft:
                        m_Orientation = 270;
                        break;
                    case ExifOrientation.BottomRight:
                        m_Orientation = 180;
                        break;
                    case ExifOrientation.TopRight:
                        m_Orientation = 90;
                        break;
                    default:
                        m_Orientation = 0;
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; with orientation 0 the width and height below stay
                // unswapped.
                Debug.WriteLine(e.Message);
                m_Orientation = 0;
            }

            // Picture.Width and Picture.Height are read outside the try, so an exception from them
            // reaches the getter's caller.
            m_Width = Picture.Width;
            m_Height = Picture.Height;
            // A 90 or 270 degree image has its sides swapped: a 4000×3000 picture at 270 becomes
            // Width 3000, Height 4000.
            if (m_Orientation == 90 || m_Orientation == 270)
            {
                int tmp = m_Width;
                m_Width = m_Height;
                m_Height = tmp;
            }
        }
    }
}
