/*
 * Shows the overall state, the drive list and an editor for the selected drive, and sends every
 * change to the running program through IAppHost. Refresh rebuilds the list from the host's config
 * and statuses, then ShowSelected reloads the editor only when the selected drive's name changes,
 * so status events don't wipe out what is being typed. Save, Remove and Settings edit or replace
 * the config, write config.json, and only then pass the result to the host. ApplyAsync then clears
 * _editing, so the next refresh loads the drive again as it was saved.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;
using DRALATO.BlobDrive.Sync;

namespace DRALATO.BlobDrive.Views;

/// <summary>
/// The program's window: the overall state, the drives and the one being edited, and the Tools
/// menu. It reaches the running program only through <see cref="IAppHost"/>.
/// </summary>
internal partial class MainWindow : Window
{
    private readonly IAppHost _host;
    /// <summary>
    /// True while Refresh replaces the list's items and selection, so Drives_SelectionChanged
    /// ignores those changes; Refresh calls ShowSelected itself once the list is settled.
    /// </summary>
    private bool _refreshing;
    /// <summary>The drive loaded into the editor, so a status refresh doesn't throw away what's being typed.</summary>
    private string? _editing;
    /// <summary>
    /// Set by the editor's ConnectionChanged event and cleared whenever a different drive is
    /// loaded; UpdateSave reads it to decide whether Save needs a passing test.
    /// </summary>
    private bool _connectionChanged;

    private sealed record DriveRow(string Name, string Summary);

    public MainWindow(IAppHost host)
    {
        InitializeComponent();
        _host = host;
        // Any host status change rebuilds the whole window while keeping the current selection.
        _host.StatusChanged += () => Refresh();
        Editor.ConnectionChanged += (_, _) =>
        {
            _connectionChanged = true;
            UpdateSave();
        };
        Refresh();
    }

    /// <summary>
    /// Matches names case-insensitively; a null name matches no drive and gives null.
    /// </summary>
    private DriveConfig? Drive(string? name) =>
        _host.Config.Drives.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void Refresh(string? select = null)
    {
        txtOverall.Text = _host.OverallStatus;
        txtOverall.Foreground = (Brush)FindResource(_host.NeedsAttention ? "DralatoDanger" : "DralatoText");
        btnPause.Content = _host.Paused ? "Resume syncing" : "Pause syncing";
        btnPause.IsEnabled = _host.Config.Drives.Count > 0;
        pnlUpdate.Visibility = _host.AvailableUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        // The text is set even when there is no update, but the panel above is then collapsed.
        txtUpdate.Text = $"Version {_host.AvailableUpdate} is available";

        // A drive the host has no status for shows "Not running" when enabled and "Off" when
        // disabled.
        var rows = _host.Config.Drives
            .Select(d => new DriveRow(d.Name, _host.StatusOf(d.Name)?.Summary ?? (d.Enabled ? "Not running" : "Off")))
            .ToList();
        // A name passed in wins over the current selection. If neither names a row, the first row
        // is chosen, or nothing when the list is empty.
        var name = select ?? (lstDrives.SelectedItem as DriveRow)?.Name;
        _refreshing = true;
        try
        {
            lstDrives.ItemsSource = rows;
            lstDrives.SelectedItem = rows.FirstOrDefault(r => r.Name == name) ?? rows.FirstOrDefault();
        }
        finally { _refreshing = false; }

        txtNoDrives.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowSelected();
    }

    private void Drives_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_refreshing) ShowSelected();
    }

    private void ShowSelected()
    {
        var drive = Drive((lstDrives.SelectedItem as DriveRow)?.Name);
        pnlDrive.Visibility = drive is null ? Visibility.Collapsed : Visibility.Visible;
        if (drive is null) { _editing = null; return; }

        // The editor is reloaded only for a different drive. Repeated refreshes of the same drive
        // update just the status text and buttons below.
        if (_editing != drive.Name)
        {
            _editing = drive.Name;
            _connectionChanged = false;
            Editor.Load(drive, _host.Secrets, isNew: false);
            Editor.ShowSections(drive: true, connection: true, local: true, showEnabledSwitch: true);
            txtError.Visibility = Visibility.Collapsed;
            UpdateSave();
        }

        var status = _host.StatusOf(drive.Name);
        // Sync now and Free up space need a status from the host, so a drive that isn't running
        // disables both.
        btnSync.IsEnabled = btnFreeUp.IsEnabled = status is not null;
        txtDriveStatus.Text = status is null ? (drive.Enabled ? "Not running" : "Off") : Describe(status);
    }

    private static string Describe(DriveStatus s)
    {
        var lines = new List<string>
        {
            s.Summary,
            $"{SyncEngine.FormatBytes(s.CachedBytes)} of {SyncEngine.FormatBytes(s.LimitBytes)} on this PC, {s.Files:N0} files",
        };
        // Lines are added only when they apply. A drive with 3 pending uploads and no sign-in
        // problem shows the summary, the cache line, "3 waiting to upload" and the last-sync line.
        if (s.PendingUploads > 0) lines.Add($"{s.PendingUploads:N0} waiting to upload");
        if (s.Dirty) lines.Add("Changes made on this PC haven't been uploaded yet");
        lines.Add(s.LastSync is { } last ? $"Last synced {last.ToLocalTime():g}" : "Not synced yet");
        // A needed sign-in takes the place of the last error, so only one of the two is shown.
        if (s.SignInNeeded) lines.Add("Sign-in needed: click Sign in and test connection below, then Save.");
        else if (s.LastError is not null) lines.Add("Problem: " + s.LastError);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Save stays as it was while the connection is as loaded; once it's changed, it waits for a passing test.</summary>
    private void UpdateSave() => btnSave.IsEnabled = !_connectionChanged || Editor.TestPassed;

    private void ShowError(string message)
    {
        txtError.Text = message;
        txtError.Foreground = (Brush)FindResource("DralatoDanger");
        txtError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A serialize and deserialize round trip with the store's options builds separate objects.
    /// Edits to the copy leave the host's config untouched until ApplyAsync hands the copy over.
    /// </summary>
    private static AppConfig Copy(AppConfig config) =>
        JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(config, ConfigStore.Json), ConfigStore.Json)!;

    private async Task ApplyAsync(AppConfig config, IReadOnlyList<DriveConfig> removed, string? select)
    {
        // The third argument is justAdded, which is false for a save, a removal or a settings
        // change.
        await _host.ApplyAsync(config, removed, false);
        _editing = null;   // load the drive again as it's now saved
        Refresh(select);
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _host.SetPaused(!_host.Paused, null);

    private async void Update_Click(object sender, RoutedEventArgs e) => await _host.CheckForUpdatesAsync();

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var add = new AddDriveWindow(_host.Config, _host.Secrets) { Owner = this };
        if (add.ShowDialog() != true) return;   // it has saved the config and secrets itself
        await _host.ApplyAsync(add.Result, [], justAdded: true);
        // The drive the dialog added is taken to be the last one in its result, and that drive is
        // selected.
        Refresh(add.Result.Drives[^1].Name);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is not { } editing) return;
        // The edited drive is left out of the comparison, so it isn't checked against its own
        // saved entry.
        var problem = Editor.ValidateLocal(_host.Config.Drives.Where(d => !d.Name.Equals(editing, StringComparison.OrdinalIgnoreCase)));
        if (problem is not null) { ShowError(problem); return; }

        var (drive, secrets) = Editor.Build();
        var copy = Copy(_host.Config);
        try
        {
            foreach (var (name, value) in secrets) _host.Secrets.Set(drive.Name, name, value);
            // The built drive replaces the entry with the same name. If no entry has that name,
            // FindIndex gives -1 and the indexer throws, which the catch below shows as an error.
            copy.Drives[copy.Drives.FindIndex(d => d.Name.Equals(drive.Name, StringComparison.OrdinalIgnoreCase))] = drive;
            ConfigStore.Validate(copy);
            ConfigStore.Save(AppPaths.ConfigFile, copy);
        }
        catch (Exception ex)
        {
            ShowError("Couldn't save the drive: " + ex.Message);
            return;
        }
        await ApplyAsync(copy, [], drive.Name);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Removes the drive loaded in the editor, not necessarily the row that is highlighted.
        if (Drive(_editing) is not { } drive) return;
        if (MessageBox.Show(
                $"Remove '{drive.Name}' from this PC?\n\nNothing is deleted from storage. Files whose content is on this PC stay in {drive.ResolveLocalPath()} as ordinary files.",
                Links.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        var copy = Copy(_host.Config);
        // Matches the name case-insensitively, as Validate treats names that differ only in case
        // as the same drive.
        copy.Drives.RemoveAll(d => d.Name.Equals(drive.Name, StringComparison.OrdinalIgnoreCase));
        try
        {
            // The config first: if it can't be saved, the drive stays and still has its secrets.
            ConfigStore.Save(AppPaths.ConfigFile, copy);
            _host.Secrets.RemoveDrive(drive.Name);
        }
        catch (Exception ex)
        {
            ShowError("Couldn't remove the drive: " + ex.Message);
            return;
        }
        // The removed drive is passed on separately, because the copy no longer contains it.
        await ApplyAsync(copy, [drive], null);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) { if (_editing is { } name) _host.OpenDriveFolder(name); }
    private void SyncNow_Click(object sender, RoutedEventArgs e) { if (_editing is { } name) _host.SyncNow(name); }
    private async void FreeUp_Click(object sender, RoutedEventArgs e) { if (_editing is { } name) await _host.FreeUpAsync(name); }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await _host.CheckForUpdatesAsync();
    private void Logs_Click(object sender, RoutedEventArgs e) => Links.OpenFolder(AppPaths.LogDir);

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var settings = new SettingsWindow(_host.Config) { Owner = this };
        if (settings.ShowDialog() != true) return;
        try { ConfigStore.Save(AppPaths.ConfigFile, settings.Result); }   // SettingsWindow saves nothing itself
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't save the settings: " + ex.Message, Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The settings result replaces the whole config, and after the refresh the same drive
        // stays selected if it still exists.
        await ApplyAsync(settings.Result, [], null);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();
    private void Quit_Click(object sender, RoutedEventArgs e) => _host.Quit(true);
}
