using System.Collections.Generic;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Providers;
using DRALATO.BlobDrive.Sync;

namespace DRALATO.BlobDrive;

/// <summary>
/// Owns the running drives: the sync root registration and the sync engine
/// for every enabled drive in the config.
/// </summary>
sealed class DriveHost : IDisposable
{
    /// <summary>
    /// Start, reload and dispose run one at a time, so a reload never overlaps another start or
    /// stop.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public IReadOnlyList<SyncEngine> Engines { get; private set; } = [];
    public IReadOnlyList<string>     Problems { get; private set; } = [];   // friendly reasons a drive didn't start
    /// <summary>The configuration that is live right now — what the window should show.</summary>
    public AppConfig Config { get; private set; }
    public SecretStore Secrets { get; }

    public DriveHost(AppConfig config, SecretStore secrets) { Config = config; Secrets = secrets; }

    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try { await StartCoreAsync(); }
        finally { _gate.Release(); }
    }

    /// <summary>Apply a changed configuration: all drives are stopped and started again.</summary>
    public async Task ReloadAsync(AppConfig config, IEnumerable<DriveConfig> removed)
    {
        await _gate.WaitAsync();
        try
        {
            // Engines stop before removed drives are detached, so none is still running on a
            // folder being detached.
            StopCore();

            foreach (var d in removed)          // these drives are no longer configured at all
                DriveCleanup.Detach(d);

            Config = config;
            StartupManager.Apply(config.StartWithWindows);
            await StartCoreAsync();
        }
        finally { _gate.Release(); }
    }

    private async Task StartCoreAsync()
    {
        var engines  = new List<SyncEngine>();
        var problems = new List<string>();
        // Disabled drives get neither an engine nor a problem entry.
        foreach (var drive in Config.Drives.Where(d => d.Enabled))
        {
            IStorageProvider? provider = null;
            try
            {
                // credentials are resolved here, so a failure is easy to explain
                provider = await ProviderFactory.CreateAsync(drive, Secrets.Get, CancellationToken.None);
                // Registered on every start, and before the engine starts.
                await SyncRootRegistrar.RegisterAsync(drive, drive.ResolveLocalPath());
                var engine = new SyncEngine(Config, drive, provider);
                engine.Start();
                engines.Add(engine);
            }
            catch (Exception ex)
            {
                // Only a provider whose engine never started is disposed here.
                provider?.Dispose();
                Log.Error($"Drive '{drive.Name}' failed to start", ex);
                // The message comes from the innermost exception, prefixed with the drive name.
                problems.Add($"{drive.Name}: {ex.GetBaseException().Message}");
                // keep going — one bad drive shouldn't take the others down
            }
        }
        // Both lists are published whole after the loop, so readers never see a half-built list.
        Engines  = engines;
        Problems = problems;
    }

    private void StopCore()
    {
        foreach (var engine in Engines)
        {
            try { engine.Dispose(); }
            catch (Exception ex) { Log.Error($"Stopping {engine.Name}", ex); }
        }
        Engines = [];   // so a failed reload can't leave anyone holding disposed drives
    }

    public void Dispose()
    {
        // A blocking wait, so disposal holds off until any start or reload in progress has
        // finished.
        _gate.Wait();
        try { StopCore(); }
        finally { _gate.Release(); }
    }
}
