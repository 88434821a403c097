/*
 * Page whose only code sets the app's flow direction on it and then loads its XAML.
 */
using Microsoft.Phone.Controls;

namespace PhotoBeamer.Views
{
    public partial class SLToolKitLicense : PhoneApplicationPage
    {
        public SLToolKitLicense()
        {
            ((App)System.Windows.Application.Current).SetFlowDirection(this);
            InitializeComponent();
        }
    }
}
