using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Providers;

namespace DRALATO.BlobDrive.Views;

/// <summary>
/// One drive's form, used both on the Drives page (one drive at a time) and in the
/// first-run assistant (as the Azure step). It owns the connection checking.
/// </summary>
internal partial class DriveEditor : UserControl
{
    private SecretStore? _secrets;
    private bool _isNew;
    private bool _loading;

    public DriveEditor()
    {
        InitializeComponent();
    }

    /// <summary>The form changed. Lets a caller disable its Save until they test the connection again.</summary>
    public event EventHandler? ConnectionChanged;

    private DriveConfig _original = new();
    private string? _testedSignature;

    /// <summary>
    /// True once the connection that's typed in the form has been tested and worked. Lets
    /// a caller require a test before Save is enabled, so nobody ships with the form blank.
    /// </summary>
    public bool TestPassed => _testedSignature is not null && _testedSignature == Signature();

    /// <summary>Fills the form from a drive. <paramref name="isNew"/> opens the drive up: it can be named and given a folder once, and never again.</summary>
    public void Load(DriveConfig drive, SecretStore? secrets, bool isNew)
    {
        // Setting Text and IsChecked below raises the change handlers. This flag keeps them from
        // reporting a change while the form is only being filled.
        _loading = true;
        try
        {
            _original = drive;
            _secrets = secrets;
            _isNew = isNew;
            // A test passed on the previous drive must not carry over to this one.
            _testedSignature = null;
            boxResult.Visibility = Visibility.Collapsed;

            txtName.Text = drive.Name;
            txtName.IsReadOnly = !isNew;
            hintName.Text = isNew
                ? "Shown in File Explorer, e.g. Photos or RAW Archive."
                : "Shown in File Explorer. It can't be changed once the drive is set up.";
            chkEnabled.IsChecked = drive.Enabled;

            int kind = KindOf(drive);
            rbAzure.IsChecked = kind == KindAzure;
            rbR2.IsChecked = kind == KindR2;
            rbAws.IsChecked = kind == KindAws;
            rbOther.IsChecked = kind == KindOther;

            txtAzUrl.Text = drive.Azure is { AccountUrl.Length: > 0 } az && !string.IsNullOrEmpty(az.Container)
                ? az.AccountUrl.TrimEnd('/') + "/" + az.Container
                : "";

            // Anything other than "Sas" counts as Entra, including a drive with no Azure section
            // at all.
            rbEntra.IsChecked = !string.Equals(drive.Azure?.Auth, "Sas", StringComparison.OrdinalIgnoreCase);
            rbSas.IsChecked = !rbEntra.IsChecked;
            txtTenant.Text = drive.Azure?.TenantId ?? "";
            // A stored secret is never shown; only the hint says it exists. Build adds a secret
            // only when one is typed, so leaving this blank keeps the stored one.
            pwdSas.Password = "";
            hintSas.Text = HasStored("sas") ? "Saved. Paste a new token or SAS URL only to replace it." : "The SAS token or full SAS URL, with read, list, write and create permissions.";

            txtEndpoint.Text = drive.S3?.ServiceUrl ?? "";
            txtRegion.Text = drive.S3?.Region ?? (kind == KindR2 ? "auto" : "eu-west-2");
            txtBucket.Text = drive.S3?.Bucket ?? "";
            txtKey.Text = drive.S3?.AccessKeyId ?? "";
            pwdSecret.Password = "";
            hintSecret.Text = HasStored("s3secret") ? "Saved. Type a new one only to replace it." : "Encrypted for your Windows account. Never written to the settings file or a log.";

            txtFolder.Text = drive.ResolveLocalPath();
            txtFolder.IsReadOnly = !isNew;
            btnBrowse.IsEnabled = isNew;
            hintFolder.Text = isNew
                ? "A new, empty folder outside OneDrive."
                : "Where this drive is on this PC. Remove and add the drive again to move it.";
            txtCache.Text = drive.CacheLimitGB.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            txtPrefix.Text = drive.Prefix.TrimEnd('/');
            chkUpload.IsChecked = drive.UploadLocalChanges;
        }
        finally
        {
            _loading = false;
        }

        UpdateVisibility();
    }

