using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace PhotoBeamer
{
    /// <summary>
    /// Shows a row item's picture as its thumbnail; the photo lists bind their images through it.
    /// </summary>
    public class ThumbnailConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IPicture picture = value as IPicture;
            if (picture == null)
                return null;
            BitmapImage thumbnail = new BitmapImage();
            thumbnail.SetSource(picture.GetThumbnail());
            return thumbnail;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
