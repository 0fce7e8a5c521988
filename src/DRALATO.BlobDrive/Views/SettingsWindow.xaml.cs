/*
 * Shows application settings over a deep copy of the config made by a JSON round trip, so the
 * caller's object is untouched until it reads Result after the dialog returns true.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;
using DRALATO.BlobDrive.Providers;

namespace DRALATO.BlobDrive.Views;

/// <summary>Application settings: sync interval, startup behaviour and the data folder.</summary>
internal partial class SettingsWindow : Window
{
    private readonly AppConfig _config;

    public SettingsWindow(AppConfig config)
    {
        InitializeComponent();

        // work on a copy so cancel leaves nothing behind
        _config = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(config, ConfigStore.Json), ConfigStore.Json)!;

        txtInterval.Text = _config.SyncIntervalMinutes.ToString();
        chkStartup.IsChecked = _config.StartWithWindows;
        chkUpdates.IsChecked = _config.CheckForUpdatesOnStartup;
        // The folder comes from AppPaths.Base rather than the config, and Save never writes it
        // back.
        txtFolder.Text = AppPaths.Base;
    }

    public AppConfig Result => _config;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed input must be a whole number from 1 to 1440: "90" passes, "0" or "1441" shows
        // the error and keeps the dialog open.
        if (!int.TryParse(txtInterval.Text.Trim(), out var minutes) || minutes is < 1 or > 1440)
        {
            txtError.Text = "Enter a number of minutes from 1 to 1440.";
            txtError.Visibility = Visibility.Visible;
            return;
        }

        _config.SyncIntervalMinutes = minutes;
        _config.StartWithWindows = chkStartup.IsChecked == true;
        _config.CheckForUpdatesOnStartup = chkUpdates.IsChecked == true;
        // Setting DialogResult closes the window; it is reached only after validation passes.
        DialogResult = true;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Links.OpenFolder(AppPaths.Base);
}
