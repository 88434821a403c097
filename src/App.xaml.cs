using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhotoBeamer.L10n;
using PhotoBeamer.Views;

namespace PhotoBeamer
{
    /// <summary>
    /// The phone's part of the app object: the frame that hosts the pages, the app's life cycle and
    /// the page helpers. The part that the rest of the app calls is in App.cs.
    /// </summary>
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }

        private bool m_PhoneApplicationInitialized = false;

        public App()
        {
            InitializeComponent();
            InitializePhoneApplication();
        }

        private static bool WelcomeAccepted
        {
            get { return IsolatedStorageSettings.ApplicationSettings.Contains(Welcome.ACCEPTED_WELCOME); }
        }

        // Nothing is uploaded before the user accepted the welcome; Welcome.Accept_Tap starts it.
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            if (WelcomeAccepted)
            {
                StartSyncing();
            }
        }

        // The connections were closed when the app went to the background.
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            WasActivated = true;
            if (ViewerBackend != null)
            {
                ViewerBackend.ReInitialize();
            }
            else if (WelcomeAccepted)
            {
                StartSyncing();
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            ShutdownConnections();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            ShutdownConnections();
        }

        private void InitializePhoneApplication()
        {
            if (m_PhoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.Navigating += RootFrame_Navigating;
            m_PhoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        /// <summary>
        /// Until the welcome is accepted every page leads to Welcome; IsWelcome lets that one
        /// through, so this does not loop.
        /// </summary>
        private void RootFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (!WelcomeAccepted && !PhotoBeamerNavigator.IsWelcome(e.Uri))
            {
                e.Cancel = true;
                PhotoBeamerNavigator.NavigateToWelcome();
            }
        }

        public void SetFlowDirection(PhoneApplicationPage page)
        {
            page.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
        }

        /// <summary>
        /// The application bar can't bind: its buttons and menu items name their AppResources
        /// entry in their Text, which is replaced by the entry's text.
        /// </summary>
        public void LocalizeApplicationBar(IApplicationBar applicationBar)
        {
            if (applicationBar == null)
                return;
            foreach (ApplicationBarIconButton button in applicationBar.Buttons)
                button.Text = AppResources.ResourceManager.GetString(button.Text) ?? button.Text;
            foreach (ApplicationBarMenuItem item in applicationBar.MenuItems)
                item.Text = AppResources.ResourceManager.GetString(item.Text) ?? item.Text;
        }

        /// <summary>
        /// Forgets that the welcome was accepted and a photo picked, so that the app starts as new.
        /// </summary>
        public static void ResetStartScreens()
        {
            IsolatedStorageSettings.ApplicationSettings.Remove(Welcome.ACCEPTED_WELCOME);
            IsolatedStorageSettings.ApplicationSettings.Remove(Welcome.PICKED_A_PHOTO);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
