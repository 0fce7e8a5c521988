/*
 * Shows a single notification-area icon for every configured drive, with a tooltip summarising
 * drive status, balloon messages when something goes wrong, and a context menu built from the
 * current engines. The constructor wires the mouse and balloon events. Refresh updates the tooltip
 * and then calls ReportProblems, which uses _notified to announce each engine's problem once until
 * it changes or clears. Notify stores an optional click action that the balloon-click handler
 * consumes and the close handler discards. Dispose hides the icon before releasing it, the menu
 * and the shared bold font.
 */
using System.Drawing;
using System.Windows.Forms;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Helpers;
using DRALATO.BlobDrive.Sync;

namespace DRALATO.BlobDrive;

/// <summary>The notification-area icon and its menu. One icon even when several drives are configured.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Maps an engine name to the last problem announced for it, either "signin" or the error text,
    /// so repeated refreshes stay silent; ResetNotified empties it so every current problem is
    /// announced again.
    /// </summary>
    private readonly Dictionary<string, string> _notified = [];
    /// <summary>
    /// Action for the balloon now showing; when null, a balloon click opens the main window.
    /// </summary>
    private Action? _balloonAction;
    /// <summary>
    /// Created lazily from the menu font on the first BuildMenu, shared by all bold items and
    /// released in Dispose.
    /// </summary>
    private Font? _bold;

    public TrayIcon(App app)
    {
        _app = app;
        // Rebuilding at each opening makes the menu show engine state as it is when the user opens
        // it.
        _menu.Opening += (_, _) => BuildMenu();
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "DRALATO BlobDrive",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _app.ShowMainWindow(); };
        _icon.BalloonTipClicked += (_, _) => (_balloonAction ?? _app.ShowMainWindow).Invoke();
        // Cleared when the balloon closes so its action can't fire after the balloon is gone.
        _icon.BalloonTipClosed += (_, _) => _balloonAction = null;
        BuildMenu();
        // Refresh passes startup: false, so the app-level problem summary is not shown from here.
        Refresh();
    }

    private static Icon LoadIcon()
    {
        // If you rename the icon file, update this resource name too.
        using var s = typeof(TrayIcon).Assembly.GetManifestResourceStream("DRALATO.BlobDrive.app.ico");
        // Falls back to the system application icon when the resource is missing; otherwise the
        // icon is loaded at the small-icon size.
        return s is null ? SystemIcons.Application : new Icon(s, SystemInformation.SmallIconSize);
    }

    /// <summary>Updates the tooltip when drives come online or go idle.</summary>
    public void Refresh()
    {
        var engines = _app.Engines;
        // With zero or one engine the tooltip is a single line with the overall status; with more,
        // it has one line per engine.
        var text = engines.Count <= 1
            ? "DRALATO BlobDrive - " + _app.OverallStatus
            : "DRALATO BlobDrive\n" + string.Join("\n", engines.Select(e => e.Name + ": " + e.Status.Summary));
        // Text longer than 63 characters becomes its first 62 plus an ellipsis, e.g. 80 characters
        // become 63.
        _icon.Text = text.Length <= 63 ? text : text[..62] + "…";
        ReportProblems(startup: false);
    }

    public void Notify(string title, string text, bool error = false, Action? onClick = null)
    {
        // Replaces any earlier action, so passing null makes a click open the main window.
        _balloonAction = onClick;
        // Errors use the warning icon rather than the error icon.
        _icon.ShowBalloonTip(8000, title, text, error ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    public void ResetNotified() => _notified.Clear();

    /// <summary>Tells the user about problems - at startup and whenever something new goes wrong.</summary>
    public void ReportProblems(bool startup)
    {
        foreach (var engine in _app.Engines)
        {
            var status = engine.Status;
            // A sign-in need takes precedence over LastError and is recorded as "signin", so
            // switching between an error and a sign-in need counts as a new problem.
            var problem = status.SignInNeeded ? "signin" : status.LastError;
            if (problem is null)
            {
                // Forgetting a cleared problem means the same problem is announced again if it
                // returns later.
                _notified.Remove(engine.Name);
            }
            else if (!_notified.TryGetValue(engine.Name, out var seen) || seen != problem)
            {
                // Reached only when nothing is recorded for this engine or the recorded problem
                // differs.
                _notified[engine.Name] = problem;
                if (status.SignInNeeded)
                {
                    Notify(engine.Name + ": sign-in needed", "Click here to open DRALATO BlobDrive and sign in again.", error: true);
                }
                else
                {
                    // Messages over 200 characters are cut to 199 plus an ellipsis.
                    Notify(engine.Name + ": problem syncing",
                        status.LastError.Length > 200 ? status.LastError[..199] + "…" : status.LastError,
                        error: true);
                }
            }
        }

        // Only at startup, and only when the app-level list is non-empty, are all its entries
        // shown in one balloon, one per line.
        if (startup && _app.Problems.Count > 0)
        {
            Notify("DRALATO BlobDrive", string.Join(Environment.NewLine, _app.Problems), error: true);
        }
    }

    private void BuildMenu()
    {
        // The menu is built anew at each opening: the old items go with their handles, and one bold font serves them all.
        var old = _menu.Items.Cast<ToolStripItem>().ToList();
        // Items are removed from the menu before they are disposed.
        _menu.Items.Clear();
        old.ForEach(item => item.Dispose());
        var bold = _bold ??= new Font(_menu.Font, FontStyle.Bold);

        foreach (var engine in _app.Engines)
        {
            var status = engine.Status;
            var name = engine.Name; // per-iteration copies, for the anonymous handlers below.
            _menu.Items.Add(new ToolStripMenuItem(status.Name + " - " + status.Summary) { Enabled = false, Font = bold });
            _menu.Items.Add(new ToolStripMenuItem($"   {SyncEngine.FormatBytes(status.CachedBytes)} of {SyncEngine.FormatBytes(status.LimitBytes)} on this PC") { Enabled = false });
            if (status.SignInNeeded)
            {
                // Offered only while this engine needs sign-in; it opens the main window.
                _menu.Items.Add("   Sign in…", null, (_, _) => _app.ShowMainWindow());
            }
            _menu.Items.Add("   Open folder", null, (_, _) => _app.OpenDriveFolder(name));
            _menu.Items.Add("   Sync now", null, (_, _) => _app.SyncNow(name));
            _menu.Items.Add("   Free up space now", null, async (_, _) => await _app.FreeUpAsync(name));
            _menu.Items.Add(new ToolStripSeparator());
        }

        // Pause and resume are offered only when at least one drive exists.
        if (_app.Engines.Count > 0)
        {
            if (_app.Paused)
            {
                _menu.Items.Add("Resume syncing", null, (_, _) => _app.SetPaused(false));
            }
            else
            {
                var pause = new ToolStripMenuItem("Pause syncing");
                pause.DropDownItems.Add("2 hours", null, (_, _) => _app.SetPaused(true, TimeSpan.FromHours(2)));
                pause.DropDownItems.Add("8 hours", null, (_, _) => _app.SetPaused(true, TimeSpan.FromHours(8)));
                pause.DropDownItems.Add("24 hours", null, (_, _) => _app.SetPaused(true, TimeSpan.FromHours(24)));
                pause.DropDownItems.Add("Until I resume", null, (_, _) => _app.SetPaused(true));
                _menu.Items.Add(pause);
            }
        }

        if (_app.AvailableUpdate is { } update)
        {
            // Shown only while an update version is known; clicking it runs CheckForUpdatesAsync.
            _menu.Items.Add(new ToolStripMenuItem($"Update to version {update}…", null, async (_, _) => await _app.CheckForUpdatesAsync()) { Font = bold });
        }

        _menu.Items.Add(new ToolStripMenuItem("Open DRALATO BlobDrive", null, (_, _) => _app.ShowMainWindow()) { Font = bold });
        _menu.Items.Add("Open the logs folder", null, (_, _) => Links.OpenFolder(AppPaths.LogDir));
        _menu.Items.Add(new ToolStripMenuItem("Version " + Links.VersionDisplay) { Enabled = false });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Quit DRALATO BlobDrive", null, (_, _) => _app.Quit(true));
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area before it is released.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _bold?.Dispose();
    }
}
