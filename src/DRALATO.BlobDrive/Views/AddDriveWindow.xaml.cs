/*
 * Runs a three-step wizard that adds one drive: name and storage, connection test, then local
 * settings. It works on a deep copy of the passed configuration. The Editor control holds the
 * drive's fields, while ShowPage updates the step list, heading and visible editor sections.
 * Next_Click validates each page before moving on, and Finish writes the secrets, appends the
 * drive, validates and saves the copy. Then it sets DialogResult so the caller can read Result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using DRALATO.BlobDrive.Core;

namespace DRALATO.BlobDrive.Views;

internal partial class AddDriveWindow : Window
{
    private readonly AppConfig _config;
    private readonly SecretStore _secrets;

    /// <summary>
    /// One entry in the bound step list; property-change events let the list redraw its current and
    /// done state and its badge.
    /// </summary>
    private sealed class Step : INotifyPropertyChanged
    {
        public required int Number {
            get; init;
        }
        public required string Title {
            get; init;
        }
        public required string Summary {
            get; init;
        }
        private bool _current;
        private bool _done;
        public string Badge => _done ? "✓" : Number.ToString();
        public bool IsCurrent {
            get => _current; set
            {
                _current = value; Raise(); }
        }
        public bool IsDone {
            get => _done; set
            {
                // Badge depends on _done, so its change is raised too.
                _done = value; Raise(); Raise(nameof(Badge)); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));
    }

    private readonly List<Step> _steps =
    [
        new() { Number = 1, Title = "Name and storage", Summary = "Give the drive a name and choose where your files are stored." },
        new() { Number = 2, Title = "Connect", Summary = "Enter the connection details, then test. Next unlocks once the test passes." },
        new() { Number = 3, Title = "On this PC", Summary = "Choose where the drive appears and how much to keep on this PC. You can change the cache size later." },
    ];

    private int _page;

    public AddDriveWindow(AppConfig config, SecretStore secrets)
    {
        InitializeComponent();
        // Serialising and deserialising with ConfigStore.Json yields an independent copy, so the
        // added drive never touches the caller's object.
        _config = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(config, ConfigStore.Json), ConfigStore.Json)!;
        _secrets = secrets;

        Steps.ItemsSource = _steps;
        var name = "Photos";
        // Picks the first free default name, ignoring case: with "Photos" and "Photos 2" taken,
        // this gives "Photos 3".
        for (var n = 2; _config.Drives.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
        {
            name = $"Photos {n}";
        }
        // A new drive starts enabled, on provider "AzureBlob", with a 50 GB cache limit.
        Editor.Load(new DriveConfig { Name = name, Enabled = true, Provider = "AzureBlob", Azure = new AzureConfig(), CacheLimitGB = 50 }, secrets, isNew: true);
        // A change to the connection details or test result re-evaluates whether Next is enabled.
        Editor.ConnectionChanged += (_, _) => UpdateButtons();

        ShowPage(0);
    }

    public AppConfig Result => _config;

    internal void GoTo(int page) => ShowPage(page);

    private void ShowPage(int page)
    {
        // Clamping keeps Back and GoTo in range, e.g. page -1 becomes 0 and page 5 becomes 2.
        _page = Math.Clamp(page, 0, Count - 1);
        for (var i = 0; i < _steps.Count; i++)
        {
            _steps[i].IsCurrent = i == _page;
            // Steps before the current one show as done; later steps are neither current nor done.
            _steps[i].IsDone = i < _page;
        }

        var step = _steps[_page];
        StepHeading.Tag = step.Number.ToString();
        StepHeading.Content = step.Title;
        StepSummary.Text = step.Summary;
        Editor.ShowSections(_page == 0, _page == 1, _page == 2);
        if (_page == 2)
        {
            Editor.FollowNameForFolder();
        }

        // Any error from the previous page is hidden on every page change.
        boxError.Visibility = Visibility.Collapsed;
        btnBack.IsEnabled = _page > 0;
        btnNext.Content = _page == Count - 1 ? "Finish" : "Next";
        UpdateButtons();
    }

    private const int Count = 3;

    /// <summary>
    /// Next is disabled only on the connection page until the test passes; on other pages,
    /// validation happens on click.
    /// </summary>
    private void UpdateButtons() => btnNext.IsEnabled = _page != 1 || Editor.TestPassed;

    private void ShowError(string message)
    {
        txtError.Text = message;
        boxError.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowPage(_page - 1);
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page == 0)
        {
            var problem = Editor.ValidateName(_config.Drives);
            if (problem is not null) { ShowError(problem); return; }
            ShowPage(1);
        }
        else if (_page == 1)
        {
            // Checked here as well as by UpdateButtons before moving to the last page.
            if (!Editor.TestPassed) { ShowError("Test the connection first."); return; }
            ShowPage(2);
        }
        else
        {
            Finish();
        }
    }

    private void Finish()
    {
        // Local settings are checked against the existing drives before anything is written.
        var localProblem = Editor.ValidateLocal(_config.Drives);
        if (localProblem is not null) { ShowError(localProblem); return; }

        var (driveConfig, secretsToSave) = Editor.Build();
        // The saved drive is enabled whatever Build returned.
        driveConfig.Enabled = true;

        try
        {
            // Each secret is stored under the drive name and its account before the drive is added
            // to the configuration.
            foreach (var (account, key) in secretsToSave)
            {
                _secrets.Set(driveConfig.Name, account, key);
            }
            _config.Drives.Add(driveConfig);
            ConfigStore.Validate(_config);
            ConfigStore.Save(AppPaths.ConfigFile, _config);
        }
        catch (Exception ex)
        {
            // On any failure the drive is taken back out of the copy, so a retry does not add it
            // twice.
            _config.Drives.Remove(driveConfig);
            ShowError("Couldn't save the drive: " + ex.Message);
            return;
        }
        // Closes the dialog with success; Result then holds the saved configuration.
        DialogResult = true;
    }
}
