/*
 * Fills the about window with the version and the app's base folder, and routes its buttons and
 * hyperlinks through Links to open web pages or that folder.
 */
using System.Windows;
using System.Windows.Navigation;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;

namespace DRALATO.BlobDrive.Views;

internal partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        txtVersion.Text = "Version " + Links.VersionDisplay;
        txtFolder.Text = AppPaths.Base;
    }

    private void Website_Click(object sender, RoutedEventArgs e) => Links.Open("https://www.publisher.example");
    private void Docs_Click(object sender, RoutedEventArgs e) => Links.Open("https://docs.publisher.example/blobdrive/");
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Links.OpenFolder(AppPaths.Base);

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Links.Open(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink's navigation goes no further than the Links.Open call.
        e.Handled = true;
    }
}
