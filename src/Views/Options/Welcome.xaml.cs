using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace PhotoBeamer.Views
{
    public partial class Welcome : PhoneApplicationPage
    {
        public static string ACCEPTED_WELCOME = "ACCEPTED_WELCOME";

        public static string PICKED_A_PHOTO = "PICKED_A_PHOTO";

        public Welcome()
        {
            ((App)System.Windows.Application.Current).SetFlowDirection(this);
            InitializeComponent();
            LocalizationHelper.GenerateParagraphContent(startingApp_paragraph);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The count is taken once up front because each RemoveBackEntry shrinks the back
            // stack; this empties it so Back from here leaves the app.
            var numberOfBackEntries = NavigationService.BackStack.Count();
            for (var i = 0; i < numberOfBackEntries; i++)
                NavigationService.RemoveBackEntry();

            base.OnNavigatedTo(e);
        }

        private void Accept_Tap(object sender, GestureEventArgs e)
        {
            // Set, not added, so accepting again (Back to this page, or a double tap) keeps the
            // key; the stored value is empty because only the key's presence is used.
            System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings[ACCEPTED_WELCOME] = "";
            // Saving at once keeps the acceptance if the app is closed before its normal settings
            // save.
            System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();

            ((App)System.Windows.Application.Current).StartSyncing();

            // The navigation frame's back stack is unchanged here, so it still holds Welcome
            // behind the main page.
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }
    }
}
