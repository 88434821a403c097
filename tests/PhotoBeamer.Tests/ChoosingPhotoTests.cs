/*
 * Exercises the album-choosing view models against a real folder tree. Each test writes small JPEG
 * files under named subfolders, points the picture library at that folder through an environment
 * variable, and takes what it needs from the library before disposing it. The view model lays
 * albums and pictures out in rows, either opens a sub-album in place or hands it to the page, and
 * reports a chosen picture as its collection plus an index into it. Display names, month grouping
 * and the mapping from a row item to a picture index are all checked along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class ChoosingPhotoTests
    {
        private static IPictureLibrary LibraryOverFolder(string folder)
        {
            // The variable is process-wide and never reset, so it still names this folder after
            // the test ends.
            Environment.SetEnvironmentVariable("PHOTOBEAMER_PICTURES", folder);
            return new App().PictureLibraryFactory.CreatePictureLibrary();
        }

        /// <summary>
        /// Every item is cast to an album item, so this throws InvalidCastException on a row of
        /// pictures; it is only called on album rows.
        /// </summary>
        private static List<string> AlbumNames(AlbumList.Row row)
        {
            return row.RowItems.Cast<AlbumList.RowItemForAlbum>().Select(item => item.Album.Name).ToList();
        }

        [Fact]
        public void AnAlbumOpensInPlaceAndChoosingAPictureGivesItsCollectionAndIndex()
        {
            string folder = TestPictures.NewFolder();
            byte[] jpeg = TestPictures.Jpeg(40, 30, unchecked((int)0xFF336699));
            TestPictures.Write(folder, "Camera Roll/a.jpg", jpeg, DateTime.Now);
            TestPictures.Write(folder, "Favorite Pictures/b.jpg", jpeg, DateTime.Now);
            TestPictures.Write(folder, "Favorite Pictures/c.jpg", jpeg, DateTime.Now);
            // A file one folder deeper makes Trip a sub-album of Favorite Pictures, so Favorite
            // Pictures holds just two pictures of its own, b.jpg and c.jpg, and d.jpg is not among
            // them.
            TestPictures.Write(folder, "Favorite Pictures/Trip/d.jpg", jpeg, DateTime.Now);
            TestPictures.Write(folder, "Saved Pictures/e.jpg", jpeg, DateTime.Now);

            // As SelectFromAlbum does: the library is gone before the view model reads the album.
            IPictureAlbum root;
            using (IPictureLibrary library = LibraryOverFolder(folder))
            {
                root = library.RootPictureAlbum;
            }
            Assert.Null(root.Parent);
            var viewModel = new SelectPictureFromAlbumsViewModel(root, 2, 4);
            PictureSelectedEventArgs chosen = null;
            viewModel.PictureSelected += (sender, e) => chosen = e;

            var rows = viewModel.AlbumListbox.Cast<AlbumList.Row>().ToList();
            Assert.Equal(2, rows.Count);
            Assert.True(SelectPictureFromAlbumsViewModel.IsAlbumRow(rows[0]));
            // Favorite Pictures is shown as Favourites, and with the arguments 2 and 4 the three
            // top albums fill one row of two and one row of one.
            Assert.Equal(new[] { "Camera Roll", "Favourites" }, AlbumNames(rows[0]));
            Assert.Equal(new[] { "Saved Pictures" }, AlbumNames(rows[1]));
            Assert.False(viewModel.IsSubAlbum);

            // Item 1 of the first row is Favourites. True means the album opened inside this view
            // model, which now lists its sub-album row first and its picture rows after it.
            Assert.True(viewModel.SelectItem(rows[0], 1));
            Assert.True(viewModel.IsSubAlbum);
            Assert.Equal("Favourites", viewModel.PageTitle);
            rows = viewModel.AlbumListbox.Cast<AlbumList.Row>().ToList();
            Assert.Equal(new[] { "Trip" }, AlbumNames(rows[0]));
            Assert.True(SelectPictureFromAlbumsViewModel.IsPictureRow(rows[1]));

            // Choosing a picture opens nothing, so SelectItem gives false and raises
            // PictureSelected instead. Item 1 of the picture row is c.jpg, which is index 1 of the
            // two-picture collection b.jpg, c.jpg.
            Assert.False(viewModel.SelectItem(rows[1], 1));
            Assert.Equal("c.jpg", chosen.Picture.Name);
            Assert.Equal(1, chosen.PictureIndex);
            Assert.Equal(2, chosen.PictureCollection.Count);
            Assert.Equal(chosen.Picture, chosen.PictureCollection[chosen.PictureIndex]);

            // GoBack gives true while a sub-album is open and returns to the root, whose title is
            // empty; at the root there is nothing to go back to, so it gives false.
            Assert.True(viewModel.GoBack());
            Assert.False(viewModel.IsSubAlbum);
            Assert.Equal("", viewModel.PageTitle);
            Assert.False(viewModel.GoBack());
        }

        [Fact]
        public void AllPicturesAreGroupedByMonthAndAChoiceIndexesTheWholeList()
        {
            string folder = TestPictures.NewFolder();
            byte[] jpeg = TestPictures.Jpeg(40, 30, unchecked((int)0xFF996633));
            // The files are written out of date order, so both the groups and the pictures within
            // them are sorted by date: February holds 2.jpg and 3.jpg, and November holds 1.jpg
            // and 4.jpg.
            TestPictures.Write(folder, "Camera Roll/1.jpg", jpeg, new DateTime(2013, 11, 5));
            TestPictures.Write(folder, "Camera Roll/2.jpg", jpeg, new DateTime(2013, 2, 5));
            TestPictures.Write(folder, "Camera Roll/3.jpg", jpeg, new DateTime(2013, 2, 20));
            TestPictures.Write(folder, "Camera Roll/4.jpg", jpeg, new DateTime(2013, 11, 25));

            SelectPictureFromAlbumsAllViewModel viewModel;
            using (IPictureLibrary library = LibraryOverFolder(folder))
            {
                // As in the first test, the view model must keep working after the library is
                // disposed.
                viewModel = new SelectPictureFromAlbumsAllViewModel(library.RootPictureAlbum, library.Pictures, 2, 4);
            }
            PictureSelectedEventArgs chosen = null;
            IPictureAlbum openedAlbum = null;
            viewModel.PictureSelected += (sender, e) => chosen = e;
            viewModel.AlbumSelected += (sender, e) => openedAlbum = e.PictureAlbum;

            var groups = viewModel.AllListbox.Cast<ImageListGroup>().ToList();
            Assert.Equal(new[] { "2013/02", "2013/11" }, groups.Select(g => g.Key));
            Assert.Equal(new[] { "2.jpg", "3.jpg" }, groups[0].Pictures.Select(p => p.Name));

            // The second picture of November is the fourth of the whole list, after February's two.
            var novemberRow = groups[1].Items.Cast<AlbumList.Row>().Single();
            // November's row holds 1.jpg and then 4.jpg, in order of day, so item 1 is 4.jpg. The
            // collection handed on is all four pictures, not just that month's two.
            Assert.True(viewModel.SelectItemInAllList(novemberRow, 1));
            Assert.Equal("4.jpg", chosen.Picture.Name);
            Assert.Equal(3, chosen.PictureIndex);
            Assert.Equal(4, chosen.PictureCollection.Count);

            // Here an album is opened by the page, not in place.
            var albumRow = viewModel.AlbumListbox.Cast<AlbumList.Row>().First();
            // All four files are in Camera Roll, so it is the first album item; SelectItem gives
            // false, and the album arrives through AlbumSelected instead.
            Assert.False(viewModel.SelectItem(albumRow, 0));
            Assert.Equal("Camera Roll", openedAlbum.Name);
        }
    }
}