    /// <summary>
    /// Show or hide whole sections. The Drives page uses this (Drive, Connection and
    /// Local) and the first-run assistant shows its own copy of each section by hand.
    /// </summary>
    public void ShowSections(bool drive, bool connection, bool local, bool showEnabledSwitch = true)
    {
        grpDrive.Visibility = drive ? Visibility.Visible : Visibility.Collapsed;
        grpConnection.Visibility = connection ? Visibility.Visible : Visibility.Collapsed;
        grpLocal.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
        chkEnabled.Visibility = showEnabledSwitch ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// If no provider button is checked, the form is treated as Azure.
    /// </summary>
    private int Kind => rbR2.IsChecked == true ? KindR2 : rbAws.IsChecked == true ? KindAws : rbOther.IsChecked == true ? KindOther : KindAzure;

    private const int KindAzure = 0, KindR2 = 1, KindAws = 2, KindOther = 3;

    private static int KindOf(DriveConfig d)
    {
        // A drive marked "S3" with no S3 section opens as R2, and one with an S3 section but no
        // endpoint opens as AWS. Build never writes an endpoint for AWS, so an AWS drive reads
        // back as AWS.
        if (d.S3 is null && !string.Equals(d.Provider, "S3", StringComparison.OrdinalIgnoreCase)) return KindAzure;
        var endpoint = d.S3?.ServiceUrl ?? "";
        if (endpoint.Length == 0) return d.S3 is null ? KindR2 : KindAws; // no endpoint: S3 itself is R2 or AWS
        return endpoint.Contains("r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase) ? KindR2 : KindOther;
    }

    private void UpdateVisibility()
    {
        int kind = Kind;
        pnlAzure.Visibility = kind == KindAzure ? Visibility.Visible : Visibility.Collapsed;
        pnlS3.Visibility = kind == KindAzure ? Visibility.Collapsed : Visibility.Visible;

        bool aws = kind == KindAws;
        // The chained assignment hides the label and the panel together.
        lblEndpoint.Visibility = pnlEndpoint.Visibility = aws ? Visibility.Collapsed : Visibility.Visible;

        hintEndpoint.Text = kind == KindR2
            ? "https://ACCOUNT-ID.r2.cloudflarestorage.com (Cloudflare dashboard, R2, your bucket, Settings)."
            : "e.g. https://s3.eu-central-003.backblazeb2.com";
        hintRegion.Text = kind == KindR2 ? "auto for Cloudflare R2." : "e.g. eu-west-2.";

        bool sas = rbSas.IsChecked == true;
        lblSas.Visibility = pnlSas.Visibility = sas ? Visibility.Visible : Visibility.Collapsed;
        lblTenant.Visibility = pnlTenant.Visibility = sas ? Visibility.Collapsed : Visibility.Visible;

        btnTest.Content = kind == KindAzure && !sas ? "Sign in and test connection" : "Test connection";
    }

    private void Any_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        // While loading, only the layout follows the buttons. The region is not rewritten and no
        // change is reported.
        if (_loading) { UpdateVisibility(); return; }
        // Switching between Cloudflare R2's 'auto' and AWS's own region is what someone typing
        // into a fresh value would otherwise have to remember.
        int kind = Kind;
        // The region is replaced only when it is blank or still the other provider's default, so a
        // region the user typed survives a switch.
        if (kind == KindR2 && (string.IsNullOrWhiteSpace(txtRegion.Text) || txtRegion.Text == "eu-west-2")) txtRegion.Text = "auto";
        if (kind == KindAws && (string.IsNullOrWhiteSpace(txtRegion.Text) || txtRegion.Text == "auto")) txtRegion.Text = "eu-west-2";
        UpdateVisibility();
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Auth_Changed(object sender, RoutedEventArgs e)
    {
        UpdateVisibility();
        if (!_loading) ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AzUrl_LostFocus(object sender, RoutedEventArgs e)
    {
        var text = txtAzUrl.Text.Trim();

        // Someone pasting the whole SAS URL from the portal gets told that's the account URL,
        // so when there's a token in it, move it to the token box rather than reject the lot.
        int q = text.IndexOf('?');
        // A '?' at position 0 is not split, because there is no URL in front of it. The whole
        // pasted text, URL included, goes into the token box.
        if (q > 0)
        {
            pwdSas.Password = text;
            txtAzUrl.Text = text[..q];
            rbSas.IsChecked = true;
        }

        // If the URL can't be parsed, the text stays exactly as typed. ValidateConnection then
        // reports the missing container.
        if (AzureUrl.TryParseContainerUrl(txtAzUrl.Text, out var account, out var container, out var folder))
        {
            txtAzUrl.Text = account + "/" + container;
            // A folder from the URL fills the prefix only when it is empty, so it never overwrites
            // one.
            if (folder.Length > 0 && string.IsNullOrWhiteSpace(txtPrefix.Text)) txtPrefix.Text = folder;
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a new, empty folder for this drive",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(txtFolder.Text) ? txtFolder.Text : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) txtFolder.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Keeps the folder suggestion in step while a new drive is being named, so the user
    /// hasn't set one myself when they come to choose it.
    /// </summary>
    public void FollowNameForFolder()
    {
        // An existing drive's folder is fixed, so renaming it must not move the suggestion.
        if (!_isNew) return;
        var name = txtName.Text.Trim();
        // This is the same default that Build compares against, so a folder that follows the name
        // is saved as no override.
        if (name.Length > 0) txtFolder.Text = new DriveConfig { Name = name }.ResolveLocalPath();
    }

    private async void Test_Click(object sender, RoutedEventArgs e) => await TestAsync();

    /// <summary>The drive's name as typed, which isn't in <see cref="Build()"/> for one that already exists.</summary>
    public string DriveName => txtName.Text.Trim();

    public (DriveConfig Drive, Dictionary<string, string> Secrets) Build()
    {
        var drive = new DriveConfig
        {
            // A drive's name is fixed once it exists: the folder is derived from it, and the
            // credentials are stored against it. Anything else would orphan both.
            Name = _isNew ? txtName.Text.Trim() : _original.Name,
            Enabled = chkEnabled.IsChecked == true,
            Prefix = PathMapper.NormalisePrefix(txtPrefix.Text),
            UploadLocalChanges = chkUpload.IsChecked == true,
            CacheLimitGB = double.TryParse(txtCache.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var gb) ? gb : -1,
        };

        var typed = txtFolder.Text.Trim();
        // The path is stored only when it differs from the default derived from the name; null
        // means "use the default". For example, a folder typed as the default path with different
        // letter case is still saved as null.
        drive.LocalPath = typed.Length > 0 && !typed.Equals(new DriveConfig { Name = drive.Name }.ResolveLocalPath(), StringComparison.OrdinalIgnoreCase)
            ? typed
            : null;

        var secrets = new Dictionary<string, string>();
        int kind = Kind;

        if (kind == KindAzure)
        {
            drive.Provider = "AzureBlob";
            // ClientId isn't on the form, so it is carried over from the loaded drive.
            drive.Azure = new AzureConfig { Auth = rbSas.IsChecked == true ? "Sas" : "Entra", ClientId = _original.Azure?.ClientId };

            // If parsing fails, AccountUrl and Container stay unset, and ValidateConnection then
            // reports the empty container.
            if (AzureUrl.TryParseContainerUrl(txtAzUrl.Text, out var account, out var container, out _))
            {
                drive.Azure.AccountUrl = account;
                drive.Azure.Container = container;
            }

            if (!string.IsNullOrWhiteSpace(txtTenant.Text)) drive.Azure.TenantId = txtTenant.Text.Trim();
            // The token is kept only in SAS mode, and only when something was typed.
            if (rbSas.IsChecked == true && !string.IsNullOrWhiteSpace(pwdSas.Password)) secrets["sas"] = AzureUrl.NormaliseSas(pwdSas.Password, drive.Azure.AccountUrl + "/" + drive.Azure.Container);
        }
        else
        {
            drive.Provider = "S3";
            drive.S3 = new S3Config
            {
                // AWS's own endpoint is built from the region rather than typed here, so
                // there's nothing for someone to get wrong. R2 and everything else still
                // take one.
                ServiceUrl = kind == KindAws || string.IsNullOrWhiteSpace(txtEndpoint.Text) ? null : txtEndpoint.Text.Trim().TrimEnd('/'),
                Region = string.IsNullOrWhiteSpace(txtRegion.Text) ? (kind == KindR2 ? "auto" : "us-east-1") : txtRegion.Text.Trim(),
                Bucket = txtBucket.Text.Trim(),
                AccessKeyId = txtKey.Text.Trim(),
                ForcePathStyle = kind != KindAws, // AWS dropped path-style for anything but FIPS, so it stays off there
            };
            if (!string.IsNullOrWhiteSpace(pwdSecret.Password)) secrets["s3secret"] = pwdSecret.Password.Trim();
        }

        return (drive, secrets);
    }

    private bool HasStored(string name)
    {
        // A new drive has nothing stored under its name yet. Any failure reading the store counts
        // as nothing stored.
        if (_isNew || _secrets is null) return false;
        try { return !string.IsNullOrEmpty(_secrets.Get(_original.Name, name)); }
        catch { return false; }
    }

    /// <summary>Says whether the name is usable. A null result means it's fine.</summary>
    public string? ValidateName(IEnumerable<DriveConfig> others)
    {
        var name = txtName.Text.Trim();
        // An empty name fails with the same message as a bad character.
        if (name.Length == 0 || name.Any(c => !(char.IsLetterOrDigit(c) || c is ' ' or '-' or '_')))
            return "The name can only use letters, numbers, spaces, - and _.";
        // The match ignores case. If others includes this drive, its own name matches and is
        // reported as taken.
        if (others.Any(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return $"There's already a drive called '{name}'.";
        return null;
    }

    /// <summary>
    /// Checks the connection part only. The assistant pairs this with its own name check, so
    /// the user isn't told their account URL is wrong while they're still reading step 1.
    /// </summary>
    public string? ValidateConnection()
    {
        // Validation runs on Build's output, so the same defaults and parsing apply as when
        // saving.
        var (drive, secrets) = Build();

        if (drive.Azure is { } az)
        {
            if (string.IsNullOrEmpty(az.Container)) return "Enter the container URL, e.g. https://mystorage.blob.core.windows.net/photos";
            if (az.Auth == "Sas" && !(secrets.ContainsKey("sas") || HasStored("sas"))) return "Paste the SAS token, or choose Microsoft sign-in.";
        }
        else if (drive.S3 is { } s3)
        {
            if (Kind != KindAws && s3.ServiceUrl is null) return "Enter the endpoint URL.";
            if (s3.ServiceUrl is not null && !Uri.TryCreate(s3.ServiceUrl, UriKind.Absolute, out _)) return "The endpoint isn't a valid URL.";
            if (string.IsNullOrEmpty(s3.Bucket)) return "Enter the bucket name.";
            if (string.IsNullOrEmpty(s3.AccessKeyId)) return "Enter the access key ID.";
            if (!(secrets.ContainsKey("s3secret") || HasStored("s3secret"))) return "Enter the secret access key.";
        }
        return null;
    }

    /// <summary>The folder side of the check, for the pages that show it.</summary>
    public string? ValidateLocal(IEnumerable<DriveConfig> others)
    {
        var (drive, _) = Build();
        if (drive.CacheLimitGB < 1) return "Enter a cache size of at least 1 GB.";

        var folder = drive.ResolveLocalPath();
        if (!Path.IsPathFullyQualified(folder)) return "Choose a full folder path, e.g. C:\\Users\\you\\Photos Cloud.";
        if (InsideOneDrive(folder)) return "Choose a folder outside OneDrive. Two sync apps on one folder will fight.";
        // Only a new drive must start empty; an existing drive's folder is expected to hold files.
        if (_isNew && Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()) return "Choose a new or empty folder. Anything already in it would be uploaded.";
        foreach (var o in others)
        {
            var other = o.ResolveLocalPath();
            // Checking both ways catches nesting in either direction. For example, C:\A and C:\A\B
            // overlap whichever one is passed first.
            if (IsSameOrInside(folder, other) || IsSameOrInside(other, folder)) return $"This folder overlaps with the drive '{o.Name}'.";
        }
        return null;
    }

    /// <summary>What the form holds right now, so a test can tell whether it has changed since.</summary>
    private string Signature() => string.Join("|", txtName.Text.Trim(), Kind, txtAzUrl.Text.Trim(), rbSas.IsChecked, txtTenant.Text.Trim(), pwdSas.Password, txtEndpoint.Text.Trim(), txtRegion.Text.Trim(), txtBucket.Text.Trim(), txtKey.Text.Trim(), pwdSecret.Password);

    /// <summary>
    /// Opens the connection once and turns <see cref="StorageException"/> into something a
    /// person can act on. Shared: the user checks their details before saving, and the
    /// first-run assistant checks again before it lets them finish.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TestAsync()
    {
        var problem = ValidateConnection();
        if (problem is not null) { ShowResult(false, problem); return false; }

        var (drive, secrets) = Build();

        // A drive that doesn't exist yet carries no secrets, so look them up by the name being typed.
        if (_isNew) drive.Name = txtName.Text.Trim();

        // The signature is taken before anything is awaited. An edit made while the test runs then
        // leaves TestPassed false.
        var signature = Signature();
        // Secrets typed in the form take priority. Stored ones are looked up only for a drive that
        // already exists.
        var getSecret = new Func<string, string, string?>((driveName, name) => secrets.TryGetValue(name, out var v) ? v : (!_isNew && _secrets is not null ? _secrets.Get(driveName, name) : null));
        var window = Window.GetWindow(this);
        // The handle is IntPtr.Zero when the control isn't hosted in a window.
        var owner = window is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(window).Handle;

        // The button stays disabled until the finally block, so two tests can't overlap.
        btnTest.IsEnabled = false;
        ShowResult(null, drive.Azure?.Auth == "Entra" ? "Signing in… choose your account if Windows asks." : "Connecting…");

        try
        {
            // A single three-minute limit covers both the sign-in and the first listing.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            using var provider = await ProviderFactory.CreateAsync(drive, getSecret, cts.Token, owner);

            var any = false;
            // One entry is enough to prove that listing works, so the loop stops at the first one.
            await foreach (var item in provider.ListAsync(drive.Prefix, cts.Token))
            {
                any = true;
                break;
            }

            // Recorded only now, after everything has worked: a token that won't sign in, or a
            // list that doesn't, leaves the saved connection broken, so the gate has to hold.
            _testedSignature = signature;

            ShowResult(true, any
                ? "Connected to " + provider.Description + ". Files found."
                : "Connected to " + provider.Description + ". It's empty so far (or the folder in storage is wrong).");
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            // A failed test clears any earlier pass, even if the form hasn't changed since.
            _testedSignature = null;
            ShowResult(false, Friendly(ex));
            return false;
        }
        finally
        {
            btnTest.IsEnabled = true;
        }
    }

    private void ShowResult(bool? ok, string text)
    {
        boxResult.Visibility = Visibility.Visible;
        txtResult.Text = (ok == true ? "✓  " : ok == false ? "✗  " : "") + text;
        txtResult.Foreground = (System.Windows.Media.Brush)FindResource(ok == true ? "DralatoOk" : ok == false ? "DralatoDanger" : "DralatoText");
        boxResult.Background = (System.Windows.Media.Brush)FindResource(ok == false ? "DralatoWarnBg" : ok == true ? "DralatoOkBg" : "DralatoBgSoft");
    }

    private static string Friendly(Exception ex)
    {
        // Only the innermost exception's message is matched.
        var message = ex.GetBaseException().Message;
        // The checks run in order, so a message carrying a specific Azure code gets that advice
        // before the general "403" case. The S3 codes and "403" are matched with case.
        return message.Contains("AuthorizationPermissionMismatch", StringComparison.OrdinalIgnoreCase)
            ? "Signed in, but your account can't read this container. Give it the Storage Blob Data Contributor role (it can take a few minutes to apply), then test again."
            : message.Contains("AuthorizationFailure", StringComparison.OrdinalIgnoreCase)
                ? "The storage account's firewall blocked this PC. Check Networking, Public network access. " + message
                : message.Contains("SignatureDoesNotMatch") || message.Contains("InvalidAccessKeyId") || message.Contains("403")
                ? "Access denied. Check the keys or the SAS permissions. " + message
                : message.Contains("No such host", StringComparison.OrdinalIgnoreCase) || message.Contains("name resolution", StringComparison.OrdinalIgnoreCase)
                    ? "Can't reach that address. Check the URL or endpoint. " + message
                    : message;
    }

    private static bool InsideOneDrive(string path)
    {
        // Environment variables that aren't set are skipped.
        foreach (var v in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var od = Environment.GetEnvironmentVariable(v);
            if (!string.IsNullOrEmpty(od) && IsSameOrInside(path, od)) return true;
        }
        return false;
    }

    private static bool IsSameOrInside(string path, string folder)
    {
        // The trailing backslash stops C:\Photo from counting as a parent of C:\Photos, because
        // "C:\Photo\" is not a prefix of "C:\Photos\".
        var p = Path.GetFullPath(path).TrimEnd('\\') + "\\";
        var f = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }
}
