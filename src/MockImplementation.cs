using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace PhotoBeamer
{
	//
	// Partial Mock implementation for unit tests. Implements IPictureAlbum
	//
	public class MockPictureAlbum : IPictureAlbum
	{
		public MockPictureAlbum(IPictureAlbumCollection albums, String name, IPictureAlbum parent, IPictureCollection pictures)
		{
			this.Albums = albums;
			this.Name = name;
			this.Parent = parent;
			this.Pictures = pictures;
		}

		public IPictureAlbumCollection Albums { get; private set; }

		public bool IsDisposed { get; private set; }

		public String Name { get; private set; }

		public IPictureAlbum Parent { get; private set; }

		public IPictureCollection Pictures { get; private set; }

		public bool Equals(IPictureAlbum other)
		{
			// Reject if not correct type
			if (other as MockPictureAlbum == null)
				return false;

			// If the public fields are equal, so are the required objects
			if (!(((Albums == null) && (other.Albums == null))
			|| ((Albums != null) && (other.Albums != null) && (Albums.Equals(other.Albums)))))
				return false;
			// A null on one side only means unequal; the combined check below then treats two
			// nulls as equal.
			if ((Name == null) != (other.Name == null)) 
				return false;
			if (!(((Name == null) && (other.Name == null))
			|| ((Name != null) && (other.Name != null) && (Name.Equals(other.Name)))))
				return false;
			if ((Parent == null) != (other.Parent == null)) 
				return false;
			// Parent is compared with Equals, which compares the parent's parent and so on up to
			// the root.
			if (!(((Parent == null) && (other.Parent == null))
			|| ((Parent != null) && (other.Parent != null) && (Parent.Equals(other.Parent)))))
				return false;
			if ((Pictures == null) != (other.Pictures == null)) 
				return false;
			if (!(((Pictures == null) && (other.Pictures == null))
			|| ((Pictures != null) && (other.Pictures != null) && (Pictures.Equals(other.Pictures)))))
				return false;

			return true;
		}

		public void Dispose()
		{
			IsDisposed = true;
		}

		public override bool Equals(Object other)
		{
			if (other as MockPictureAlbum == null)
				return false;

			// The type check above ensures this overload never receives a non-mock album.
			return Equals(other as IPictureAlbum);
		}

		/// <summary>
		/// The hash depends on Name only, which Equals also compares, so albums that compare equal
		/// get the same hash.
		/// </summary>
		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public override String ToString()
		{
			return "MockPictureAlbum[" + Name + "]";
		}
	}

	//
	// Partial Mock implementation for unit tests. Implements IPictureAlbumCollection
	//
	public class MockPictureAlbumCollection : IPictureAlbumCollection
	{
		private readonly List<IPictureAlbum> m_PictureAlbums = new List<IPictureAlbum>();

		public MockPictureAlbumCollection()
		{
		}

		public void Add(IPictureAlbum picture)
		{
			m_PictureAlbums.Add(picture);
		}

		public void Remove(IPictureAlbum picture)
		{
			// Removes only the first matching item and does nothing if there is none.
			m_PictureAlbums.Remove(picture);
		}

		public void Clear()
		{
			m_PictureAlbums.Clear();
		}

		public int Count
		{
			get { return m_PictureAlbums.Count; }
		}

		/// <summary>
		/// Always false, even after Clear, since the collection has no Dispose.
		/// </summary>
		public bool IsDisposed
		{
			get { return false; }
		}

		/// <summary>
		/// An index outside 0 to Count minus 1 throws ArgumentOutOfRangeException from the list.
		/// </summary>
		public IPictureAlbum this[int index]
		{
			get { return m_PictureAlbums[index]; }
		}

		public IEnumerator<IPictureAlbum> GetEnumerator()
		{
			return m_PictureAlbums.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_PictureAlbums.GetEnumerator();
		}
	}

	//
	// Mock PictureLibraryFactory with everything returning null. Useful for testing the Factory and Library paths
	//
	public class MockPictureLibraryFactory_AllNull : IPictureLibraryFactory
	{
		public IPictureLibrary CreatePictureLibrary()
		{
			// Every member of the library is null, so each consumer path must cope with a null
			// collection and a null root.
			return new MockPictureLibrary(null, null, null);
		}
	}

	//
	// Mock PictureLibraryFactory with everything returning a empty IPictureCollection
	//
	public class MockPictureLibraryFactory_Empty : IPictureLibraryFactory
	{
		public IPictureLibrary CreatePictureLibrary()
		{
			// Collections are non-null but empty and the root album has null Albums and Pictures,
			// which exercises the empty case one level below the library.
			return new MockPictureLibrary(
				new MockPictureCollection(),
				new MockPictureAlbum(null, "Root", null, null),
				new MockPictureCollection()
				);
		}
	}

	//
	// Mock PictureLibraryFactory with one empty album. Main purpose is to make sure nothing is retrieved from the root album
	//
	public class MockPictureLibraryFactory_WithOneEmptyAlbum : IPictureLibraryFactory
	{
		public IPictureLibrary CreatePictureLibrary()
		{
			// Construct the album structure from the leaf to the root
			MockPictureAlbumCollection albumCollection = new MockPictureAlbumCollection();
			MockPictureCollection pictureCollectionRoot = new MockPictureCollection();
			// The root keeps its own empty picture collection so that code reading pictures from
			// the root finds zero items rather than null.
			MockPictureAlbum rootAlbum = new MockPictureAlbum(albumCollection, "Root", null, pictureCollectionRoot);
			albumCollection.Add(
				new MockPictureAlbum(
					new MockPictureAlbumCollection(),
					"Camera Roll",
					rootAlbum,
					new MockPictureCollection()
				)
			);

			// Pictures is empty even though an album exists, so library-wide and per-album paths
			// can be tested apart.
			return new MockPictureLibrary(new MockPictureCollection(), rootAlbum, new MockPictureCollection());
		}
	}

	//
	// Mock PictureLibraryFactory with one non-empty album. 
	//
	public class MockPictureLibraryFactory_WithOneAlbumWithOneImage : IPictureLibraryFactory
	{
		private readonly Boolean m_NullJpeg;
		private readonly Boolean m_BadJpeg;
		private int m_Width;
		private int m_Height;

		private int m_Color = unchecked((int)0xFF0000FF);

		public MockPictureLibraryFactory_WithOneAlbumWithOneImage(int width, int height, Boolean nullJpeg, Boolean badJpeg)
		{
			m_NullJpeg = nullJpeg;
			m_BadJpeg = badJpeg;
			m_Width = width;
			m_Height = height;
		}

		/// <summary>
		/// Thumbnail dimensions shared by every generated picture.
		/// </summary>
		private static readonly int THUMB_WIDTH = 96;
		private static readonly int THUMB_HEIGHT = 96;

		public IPictureLibrary CreatePictureLibrary()
		{
			// Construct the album structure from the leaf to the root

			// root album, is empty
			MockPictureAlbumCollection albumCollection = new MockPictureAlbumCollection();
			MockPictureCollection pictureCollectionRoot = new MockPictureCollection();
			MockPictureAlbum rootAlbum = new MockPictureAlbum(albumCollection, "Root", null, pictureCollectionRoot);

			// add one album underneath the root album
			MockPictureAlbumCollection albumCollection_1 = new MockPictureAlbumCollection();
			MockPictureCollection pictureCollection_1 = new MockPictureCollection();
			MockPictureAlbum album_1;	
			// The child album's Parent points to the root while the root's Albums holds the child,
			// so walking Parent and Albums forms a cycle.
			albumCollection.Add(album_1 = new MockPictureAlbum(albumCollection_1, "Camera Roll", rootAlbum, pictureCollection_1));

			MockPictureCollection pictureCollection_All = new MockPictureCollection();

			MockPicture pic;
			// With nullJpeg set, the album and the all-pictures collection both stay empty, even
			// though the album tree is still built.
			if (m_NullJpeg == false)
			{
				// add one red picture to the album and to the list of all pictures
				pic = createOneColorMockPicture(album_1, DateTime.Now, "Color_1" + m_Color, m_Width, m_Height, unchecked((int)0xFFFF0000));
				pictureCollection_All.Add(pic);
				pictureCollection_1.Add(pic);

				// add one bad Jpeg, or one picture in the configured color

				if (m_BadJpeg)
				{
					pic = createBadJpegMockPicture(album_1, DateTime.Now, "BadJpeg" , m_Width, m_Height);
					pictureCollection_All.Add(pic);
					pictureCollection_1.Add(pic);
				}
				else
				{
					pic = createOneColorMockPicture(album_1, DateTime.Now, "Color_" + m_Color, m_Width, m_Height, m_Color);
					pictureCollection_All.Add(pic);
					pictureCollection_1.Add(pic);
				}

				// add one green picture
				pic = createOneColorMockPicture(album_1, DateTime.Now, "Color_3" + m_Color, m_Width, m_Height, unchecked((int)0xFF00FF00));
				pictureCollection_All.Add(pic);
				pictureCollection_1.Add(pic);
			}

			// Saved pictures are always empty here; only Pictures and the album tree carry
			// content.
			return new MockPictureLibrary(pictureCollection_All, rootAlbum, new MockPictureCollection());
		}

		private Stream createOneColorJpegStream(int Width, int Height, int Color)
		{
			Stream imageStream = null;

			// create one color image
			WriteableBitmap bitmap = new WriteableBitmap(Width, Height);
			// Pixels is the bitmap's own buffer, so writing into it changes the bitmap that
			// SaveJpeg encodes afterwards.
			int[] pixels = bitmap.Pixels;

			// Every pixel gets the same value, so a 100 by 50 image fills 5000 entries.
			for (int i = 0, count = pixels.Length; i < count; i++)
			{
				// pixels must be in A RGB int format - 0xFFRGB where FF is the 100% oppacity and there are no transparency
				pixels[i] = Color;
			}

			imageStream = new System.IO.MemoryStream();

			// convert to jpeg - note the jpeg encode pads any data to a Jpeg MCU (extends it) and ignores it the reader
			// meaning the resulting size of the image will be at min 8x8 pixels
			bitmap.SaveJpeg(imageStream, Width, Height, 0, 80);
			// Rewind so that callers read the JPEG from its first byte instead of getting an empty
			// read at the end of the stream.
			imageStream.Seek(0, System.IO.SeekOrigin.Begin);
			
			return imageStream;
		}

		/// <summary>
		/// The thumbnail is always 96 by 96 no matter what width and height are passed, while the
		/// picture reports the requested width and height.
		/// </summary>
		private MockPicture createOneColorMockPicture(IPictureAlbum album, DateTime dateTime, string name, int width, int height, int Color)
		{
			// create one color image
			Stream imageStream = createOneColorJpegStream(width, height, Color);

			// create small thumbnails
			Stream thumbStream = createOneColorJpegStream(THUMB_WIDTH, THUMB_HEIGHT, Color);

			// create one picture
			MockPicture pic = new MockPicture(album, dateTime, width, height, name, imageStream, thumbStream);
			return pic;
		}

		private Stream createBadJpegStream()
		{
			Stream imageStream = new System.IO.MemoryStream();

			// stream with one 0xAB in it
			imageStream.WriteByte(0xAB);
			// Rewind so the single byte is readable; a one-byte stream has no valid JPEG header,
			// so any decoder given it must fail.
			imageStream.Seek(0, System.IO.SeekOrigin.Begin);

			return imageStream;
		}

		/// <summary>
		/// Width and height are only recorded on the picture; the streams hold one byte each
		/// whatever the sizes are.
		/// </summary>
		private MockPicture createBadJpegMockPicture(IPictureAlbum album, DateTime dateTime, string name, int width, int height)
		{
			// create one bad image
			Stream imageStream = createBadJpegStream();

			// create useless small thumbnails
			Stream thumbStream = createBadJpegStream();

			// create one picture
			MockPicture pic = new MockPicture(album, dateTime, width, height, name, imageStream, thumbStream);
			return pic;
		}
	}

	//
	// Partial Mock implementation for unit tests. Implements IPicture
	//
	public class MockPicture : IPicture, IEquatable<IPicture>
	{
		private readonly System.IO.Stream m_Image;
		private readonly System.IO.Stream m_Thumbnail;
		private readonly System.IO.Stream m_Preview;

		public MockPicture(IPictureAlbum album, DateTime date, int width, int height, String name, System.IO.Stream image, System.IO.Stream thumbNail, System.IO.Stream preview)
		{
			Album = album;
			Date = date;
			Width = width;
			Height = height;
			Name = name;
			m_Image = image;
			m_Thumbnail = thumbNail;
			m_Preview = preview;
		}

		/// <summary>
		/// With this overload the preview stream is null, so GetPreviewImage returns null.
		/// </summary>
		public MockPicture(IPictureAlbum album, DateTime date, int width, int height, String name, System.IO.Stream image, System.IO.Stream thumbNail)
			: this(album, date, width, height, name, image, thumbNail, null)
		{ }

		public IPictureAlbum Album { get; private set; }

		public DateTime Date { get; private set; }

		public int Height { get; private set; }

		public bool IsDisposed { get; private set; }

		public String Name { get; private set; }

		public int Width { get; private set; }

		public System.IO.Stream GetImage()
		{
			// The same stream instance is returned on every call, so a caller that reads it to the
			// end leaves it there for the next caller.
			return m_Image;
		}

		public System.IO.Stream GetThumbnail()
		{
			return m_Thumbnail;
		}

		public System.IO.Stream GetPreviewImage()
		{
			return m_Preview;
		}

		public bool Equals(IPicture other)
		{
			// Reject if not correct type
			MockPicture mock = other as MockPicture;
			// Equality needs a MockPicture because the stream fields are read from the mock
			// directly.
			if (mock == null)
				return false;

			// If the public fields are equal, so are the required objects
			if (!(((Album == null) && (other.Album == null))
			|| ((Album != null) && (other.Album != null) && (Album.Equals(other.Album)))))
				return false;
			if ((Date != other.Date)) return false;
			if (Height != other.Height) return false;
			// A disposed picture never equals an otherwise identical one that is not disposed.
			if (IsDisposed != other.IsDisposed) return false;
			if ((Name == null) != (other.Name == null))
				return false;
			if (!(((Name == null) && (other.Name == null))
			|| ((Name != null) && (other.Name != null) && (Name.Equals(other.Name)))))
				return false;
			if ((Width != other.Width)) return false;
			// Streams compare with Stream.Equals, which is reference equality, so two pictures are
			// equal only if they share the same stream objects.
			if ((m_Image == null) != (mock.m_Image == null)) return false;
			if (!(((m_Image == null) && (mock.m_Image == null))
			|| ((m_Image != null) && (mock.m_Image != null) && (m_Image.Equals(mock.m_Image)))))
				return false;
			if ((m_Thumbnail == null) != (mock.m_Thumbnail == null)) return false;
			if (!(((m_Thumbnail == null) && (mock.m_Thumbnail == null))
			|| ((m_Thumbnail != null) && (mock.m_Thumbnail != null) && (m_Thumbnail.Equals(mock.m_Thumbnail)))))
				return false;

			// The preview stream is not compared.
			return true;
		}

		/// <summary>
		/// Only sets the flag; the streams stay open and usable.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;
		}
	}

	//
	// Partial Mock implementation for unit tests. Implements IPictureCollection
	//
	public class MockPictureCollection : IPictureCollection
	{
		private readonly List<IPicture> m_Pictures = new List<IPicture>();

		public MockPictureCollection()
		{

		}

		public void Add(IPicture picture)
		{
			m_Pictures.Add(picture);
		}

		public void Remove(IPicture picture)
		{
			m_Pictures.Remove(picture);
		}

		public void Clear()
		{
			m_Pictures.Clear();
		}

		public int Count
		{
			get { return m_Pictures.Count; }
		}

		public bool IsDisposed
		{
			get { return false; }
		}

		public IPicture this[int index]
		{
			get { return m_Pictures[index]; }
		}

		public IEnumerator<IPicture> GetEnumerator()
		{
			return m_Pictures.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_Pictures.GetEnumerator();
		}
	}

	//
	// Partial Mock implementation for unit tests. Implements IPictureLibrary
	//
	public class MockPictureLibrary : IPictureLibrary
	{
		public bool IsDisposed { get; private set; }

		public IPictureCollection Pictures { get; private set; }

		public IPictureAlbum RootPictureAlbum { get; private set; }

		public IPictureCollection SavedPictures { get; private set; }

		public MockPictureLibrary(IPictureCollection pictures, IPictureAlbum rootPictureAlbum, IPictureCollection savedPictures)
		{
			Pictures = pictures;
			RootPictureAlbum = rootPictureAlbum;
			SavedPictures = savedPictures;
		}

		public void Dispose()
		{
			IsDisposed = true;
		}
	}
}
