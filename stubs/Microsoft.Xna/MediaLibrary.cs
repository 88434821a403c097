// Stand-in for the phone's photo library (Microsoft.Xna.Framework.Media and its PhoneExtensions),
// read from a folder: PHOTOBEAMER_PICTURES, or the user's Pictures folder. That folder is the root
// album (named ""), each sub-folder an album of its name (deeper folders are sub-albums), and each
// JPEG in it a picture. Albums and pictures are equal, and hash, by their path, so that libraries
// made one after the other agree. Disposing only marks them: they stay readable.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary : IDisposable
    {
        private readonly PictureAlbum m_Root;

        public MediaLibrary()
        {
            string folder = Environment.GetEnvironmentVariable("PHOTOBEAMER_PICTURES");
            if (String.IsNullOrEmpty(folder))
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            m_Root = new PictureAlbum(Path.GetFullPath(folder), null);
        }

        public bool IsDisposed { get; private set; }

        public PictureAlbum RootPictureAlbum
        {
            get { return m_Root; }
        }

        /// <summary>
        /// Every picture of every album, album by album from the root down.
        /// </summary>
        public PictureCollection Pictures
        {
            get { return new PictureCollection(AllPictures(m_Root).ToList()); }
        }

        public PictureCollection SavedPictures
        {
            get
            {
                PictureAlbum saved = m_Root.Albums.FirstOrDefault(album => album.Name == "Saved Pictures");
                return saved != null ? saved.Pictures : new PictureCollection(new List<Picture>());
            }
        }

        private static IEnumerable<Picture> AllPictures(PictureAlbum album)
        {
            return album.Pictures.Concat(album.Albums.SelectMany(AllPictures));
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public sealed class PictureAlbum : IEquatable<PictureAlbum>, IDisposable
    {
        private readonly string m_Path;
        private readonly PictureAlbum m_Parent;

        internal PictureAlbum(string path, PictureAlbum parent)
        {
            m_Path = path;
            m_Parent = parent;
        }

        public string Name
        {
            get { return m_Parent == null ? "" : Path.GetFileName(m_Path); }
        }

        public PictureAlbum Parent
        {
            get { return m_Parent; }
        }

        public bool IsDisposed { get; private set; }

        public PictureAlbumCollection Albums
        {
            get
            {
                List<PictureAlbum> albums = new List<PictureAlbum>();
                if (Directory.Exists(m_Path))
                {
                    foreach (string directory in Directory.GetDirectories(m_Path).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        albums.Add(new PictureAlbum(directory, this));
                    }
                }
                return new PictureAlbumCollection(albums);
            }
        }

        public PictureCollection Pictures
        {
            get
            {
                List<Picture> pictures = new List<Picture>();
                if (Directory.Exists(m_Path))
                {
                    foreach (string file in Directory.GetFiles(m_Path).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string extension = Path.GetExtension(file).ToLowerInvariant();
                        if (extension == ".jpg" || extension == ".jpeg")
                        {
                            pictures.Add(new Picture(file, this));
                        }
                    }
                }
                return new PictureCollection(pictures);
            }
        }

        public bool Equals(PictureAlbum other)
        {
            return other != null && String.Equals(m_Path, other.m_Path, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PictureAlbum);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(m_Path);
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public sealed class Picture : IEquatable<Picture>, IDisposable
    {
        private const int THUMBNAIL_SIZE = 200;
        private readonly string m_Path;
        private readonly PictureAlbum m_Album;
        private int m_Width = -1;
        private int m_Height = -1;

        internal Picture(string path, PictureAlbum album)
        {
            m_Path = path;
            m_Album = album;
        }

        public PictureAlbum Album
        {
            get { return m_Album; }
        }

        public string Name
        {
            get { return Path.GetFileName(m_Path); }
        }

        public DateTime Date
        {
            get { return File.GetLastWriteTime(m_Path); }
        }

        public bool IsDisposed { get; private set; }

        public int Width
        {
            get { ReadSize(); return m_Width; }
        }

        public int Height
        {
            get { ReadSize(); return m_Height; }
        }

        // The stored size of the JPEG, as the camera wrote it (not turned by its EXIF
        // orientation). A file that isn't a readable JPEG has the size 0x0.
        private void ReadSize()
        {
            if (m_Width != -1)
            {
                return;
            }
            using (SKCodec codec = SKCodec.Create(m_Path))
            {
                m_Width = codec != null ? codec.Info.Width : 0;
                m_Height = codec != null ? codec.Info.Height : 0;
            }
        }

        public Stream GetImage()
        {
            return new MemoryStream(File.ReadAllBytes(m_Path));
        }

        public Stream GetThumbnail()
        {
            return Scaled(THUMBNAIL_SIZE, THUMBNAIL_SIZE);
        }

        /// <summary>
        /// The picture scaled down, its longer side within maxLong and its shorter side within
        /// maxShort, as a JPEG without EXIF data.
        /// </summary>
        internal Stream Scaled(int maxLong, int maxShort)
        {
            using (SKBitmap bitmap = SKBitmap.Decode(m_Path))
            {
                if (bitmap == null)
                {
                    return new MemoryStream(File.ReadAllBytes(m_Path));
                }
                int longSide = Math.Max(bitmap.Width, bitmap.Height);
                int shortSide = Math.Min(bitmap.Width, bitmap.Height);
                double scale = Math.Min(1.0, Math.Min((double)maxLong / longSide, (double)maxShort / shortSide));
                SKImageInfo info = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
                using (SKBitmap scaled = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                using (SKData data = scaled.Encode(SKEncodedImageFormat.Jpeg, 90))
                {
                    return new MemoryStream(data.ToArray());
                }
            }
        }

        public bool Equals(Picture other)
        {
            return other != null && String.Equals(m_Path, other.m_Path, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Picture);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(m_Path);
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public sealed class PictureCollection : ReadOnlyCollection<Picture>
    {
        internal PictureCollection(List<Picture> pictures)
            : base(pictures)
        {
        }

        /// <summary>
        /// This stub always reports false because the collection has no Dispose. The XNA collection
        /// can be disposed, and then it reports true.
        /// </summary>
        public bool IsDisposed
        {
            get { return false; }
        }
    }

    public sealed class PictureAlbumCollection : ReadOnlyCollection<PictureAlbum>
    {
        internal PictureAlbumCollection(List<PictureAlbum> albums)
            : base(albums)
        {
        }

        public bool IsDisposed
        {
            get { return false; }
        }
    }
}

namespace Microsoft.Xna.Framework.Media.PhoneExtensions
{
    public static class MediaLibraryExtensions
    {
        /// <summary>
        /// The picture fitted to the phone's 480x800 screen, in the picture's own orientation.
        /// </summary>
        public static System.IO.Stream GetPreviewImage(this Picture picture)
        {
            return picture.Scaled(800, 480);
        }
    }
}
