/*
 * Wraps a MonoTorrent DHT engine so it starts from cached nodes plus freshly resolved bootstrap
 * routers. A timer then checks every DhtRestart interval and bootstraps again while the node table
 * is empty. Router names are looked up in DNS side by side and turned into compact node entries
 * with random ids. State and NodeCount pass straight through to the inner engine, and StopAsync
 * disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MonoTorrent.Dht;
using VelnoZo.Core;
using Timer = System.Threading.Timer;

namespace VelnoZo.Infrastructure;

/// <summary>
/// The engine's DHT, seeded from the public bootstrap routers on top of any cached nodes,
/// and bootstrapped again whenever its node table stays empty for MagnetSearchBeat.DhtRestart.
/// </summary>
public sealed class RetryingDhtEngine : IDhtEngine
{
    readonly IDhtEngine _inner = new DhtEngine();
    Timer? _retry;
    int _retrying;

    public DhtState State => _inner.State;

    public int NodeCount => _inner.NodeCount;

    public async Task StartAsync(ReadOnlyMemory<byte> initialNodes)
    {
        // A cache that does not look like compact node data is replaced by an empty array; the
        // bootstrap nodes are appended either way.
        var cached = MagnetDhtNodes.CacheLooksCompact(initialNodes.Span) ? initialNodes.ToArray() : Array.Empty<byte>();
        await _inner.StartAsync(MagnetDhtNodes.Concat(cached, await BootstrapNodesAsync().ConfigureAwait(false))).ConfigureAwait(false);
        // The ??= keeps a repeated StartAsync from creating a second timer; the first check comes
        // one interval after start.
        _retry ??= new Timer(_ => _ = RetryAsync(), null, MagnetSearchBeat.DhtRestart, MagnetSearchBeat.DhtRestart);
    }

    public Task StopAsync()
    {
        _retry?.Dispose();
        _retry = null;
        return _inner.StopAsync();
    }

    async Task RetryAsync()
    {
        // The retry is skipped when nodes exist, the engine is NotReady, or another retry is
        // running. Interlocked.Exchange sets the flag and reports whether it was already set in
        // one atomic step.
        if (_inner.NodeCount > 0 || _inner.State == DhtState.NotReady || Interlocked.Exchange(ref _retrying, 1) == 1) {
            return;
        }
        try {
            var nodes = await BootstrapNodesAsync().ConfigureAwait(false);
            if (nodes.Length > 0) {
                AppLog.Info("DHT 还是空的，重新找引导节点");
                await _inner.StartAsync(nodes).ConfigureAwait(false);
            }
        }
        catch (Exception ex) {
            AppLog.Error("DHT 重新引导没有完成 " + ex.GetType().Name);
        }
        finally {
            // Cleared in finally, so a failed retry does not block later ticks.
            Volatile.Write(ref _retrying, 0);
        }
    }

    /// <summary>Compact entries for every bootstrap router that resolves to IPv4, looked up side by side.</summary>
    static async Task<byte[]> BootstrapNodesAsync()
    {
        var lookups = new List<Task<byte[]>>();
        foreach (var endpoint in MagnetDhtBootstrap.Endpoints) {
            if (MagnetDhtBootstrap.TryParse(endpoint, out var host, out var port)) {
                lookups.Add(ResolveAsync(host, port));
            }
        }
        // Failed lookups return empty arrays rather than throwing, so WhenAll does not fault, and
        // the result holds only the routers that resolved.
        return MagnetDhtNodes.Concat(await Task.WhenAll(lookups).ConfigureAwait(false));
    }

    /// <summary>The router's node id is not known, so a random one stands in.</summary>
    static async Task<byte[]> ResolveAsync(string host, int port)
    {
        try {
            // Each lookup gets five seconds; when the wait is cancelled, that router contributes
            // no nodes.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var nodes = new List<byte[]>();
            foreach (var address in await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, wait.Token).ConfigureAwait(false)) {
                nodes.Add(MagnetDhtNodes.Compact(RandomNumberGenerator.GetBytes(20), address.GetAddressBytes(), port));
            }
            return MagnetDhtNodes.Concat(nodes.ToArray());
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException) {
            return Array.Empty<byte>();
        }
    }
}
