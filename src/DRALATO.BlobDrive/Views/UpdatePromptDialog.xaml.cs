using System.Windows;

namespace DRALATO.BlobDrive.Views;

/// <summary>
/// The "update available" prompt: "Update now", "Skip this version" or "Remind me later".
/// </summary>
internal partial class UpdatePromptDialog : Window
{
    /// <summary>
    /// Closing the window without a button leaves this at Later and DialogResult unset, so it reads
    /// as "Remind me later".
    /// </summary>
    public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

    /// <summary>True when "Don't check for updates" is ticked.</summary>
    public bool StopCheckingOnStartup => chkDontCheck.IsChecked == true;

    /// <summary>
    /// fromAutomaticCheck shows the "don't check on startup" box.
    /// </summary>
    public UpdatePromptDialog(string current, string latest, string notes, bool fromAutomaticCheck)
    {
        InitializeComponent();

        txtVersions.Text = $"You have {current}. Version {latest} is ready to install.";
        // Blank or whitespace-only notes fall back to the link. Other notes are shown trimmed.
        txtNotes.Text = string.IsNullOrWhiteSpace(notes)
            ? "See what's new at docs.vendor.example/blobdrive/whats-new."
            : notes.Trim();
        chkDontCheck.Visibility = fromAutomaticCheck ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Setting DialogResult closes the window. Skip and Later both return false, so callers must
    /// read Choice to tell them apart.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e) { Choice = UpdateChoice.UpdateNow; DialogResult = true; }
    private void Skip_Click(object sender, RoutedEventArgs e)   { Choice = UpdateChoice.SkipVersion; DialogResult = false; }
    private void Later_Click(object sender, RoutedEventArgs e)  { Choice = UpdateChoice.Later; DialogResult = false; }
}
