using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using PhotoBeamer.Views;

namespace PhotoBeamer
{
    /// <summary>
    /// On the first start it explains the app and asks for a photo; once a photo was picked, it
    /// leads straight on to the photo chooser.
    /// </summary>
    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            ((App)Application.Current).SetFlowDirection(this);
            InitializeComponent();
            ((App)Application.Current).LocalizeApplicationBar(this.ApplicationBar);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (IsolatedStorageSettings.ApplicationSettings.Contains(Welcome.PICKED_A_PHOTO))
            {
                PhotoBeamerNavigator.NavigateToPhotoChooser();
            }
        }

        private void PickPhoto_Tap(object sender, GestureEventArgs e)
        {
            if (!IsolatedStorageSettings.ApplicationSettings.Contains(Welcome.PICKED_A_PHOTO))
            {
                // The stored value is empty; only the presence of the key is ever checked. Save
                // makes the flag last across restarts.
                IsolatedStorageSettings.ApplicationSettings.Add(Welcome.PICKED_A_PHOTO, "");
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            PhotoBeamerNavigator.NavigateToPhotoChooser();
        }

        private void Settings_Click(object sender, EventArgs e)
        {
            PhotoBeamerNavigator.NavigateToSettings();
        }

        private void Copyright_Click(object sender, EventArgs e)
        {
            PhotoBeamerNavigator.NavigateToCopyright();
        }
    }
}
