// Stand-in for MonoTorrent (not served by any registry here): a manager made from a magnet link walks
// the real states, but with no network its metadata never arrives, so it has no files and no data.
using MonoTorrent.Streaming;
using MonoTorrent.Trackers;

namespace MonoTorrent
{
    public enum Priority { DoNotDownload, High, Immediate }

    public interface ITorrentManagerFile
    {
        string Path { get; }
        string FullPath { get; }
        long Length { get; }
        int StartPieceIndex { get; }
        ReadOnlyBitField BitField { get; }
    }

    public sealed class ReadOnlyBitField
    {
        readonly bool[] _bits;

        public ReadOnlyBitField(bool[] bits) => _bits = bits;

        public bool this[int index] => _bits[index];
        public int Length => _bits.Length;
        public bool AllTrue => Array.TrueForAll(_bits, bit => bit);
        public double PercentComplete => _bits.Length == 0 ? 0 : 100.0 * _bits.Count(bit => bit) / _bits.Length;
    }
}

namespace MonoTorrent.Client
{
    public enum TorrentState { Stopped, Paused, Downloading, Stopping, Metadata }

    public sealed class TorrentSettings
    {
        internal TorrentSettings(bool allowDht) => AllowDht = allowDht;

        internal bool AllowDht { get; }
    }

    public sealed class TorrentSettingsBuilder
    {
        public bool AllowDht { get; set; } = true;
        public bool AllowPeerExchange { get; set; } = true;

        public TorrentSettings ToSettings() => new(AllowDht);
    }

    public sealed class PeerList
    {
        public int Available { get; internal set; }
    }

    public sealed class ConnectionMonitor
    {
        public long DownloadRate { get; internal set; }
    }

    public sealed class TorrentManager
    {
        /// <summary>
        /// Nothing in this stub ever completes this source, so HasMetadata stays false and
        /// WaitForMetadataAsync never finishes; the real manager completes it when the metadata
        /// arrives.
        /// </summary>
        readonly TaskCompletionSource _metadata = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly Dictionary<ITorrentManagerFile, Priority> _priorities = new();

        internal TorrentManager(MagnetLink link, TorrentSettings settings)
        {
            InfoHashes = link.InfoHashes;
            Settings = settings;
            TrackerManager = new TrackerManager(link.AnnounceUrls);
            StreamProvider = new StreamProvider(this);
        }

        public InfoHashes InfoHashes { get; }
        internal TorrentSettings Settings { get; }
        public TorrentState State { get; private set; } = TorrentState.Stopped;
        public bool HasMetadata => _metadata.Task.IsCompleted;
        public IList<ITorrentManagerFile> Files { get; } = new List<ITorrentManagerFile>();
        public ReadOnlyBitField? Bitfield { get; private set; }
        public double PartialProgress => Bitfield?.PercentComplete ?? 0;
        public int OpenConnections => 0;
        public PeerList Peers { get; } = new();
        public ConnectionMonitor Monitor { get; } = new();
        public ITrackerManager TrackerManager { get; }
        public StreamProvider StreamProvider { get; }

        public Task StartAsync()
        {
            if (State is TorrentState.Stopped or TorrentState.Paused) {
                State = HasMetadata ? TorrentState.Downloading : TorrentState.Metadata;
            }
            return TrackerManager.AnnounceAsync(TorrentEvent.Started, CancellationToken.None);
        }

        public Task PauseAsync()
        {
            if (State is TorrentState.Downloading or TorrentState.Metadata) {
                State = TorrentState.Paused;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub ignores the timeout and passes through Stopping at once, while the real
        /// manager waits up to that timeout for its tracker announces.
        /// </summary>
        public Task StopAsync(TimeSpan timeout)
        {
            State = TorrentState.Stopping;
            State = TorrentState.Stopped;
            return Task.CompletedTask;
        }

        /// <summary>Completes when the torrent's info dictionary arrives from a peer.</summary>
        public Task WaitForMetadataAsync() => _metadata.Task;

        /// <summary>
        /// Past the DHT check this stub sends nothing, unlike the real call, which announces the
        /// torrent to the DHT.
        /// </summary>
        public Task DhtAnnounceAsync()
        {
            if (!Settings.AllowDht) {
                throw new InvalidOperationException("DHT is disabled for this torrent");
            }
            return Task.CompletedTask;
        }

        public Task SetFilePriorityAsync(ITorrentManagerFile file, Priority priority)
        {
            if (!Files.Contains(file)) {
                throw new ArgumentException("The file is not part of this torrent", nameof(file));
            }
            _priorities[file] = priority;
            return Task.CompletedTask;
        }
    }
}

namespace MonoTorrent.Streaming
{
    public sealed class StreamProvider
    {
        readonly MonoTorrent.Client.TorrentManager _manager;

        internal StreamProvider(MonoTorrent.Client.TorrentManager manager) => _manager = manager;

        public Task<Stream> CreateStreamAsync(ITorrentManagerFile file, bool prebuffer, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!_manager.HasMetadata || !_manager.Files.Contains(file)) {
                throw new InvalidOperationException("The file can only be streamed once the torrent's metadata has arrived");
            }
            // No peer ever connects to the stand-in, so there are no pieces to stream.
            throw new TorrentException("No peer is available to supply this file");
        }
    }
}
