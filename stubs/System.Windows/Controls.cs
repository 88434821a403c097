// Stand-ins for the Windows Phone 8 controls and data types that the app's compiled code uses:
// Image and ImageSource, and IValueConverter.
using System.Globalization;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Controls
{
    public class Image
    {
        public System.Windows.Media.ImageSource Source { get; set; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
