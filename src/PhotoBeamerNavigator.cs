/*
 * Maps each app destination to a relative page URI and navigates the application's root frame to
 * it. Every public Navigate method builds its URL, sometimes by formatting one query value into a
 * template, and passes it to NavigateToURL. NavigateToURL queues the navigation on the UI
 * dispatcher, so callers on any thread can use it. IsWelcome lets callers recognise the welcome
 * page from a URI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PhotoBeamer.Views;

namespace PhotoBeamer
{
    public static class PhotoBeamerNavigator
    {
        private static readonly string URL_SCANNER = "/Views/QRScanner/Scanner.xaml";

        private static readonly string URL_PHOTO_CHOOSER = "/Views/PhotoChooser/PhotoChooser.xaml";

        private static readonly string URL_MAIN_PAGE = "/MainPage.xaml";

        private static readonly string URL_WELCOME = "/Views/Options/Welcome.xaml";

        private static readonly string URL_SETTINGS = "/Views/Options/OptionsBrowser.xaml?Item=Settings";

        private static readonly string URL_COPYRIGHT = "/Views/Options/Copyright.xaml";

        private static readonly string URL_ALBUM = "/Views/PhotoChooser/SelectFromAlbum.xaml?AlbumHash={0}";

        private static readonly string URL_IMAGEBROWSER_AFTER_BEAMING =
            "/Views/ImageBrowser/ImageBrowser.xaml?beamer_uri={0}";

        private static readonly string URL_IMAGEBROWSER_AFTER_PICTURE_SELECTION =
            "/Views/ImageBrowser/ImageBrowser.xaml?index={0}";

        public static void NavigateToQRScanner()
        {
            NavigateToURL(URL_SCANNER);
        }

        public static void NavigateToPhotoChooser()
        {
            NavigateToURL(URL_PHOTO_CHOOSER);
        }

        public static void NavigateToMainPage()
        {
            NavigateToURL(URL_MAIN_PAGE);
        }

        public static void NavigateToWelcome()
        {
            NavigateToURL(URL_WELCOME);
        }

        public static bool IsWelcome(Uri uri)
        {
            // This is a substring test, so a welcome URI that has a query string or a longer
            // prefix still matches; uri must not be null.
            return uri.ToString().Contains(URL_WELCOME);
        }

        public static void NavigateToSettings()
        {
            NavigateToURL(URL_SETTINGS);
        }

        public static void NavigateToCopyright()
        {
            NavigateToURL(URL_COPYRIGHT);
        }

        public static void NavigateToSelectFromAlbum(int albumHashCode)
        {
            // The number is written as the AlbumHash query value, so 42 gives
            // SelectFromAlbum.xaml?AlbumHash=42.
            NavigateToURL(String.Format(URL_ALBUM, albumHashCode));
        }

        public static void NavigateToImageBrowser(int pictureIndex)
        {
            // The index becomes the index query value, so 3 gives ImageBrowser.xaml?index=3.
            NavigateToURL(String.Format(URL_IMAGEBROWSER_AFTER_PICTURE_SELECTION, pictureIndex));
        }

        /// <summary>
        /// The code is escaped, so '&amp;' or '#' in it reach the page as part of beamer_uri.
        /// </summary>
        public static void NavigateToImageBrowserAfterScan(string qrCode)
        {
            // For example, the code a&b becomes a%26b, so the page reads one beamer_uri value
            // instead of a second parameter starting at b.
            NavigateToURL(String.Format(URL_IMAGEBROWSER_AFTER_BEAMING, Uri.EscapeDataString(qrCode)));
        }

        /// <summary>
        /// BeginInvoke returns at once and the frame navigates later, so the page has not changed
        /// yet when a Navigate method returns.
        /// </summary>
        private static void NavigateToURL(string url)
        {
            // Set page to change within UI thread
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                ((App) Application.Current).RootFrame.Navigate(new Uri(url, UriKind.Relative));
            });
        }
    }
}
