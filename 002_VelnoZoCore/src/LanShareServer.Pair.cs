/*
 * Checks the host side of a pairing request. It reads the host's and the client's nonces from the
 * request headers and spends the host's challenge once under `_pairGate`. It then checks the proof
 * by one of three routes, chosen by which headers are present. On success it stores a fresh random
 * token with a 24-hour deadline and answers with the token and a MAC that binds both nonces and
 * the token. A refusal after the nonce check also calls `NoteFailure` with the remote address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace VelnoZo.Core;

public sealed partial class LanShareServer
{
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(24);

    /// <summary>This host's LAN addresses that another device can reach.</summary>
    public List<string> AddressStrings => LanAddresses.ShareableIpv4().Select(address => address.ToString()).ToList();

    /// <summary>
    /// The host's half of pairing: the challenge is spent once, the proof is checked against the code,
    /// the account's LAN key or a friend pass, and a token with a deadline is answered with its MAC.
    /// </summary>
    private async Task CompletePair(NetworkStream stream, string header, IPAddress? remote)
    {
        var serverNonce = ReadHeader(header, "X-Lan-Challenge");
        var clientNonce = ReadHeader(header, "X-Lan-Client");
        // Both nonces must pass `IsNonce` before any shared state is touched, so a malformed
        // request gets 400 and its challenge stays unspent.
        if (!IsNonce(serverNonce) || !IsNonce(clientNonce))
        { await WriteStatus(stream, 400, "配对没有通过"); return; }

        bool known;
        string code;
        lock (_pairGate)
        {
            RefreshCode();
            DropChallenges(DateTimeOffset.UtcNow);
            // `Remove` returns true only for a challenge still in the set, so each challenge
            // admits one attempt; a replayed or expired one gets 403.
            known = _challenges.Remove(serverNonce!);
            code = _code;
        }
        if (!known) { NoteFailure(remote); await WriteStatus(stream, 403, "配对已经过期"); return; }

        string userId, lanKey;
        lock (_idGate) { userId = _userId; lanKey = _lanKey; }
        // The token is drawn before the proof is checked: 32 random bytes become 64 lowercase hex
        // characters, and the token is part of every MAC answered below.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var proof = ReadHeader(header, "X-Lan-Proof") ?? "";
        var account = ReadHeader(header, "X-Lan-Account");
        var pass = ReadHeader(header, "X-Lan-Pass");
        string? mac = null;
        var refusal = "配对没有通过";
        // Route precedence: a pass header wins over an account header, and the pairing code is
        // checked only when neither is present; only that last route answers "配对码不对".
        if (pass is not null)
        {
            // The delegate is read once into a local, so the null check and the call use the same
            // value.
            var admit = _admitPass;
            if (LanProtocol.IsLanKey(pass) && admit is not null && await admit(pass, _cancel.Token))
                mac = LanProtocol.FriendPassMac(pass, serverNonce!, clientNonce!, token);
        }
        else if (account is not null)
        {
            // This route needs a non-empty user id and LAN key, an account header equal to the
            // user id's fingerprint, and a proof matching the account proof.
            if (userId.Length > 0 && lanKey.Length > 0 && IsMac(proof)
                && string.Equals(account, LanProtocol.Fingerprint(userId), StringComparison.Ordinal)
                && LanProtocol.MacMatches(LanProtocol.AccountProof(lanKey, serverNonce!, clientNonce!), proof))
                mac = LanProtocol.AccountHostMac(lanKey, serverNonce!, clientNonce!, token);
        }
        else
        {
            refusal = "配对码不对";
            if (IsMac(proof) && LanProtocol.MacMatches(LanProtocol.Proof(code, serverNonce!, clientNonce!), proof))
                mac = LanProtocol.HostMac(code, serverNonce!, clientNonce!, token);
        }

        if (mac is null) { NoteFailure(remote); await WriteStatus(stream, 403, refusal); return; }

        lock (_pairGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Expired keys are gathered with `ToList` before removal, since a `Dictionary` cannot
            // be changed while it is being enumerated.
            foreach (var stale in _tokens.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToList())
                _tokens.Remove(stale);
            // If 256 or more unexpired tokens remain, all are dropped, and earlier pairings must
            // pair again.
            if (_tokens.Count >= 256) _tokens.Clear();
            _tokens[token] = now + TokenLife;
        }
        await WriteStatus(stream, 200, "已配对",
            "X-Lan-Token: " + token + "\r\nX-Lan-Mac: " + mac + "\r\n");
    }
}
