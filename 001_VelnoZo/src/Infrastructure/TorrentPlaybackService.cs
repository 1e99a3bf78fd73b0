/*
 * Tracks magnet downloads on one shared MonoTorrent ClientEngine. Each download is a Slot keyed by
 * info hash. OpenAsync adds and starts a torrent manager, waits for metadata, and settles which
 * files to fetch. It then returns either a finished file on disk or a loopback URL backed by a
 * buffered stream. State is guarded by two locks: _gate protects every slot field plus focus,
 * engine and root, while _engineGate serialises engine creation, start, add and remove. When both
 * are needed, _engineGate is taken first and _gate only briefly inside it. A shared timer and one
 * search loop per slot refresh progress through Remember, and the public getters read whichever
 * slot holds focus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelnoZo.Core;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.Streaming;
using MonoTorrent.Trackers;
using Timer = System.Threading.Timer;

namespace VelnoZo.Infrastructure;

public sealed class TorrentPlaybackService : IDisposable
{
    /// <summary>
    /// Monitor lock for _slots, _titles, _focusHash, _engine, _root and every Slot field; it is
    /// never held across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Async-capable lock around engine start, add, remove and root switching, so a manager is
    /// never added while another is being removed.
    /// </summary>
    private readonly SemaphoreSlim _engineGate = new(1, 1);
    /// <summary>
    /// Download rows in insertion order; when the focused row is removed, focus moves to the last
    /// remaining row.
    /// </summary>
    private readonly List<Slot> _slots = new();
    /// <summary>
    /// Titles noted per hash; they outlive slot removal, so a later open of the same hash gets its
    /// label back.
    /// </summary>
    private readonly Dictionary<string, string> _titles = new(StringComparer.Ordinal);
    /// <summary>
    /// Hash of the row the getters report on; an empty string means no focus, and Find returns null
    /// for it.
    /// </summary>
    private string _focusHash = "";
    private string _root;
    private ClientEngine? _engine;
    /// <summary>
    /// At most one progress timer exists; StartProgressPump installs it with CompareExchange and
    /// StopProgressPump takes it with Exchange.
    /// </summary>
    private Timer? _progressPump;

    public TorrentPlaybackService(string? root = null)
    {
        _root = StorageLocations.ResolveTorrent(root);
    }

    public string Root => _root;

    /// <summary>Switches the engine data folder, but only while no magnet task is live.</summary>
    public void ApplyRoot(string root)
    {
        // The cheap check runs without any lock, so calling again with the current folder costs
        // nothing.
        var next = StorageLocations.ResolveTorrent(root);
        if (StorageLocations.PathsEqual(_root, next)) {
            return;
        }
        // Blocks synchronously so no Warm or open can build an engine under the old folder while
        // the switch is in progress.
        _engineGate.Wait();
        try {
            ClientEngine? engineToStop = null;
            lock (_gate) {
                // Checked again under the lock because another caller may have switched the root
                // while this one waited on the engine gate.
                if (StorageLocations.PathsEqual(_root, next)) {
                    return;
                }
                // Any live row (manager, open in progress or ready result) cancels the switch
                // silently; this is the same test HasLiveSession uses.
                foreach (var item in _slots) {
                    if (item.Manager is not null || item.Opening || item.Ready is not null) {
                        return;
                    }
                }
                // Clearing _engine makes the next EnsureEngine build a fresh engine whose cache
                // folder sits under the new root.
                engineToStop = _engine;
                _engine = null;
                _root = next;
            }
            if (engineToStop is not null) {
                // Disposal runs outside _gate, but still inside the engine gate, so no add can
                // race with it.
                try { engineToStop.Dispose(); } catch (Exception) { }
            }
            try { Directory.CreateDirectory(_root); } catch (Exception) { }
        }
        finally {
            _engineGate.Release();
        }
    }

    /// <summary>Starts the engine at app open so download and seeding outlast playback.</summary>
    public void Warm()
    {
        // Fire and forget; WarmAsync catches and logs every failure itself.
        _ = WarmAsync();
    }

    private async Task WarmAsync()
    {
        try {
            // Holds the engine gate for the whole create-and-start sequence, so OpenCoreAsync
            // never sees a half-started engine.
            await _engineGate.WaitAsync().ConfigureAwait(false);
            try {
                var engine = EnsureEngine();
                await StartEngineAsync(engine).ConfigureAwait(false);
            }
            finally {
                _engineGate.Release();
            }
        }
        catch (Exception ex) {
            AppLog.Error("磁力引擎没有预热 " + ex.GetType().Name);
        }
    }

    /// <summary>True while this service still holds a magnet task (background download).</summary>
    public bool HasLiveSession()
    {
        // A slot counts as live while it has a manager, is mid-open, or still holds a ready
        // result.
        lock (_gate) {
            foreach (var slot in _slots) {
                if (slot.Manager is not null || slot.Opening || slot.Ready is not null) {
                    return true;
                }
            }
            return false;
        }
    }

    public bool HasLiveSession(string magnetUri)
    {
        // A link with no readable info hash has no slot, so it reports not live.
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return false;
        }
        lock (_gate) {
            var slot = Find(hash);
            return slot is not null && (slot.Manager is not null || slot.Opening || slot.Ready is not null);
        }
    }

    /// <summary>
    /// Read from the focused slot as last written by Remember; this is 0 when nothing is focused or
    /// the focused hash has no slot.
    /// </summary>
    public double DownloadFraction
    {
        get {
            lock (_gate) {
                return Focused()?.Fraction ?? 0;
            }
        }
    }

    public bool HasMetadata
    {
        get {
            lock (_gate) {
                return Focused()?.HasMetadata == true;
            }
        }
    }

    public bool DownloadPaused
    {
        get {
            lock (_gate) {
                return Focused()?.DownloadPaused == true;
            }
        }
    }

    /// <summary>
    /// Returns the slot's current array itself; Remember replaces the array rather than filling it,
    /// so a caller's copy never changes underneath it.
    /// </summary>
    public IReadOnlyList<MagnetFileProgressRow> FileProgress
    {
        get {
            lock (_gate) {
                return Focused()?.Files ?? Array.Empty<MagnetFileProgressRow>();
            }
        }
    }

    public string DiagnosticsLine
    {
        get {
            lock (_gate) {
                return Focused()?.Diagnostics ?? "";
            }
        }
    }

    /// <summary>
    /// Snapshot taken under the lock, in _slots order, so the caller can enumerate it without
    /// holding _gate.
    /// </summary>
    public IReadOnlyList<MagnetTaskView> Tasks
    {
        get {
            lock (_gate) {
                var list = new List<MagnetTaskView>(_slots.Count);
                foreach (var slot in _slots) {
                    list.Add(ToView(slot));
                }
                return list;
            }
        }
    }

    /// <summary>Focus the list row the user is looking at without changing download state.</summary>
    public void Focus(string magnetUri)
    {
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return;
        }
        lock (_gate) {
            _focusHash = hash;
        }
    }

    public void NoteTitle(string magnetUri, string title)
    {
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return;
        }
        // A blank title is still stored in _titles, overwriting any earlier label, but it never
        // replaces a slot's existing title.
        var label = string.IsNullOrWhiteSpace(title) ? "" : title.Trim();
        lock (_gate) {
            _titles[hash] = label;
            var slot = Find(hash);
            if (slot is not null && label.Length > 0) {
                slot.Title = label;
            }
        }
    }

    /// <summary>
    /// The flag feeds MagnetDownloadGuard.MayPause, so while a row buffers a pause request may be
    /// refused.
    /// </summary>
    public void NoteBuffering(string magnetUri, bool buffering)
    {
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return;
        }
        lock (_gate) {
            var slot = Find(hash);
            if (slot is not null) {
                slot.Buffering = buffering;
            }
        }
    }

    public bool TryGetReady(string magnetUri, out MagnetOpenResult? result)
    {
        result = null;
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return false;
        }
        lock (_gate) {
            var slot = Find(hash);
            // A result is only handed back while something still backs it: the manager, or the
            // relay when the result is a stream URL.
            if (slot?.Ready is null || (slot.Manager is null && slot.Playback is null)) {
                return false;
            }
            result = slot.Ready;
            // A successful lookup also moves focus, so the getters follow the row being played.
            _focusHash = hash;
            return true;
        }
    }

    /// <summary>
    /// The outs start as empty strings; the result is true only when FinishedPath names an existing
    /// file, which Remember or OpenCoreAsync's local-file branch sets.
    /// </summary>
    public bool TryFinishedLocal(string magnetUri, out string? path, out string? fileName, out bool taskSettled)
    {
        path = "";
        fileName = "";
        taskSettled = false;
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return false;
        }
        lock (_gate) {
            var slot = Find(hash);
            if (slot is null || !MagnetVideos.IsExistingLocalFile(slot.FinishedPath)) {
                return false;
            }
            path = slot.FinishedPath;
            fileName = MagnetVideos.FileName(path);
            // Reports whether every selected file, not just the played one, is complete on disk.
            taskSettled = slot.TaskSettled;
            return true;
        }
    }


    /// <summary>Stops the streaming proxy only. Download, seeding, and list row keep going on the mainline engine.</summary>
    public void ReleaseStream(string magnetUri)
    {
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            return;
        }
        IDisposable? relay;
        lock (_gate) {
            var slot = Find(hash);
            if (slot is null) {
                return;
            }
            // The relay is detached under the lock and disposed after it, so a slow dispose never
            // holds _gate.
            relay = slot.Playback;
            slot.Playback = null;
            // Only a loopback result is dropped; a result that points at a file on disk stays, so
            // TryGetReady keeps returning it while the manager lives.
            if (slot.Ready is not null && MagnetVideos.IsLoopbackPlayUrl(slot.Ready.PlayUrl)) {
                slot.Ready = null;
            }
        }
        try {
            relay?.Dispose();
        }
        catch (Exception) {
        }
    }

    /// <summary>Pauses the focused list row; playback keeps using what is already on disk.</summary>
    public Task PauseDownloadAsync()
    {
        string hash;
        lock (_gate) {
            // Focus is read once, so a focus change during the await cannot redirect the pause to
            // another row.
            hash = _focusHash;
        }
        return PauseHashAsync(hash);
    }

    /// <summary>Resumes the focused list row if it was paused.</summary>
    public Task ResumeDownloadAsync()
    {
        string hash;
        lock (_gate) {
            hash = _focusHash;
        }
        return ResumeHashAsync(hash);
    }

    /// <summary>
    /// The slot flag is set before the manager call; the search loop skips its announces as soon as
    /// the flag reads true.
    /// </summary>
    public async Task PauseHashAsync(string hash)
    {
        var manager = MarkPaused(hash, true);
        if (manager is null) {
            return;
        }
        try {
            // Pause is only requested from active states; a stopped or stopping manager is left
            // alone.
            if (manager.State != TorrentState.Paused && manager.State != TorrentState.Stopped && manager.State != TorrentState.Stopping) {
                await manager.PauseAsync().ConfigureAwait(false);
            }
        }
        catch (Exception) {
        }
    }

    public async Task ResumeHashAsync(string hash)
    {
        var manager = MarkPaused(hash, false);
        if (manager is null) {
            return;
        }
        try {
            // Resume restarts a manager that is either paused or fully stopped.
            if (manager.State == TorrentState.Paused || manager.State == TorrentState.Stopped) {
                await manager.StartAsync().ConfigureAwait(false);
            }
        }
        catch (Exception) {
        }
    }

    /// <summary>
    /// Resuming is always allowed, while pausing needs MayPause to accept the slot's buffering and
    /// ready state. A returned null means there is no manager to drive; the flag may still have
    /// been recorded.
    /// </summary>
    TorrentManager? MarkPaused(string hash, bool paused)
    {
        if (string.IsNullOrWhiteSpace(hash)) {
            return null;
        }
        lock (_gate) {
            var slot = Find(hash);
            if (slot is null) {
                return null;
            }
            if (paused && !MagnetDownloadGuard.MayPause(slot.Buffering, slot.Ready is not null)) {
                return null;
            }
            slot.DownloadPaused = paused;
            return slot.Manager;
        }
    }

    /// <summary>Magnet switch: open this link without dropping the other download.</summary>
    public async Task<MagnetOpenResult?> OpenAsync(
        string magnetUri,
        Func<IReadOnlyList<MagnetFileChoice>, MagnetFilePick?>? chooseFile,
        Action<string> status,
        CancellationToken cancellationToken)
    {
        if (!MediaSourceParser.TryInfoHash(magnetUri, out var hash)) {
            // An unreadable link gets a throwaway Slot that is never added to _slots, so no list
            // row or focus ever points at it.
            hash = "";
        }
        Slot slot;
        lock (_gate) {
            slot = hash.Length == 0 ? new Slot() : GetOrAdd(hash, magnetUri);
            if (hash.Length > 0) {
                _focusHash = hash;
            }
            // Fast path: a row that already has a live result returns it without taking the slot
            // gate.
            if (slot.Ready is not null && (slot.Manager is not null || slot.Playback is not null)) {
                return slot.Ready;
            }
            // Opening is raised before the gate wait, so HasLiveSession and ApplyRoot already
            // treat the row as live while it queues.
            slot.Opening = true;
            slot.DownloadPaused = false;
            slot.LastError = "";
        }

        var entered = false;
        try {
            try {
                // The per-slot gate lets only one open per hash run at a time; a second open waits
                // here and is cancellable by its own token.
                await slot.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                entered = true;
                lock (_gate) {
                    // Checked again after the wait, so a queued second open returns the result the
                    // first one produced instead of reopening.
                    if (slot.Ready is not null && (slot.Manager is not null || slot.Playback is not null)) {
                        return slot.Ready;
                    }
                }
                return await OpenCoreAsync(slot, magnetUri, chooseFile, status, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) {
                // Only the open that actually held the gate tears the slot down; one cancelled
                // while queued leaves the other open's work alone.
                if (entered) {
                    await TearDownAsync(slot, true).ConfigureAwait(false);
                }
                throw;
            }
        }
        finally {
            lock (_gate) {
                // When the wait itself was cancelled, the flag is cleared only if the slot holds
                // neither a manager nor a result.
                if (entered || (slot.Manager is null && slot.Ready is null)) {
                    slot.Opening = false;
                }
            }
            if (entered) {
                slot.Gate.Release();
            }
        }
    }

    async Task<MagnetOpenResult?> OpenCoreAsync(
        Slot slot,
        string magnetUri,
        Func<IReadOnlyList<MagnetFileChoice>, MagnetFilePick?>? chooseFile,
        Action<string> status,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any text the MonoTorrent magnet parser rejects fails here, before the engine gate is
        // taken.
        if (!MagnetLink.TryParse(magnetUri, out var link) || link is null) {
            throw new MagnetPlaybackException("这个磁力链接不完整");
        }

        status(MagnetProgressCopy.Connecting);
        // The engine gate covers ensure, start, add, tracker merge and manager start, so
        // TearDownAsync's removals cannot interleave with an add.
        await _engineGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ClientEngine engine;
        TorrentManager manager;
        try {
            engine = EnsureEngine();
            if (!engine.IsRunning) {
                await StartEngineAsync(engine).ConfigureAwait(false);
            }
            // Each torrent saves under root/data/<sanitised hash>, using the v1 hash when present
            // and the v2 hash otherwise.
            var saveDirectory = Path.Combine(_root, "data", SafeHash(link.InfoHashes.V1OrV2));
            Directory.CreateDirectory(saveDirectory);
            // Any earlier registration of the same hash is removed first, so AddStreamingAsync
            // does not fail on a duplicate.
            manager = await AddStreamingCleanAsync(engine, link, saveDirectory).ConfigureAwait(false);
            await AddTrackersAsync(slot, manager, magnetUri).ConfigureAwait(false);
            lock (_gate) {
                // From this point TearDownAsync and DropManagerAsync can see and remove the
                // manager.
                slot.Manager = manager;
                slot.HasMetadata = false;
                slot.Searching = true;
                // The heartbeat time is seeded only if it was never set; TearDownAsync resets it
                // to MinValue.
                if (slot.LastBeatUtc == DateTime.MinValue) {
                    slot.LastBeatUtc = DateTime.UtcNow;
                }
            }
            await manager.StartAsync().ConfigureAwait(false);
        }
        catch (TorrentException add) when (MagnetVideos.IsStaleManager(add.Message)) {
            AppLog.Error("磁力任务还在，先摘掉再加");
            throw new MagnetPlaybackException("这个磁力还在准备。请再点一次。");
        }
        finally {
            _engineGate.Release();
        }

        cancellationToken.ThrowIfCancellationRequested();
        try {
            // The search loop and progress timer start only after the engine gate is released,
            // because their work does not need it.
            StartHunt(slot, manager);
            StartProgressPump();
            await WaitForMetadataAsync(slot, manager, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException) {
            throw new MagnetPlaybackException("暂时没有连上这个磁力链接。");
        }

        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate) {
            slot.HasMetadata = true;
        }
        // Index, path and length per torrent file, in manager.Files order, so each Index addresses
        // manager.Files directly.
        var rows = new List<(int Index, string Path, long Length)>(manager.Files.Count);
        for (var i = 0; i < manager.Files.Count; i++) {
            var item = manager.Files[i];
            rows.Add((i, item.Path, item.Length));
        }
        var videos = MagnetVideos.Collect(rows);
        if (videos.Count == 0) {
            AppLog.Info("磁力里没有能播的影片，共 " + manager.Files.Count + " 个文件");
            throw new MagnetPlaybackException(MagnetVideos.NoVideoMessage);
        }

        // Every file is set to skip first; only the chosen files are raised afterwards, so files
        // the user did not pick never download.
        foreach (var file in manager.Files) {
            await manager.SetFilePriorityAsync(file, Priority.DoNotDownload).ConfigureAwait(false);
        }

        MagnetFilePick? pick;
        // Too few videos to need a choice are picked automatically; otherwise the caller's picker
        // decides, and Accept checks its answer against the video list.
        if (!MagnetFilePlan.NeedsPicker(videos.Count)) {
            pick = MagnetFilePlan.AutoSingle(videos);
        }
        else {
            var div = new List<MagnetFileChoice>(videos.Count);
            foreach (var item in videos) {
                div.Add(new MagnetFileChoice { Index = item.Index, Name = item.Name, Length = item.Length });
            }
            cancellationToken.ThrowIfCancellationRequested();
            var picked = chooseFile?.Invoke(div);
            pick = picked is null ? null : MagnetFilePlan.Accept(videos, picked.PrimaryIndex, picked.DownloadIndexes);
        }

        // A null pick, whether from no picker, a dismissed picker or a rejected answer, removes
        // the row and returns null rather than throwing.
        if (pick is null) {
            await TearDownAsync(slot, true).ConfigureAwait(false);
            return null;
        }

        var chosenIndex = pick.PrimaryIndex;
        // The primary index is checked again against the live file list and must still be a video
        // before it is used.
        if (chosenIndex < 0
            || chosenIndex >= manager.Files.Count
            || !MagnetVideos.IsVideo(manager.Files[chosenIndex].Path)) {
            throw new MagnetPlaybackException(MagnetVideos.NoVideoMessage);
        }
        var chosen = manager.Files[chosenIndex];
        // Extra downloads skip out-of-range indexes, the primary itself and non-videos; each
        // accepted one gets High priority.
        foreach (var index in pick.DownloadIndexes) {
            if (index < 0 || index >= manager.Files.Count || index == chosenIndex) {
                continue;
            }
            var other = manager.Files[index];
            if (!MagnetVideos.IsVideo(other.Path)) {
                continue;
            }
            await manager.SetFilePriorityAsync(other, Priority.High).ConfigureAwait(false);
        }
        // The primary file is raised last, to Immediate, so it outranks the extra downloads.
        await manager.SetFilePriorityAsync(chosen, Priority.Immediate).ConfigureAwait(false);
        lock (_gate) {
            slot.PrimaryIndex = chosenIndex;
            // Remember reads these indexes to build the per-file progress rows and to find the
            // primary's fraction.
            slot.DownloadIndexes = pick.DownloadIndexes.ToArray();
            if (string.IsNullOrWhiteSpace(slot.Title)) {
                slot.Title = MagnetVideos.FileName(chosen.Path);
            }
        }

        // A primary file already complete on disk is returned as a plain path, with no stream and
        // no relay.
        if (TryLocalPlayback(chosen, out var localPath)) {
            var local = new MagnetOpenResult {
                PlayUrl = localPath!,
                FileName = MagnetVideos.FileName(chosen.Path)
            };
            lock (_gate) {
                slot.Ready = local;
                slot.Buffering = false;
                slot.FinishedPath = localPath!;
                // The row counts as settled only if every selected file is complete too, not just
                // the one being played.
                slot.TaskSettled = SelectedFilesReady(manager, pick.DownloadIndexes.ToArray());
                if (!string.IsNullOrWhiteSpace(local.FileName)) {
                    slot.Title = local.FileName;
                }
            }
            AppLog.Info("磁力文件已经下完，直接打开");
            return local;
        }

        // Without a stream provider there is no way to serve the file while it is still
        // downloading.
        if (manager.StreamProvider is null) {
            throw new MagnetPlaybackException("这个磁力还没准备好。");
        }

        status("缓冲中");
        AppLog.Info("磁力开始缓冲选中的影片");
        // Blocks until the file's first piece is on disk, or until the 90-second stall deadline in
        // WaitForHeadAsync fails the open.
        await WaitForHeadAsync(slot, manager, chosen, cancellationToken).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        HeldRelay? relay = null;
        try {
            // Buffering is capped at 20 seconds on top of the caller's token.
            using var bufferCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bufferCts.CancelAfter(TimeSpan.FromSeconds(20));
            Stream media = await manager.StreamProvider
                .CreateStreamAsync(chosen, false, bufferCts.Token).ConfigureAwait(false);
            // HeldRelay.Open returns null when the loopback relay cannot start; the stream was not
            // handed over in that case, so it is disposed here.
            relay = HeldRelay.Open(media, chosen.Length);
            if (relay is null) {
                try { media.Dispose(); }
                catch (Exception) { }
                throw new MagnetPlaybackException("还没能开始播放。请再试一次。");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            relay?.Dispose();
            throw new MagnetPlaybackException("等了一会儿，还没能开始播放。");
        }
        catch (MagnetPlaybackException) {
            relay?.Dispose();
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) {
            relay?.Dispose();
            AppLog.Error("磁力缓冲没有完成 " + ex.GetType().Name);
            throw new MagnetPlaybackException("还没能开始播放。请再试一次。");
        }
        // A relay URL that is not a loopback address is refused and the relay closed.
        if (relay is null || !MagnetVideos.IsLoopbackPlayUrl(relay.Url)) {
            relay?.Dispose();
            throw new MagnetPlaybackException("这个磁力还没准备好。");
        }

        var result = new MagnetOpenResult {
            PlayUrl = relay.Url,
            FileName = MagnetVideos.FileName(chosen.Path)
        };
        lock (_gate) {
            // The relay is stored on the slot so ReleaseStream and TearDownAsync can dispose it
            // later.
            slot.Playback = relay;
            slot.Ready = result;
            slot.Buffering = false;
            if (!string.IsNullOrWhiteSpace(result.FileName)) {
                slot.Title = result.FileName;
            }
        }
        AppLog.Info("磁力回环已打开");
        return result;
    }

    /// <summary>The user is leaving the whole app. Releases streams, stops magnet work, not the whole engine yet.</summary>
    public Task CancelAsync()
    {
        // Tears down and removes every row and stops the timer; the engine itself stays up.
        return CancelAllAsync();
    }

    /// <summary>Remove one download from the list without touching other rows.</summary>
    public Task CancelHashAsync(string hash)
    {
        // A blank hash has no row, so it completes at once without touching anything.
        if (string.IsNullOrWhiteSpace(hash)) {
            return Task.CompletedTask;
        }
        return CancelOneAsync(hash);
    }

    public void Dispose()
    {
        try {
            // The async cleanup runs on the thread pool and the caller blocks for at most 2
            // seconds; the engine stop gets 1 second of that. If the wait expires, cleanup carries
            // on in the background, and any exception is swallowed.
            _ = Task.Run(async () => {
                await CancelAllAsync().ConfigureAwait(false);
                ClientEngine? engine;
                lock (_gate) {
                    engine = _engine;
                    _engine = null;
                }
                if (engine is not null) {
                    try { await engine.StopAllAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
                    catch (Exception) { }
                    engine.Dispose();
                }
            }).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception) {
        }
    }

    /// <summary>
    /// Callers hold _engineGate; this also takes _gate so that _engine and _root are read and set
    /// together.
    /// </summary>
    ClientEngine EnsureEngine()
    {
        lock (_gate) {
            if (_engine is not null) {
                return _engine;
            }
            Directory.CreateDirectory(Path.Combine(_root, "engine"));
            // An engine listening on both IPv4 and IPv6 is tried first; if that cannot be built,
            // an IPv4-only engine is tried.
            _engine = CreateEngine(true) ?? CreateEngine(false);
            if (_engine is null) {
                throw new MagnetPlaybackException("播放器还没准备好。");
            }
            return _engine;
        }
    }

    async Task CancelAllAsync()
    {
        Slot[] all;
        lock (_gate) {
            // The snapshot lets TearDownAsync remove each slot from _slots while this loop runs
            // over the copy.
            all = _slots.ToArray();
        }
        foreach (var slot in all) {
            await TearDownAsync(slot, true).ConfigureAwait(false);
        }
        StopProgressPump();
    }

    async Task CancelOneAsync(string hash)
    {
        Slot? slot;
        lock (_gate) {
            slot = Find(hash);
        }
        if (slot is null) {
            return;
        }
        // A zero timeout only tests the gate and never waits.
        if (!await slot.Gate.WaitAsync(0).ConfigureAwait(false)) {
            // An open is mid-flight on this same hash; ask it to stop without blocking the pipe.
            try {
                TorrentManager? opening;
                lock (_gate) {
                    // Only the manager is stopped; the slot stays in the list and the open that
                    // holds the gate keeps ownership of it.
                    opening = slot.Manager;
                }
                if (opening is not null && opening.State != TorrentState.Stopped && opening.State != TorrentState.Stopping) {
                    await opening.StopAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
            }
            catch (Exception) {
            }
            return;
        }
        try {
            await TearDownAsync(slot, true).ConfigureAwait(false);
        }
        finally {
            slot.Gate.Release();
        }
    }

    async Task TearDownAsync(Slot slot, bool dropList)
    {
        IDisposable? relay;
        TorrentManager? manager;
        ClientEngine? engine;
        CancellationTokenSource? hunt;
        // Every field is reset in one locked step, so readers never see a slot half torn down.
        lock (_gate) {
            relay = slot.Playback;
            manager = slot.Manager;
            engine = _engine;
            slot.Playback = null;
            slot.Manager = null;
            slot.Ready = null;
            slot.DownloadPaused = false;
            slot.HasMetadata = false;
            slot.FetchingMetadata = false;
            slot.Buffering = false;
            slot.Opening = false;
            slot.Fraction = 0;
            slot.Peers = 0;
            slot.BytesPerSecond = 0;
            slot.PrimaryIndex = -1;
            slot.DownloadIndexes = Array.Empty<int>();
            slot.Files = Array.Empty<MagnetFileProgressRow>();
            slot.Diagnostics = "";
            slot.LastError = "";
            slot.Searching = false;
            slot.LastBeatUtc = DateTime.MinValue;
            slot.FinishedPath = "";
            slot.TaskSettled = false;
            hunt = slot.Hunt;
            slot.Hunt = null;
            if (dropList) {
                _slots.Remove(slot);
                // When the focused row is removed, focus moves to the last row in the list, or to
                // empty when none remain.
                if (string.Equals(_focusHash, slot.Hash, StringComparison.Ordinal)) {
                    _focusHash = _slots.Count == 0 ? "" : _slots[^1].Hash;
                }
            }
        }
        if (hunt is not null) {
            // Only cancels the token; HuntAsync disposes its own source when its loop exits.
            try { hunt.Cancel(); } catch (Exception) { }
        }
        if (relay is not null) {
            try { relay.Dispose(); }
            catch (Exception) { }
        }
        // Removal waits on the engine gate, so it can queue behind an open of another hash that is
        // still adding its manager.
        if (engine is not null && manager is not null) {
            await _engineGate.WaitAsync().ConfigureAwait(false);
            try {
                await DropManagerAsync(engine, manager).ConfigureAwait(false);
            }
            finally {
                _engineGate.Release();
            }
        }
        bool anyLeft;
        lock (_gate) {
            // The timer stops once no slot holds a manager; a later open starts it again.
            anyLeft = _slots.Exists(item => item.Manager is not null);
        }
        if (!anyLeft) {
            StopProgressPump();
        }
    }

    /// <summary>
    /// Drops all same-hash registrations, adds, and on a stale-manager error drops and adds once
    /// more; a second failure propagates.
    /// </summary>
    async Task<TorrentManager> AddStreamingCleanAsync(
        ClientEngine engine,
        MagnetLink link,
        string saveDirectory)
    {
        // Clear every same-hash registration first.
        await DropRegisteredAsync(engine, link.InfoHashes).ConfigureAwait(false);
        try {
            return await engine.AddStreamingAsync(link, saveDirectory, StreamingSettings()).ConfigureAwait(false);
        }
        catch (TorrentException add) when (MagnetVideos.IsStaleManager(add.Message)) {
            AppLog.Error("磁力任务还在，先摘掉再加");
            await DropRegisteredAsync(engine, link.InfoHashes).ConfigureAwait(false);
            return await engine.AddStreamingAsync(link, saveDirectory, StreamingSettings()).ConfigureAwait(false);
        }
    }

    static TorrentSettings StreamingSettings()
    {
        // Each streaming torrent may find peers through DHT and peer exchange as well as trackers.
        return new TorrentSettingsBuilder {
            AllowDht = true,
            AllowPeerExchange = true
        }.ToSettings();
    }

    async Task DropRegisteredAsync(ClientEngine engine, InfoHashes hashes)
    {
        TorrentManager[] matches;
        try {
            // ToArray snapshots the engine's list before removals change it. If enumeration fails,
            // nothing is dropped and the add goes ahead.
            matches = engine.Torrents.Where(manager => hashes is null || SameTorrent(manager, hashes)).ToArray();
        }
        catch (Exception) {
            return;
        }
        foreach (var manager in matches) {
            await DropManagerAsync(engine, manager).ConfigureAwait(false);
        }
    }

    async Task DropManagerAsync(ClientEngine engine, TorrentManager manager)
    {
        try {
            // The stop is bounded to 3 seconds, and a failure is ignored so removal is still
            // attempted.
            if (manager.State != TorrentState.Stopped) {
                await manager.StopAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
        }
        catch (Exception) {
        }
        try {
            await engine.RemoveAsync(manager, RemoveMode.CacheDataOnly).ConfigureAwait(false);
        }
        catch (TorrentException ex) when (MagnetVideos.IsStaleManager(ex.Message)
                                          || ex.Message.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0) {
            try {
                await manager.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                await engine.RemoveAsync(manager, RemoveMode.CacheDataOnly).ConfigureAwait(false);
            }
            catch (Exception) {
            }
        }
        catch (Exception) {
        }
        // Whatever the outcome, every slot that still points at this manager lets go of it, which
        // stops its search loop beats and progress updates.
        lock (_gate) {
            foreach (var item in _slots) {
                if (ReferenceEquals(item.Manager, manager)) {
                    item.Manager = null;
                }
            }
        }
    }

    /// <summary>
    /// Waits in 500 ms slices so each pass can refresh progress and check MagnetMetadataWait's
    /// overall deadline. A slice timeout is swallowed; the overall timeout records an error and
    /// throws TimeoutException; cancellation throws from the token.
    /// </summary>
    private async Task WaitForMetadataAsync(Slot slot, TorrentManager manager, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        while (!manager.HasMetadata) {
            cancellationToken.ThrowIfCancellationRequested();
            Remember(slot);
            if (MagnetMetadataWait.TimedOut(started, DateTime.UtcNow)) {
                NoteError(slot, "暂时没有连上");
                throw new TimeoutException();
            }
            try {
                await manager.WaitForMetadataAsync()
                    .WaitAsync(TimeSpan.FromMilliseconds(500), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException) {
            }
        }
    }

    /// <summary>A fully downloaded file is played straight from disk instead of through the loopback relay.</summary>
    static bool TryLocalPlayback(ITorrentManagerFile file, out string? fullPath)
    {
        fullPath = "";
        try {
            if (!file.BitField.AllTrue) {
                return false;
            }
            var path = file.FullPath ?? "";
            if (!MagnetVideos.UseLocalFile(true, path)) {
                return false;
            }
            fullPath = path;
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Marks the slot as buffering and polls every 250 ms until the file's first piece is present;
    /// the flag is cleared in finally on every exit.
    /// </summary>
    private async Task WaitForHeadAsync(Slot slot, TorrentManager manager, ITorrentManagerFile file, CancellationToken cancellationToken)
    {
        var piece = file.StartPieceIndex;
        lock (_gate) {
            slot.Buffering = true;
        }
        try {
            // A start piece outside the bitfield, or a missing bitfield, skips the wait entirely.
            if (piece < 0 || manager.Bitfield is null || piece >= manager.Bitfield.Length) {
                return;
            }
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (!manager.Bitfield[piece]) {
                cancellationToken.ThrowIfCancellationRequested();
                Remember(slot);
                bool paused;
                lock (_gate) {
                    paused = slot.DownloadPaused;
                }
                // While the row is paused the deadline keeps moving forward, so a pause never
                // fails the open; after a five-minute pause, resuming starts a fresh 90-second
                // window.
                if (paused) {
                    deadline = DateTime.UtcNow.AddSeconds(90);
                }
                else if (DateTime.UtcNow >= deadline) {
                    throw new MagnetPlaybackException("等了一会儿，还没能开始播放。");
                }
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            Remember(slot);
        }
        finally {
            lock (_gate) {
                slot.Buffering = false;
            }
        }
    }

    private void StartProgressPump()
    {
        // Unlocked shortcut; the CompareExchange below settles the race when two opens start the
        // timer at once.
        if (_progressPump is not null) {
            return;
        }
        // First tick after 200 ms, then every 400 ms; each tick refreshes every slot that still
        // has a manager.
        var pump = new Timer(_ => {
            Slot[] list;
            lock (_gate) {
                list = _slots.ToArray();
            }
            foreach (var slot in list) {
                try {
                    if (slot.Manager is not null) {
                        Remember(slot);
                    }
                }
                catch (ObjectDisposedException) {
                }
            }
        }, null, 200, 400);
        // 两条磁力同时打开时只留一个计时器。
        if (Interlocked.CompareExchange(ref _progressPump, pump, null) is not null) {
            pump.Dispose();
        }
    }

    private void StopProgressPump()
    {
        // Exchange hands the timer to exactly one caller, so concurrent stops dispose it only
        // once.
        var pump = Interlocked.Exchange(ref _progressPump, null);
        if (pump is null) {
            return;
        }
        try {
            pump.Dispose();
        }
        catch (Exception) {
        }
    }

    /// <summary>
    /// Gathers statistics outside the lock and publishes them under it, and only if the slot still
    /// holds the same manager. A torn-down manager's late numbers are thrown away.
    /// </summary>
    private void Remember(Slot slot)
    {
        var manager = slot.Manager;
        if (manager is null) {
            return;
        }
        var fraction = 0.0;
        var files = new List<MagnetFileProgressRow>();
        var peers = 0;
        var count = 0;
        var ok = 0;
        var err = "";
        TorrentState state;
        var rate = 0.0;
        var has = false;
        try {
            state = manager.State;
            // The state name doubles as the diagnostics text and as the test for fetching metadata
            // later on.
            err = state.ToString();
            has = manager.HasMetadata;
            var connected = manager.OpenConnections;
            var discovered = manager.Peers == null ? 0 : manager.Peers.Available;
            peers = MagnetPeerCount.Visible(connected, discovered);
            rate = manager.Monitor.DownloadRate;
            foreach (var tier in manager.TrackerManager.Tiers) {
                if (tier?.Trackers is null) {
                    continue;
                }
                foreach (var t in tier.Trackers) {
                    if (t is null) {
                        continue;
                    }
                    count++;
                    if (t.Status == TrackerState.Ok) {
                        ok++;
                    }
                }
            }
        }
        catch (Exception) {
        }
        int[] downloadIndexes;
        int primaryIndex;
        string path = "";
        var settled = false;
        lock (_gate) {
            downloadIndexes = slot.DownloadIndexes;
            primaryIndex = slot.PrimaryIndex;
        }
        if (manager.HasMetadata && downloadIndexes.Length > 0) {
            foreach (var index in downloadIndexes) {
                // The uint cast rejects negative indexes and indexes past the end in one compare;
                // -1 becomes a huge unsigned value.
                if ((uint)index >= (uint)manager.Files.Count) {
                    continue;
                }
                try {
                    var file = manager.Files[index];
                    var value = MagnetFilePlan.FractionFromPercent(file.BitField.PercentComplete);
                    files.Add(new MagnetFileProgressRow(
                        index,
                        MagnetVideos.FileName(file.Path),
                        value));
                    // The row's fraction is the primary file's completion; with exactly one row,
                    // that row's fraction is used whatever its index.
                    if (index == primaryIndex) {
                        fraction = value;
                    }
                }
                catch (Exception) {
                }
            }
            if (files.Count == 1) {
                fraction = files[0].Fraction;
            }
            // A PrimaryIndex of -1, meaning none chosen yet, fails this range check, so no
            // finished path is set.
            if ((uint)primaryIndex < (uint)manager.Files.Count) {
                try {
                    var primaryFile = manager.Files[primaryIndex];
                    var primaryPath = primaryFile.FullPath ?? "";
                    if (primaryFile.BitField.AllTrue && MagnetVideos.UseLocalFile(true, primaryPath)) {
                        path = primaryPath;
                    }
                }
                catch (Exception) {
                }
            }
            // Settled needs the primary file playable from disk and every selected file complete.
            settled = path.Length > 0 && SelectedFilesReady(manager, downloadIndexes);
        }
        else {
            try {
                // Before metadata, or before files are chosen, the fraction falls back to the
                // torrent's overall partial progress.
                fraction = MagnetFilePlan.FractionFromPercent(manager.PartialProgress);
            }
            catch (Exception) {
            }
        }
        var dhtReady = false;
        var nodes = 0;
        try {
            // DHT readiness and node count come from the shared engine, so every row reports the
            // same values.
            var dht = _engine?.Dht;
            if (dht is not null) {
                dhtReady = dht.State == MonoTorrent.Dht.DhtState.Ready;
                nodes = dht.NodeCount;
            }
        }
        catch (Exception) {
        }
        string last;
        bool searching;
        DateTime beat;
        lock (_gate) {
            last = slot.LastError;
            searching = slot.Searching;
            beat = slot.LastBeatUtc;
        }
        var text = MagnetDiagnosticsCopy.Line(
            err,
            ok,
            count,
            dhtReady,
            nodes,
            peers,
            last,
            beat == DateTime.MinValue ? null : beat);
        lock (_gate) {
            if (!ReferenceEquals(slot.Manager, manager)) {
                return;
            }
            slot.Fraction = fraction;
            slot.Files = files.ToArray();
            slot.Diagnostics = text;
            slot.Peers = Math.Max(0, peers);
            slot.BytesPerSecond = rate < 0 ? 0 : rate;
            slot.HasMetadata = has;
            // The row counts as fetching metadata only while metadata is missing and the manager
            // state is Metadata.
            slot.FetchingMetadata = !has && string.Equals(err, TorrentState.Metadata.ToString(), StringComparison.Ordinal);
            // This update can set Searching but never clear it; only TearDownAsync resets it.
            slot.Searching = searching || slot.Searching;
            // The finished path and settled flag change only once metadata exists, so an early
            // pass cannot wipe values OpenCoreAsync set.
            if (has) {
                slot.FinishedPath = path;
                slot.TaskSettled = settled;
            }
        }
    }

    /// <summary>
    /// Null or empty index lists count as not ready; every index must be in range, fully downloaded
    /// and accepted by UseLocalFile.
    /// </summary>
    static bool SelectedFilesReady(TorrentManager manager, int[] indexes)
    {
        if (indexes is null || indexes.Length == 0) {
            return false;
        }
        foreach (var index in indexes) {
            if ((uint)index >= (uint)manager.Files.Count) {
                return false;
            }
            try {
                var file = manager.Files[index];
                var fullPath = file.FullPath ?? "";
                if (!file.BitField.AllTrue || !MagnetVideos.UseLocalFile(true, fullPath)) {
                    return false;
                }
            }
            catch (Exception) {
                return false;
            }
        }
        return true;
    }

    private ClientEngine? CreateEngine(bool includeIpv6)
    {
        try {
            // Both address families listen on the same port; DHT gets its own endpoint, and the
            // streaming prefix points at the loopback address.
            var ports = new Dictionary<string, System.Net.IPEndPoint> {
                ["ipv4"] = new(System.Net.IPAddress.Any, 47654)
            };
            if (includeIpv6) {
                ports["ipv6"] = new System.Net.IPEndPoint(System.Net.IPAddress.IPv6Any, 47654);
            }
            var settings = new EngineSettingsBuilder {
                CacheDirectory = Path.Combine(_root, "engine"),
                HttpStreamingPrefix = "http://127.0.0.1:47653/",
                AllowPortForwarding = true,
                AutoSaveLoadDhtCache = true,
                AutoSaveLoadMagnetLinkMetadata = true,
                DhtEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 47655),
                ListenEndPoints = ports
            }.ToSettings();
            // The default factories are kept except for DHT, which is built as a
            // RetryingDhtEngine.
            var magnetFactories = Factories.Default.WithDhtCreator(
                () => new RetryingDhtEngine());
            return new ClientEngine(settings, magnetFactories);
        }
        catch (Exception ex) {
            AppLog.Error("磁力监听没有打开 " + ex.GetType().Name);
            return null;
        }
    }

    private async Task AddTrackersAsync(Slot slot, TorrentManager manager, string magnetUri)
    {
        // The wanted list is the magnet's own trackers passed through MagnetTrackers.Merge.
        var wanted = MagnetTrackers.Merge(MagnetTrackers.FromMagnet(magnetUri));
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            // Trackers already on the manager are recorded in normalised form so none is added
            // twice.
            foreach (var tier in manager.TrackerManager.Tiers) {
                if (tier?.Trackers is null) {
                    continue;
                }
                foreach (var t in tier.Trackers) {
                    if (t?.Uri is not null) {
                        have.Add(NormalizeTracker(t.Uri));
                    }
                }
            }
        }
        catch (Exception) {
        }
        var added = 0;
        foreach (var url in wanted) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
                continue;
            }
            // HashSet.Add returns false for a duplicate; after normalisation, an announce URL with
            // a trailing slash and the same URL without one count as one tracker.
            if (!have.Add(NormalizeTracker(uri))) {
                continue;
            }
            try {
                await manager.TrackerManager.AddTrackerAsync(uri).ConfigureAwait(false);
                added++;
            }
            catch (InvalidOperationException) {
                return;
            }
            catch (Exception ex) {
                NoteError(slot, "有的 tracker 没加上");
                AppLog.Error("tracker 没加上 " + ex.GetType().Name);
            }
        }
        if (added > 0) {
            AppLog.Info("磁力补了公开 tracker " + added);
        }
    }

    /// <summary>
    /// Replaces the slot's search loop; the previous token is cancelled outside the lock, and the
    /// new loop runs fire and forget.
    /// </summary>
    private void StartHunt(Slot slot, TorrentManager manager)
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_gate) {
            previous = slot.Hunt;
            slot.Hunt = cts;
            slot.Searching = true;
            if (slot.LastBeatUtc == DateTime.MinValue) {
                slot.LastBeatUtc = DateTime.UtcNow;
            }
        }
        if (previous is not null) {
            try { previous.Cancel(); } catch (Exception) { }
        }
        _ = HuntAsync(slot, manager, cts);
    }

    private async Task HuntAsync(Slot slot, TorrentManager manager, CancellationTokenSource cts)
    {
        var token = cts.Token;
        try {
            while (!token.IsCancellationRequested) {
                bool paused;
                lock (_gate) {
                    // Beats are skipped, but the loop keeps running, while the row is paused or
                    // the slot no longer holds this manager; only cancellation ends it.
                    paused = slot.DownloadPaused || !ReferenceEquals(slot.Manager, manager);
                }
                if (!paused) {
                    await AnnounceBeatAsync(manager).ConfigureAwait(false);
                    await DhtBeatAsync(manager).ConfigureAwait(false);
                    lock (_gate) {
                        // Heartbeat and searching flag are written only while the slot still holds
                        // this manager.
                        if (ReferenceEquals(slot.Manager, manager)) {
                            slot.LastBeatUtc = DateTime.UtcNow;
                            slot.Searching = true;
                        }
                    }
                    try {
                        Remember(slot);
                    }
                    catch (ObjectDisposedException) {
                    }
                }
                // Cancellation during the delay throws OperationCanceledException, which ends the
                // loop quietly.
                await Task.Delay(MagnetSearchBeat.Interval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) {
        }
        catch (Exception ex) {
            AppLog.Error("找源节拍停了 " + ex.GetType().Name);
        }
        finally {
            // The loop owns its token source and disposes it on exit; StartHunt and TearDownAsync
            // only cancel it.
            try { cts.Dispose(); } catch (Exception) { }
        }
    }

    static async Task AnnounceBeatAsync(TorrentManager manager)
    {
        // Announce choice: a Started event goes out only when no peers are visible; otherwise a
        // plain announce is sent, even when a tier's last announce failed. With 3 peers and one
        // failed tier, needStart becomes true but a plain announce is still sent.
        var needStart = true;
        var connected = 0;
        try {
            connected = MagnetPeerCount.Visible(manager.OpenConnections, manager.Peers is null ? 0 : manager.Peers.Available);
            needStart = connected <= 0;
            if (!needStart) {
                foreach (var tier in manager.TrackerManager.Tiers) {
                    if (tier is not null && !tier.LastAnnounceSucceeded) {
                        needStart = true;
                        break;
                    }
                }
            }
        }
        catch (Exception) {
            // If reading the counts throws before connected is set, connected stays 0 and the
            // Started announce is sent.
            needStart = true;
        }
        try {
            if (needStart && connected <= 0) {
                // CancellationToken.None means an announce is never cut short by the hunt's
                // cancellation.
                await manager.TrackerManager.AnnounceAsync(TorrentEvent.Started, CancellationToken.None).ConfigureAwait(false);
                return;
            }
            await manager.TrackerManager.AnnounceAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) {
            AppLog.Error("announce 没有完成 " + ex.GetType().Name);
        }
    }

    async Task DhtBeatAsync(TorrentManager manager)
    {
        try {
            // Failures are only logged, so one failed DHT announce does not stop the loop.
            await manager.DhtAnnounceAsync().ConfigureAwait(false);
        }
        catch (Exception ex) {
            AppLog.Error("DHT 还没有节点 " + ex.GetType().Name);
        }
    }

    /// <summary>MonoTorrent keeps StartAsync non-public.</summary>
    static readonly System.Reflection.MethodInfo? EngineStart = typeof(ClientEngine).GetMethod(
        "StartAsync",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
        null,
        Type.EmptyTypes,
        null);

    static async Task StartEngineAsync(ClientEngine engine)
    {
        if (engine.IsRunning) {
            return;
        }
        if (EngineStart is null) {
            AppLog.Error("磁力引擎没有启动入口");
            return;
        }
        // The method is awaited only when it returns a Task.
        if (EngineStart.Invoke(engine, null) is Task task) {
            await task.ConfigureAwait(false);
        }
    }

    static string NormalizeTracker(Uri uri)
    {
        // Uses the absolute URI with trailing slashes trimmed, so trailing-slash variants compare
        // equal.
        return uri.AbsoluteUri.TrimEnd('/');
    }

    void NoteError(Slot slot, string text)
    {
        lock (_gate) {
            slot.LastError = text ?? "";
        }
    }

    Slot? Focused()
    {
        // Callers hold _gate.
        return Find(_focusHash);
    }

    Slot? Find(string hash)
    {
        // Linear ordinal search; a null or empty hash never matches.
        if (string.IsNullOrEmpty(hash)) {
            return null;
        }
        for (var i = 0; i < _slots.Count; i++) {
            if (string.Equals(_slots[i].Hash, hash, StringComparison.Ordinal)) {
                return _slots[i];
            }
        }
        return null;
    }

    Slot GetOrAdd(string hash, string magnetUri)
    {
        var found = Find(hash);
        if (found is not null) {
            // An existing slot takes the newest non-blank link text but keeps all of its state.
            if (!string.IsNullOrWhiteSpace(magnetUri)) {
                found.MagnetUri = magnetUri;
            }
            return found;
        }
        var slot = new Slot { Hash = hash, MagnetUri = magnetUri ?? "" };
        // Keep merged titles for opener hashes added later.
        if (_titles.TryGetValue(hash, out var label) && !string.IsNullOrWhiteSpace(label)) {
            slot.Title = label;
        }
        _slots.Add(slot);
        return slot;
    }

    MagnetTaskView ToView(Slot slot)
    {
        var name = slot.Title;
        // A slot with no title falls back to the label noted for its hash in _titles.
        if (string.IsNullOrWhiteSpace(name) && _titles.TryGetValue(slot.Hash, out var merged)) {
            name = merged ?? "";
        }
        var activity = new MagnetActivity {
            Paused = slot.DownloadPaused,
            MetadataReady = slot.HasMetadata,
            FetchingMetadata = slot.FetchingMetadata,
            Peers = slot.Peers,
            BytesPerSecond = slot.BytesPerSecond,
            Fraction = slot.Fraction,
            Buffering = slot.Buffering,
            Searching = slot.Searching
        };
        return new MagnetTaskView(slot.Hash, name, activity, slot.Diagnostics, slot.Files);
    }

    static bool SameTorrent(TorrentManager manager, InfoHashes hashes)
    {
        // Two torrents match when their hash sets are equal or when they share either the v1 hash
        // or the v2 hash.
        if (manager.InfoHashes == hashes) {
            return true;
        }
        if (hashes.V1 is not null && manager.InfoHashes.Contains(hashes.V1)) {
            return true;
        }
        return hashes.V2 is not null && manager.InfoHashes.Contains(hashes.V2);
    }

    async Task AbandonAsync(TorrentManager manager)
    {
        try {
            await manager.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception) {
        }
        ClientEngine? engine;
        lock (_gate) {
            engine = _engine;
        }
        if (engine is null) {
            return;
        }
        try {
            await engine.RemoveAsync(manager, RemoveMode.CacheDataOnly).ConfigureAwait(false);
        }
        catch (Exception) {
        }
    }

    static string SafeHash(InfoHash hash)
    {
        // Keeps ASCII letters and digits only, lowercased and capped at 80 characters; for example
        // "AB-12" becomes "ab12", and nothing left gives "magnet".
        var hex = hash.ToString() ?? "";
        var keep = new List<char>(hex.Length);
        foreach (var c in hex) {
            if (char.IsAsciiLetterOrDigit(c)) {
                keep.Add(char.ToLowerInvariant(c));
            }
        }
        if (keep.Count == 0) {
            return "magnet";
        }
        if (keep.Count > 80) {
            keep.RemoveRange(80, keep.Count - 80);
        }
        return new string(keep.ToArray());
    }

    /// <summary>
    /// Per-hash row state; fields other than Gate are written under the service's _gate.
    /// </summary>
    sealed class Slot
    {
        /// <summary>
        /// Serialises OpenAsync and CancelOneAsync for this hash.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        public string Hash = "";
        public string MagnetUri = "";
        public string Title = "";
        /// <summary>
        /// Set by OpenCoreAsync and cleared by TearDownAsync or DropManagerAsync; null means
        /// nothing is downloading for the row.
        /// </summary>
        public TorrentManager? Manager;
        /// <summary>
        /// The relay behind a loopback result; ReleaseStream and TearDownAsync dispose it.
        /// </summary>
        public IDisposable? Playback;
        public MagnetOpenResult? Ready;
        public bool Opening;
        public bool DownloadPaused;
        public bool HasMetadata;
        public bool FetchingMetadata;
        public bool Buffering;
        public int Peers;
        public double BytesPerSecond;
        public double Fraction;
        /// <summary>
        /// -1 until a file is chosen.
        /// </summary>
        public int PrimaryIndex = -1;
        /// <summary>
        /// Chosen files to download, including the primary; Remember builds one progress row per
        /// valid index.
        /// </summary>
        public int[] DownloadIndexes = Array.Empty<int>();
        public MagnetFileProgressRow[] Files = Array.Empty<MagnetFileProgressRow>();
        public string Diagnostics = "";
        public string LastError = "";
        public bool Searching;
        /// <summary>
        /// DateTime.MinValue means no search heartbeat has happened yet.
        /// </summary>
        public DateTime LastBeatUtc;
        /// <summary>
        /// An empty string means no finished local file is known.
        /// </summary>
        public string FinishedPath = "";
        public bool TaskSettled;
        public CancellationTokenSource? Hunt;
    }

    /// <summary>
    /// Holds the media stream for one open and serves positioned copies of it through the loopback relay.
    /// </summary>
    sealed class HeldRelay : IDisposable
    {
        readonly Stream _media;
        readonly LoopbackFileRelay _relay;
        /// <summary>
        /// 0 while open and 1 once disposed; it is changed only through Interlocked.
        /// </summary>
        int _disposed;
        /// <summary>
        /// Passed to every CopyRange call, so all range requests on this relay share one lock
        /// object around the single media stream.
        /// </summary>
        readonly object _readGate = new();

        HeldRelay(Stream media, LoopbackFileRelay relay)
        {
            _media = media;
            _relay = relay;
        }

        public string Url => _relay.Url;

        public static HeldRelay? Open(Stream media, long length)
        {
            HeldRelay? holder = null;
            // The callback captures holder before it is assigned, so a request that arrives before
            // assignment gets false instead of a copy.
            LoopbackFileRelay? relay = LoopbackFileRelay.Start(length, (start, count, output) => {
                return holder != null && holder.Copy(start, count, output);
            });
            // When the relay cannot start, the media stream is not taken over and the caller must
            // dispose it.
            if (relay is null) {
                return null;
            }
            holder = new HeldRelay(media, relay);
            return holder;
        }

        public void Dispose()
        {
            // Exchange makes dispose run once even when two threads call it together.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) {
                return;
            }
            try { _media.Dispose(); }
            catch (Exception) { }
            try { _relay.Dispose(); }
            catch (Exception) { }
        }

        bool Copy(long start, long count, Stream output)
        {
            // Requests after dispose, or for zero or negative lengths, are refused.
            if (Volatile.Read(ref _disposed) == 1 || count <= 0) {
                return false;
            }
            // The disposed check is passed as a predicate so CopyRange can stop mid-copy once the
            // relay closes.
            return LoopbackFileRelay.CopyRange(
                _media,
                _readGate,
                () => Volatile.Read(ref _disposed) == 1,
                start,
                count,
                output);
        }
    }
}
