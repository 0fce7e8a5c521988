/*
 * Shows a first-run dialog that edits a private copy of the settings; Continue stores both
 * checkbox choices, marks first run complete and sets UserAccepted before closing.
 */
using DRALATO.BlobDrive.Core;
using System.Windows;
using DRALATO.BlobDrive.Helpers;

namespace DRALATO.BlobDrive.Views;

internal partial class FirstRunWindow : Window
{
private readonly AppConfig _config;
public FirstRunWindow(AppConfig config)
{
InitializeComponent();
// The JSON round trip with ConfigStore.Json makes a separate copy, so the caller's config stays
// unchanged and edits surface only through Result.
_config = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(System.Text.Json.JsonSerializer.Serialize(config, ConfigStore.Json), ConfigStore.Json)!;
txtFolder.Text = AppPaths.Base;
chkStartup.IsChecked = _config.StartWithWindows;
chkUpdates.IsChecked = _config.CheckForUpdatesOnStartup;
}
public bool UserAccepted { get; private set; }
public AppConfig Result => _config;
private void Continue_Click(object sender, RoutedEventArgs e)
{
_config.StartWithWindows = chkStartup.IsChecked == true;
_config.CheckForUpdatesOnStartup = chkUpdates.IsChecked == true;
_config.FirstRunComplete = true;
UserAccepted = true;
Close();
}
/// <summary>
/// Closing here leaves UserAccepted false.
/// </summary>
private void Exit_Click(object sender, RoutedEventArgs e) => Close();
private void Docs_Click(object sender, RoutedEventArgs e) => Links.Open("https://docs.contoso.example/blobdrive/");
}
