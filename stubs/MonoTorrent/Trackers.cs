// Stand-in for MonoTorrent (not served by any registry here): the tracker list of a torrent, one tier
// per announce URL. Announces need the network the stand-in does not have, so every tracker ends offline.
namespace MonoTorrent.Trackers;

public enum TrackerState { Unknown, Ok, Offline }

public enum TorrentEvent { None, Started }

public interface ITracker
{
    Uri Uri { get; }
    TrackerState Status { get; }
}

public interface ITrackerManager
{
    IList<TrackerTier> Tiers { get; }
    Task AddTrackerAsync(Uri trackerUri);
    Task AnnounceAsync(CancellationToken token);
    Task AnnounceAsync(TorrentEvent clientEvent, CancellationToken token);
}

public sealed class TrackerTier
{
    internal TrackerTier(Tracker tracker) => Trackers = new List<ITracker> { tracker };

    public IList<ITracker> Trackers { get; }
    public bool LastAnnounceSucceeded { get; internal set; }
}

sealed class Tracker : ITracker
{
    public Tracker(Uri uri) => Uri = uri;

    public Uri Uri { get; }
    public TrackerState Status { get; set; }
}

sealed class TrackerManager : ITrackerManager
{
    public TrackerManager(IEnumerable<string> announceUrls)
    {
        foreach (var url in announceUrls) {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
                Tiers.Add(new TrackerTier(new Tracker(uri)));
            }
        }
    }

    public IList<TrackerTier> Tiers { get; } = new List<TrackerTier>();

    public Task AddTrackerAsync(Uri trackerUri)
    {
        if (trackerUri.Scheme is not ("http" or "https" or "udp")) {
            throw new ArgumentException("Unsupported tracker scheme " + trackerUri.Scheme, nameof(trackerUri));
        }
        Tiers.Add(new TrackerTier(new Tracker(trackerUri)));
        return Task.CompletedTask;
    }

    public Task AnnounceAsync(CancellationToken token) => AnnounceAsync(TorrentEvent.None, token);

    public Task AnnounceAsync(TorrentEvent clientEvent, CancellationToken token)
    {
        // This stub checks for cancellation once and sends no request, so the event argument has
        // no effect; the real manager sends the event to its trackers.
        token.ThrowIfCancellationRequested();
        foreach (var tier in Tiers) {
            foreach (var tracker in tier.Trackers) {
                ((Tracker)tracker).Status = TrackerState.Offline;
            }
            tier.LastAnnounceSucceeded = false;
        }
        return Task.CompletedTask;
    }
}
