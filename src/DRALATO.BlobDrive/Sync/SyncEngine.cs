using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Interop;

namespace DRALATO.BlobDrive.Sync;

/// <summary>
/// Files On-Demand for one drive: serves the kernel's fetches from storage, keeps the placeholders
/// in step with the listing, uploads what changed here, and keeps the cache under its limit.
/// </summary>
internal sealed class SyncEngine : IDisposable
{
    /// <summary>CfExecute takes offsets and lengths in multiples of 4 KiB, except a transfer that ends at the file's end.</summary>
    private const int Alignment = 4096;
    /// <summary>
    /// 4 MiB, a multiple of Alignment, so every chunk but the last ends on a block boundary.
    /// </summary>
    private const int ChunkSize = 1024 * Alignment;

    // Explorer's desktop.ini and Thumbs.db are hidden system files: not the user's to upload.
    private static readonly EnumerationOptions ScanOptions = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };

    private readonly AppConfig _config;
    private readonly DriveConfig _drive;
    private readonly IStorageProvider _provider;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Maximum count 1: any number of wake requests collapse into one pending pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    // By the whole request: one open file can have several ranges in flight under one transfer key.
    private readonly ConcurrentDictionary<Fetch, CancellationTokenSource> _fetches = new();
    /// <summary>
    /// Guards the status fields below. Status reads them all under it for a consistent snapshot.
    /// </summary>
    private readonly object _gate = new();

    private long _cachedBytes;
    private int _files;
    private int _pendingUploads;
    private DateTime? _lastSync;
    private string? _lastError;
    private bool _signInNeeded;
    private bool _busy;
    private bool _paused;
    private bool _dirty;

    /// <summary>
    /// Keeps the engine reachable through the callback context until FreeCallbacks.
    /// </summary>
    private GCHandle _self;
    /// <summary>
    /// Native memory, so the array never moves while the connection may read it. It is freed only
    /// after disconnecting.
    /// </summary>
    private unsafe CF_CALLBACK_REGISTRATION* _callbacks;
    private long _connectionKey;
    private bool _connected;
    private FileSystemWatcher? _watcher;
    private Timer? _settle;
    private Task? _loop;

    public SyncEngine(AppConfig config, DriveConfig drive, IStorageProvider provider)
    {
        _config = config;
        _drive = drive;
        _provider = provider;
        Root = drive.ResolveLocalPath();
    }

    public string Name => _drive.Name;
    public string Root { get; }
    private long LimitBytes => (long)(_drive.CacheLimitGB * 1024 * 1024 * 1024);

    /// <summary>Raised on any thread.</summary>
    public event Action<SyncEngine>? StatusChanged;

    public DriveStatus Status
    {
        get
        {
            lock (_gate)
                return new DriveStatus(Name, Root, _cachedBytes, LimitBytes, _files, _pendingUploads, _lastSync, _lastError,
                    _signInNeeded, _busy, _paused, _dirty);
        }
    }

    /// <summary>Stops passes and uploads; changes wait until it's cleared. Files still open while paused.</summary>
    public bool Paused
    {
        get { lock (_gate) return _paused; }
        set
        {
            lock (_gate) _paused = value;
            RaiseStatus();
            // Unpausing starts a pass at once so held-back changes go out.
            if (!value) RequestSync();
        }
    }

    public void Start()
    {
        // Connected before the watcher and the loop start. If Connect throws, neither starts.
        Connect();
        if (_drive.UploadLocalChanges)
        {
            // Created unarmed. OnLocalChange arms it, and every change pushes it back, so a burst
            // of writes yields one pass.
            _settle = new Timer(_ => RequestSync());
            _watcher = new FileSystemWatcher(Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            _watcher.Created += OnLocalChange;
            _watcher.Changed += OnLocalChange;
            _watcher.Renamed += OnLocalChange;
            _watcher.EnableRaisingEvents = true;
        }
        // The first pass runs immediately.
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public void RequestSync()
    {
        // The count check keeps the semaphore at one. A race between check and Release, or a
        // release after Dispose, is caught.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException) { /* a pass is already due */ }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await SyncPassAsync(ct);
            // Waits one interval or until RequestSync. A setting of zero or below becomes one
            // minute.
            try { await _wake.WaitAsync(TimeSpan.FromMinutes(Math.Max(1, _config.SyncIntervalMinutes)), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    // ---- the connection and the kernel's callbacks ----

    private unsafe void Connect()
    {
        // The context hands each callback its engine, from the first one on.
        _self = GCHandle.Alloc(this);
        // Three entries: fetch, cancel, and the terminator.
        _callbacks = (CF_CALLBACK_REGISTRATION*)NativeMemory.Alloc(3, (nuint)sizeof(CF_CALLBACK_REGISTRATION));
        // Static UnmanagedCallersOnly methods, so there is no delegate that must be kept alive.
        delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void> fetch = &OnFetchData;
        delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, CF_CALLBACK_PARAMETERS*, void> cancel = &OnCancelFetchData;
        _callbacks[0] = new CF_CALLBACK_REGISTRATION { Type = CldApi.CF_CALLBACK_TYPE_FETCH_DATA, Callback = (nint)fetch };
        _callbacks[1] = new CF_CALLBACK_REGISTRATION { Type = CldApi.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = (nint)cancel };
        _callbacks[2] = new CF_CALLBACK_REGISTRATION { Type = CldApi.CF_CALLBACK_TYPE_NONE };

        // This process only ever downloads through CfHydratePlaceholder; anything else touching a
        // cloud-only file on our behalf (an antivirus scanning our uploads) is refused, not fetched.
        int hr = CldApi.CfConnectSyncRoot(Root, _callbacks, GCHandle.ToIntPtr(_self),
            CldApi.CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION, out _connectionKey);
        // _connected stays false, so Dispose won't disconnect what never connected.
        if (hr < 0)
        {
            FreeCallbacks();
            Marshal.ThrowExceptionForHR(hr);
        }
        _connected = true;
        Log.Info($"{Name}: connected to {Root} ({_provider.Description})");
    }

    private unsafe void FreeCallbacks()
    {
        NativeMemory.Free(_callbacks);
        _callbacks = null;
        if (_self.IsAllocated) _self.Free();
    }

    /// <summary>
    /// Equality covers every field, so two ranges of one transfer are separate keys.
    /// </summary>
    private readonly record struct Fetch(string Key, long ConnectionKey, long TransferKey, long RequestKey, long FileSize, long Offset, long Length)
    {
        /// <summary>Where the asked range ends; a length below 0 asks for the rest of the file.</summary>
        public long End => Length < 0 ? FileSize : Offset + Length;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe void OnFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        // Nothing may be thrown back into the kernel's thread, and the pointers die when this returns.
        try
        {
            var engine = (SyncEngine)GCHandle.FromIntPtr(info->CallbackContext).Target!;
            // Copied out now, because the identity pointer dies when the callback returns.
            var key = System.Text.Encoding.UTF8.GetString((byte*)info->FileIdentity, (int)info->FileIdentityLength);
            var fetch = new Fetch(key, info->ConnectionKey, info->TransferKey, info->RequestKey, info->FileSize,
                parameters->FetchData.RequiredFileOffset, parameters->FetchData.RequiredLength);
            // Linked to _stop, so Dispose cancels every fetch in flight.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(engine._stop.Token);
            // Registered before the task starts, so a cancel arriving right after can find it.
            engine._fetches[fetch] = cts;
            // Returns at once. The data is sent later through CfExecute with the keys kept in
            // fetch.
            _ = Task.Run(() => engine.FetchAsync(fetch, cts));
        }
        catch (Exception ex) { Log.Error("Fetch callback", ex); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe void OnCancelFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        try
        {
            var engine = (SyncEngine)GCHandle.FromIntPtr(info->CallbackContext).Target!;
            // Only the fetches of this transfer whose range meets the one the kernel gave up on.
            var cancel = parameters->Cancel;
            // A negative length means up to the file's end, which is treated as unbounded.
            long cancelEnd = cancel.Length < 0 ? long.MaxValue : cancel.FileOffset + cancel.Length;
            foreach (var (fetch, cts) in engine._fetches)
                if (fetch.TransferKey == info->TransferKey && fetch.Offset < cancelEnd && cancel.FileOffset < fetch.End) cts.Cancel();
        }
        catch (Exception ex) { Log.Error("Cancel-fetch callback", ex); }
    }

    private async Task FetchAsync(Fetch fetch, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // Widen the asked range to whole 4 KiB blocks, stopping at the file's end.
            long start = fetch.Offset - fetch.Offset % Alignment;
            // For Offset 5000, End 9000 and FileSize 10000: start is 4096, and end rounds to 12288
            // but is capped at 10000.
            long end = Math.Min(fetch.FileSize, (fetch.End + Alignment - 1) / Alignment * Alignment);

            await using var stream = await _provider.OpenReadAsync(fetch.Key, start, end - start, ct);
            // At most one chunk, never zero-length.
            var buffer = new byte[(int)Math.Min(ChunkSize, Math.Max(end - start, 1))];
            for (long at = start; at < end;)
            {
                int length = (int)Math.Min(buffer.Length, end - at);
                // A network stream hands back what it has; each chunk goes over whole.
                for (int filled = 0; filled < length;)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(filled, length - filled), ct);
                    // A short stream fails the transfer rather than sending less than the
                    // placeholder's size.
                    if (read == 0) throw new EndOfStreamException($"{fetch.Key} ended at {at + filled:N0} of {end:N0} bytes");
                    filled += read;
                }
                // Chunks start on block boundaries. Only the last can be short, and it ends at the
                // file's end.
                Transfer(fetch, buffer, at, length, CldApi.STATUS_SUCCESS);
                at += length;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The kernel or Dispose cancelled it: there's no one left to answer.
        }
        catch (Exception ex)
        {
            Log.Error($"{Name}: couldn't download {fetch.Key}", ex);
            // Fails the range the kernel asked for, with no buffer. Failing can itself throw once
            // the request is gone.
            try { Transfer(fetch, null, fetch.Offset, fetch.Length, CldApi.STATUS_UNSUCCESSFUL); }
            catch (Exception failEx) { Log.Warn($"{Name}: couldn't fail the transfer of {fetch.Key}: {failEx.Message}"); }
            if (IsSignIn(ex)) lock (_gate) _signInNeeded = true;
            RaiseStatus();
        }
        finally
        {
            // Runs for success, cancel and failure alike, so the map holds only live fetches.
            _fetches.TryRemove(fetch, out _);
            cts.Dispose();
        }
    }

    private static unsafe void Transfer(Fetch fetch, byte[]? data, long offset, long length, int status)
    {
        // Fixing a null array gives a null pointer, so a failure transfer sends Buffer 0.
        fixed (byte* buffer = data)
        {
            var info = new CF_OPERATION_INFO
            {
                StructSize = (uint)sizeof(CF_OPERATION_INFO),
                Type = CldApi.CF_OPERATION_TYPE_TRANSFER_DATA,
                ConnectionKey = fetch.ConnectionKey,
                TransferKey = fetch.TransferKey,
                RequestKey = fetch.RequestKey,
            };
            var parameters = new CF_OPERATION_PARAMETERS { ParamSize = CF_OPERATION_PARAMETERS.TransferDataSize };
            parameters.TransferData.CompletionStatus = status;
            parameters.TransferData.Buffer = (nint)buffer;
            parameters.TransferData.Offset = offset;
            parameters.TransferData.Length = length;

            // data stays pinned for the whole call because the fixed block covers it.
            int hr = CldApi.CfExecute(in info, ref parameters);
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    // ---- the sync pass ----

    private sealed record LocalFile(string Path, string Key, FileAttributes Attributes, long Length, DateTime LastAccess, PlaceholderState? State)
    {
        public bool Hydrated => CloudFile.IsHydrated(Attributes);
        /// <summary>Content here that matches storage: what freeing space may take away.</summary>
        public bool Freeable => State is { InSync: true, Pinned: false } && Hydrated;
    }

    private async Task SyncPassAsync(CancellationToken ct)
    {
        // A paused drive skips the whole pass without showing busy.
        if (Paused) return;
        lock (_gate) _busy = true;
        RaiseStatus();
        try
        {
            // Remote to local. Keys ending in '/' are folders, and so is every parent of a key.
            var remote = new Dictionary<string, RemoteItem>(StringComparer.OrdinalIgnoreCase);
            var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            await foreach (var item in _provider.ListAsync(_drive.Prefix, ct))
            {
                var relative = PathMapper.ToRelativePath(_drive.Prefix, item.Key);
                // Keys that don't map to a relative path are skipped.
                if (relative is null) continue;
                if (item.Key.EndsWith('/')) folders.Add(relative);
                else remote.TryAdd(relative, item);
                // For a/b/c.txt this adds a/b and then a.
                for (var parent = Path.GetDirectoryName(relative); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                    folders.Add(parent);
            }

            // Sorted, so a parent always comes before what's in it.
            foreach (var folder in folders)
            {
                var path = Path.Combine(Root, folder);
                // Anything already there, placeholder or not, is left alone.
                if (Directory.Exists(path)) continue;
                TryCreate(path, () => CloudFile.CreateFolderPlaceholder(Path.GetDirectoryName(path)!, Path.GetFileName(path),
                    PathMapper.ToKey(_drive.Prefix, folder) + "/"));
            }

            // Ordinal, because placeholders store the exact storage key as their identity.
            var byKey = remote.Values.ToDictionary(r => r.Key, StringComparer.Ordinal);
            var uploads = new List<LocalFile>();
            foreach (var file in Scan())
            {
                // No state means a plain local file. A state not in sync means it was edited here.
                if (file.State is null || !file.State.InSync)
                {
                    uploads.Add(file);   // new here, or edited here
                }
                else if (!file.Hydrated && file.State.Identity is { } key
                         && (!byKey.TryGetValue(key, out var item) || item.Size != file.Length))
                {
                    // Cloud-only and gone from storage, or changed size there: a fetch must never
                    // transfer another length than the placeholder has, so it's made again below.
                    TryDelete(file.Path);
                }
            }

            // Runs after the deletes above, so a removed placeholder is made again with its new
            // size in the same pass.
            foreach (var (relative, item) in remote)
            {
                var path = Path.Combine(Root, relative);
                // An existing local item of the same name always wins.
                if (File.Exists(path) || Directory.Exists(path)) continue;
                TryCreate(path, () => CloudFile.CreateFilePlaceholder(Path.GetDirectoryName(path)!, Path.GetFileName(path),
                    item.Key, item.Size, item.LastModified));
            }

            int pending = _drive.UploadLocalChanges ? await UploadAsync(uploads, ct) : 0;
            lock (_gate)
            {
                _pendingUploads = pending;
                // The dirty flag clears only when nothing is left waiting.
                if (pending == 0) _dirty = false;
            }

            ApplyPinStates();
            // Runs after pin states are applied. Pinned files are never freed because Freeable
            // excludes them.
            FreeUpTo(LimitBytes);

            lock (_gate)
            {
                _lastSync = DateTime.UtcNow;
                _lastError = null;
                _signInNeeded = false;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) when (IsSignIn(ex))
        {
            Log.Warn($"{Name}: {ex.GetBaseException().Message}");
            lock (_gate) _signInNeeded = true;
        }
        catch (Exception ex)
        {
            Log.Error($"{Name}: sync pass failed", ex);
            lock (_gate) _lastError = ex.Message;
        }
        finally
        {
            lock (_gate) _busy = false;
            RaiseStatus();
        }
    }

    /// <summary>Uploads what changed here. Returns how many are still waiting.</summary>
    private async Task<int> UploadAsync(List<LocalFile> files, CancellationToken ct)
    {
        int pending = 0;
        foreach (var file in files)
        {
            // Pausing midway counts the rest as waiting instead of uploading them.
            if (Paused) { pending++; continue; }
            try
            {
                await _provider.UploadAsync(file.Key, file.Path, ct);
                // Done only after a successful upload, so a failed one stays out of sync and is
                // retried next pass. Other exceptions, such as sign-in, abort the pass.
                if (file.State is null) CloudFile.ConvertToPlaceholder(file.Path, file.Key);
                else CloudFile.MarkInSync(file.Path);
                Log.Info($"{Name}: uploaded {file.Key}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Most often still being written; the next pass tries again.
                Log.Info($"{Name}: {file.Key} waits for the next pass ({ex.Message})");
                pending++;
            }
        }
        return pending;
    }

    /// <summary>What Explorer's "Always keep on this device" and "Free up space" asked for.</summary>
    private void ApplyPinStates()
    {
        foreach (var file in Scan())
        {
            try
            {
                // Per file: one failure is logged and the rest still run.
                if (file.State is { Pinned: true } && !file.Hydrated) CloudFile.Hydrate(file.Path);
                else if (file.State is { Unpinned: true } && file.Hydrated) CloudFile.TryDehydrate(file.Path, resetPinState: true);
            }
            catch (Exception ex) { Log.Warn($"{Name}: {file.Path}: {ex.Message}"); }
        }
    }

    /// <summary>Frees content that's also in storage, least recently used first, until the cache fits in <paramref name="limit"/>.</summary>
    private void FreeUpTo(long limit)
    {
        var files = Scan();
        // Counts every hydrated file, pinned and unsynced ones too, so a cache full of those can
        // stay above the limit.
        long cached = files.Where(f => f.Hydrated).Sum(f => f.Length);
        foreach (var file in files.Where(f => f.Freeable).OrderBy(f => f.LastAccess))
        {
            // For a 10 GB limit holding 12 GB, the oldest freeable files go until 10 GB or less
            // remains.
            if (cached <= limit) break;
            if (CloudFile.TryDehydrate(file.Path, resetPinState: false)) cached -= file.Length;   // false: in use
        }
        lock (_gate)
        {
            _cachedBytes = cached;
            // Counts every scanned file, hydrated or not.
            _files = files.Count;
        }
    }

    /// <summary>"Free up space now": every file whose content is also in storage and isn't kept on this PC.</summary>
    public async Task FreeUpAllAsync()
    {
        // A limit of 0 frees every freeable file. It runs off the caller's thread.
        await Task.Run(() => FreeUpTo(0));
        RaiseStatus();
    }

    private List<LocalFile> Scan()
    {
        var files = new List<LocalFile>();
        if (!Directory.Exists(Root)) return files;
        // Hidden and system files are skipped by the default options.
        foreach (var info in new DirectoryInfo(Root).EnumerateFiles("*", ScanOptions))
        {
            try
            {
                var key = PathMapper.ToKey(_drive.Prefix, Path.GetRelativePath(Root, info.FullName));
                // GetState opens each file. A null state means it isn't a placeholder.
                files.Add(new LocalFile(info.FullName, key, info.Attributes, info.Length, info.LastAccessTimeUtc, CloudFile.GetState(info.FullName)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn($"{Name}: {info.FullName}: {ex.Message}"); }
        }
        return files;
    }

    /// <summary>One odd name mustn't stop the drive: it's logged and skipped.</summary>
    private void TryCreate(string path, Action create)
    {
        try { create(); }
        catch (Exception ex) { Log.Warn($"{Name}: couldn't create {path}: {ex.Message}"); }
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { Log.Warn($"{Name}: couldn't remove {path}: {ex.Message}"); }
    }

    private void OnLocalChange(object sender, FileSystemEventArgs e)
    {
        // Our own placeholders and downloads are in sync; only new or edited files wait for upload.
        try
        {
            // Ignores deleted or renamed-away paths and folders. It also ignores in-sync files,
            // which includes hydration of our own placeholders.
            if (!File.Exists(e.FullPath) || CloudFile.GetState(e.FullPath) is { InSync: true }) return;
            lock (_gate) _dirty = true;
            RaiseStatus();
            // Each change restarts a 5 s wait before a pass is requested.
            _settle?.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
        }
        catch (Exception ex) { Log.Warn($"{Name}: watching {e.FullPath}: {ex.Message}"); }
    }

    /// <summary>
    /// Checks both the exception itself and its innermost cause.
    /// </summary>
    private static bool IsSignIn(Exception ex) => ex is SignInRequiredException || ex.GetBaseException() is SignInRequiredException;

    private void RaiseStatus() => StatusChanged?.Invoke(this);

    /// <summary>1024-based, at most one decimal: "512 B", "1.5 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        // 1536 gives "1.5 KB", and 512 gives "512 B". Values stop scaling at PB. The decimal
        // separator follows the current culture.
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.#} {units[unit]}";
    }

    public void Dispose()
    {
        // Cancelled first, so the loop and every fetch wind down before disconnecting.
        _stop.Cancel();   // the loop and every running fetch
        _watcher?.Dispose();
        _settle?.Dispose();
        // Waits at most 10 s. Disconnecting goes ahead even if the loop is still running.
        try { _loop?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { /* logged where it happened */ }

        if (_connected)
        {
            // Disconnected before the callbacks and context are freed, so no callback can see
            // freed memory.
            int hr = CldApi.CfDisconnectSyncRoot(_connectionKey);
            if (hr < 0) Log.Warn($"{Name}: CfDisconnectSyncRoot returned 0x{hr:X8}");
            _connected = false;
        }
        // Null when Connect failed, since Connect already freed them.
        unsafe { if (_callbacks != null) FreeCallbacks(); }
        _provider.Dispose();
        Log.Info($"{Name}: stopped");
    }
}
