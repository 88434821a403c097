/*
 * Presents a picture library two ways: as album rows and as all pictures grouped by year and
 * month, and forwards selections as events. An AlbumList built from the root album supplies the
 * album rows, and its picture and album events are raised again with this view model as sender.
 * The grouped list is built lazily from the picture collection on first read of AllListbox.
 * SelectItemInAllList turns a tapped row item into a position counted across all the groups, so it
 * needs AllListbox to have been read first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace PhotoBeamer
{
 public class SelectPictureFromAlbumsAllViewModel : INotifyPropertyChanged
 {
  public event PropertyChangedEventHandler PropertyChanged;
  public event PictureSelectedEventHandler PictureSelected;
  public event AlbumSelectedEventHandler AlbumSelected;

  private AlbumList m_AlbumList;
  /// <summary>
  /// Stays null until AllListbox is read; it holds a deferred LINQ query, so grouping reruns on
  /// each enumeration.
  /// </summary>
  private IEnumerable m_GroupedAllPictures=null;
  private IPictureCollection m_AllPictures;
  private readonly int m_AlbumsPerRow, m_PicturesPerRow;

  public SelectPictureFromAlbumsAllViewModel(IPictureAlbum rootPictureAlbum, IPictureCollection allPictures, int numberOfAlbumsPerRow, int numberOfPicturesPerRow)
  {
   m_AlbumList=new AlbumList(rootPictureAlbum, numberOfAlbumsPerRow, numberOfPicturesPerRow, false);
   m_AllPictures=allPictures;
   m_AlbumsPerRow=numberOfAlbumsPerRow;
   m_PicturesPerRow=numberOfPicturesPerRow;
   m_AlbumList.PictureSelected+=new PictureSelectedEventHandler(AlbumList_PictureSelected);
   m_AlbumList.AlbumSelected+=new AlbumSelectedEventHandler(AlbumList_AlbumSelected);
  }

  private void AlbumList_AlbumSelected(object sender, AlbumSelectedEventArgs e)
  {
   if (AlbumSelected!=null) AlbumSelected(this, e);
  }

  private void AlbumList_PictureSelected(object sender, PictureSelectedEventArgs e)
  {
   if (PictureSelected!=null) PictureSelected(this, e);
  }

  public IList AlbumListbox
  {
   get {
    return m_AlbumList;
   }
  }

  public int AlbumCount { get { return m_AlbumList.Count; } }

  public string PageTitle
  {
   get {
    return m_AlbumList.Album.Name;
   }
  }

  public IEnumerable AllListbox
  {
   get {
    if (m_GroupedAllPictures==null && m_AllPictures!=null) {
     IEnumerable<IPicture> all=m_AllPictures.Cast<IPicture>();
     // Keys come from DateTitle, so string ordering matches month order within a year.
     m_GroupedAllPictures=all.GroupBy(picture=>DateTitle(picture))
      .OrderBy(grouping=>grouping.Key)
      .Select(grouping=>new ImageListGroup(grouping.Key, grouping, m_AlbumsPerRow, m_PicturesPerRow));
    }
    return m_GroupedAllPictures;
   }
  }

  public int AllCount { get { if (m_AllPictures==null) return 0; return m_AllPictures.Count; } }

  public bool SelectItem(object rowObject, int rowIndex)
  {
   if (m_AlbumList.SelectItem(rowObject, rowIndex)) {
    // PageTitle is read from the current album's name, so a selection accepted by the AlbumList
    // may change it.
    NotifyPropertyChanged("PageTitle");
    return true;
   }
   return false;
  }

  public bool SelectItemInAllList(object rowObject, int rowIndex)
  {
   if (PictureSelected!=null) {
    AlbumList.Row row=(AlbumList.Row)rowObject;
    AlbumList.RowItemForPicture item=(AlbumList.RowItemForPicture)row.RowItems[rowIndex];
    IPicture picture=item.Picture;
    int collectionIndex=item.CollectionIndex;
    string titleToFind=DateTitle(picture);
    // Sums the sizes of the groups before the match. With groups of 3 and 5 pictures and
    // CollectionIndex 2 in the second, the raised index is 3+2=5.
    int collectionOffset=0;
    foreach (ImageListGroup group in m_GroupedAllPictures) {
     if (titleToFind.Equals(group.Key)) {
      PictureSelected(this, new PictureSelectedEventArgs(m_AllPictures, picture, collectionOffset+collectionIndex));
      return true;
     }
     collectionOffset+=group.Pictures.Count;
    }
   }
   return false;
  }

  private string DateTitle(IPicture picture)
  {
   DateTime date=picture.Date;
   // The month is padded to two digits, so month 3 gives "03" and sorts before month 11.
   return Convert.ToString(date.Year)+'/'+Convert.ToString(picture.Date.Month).PadLeft(2, '0');
  }

  private void NotifyPropertyChanged(string property)
  {
   if (PropertyChanged!=null) PropertyChanged(this, new PropertyChangedEventArgs(property));
  }
 }
}
