/*
 * Picks the album-row template or the picture-row template using the view model's row checks,
 * album first, and otherwise falls back to the base's null.
 */
using System.Windows;

namespace PhotoBeamer {
	public class RowTemplateSelector : DataTemplateSelector {
		public DataTemplate AlbumsRow { get; set; }
		public DataTemplate PicturesRow { get; set; }
		
		public override DataTemplate SelectTemplate(object item, DependencyObject container) {
			if (SelectPictureFromAlbumsViewModel.IsAlbumRow(item)) {
				return AlbumsRow;
			}
			
			if (SelectPictureFromAlbumsViewModel.IsPictureRow(item)) {
				return PicturesRow;
			}
			
			return base.SelectTemplate(item, container);
		}
	}
}
