// Stand-in for MonoTorrent (not served by any registry here): the engine keeps its torrent list and
// settings and starts the DHT engine it was given; it opens no socket, so no peer ever connects.
using System.Net;
using MonoTorrent.Dht;

namespace MonoTorrent
{
    public sealed class Factories
    {
        readonly Func<IDhtEngine> _dht;

        Factories(Func<IDhtEngine> dht) => _dht = dht;

        public static Factories Default { get; } = new(() => new DhtEngine());

        public Factories WithDhtCreator(Func<IDhtEngine> creator) => new(creator);

        internal IDhtEngine CreateDht() => _dht();
    }

    public class TorrentException : Exception
    {
        public TorrentException(string message) : base(message) { }
    }
}

namespace MonoTorrent.Client
{
    public enum RemoveMode { CacheDataOnly }

    public sealed class EngineSettings
    {
        internal EngineSettings(IPEndPoint? dhtEndPoint) => DhtEndPoint = dhtEndPoint;

        internal IPEndPoint? DhtEndPoint { get; }
    }

    public sealed class EngineSettingsBuilder
    {
        public string CacheDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "cache");
        public string? HttpStreamingPrefix { get; set; }
        public bool AllowPortForwarding { get; set; }
        public bool AutoSaveLoadDhtCache { get; set; }
        public bool AutoSaveLoadMagnetLinkMetadata { get; set; }
        public IPEndPoint? DhtEndPoint { get; set; }
        public Dictionary<string, IPEndPoint> ListenEndPoints { get; set; } = new();

        /// <summary>
        /// In this stub only DhtEndPoint reaches EngineSettings, and the cache directory, listen
        /// endpoints, port forwarding, streaming prefix and auto-save flags are dropped; the real
        /// builder carries them all to the engine.
        /// </summary>
        public EngineSettings ToSettings() => new(DhtEndPoint);
    }

    public sealed class ClientEngine : IDisposable
    {
        readonly EngineSettings _settings;
        readonly List<TorrentManager> _torrents = new();

        public ClientEngine(EngineSettings settings, Factories factories)
        {
            _settings = settings;
            Dht = factories.CreateDht();
        }

        public IDhtEngine Dht { get; }
        public bool IsRunning { get; private set; }
        public IList<TorrentManager> Torrents => _torrents;

        // Non-public, as in the real engine: the caller reaches it by reflection.
        async Task StartAsync()
        {
            IsRunning = true;
            if (_settings.DhtEndPoint is not null) {
                // This stub gives the DHT no bootstrap nodes, while the real engine passes its
                // saved node cache when that option is on.
                await Dht.StartAsync(ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
            }
        }

        public Task<TorrentManager> AddStreamingAsync(MagnetLink link, string saveDirectory, TorrentSettings settings)
        {
            lock (_torrents) {
                if (_torrents.Exists(item => item.InfoHashes.Contains(link.InfoHashes.V1OrV2))) {
                    throw new TorrentException("A manager for this torrent has already been registered");
                }
                var manager = new TorrentManager(link, settings);
                _torrents.Add(manager);
                return Task.FromResult(manager);
            }
        }

        public Task<bool> RemoveAsync(TorrentManager manager, RemoveMode mode)
        {
            if (manager.State != TorrentState.Stopped) {
                throw new TorrentException("The manager must be stopped before it can be removed");
            }
            lock (_torrents) {
                return Task.FromResult(_torrents.Remove(manager));
            }
        }

        public async Task StopAllAsync(TimeSpan timeout)
        {
            TorrentManager[] all;
            lock (_torrents) {
                all = _torrents.ToArray();
            }
            foreach (var manager in all) {
                await manager.StopAsync(timeout).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            IsRunning = false;
            _ = Dht.StopAsync();
        }
    }
}
