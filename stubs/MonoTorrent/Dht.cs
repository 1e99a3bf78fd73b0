// Stand-in for MonoTorrent (not served by any registry here): the DHT engine keeps the nodes it is
// started with as candidates, but with no network none of them ever answers, so its table stays empty.
namespace MonoTorrent.Dht;

public enum DhtState { NotReady, Initialising, Ready }

public interface IDhtEngine
{
    DhtState State { get; }
    int NodeCount { get; }
    Task StartAsync(ReadOnlyMemory<byte> initialNodes);
    Task StopAsync();
}

public sealed class DhtEngine : IDhtEngine
{
    readonly List<byte[]> _candidates = new();

    public DhtState State { get; private set; }
    public int NodeCount => 0;

    /// <summary>Takes compact 26-byte node entries (id, IPv4 address, port) to bootstrap from.</summary>
    public Task StartAsync(ReadOnlyMemory<byte> initialNodes)
    {
        for (var at = 0; at + 26 <= initialNodes.Length; at += 26) {
            _candidates.Add(initialNodes.Slice(at, 26).ToArray());
        }
        State = DhtState.Initialising;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _candidates.Clear();
        State = DhtState.NotReady;
        return Task.CompletedTask;
    }
}
