/*
 * Page that only sets the app's flow direction on itself and then loads its XAML.
 */
using Microsoft.Phone.Controls;

namespace PhotoBeamer.Views
{
    public partial class ZXIngLicense : PhoneApplicationPage
    {
        public ZXIngLicense()
        {
            ((App)System.Windows.Application.Current).SetFlowDirection(this);
            InitializeComponent();
        }
    }
}
