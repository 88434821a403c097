/*
 * Code-behind for the options page. On construction it writes the app version into the version
 * text's format string. When navigation passes Item=About, it selects the About pivot item.
 * Tapping delete removes the account through the app's ViewerBackend, resets the start screens,
 * confirms success, shuts down connections with forced invalidation and goes to the welcome
 * screen. A flag drops repeated taps while a delete is still under way. Having no network, or a
 * WebException, shows the cannot-connect message instead.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using PhotoBeamer.L10n;

namespace PhotoBeamer.Views
{
  public partial class OptionsBrowser
  {
    /// <summary>
    /// True only while Delete_Account_Tap is running, including across its awaited delete.
    /// </summary>
    bool m_IsDeletingHistory = false;

    public OptionsBrowser()
    {
      App app = Application.Current as App;
      app.SetFlowDirection(this);
      InitializeComponent();
      // Output app version
      about_Version.Text = String.Format(about_Version.Text, app.GetAppVersion());
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      base.OnNavigatedTo(e);

      // check if we started the app and where to open
      if (NavigationContext.QueryString.ContainsKey("Item"))
      {
        string strItem = NavigationContext.QueryString["Item"];
        // Any other Item value leaves the pivot on its default item.
        if (strItem.Equals("About"))
        {
          OptionsPivot.SelectedItem = AboutItem;
        }
      }
    }

    private async void Delete_Account_Tap(object sender, System.Windows.Input.GestureEventArgs e)
    {
      // A second tap during the awaited delete returns at once, so the account delete is not sent
      // twice.
      if (this.m_IsDeletingHistory)
      {
        return;
      }
      try
      {
        this.m_IsDeletingHistory = true;
        App app = Application.Current as App;
        if (app.ViewerBackend.IsNetworkAvailable)
        {
          await app.ViewerBackend.DeleteAccountAsync();
          // These steps run only after the delete succeeds: the screens are reset, then the user
          // confirms, then connections shut down before navigating to the welcome screen.
          App.ResetStartScreens();
          MessageBox.Show(AppResources.NwwpPhotobeamerOperationSuccessfulText, AppResources.NwwpPhotobeamerHistoryDeletedDialogTitleText, MessageBoxButton.OK);
          app.ShutdownConnections(forceUhiInvalidation:true);
          PhotoBeamerNavigator.NavigateToWelcome();
        }
        else
        {
          MessageBox.Show(AppResources.NwwpPhotobeamerFailedToConnectText, AppResources.NwwpPhotobeamerCannotConnectDialogTitleText, MessageBoxButton.OK);
        }
      }
      catch (System.Net.WebException)
      {
        MessageBox.Show(AppResources.NwwpPhotobeamerFailedToConnectText, AppResources.NwwpPhotobeamerCannotConnectDialogTitleText, MessageBoxButton.OK);
      }
      finally
      {
        // Cleared on every path, so a failed delete can be retried with another tap.
        this.m_IsDeletingHistory = false;
      }
    }
  }
}
