/*
 * Wraps the XNA media library's pictures, albums and collections behind the app's IPictureLibrary,
 * IPictureAlbum, IPicture and collection interfaces. Each getter that returns an album, picture or
 * collection builds a new wrapper around the XNA object on every call and caches nothing, so
 * equality and hash codes are passed through to the wrapped object. Collections are enumerated by
 * index through private enumerators that call the collection's own indexer. Built-in album names
 * near the top of the album tree are swapped for localized text when the album wrapper is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Media.PhoneExtensions;

namespace PhotoBeamer
{
	public class MediaLibraryPictureAlbum : IPictureAlbum
	{
		private readonly PictureAlbum m_PictureAlbum;
        /// <summary>
        /// Display name, fixed in the constructor; it is the XNA name unless one of the built-in
        /// names below matched.
        /// </summary>
        private string m_Name;

		public MediaLibraryPictureAlbum(PictureAlbum pictureAlbum)
		{
			m_PictureAlbum = pictureAlbum;
            m_Name = pictureAlbum.Name;
            // Names are localized only for the root album, a direct child of the root, or an album
            // whose grandparent has an empty name; an album called "Camera Roll" nested under a
            // named grandparent keeps its raw name.
            if (pictureAlbum.Parent == null || pictureAlbum.Parent.Parent == null ||
                pictureAlbum.Parent.Parent.Name == "")
            {
                // Matching is exact and case-sensitive, and any other name is left as the XNA
                // library reports it.
                if (m_Name == "Saved Pictures")
                {
                    m_Name = L10n.AppResources.NwwpPhotobeamerSavedPicturesText;
                }
                else if (m_Name == "Sample Pictures")
                {
                    m_Name = L10n.AppResources.NwwpPhotobeamerSamplePicturesText;
                }
                else if (m_Name == "Camera Roll")
                {
                    m_Name = L10n.AppResources.NwwpPhotobeamerCameraRollText;
                }
                else if (m_Name == "Favorite Pictures")
                {
                    m_Name = L10n.AppResources.NwwpPhotobeamerFavouritesText;
                }
            }

		}

		#region IPictureAlbum Members

		/// <summary>
		/// A new collection wrapper is returned on each access, so callers should not compare these
		/// by reference.
		/// </summary>
		public IPictureAlbumCollection Albums
		{
			get { return new MediaLibraryPictureAlbumCollection(m_PictureAlbum.Albums); }
		}

		public bool IsDisposed
		{
			get { return m_PictureAlbum.IsDisposed; }
		}

		public string Name
		{
			get { return m_Name; }
		}

		public IPictureAlbum Parent
		{
			// The root album has no parent.
			get { return m_PictureAlbum.Parent == null ? null : new MediaLibraryPictureAlbum(m_PictureAlbum.Parent); }
		}

		public IPictureCollection Pictures
		{
			get { return new MediaLibraryPictureCollection(m_PictureAlbum.Pictures); }
		}

		#endregion

		#region IEquatable<IPictureAlbum> Members

		/// <summary>
		/// False for null or for any other IPictureAlbum implementation; otherwise the wrapped XNA
		/// albums decide equality, and the localized name plays no part.
		/// </summary>
		public bool Equals(IPictureAlbum other)
		{
			return other is MediaLibraryPictureAlbum && m_PictureAlbum.Equals(((MediaLibraryPictureAlbum)other).m_PictureAlbum);
		}

		#endregion

		public override bool Equals(object other)
		{
			return other is MediaLibraryPictureAlbum && m_PictureAlbum.Equals(((MediaLibraryPictureAlbum)other).m_PictureAlbum);
		}

		#region IDisposable Members

		public void Dispose()
		{
			m_PictureAlbum.Dispose();
		}

		#endregion

		/// <summary>
		/// Passes through to the wrapped album so it agrees with both Equals overloads.
		/// </summary>
		public override int GetHashCode()
		{
		    return m_PictureAlbum.GetHashCode();
		}
		
		public override string ToString()
		{
			return m_PictureAlbum.ToString();
		}
	}

	public class MediaLibraryPictureAlbumCollection : IPictureAlbumCollection
	{
		private readonly PictureAlbumCollection m_PictureAlbumCollection;

		public MediaLibraryPictureAlbumCollection(PictureAlbumCollection pictureAlbumCollection)
		{
			m_PictureAlbumCollection = pictureAlbumCollection;
		}

		#region IPictureAlbumCollection Members

		public int Count
		{
			get { return m_PictureAlbumCollection.Count; }
		}

		public bool IsDisposed
		{
			get { return m_PictureAlbumCollection.IsDisposed; }
		}

		public IPictureAlbum this[int index]
		{
			// Each index read creates a new album wrapper, rerunning the name localization;
			// out-of-range indexes are left to the XNA collection.
			get { return new MediaLibraryPictureAlbum(m_PictureAlbumCollection[index]); }
		}

		#endregion

		#region IEnumerable<IPictureAlbum> Members

		public IEnumerator<IPictureAlbum> GetEnumerator()
		{
			return new PictureAlbumCollectionEnumerator(this);
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new PictureAlbumCollectionEnumerator(this);
		}

		#endregion

		/// <summary>
		/// Walks the collection by position rather than holding an XNA enumerator.
		/// </summary>
		private class PictureAlbumCollectionEnumerator : IEnumerator<IPictureAlbum>
		{
			private readonly MediaLibraryPictureAlbumCollection m_PictureAlbumCollection;
			/// <summary>
			/// -1 is the position before the first item, so Current must not be read until MoveNext
			/// has returned true.
			/// </summary>
			private int m_Current = -1;

			public PictureAlbumCollectionEnumerator(MediaLibraryPictureAlbumCollection pictureAlbumCollection)
			{
				m_PictureAlbumCollection = pictureAlbumCollection;
			}

			#region IEnumerator<IPictureAlbum> Members

			#region Current

			public IPictureAlbum Current
			{
				// Goes through the outer indexer, so every read of Current yields a new wrapper
				// for the same position.
				get { return m_PictureAlbumCollection[m_Current]; }
			}

			#endregion

			#region Dispose()

			public void Dispose()
			{
			}

			#endregion

			#endregion

			#region IEnumerator Members

			#region Current

			object System.Collections.IEnumerator.Current
			{
				get { return m_PictureAlbumCollection[m_Current]; }
			}

			#endregion

			#region MoveNext()

			/// <summary>
			/// Count is read on every call and the index never moves past it; with two albums the
			/// index goes -1 to 0 (true), 0 to 1 (true), 1 to 2 (false), and later calls stay at 2
			/// and keep returning false.
			/// </summary>
			public bool MoveNext()
			{
				if (m_Current < m_PictureAlbumCollection.Count)
				{
					m_Current++;
				}

				return m_Current < m_PictureAlbumCollection.Count;
			}

			#endregion

			#region Reset()

			/// <summary>
			/// Returns to the start position so the same enumerator can walk the collection again.
			/// </summary>
			public void Reset()
			{
				m_Current = -1;
			}

			#endregion

			#endregion
		}
	}

	public class MediaLibraryPicture : IPicture
	{
		private readonly Picture m_Picture;

		public MediaLibraryPicture(Picture picture)
		{
			m_Picture = picture;
		}

		#region IPicture Members

		public IPictureAlbum Album
		{
			// Builds a new album wrapper each time, so the name localization applies to the
			// picture's album too.
			get { return new MediaLibraryPictureAlbum(m_Picture.Album); }
		}

		public DateTime Date
		{
			get { return m_Picture.Date; }
		}

		public int Height
		{
			get { return m_Picture.Height; }
		}

		public bool IsDisposed
		{
			get { return m_Picture.IsDisposed; }
		}

		public string Name
		{
			get { return m_Picture.Name; }
		}

		public int Width
		{
			get { return m_Picture.Width; }
		}

		/// <summary>
		/// The stream is handed straight back and the wrapper keeps no reference to it, so closing
		/// it is up to the caller; the same holds for the thumbnail and preview streams.
		/// </summary>
		public Stream GetImage()
		{
			return m_Picture.GetImage();
		}

		public Stream GetThumbnail()
		{
			return m_Picture.GetThumbnail();
		}

		public Stream GetPreviewImage()
		{
			return m_Picture.GetPreviewImage();
		}

		#endregion

		#region IEquatable<IPicture> Members

		/// <summary>
		/// Equal only to another MediaLibraryPicture whose wrapped XNA picture is equal; null or
		/// other IPicture types give false.
		/// </summary>
		public bool Equals(IPicture other)
		{
			return other is MediaLibraryPicture && m_Picture.Equals(((MediaLibraryPicture)other).m_Picture);
		}

		#endregion

		public override bool Equals(object other)
		{
			return other is MediaLibraryPicture && m_Picture.Equals(((MediaLibraryPicture)other).m_Picture);
		}

		#region IDisposable Members

		public void Dispose()
		{
			m_Picture.Dispose();
		}

		#endregion

		public override string ToString()
		{
			return m_Picture.ToString();
		}

		/// <summary>
		/// Matches Equals by delegating to the wrapped picture.
		/// </summary>
		public override int GetHashCode()
		{
			return m_Picture.GetHashCode();
		}
	}

	public class MediaLibraryPictureCollection : IPictureCollection
	{
		private readonly PictureCollection m_PictureCollection;

		public MediaLibraryPictureCollection(PictureCollection pictureCollection)
		{
			m_PictureCollection = pictureCollection;
		}

		#region IPictureCollection Members

		public int Count
		{
			get { return m_PictureCollection.Count; }
		}

		public bool IsDisposed
		{
			get { return m_PictureCollection.IsDisposed; }
		}

		public IPicture this[int index]
		{
			// A new picture wrapper per read; index checking is left to the XNA collection.
			get { return new MediaLibraryPicture(m_PictureCollection[index]); }
		}

		#endregion

		#region IEnumerable<IPicture> Members

		public IEnumerator<IPicture> GetEnumerator()
		{
			return new PictureCollectionEnumerator(this);
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new PictureCollectionEnumerator(this);
		}

		#endregion

		private class PictureCollectionEnumerator : IEnumerator<IPicture>
		{
			private readonly MediaLibraryPictureCollection m_PictureCollection;
			private int m_Current = -1;

			public PictureCollectionEnumerator(MediaLibraryPictureCollection pictureCollection)
			{
				m_PictureCollection = pictureCollection;
			}

			#region IEnumerator<IPicture> Members

			#region Current

			public IPicture Current
			{
				get { return m_PictureCollection[m_Current]; }
			}

			#endregion

			#region Dispose()

			public void Dispose()
			{
			}

			#endregion

			#endregion

			#region IEnumerator Members

			#region Current

			object System.Collections.IEnumerator.Current
			{
				get { return m_PictureCollection[m_Current]; }
			}

			#endregion

			#region MoveNext()

			/// <summary>
			/// Same stepping as the album enumerator: the index stops at Count and the live Count
			/// is reread on each call.
			/// </summary>
			public bool MoveNext()
			{
				if (m_Current < m_PictureCollection.Count)
				{
					m_Current++;
				}

				return m_Current < m_PictureCollection.Count;
			}

			#endregion

			#region Reset()

			public void Reset()
			{
				m_Current = -1;
			}

			#endregion

			#endregion
		}
	}

	/// <summary>
	/// The phone's photo library behind IPictureLibrary.
	/// </summary>
	public class MediaLibraryPictureLibrary : IPictureLibrary
	{
		/// <summary>
		/// One XNA MediaLibrary per wrapper, created with the object; every collection and album
		/// handed out below is read from it, and Dispose releases it.
		/// </summary>
		private readonly MediaLibrary m_MediaLibrary = new MediaLibrary();

		public bool IsDisposed
		{
			get { return m_MediaLibrary.IsDisposed; }
		}

		public IPictureCollection Pictures
		{
			get { return new MediaLibraryPictureCollection(m_MediaLibrary.Pictures); }
		}

		/// <summary>
		/// The root album has no parent, so its wrapper's constructor runs the built-in name check
		/// on it.
		/// </summary>
		public IPictureAlbum RootPictureAlbum
		{
			get { return new MediaLibraryPictureAlbum(m_MediaLibrary.RootPictureAlbum); }
		}

		public IPictureCollection SavedPictures
		{
			get { return new MediaLibraryPictureCollection(m_MediaLibrary.SavedPictures); }
		}

		public void Dispose()
		{
			m_MediaLibrary.Dispose();
		}
	}

	/// <summary>
	/// Hands out a new library over the phone's photos each time.
	/// </summary>
	public class MediaLibraryPictureLibraryFactory : IPictureLibraryFactory
	{
		/// <summary>
		/// Each call opens a separate library instance, which the caller must dispose.
		/// </summary>
		public IPictureLibrary CreatePictureLibrary()
		{
			return new MediaLibraryPictureLibrary();
		}
	}
}
