/*
 * Page listing third-party licenses. It sets the app's flow direction first, loads its XAML, and
 * then fills each license paragraph through LocalizationHelper.
 */
using Microsoft.Phone.Controls;

namespace PhotoBeamer.Views
{
    public partial class Copyright : PhoneApplicationPage
    {
        public Copyright()
        {
            ((App)System.Windows.Application.Current).SetFlowDirection(this);
            InitializeComponent();
            // These paragraph fields exist only after InitializeComponent, so these calls must
            // stay below it.
            LocalizationHelper.GenerateParagraphContent(license_SimpleJson_paragraph);
            LocalizationHelper.GenerateParagraphContent(license_ZXing_paragraph);
            LocalizationHelper.GenerateParagraphContent(license_ZXingBarCode_paragraph);
            LocalizationHelper.GenerateParagraphContent(license_SLToolKit_paragraph);
        }
    }
}
