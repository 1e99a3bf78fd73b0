/*
 * Moves a file directly between two peers of a meet, falling back to a relay stream when the
 * direct path fails. Each side binds a UDP socket, learns its mapped endpoint, publishes that
 * endpoint when it is public, and polls the meet record for the other side's public candidates.
 * The receiver saves into the LAN inbox and passes the result to AcceptLanFile. The sender reports
 * progress through NoteSendProgress and returns an empty string on success or a message otherwise.
 * NoticeRow and SidebarPerson are immutable display rows for the notice panel and the sidebar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Services;
using WinForms = System.Windows.Forms;

namespace VelnoZo.Views;

public partial class PlayerWindow : Window, IDropTarget
{
    /// <summary>
    /// Clicks whose element's DataContext is not a NoticeRow are ignored.
    /// </summary>
    private async void OnNoticeAction(object sender, RoutedEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as NoticeRow;
        if (row == null) return;
        await RunNoticeActionAsync(row, false);
    }

    private async System.Threading.Tasks.Task ReceiveOneMeetAsync(string? token, string? api, string meetId, string? relay, string ticket)
    {
        // Set as soon as the encryption callback runs on either path. Once set, the relay fallback
        // is skipped, so a UDP exchange that got as far as session encryption is not retried over
        // the relay.
        var proved = false;
        System.Threading.Tasks.Task<byte[]> Encrypt(string session, string text, CancellationToken cancel)
        {
            proved = true;
            return FriendShareClient.EncryptCallSessionAsync(token!, api, session, text, cancel);
        }

        LanSaveResult? saved = null;
        // Port 0 lets the OS pick a free port. The same socket is used for mapping and for the
        // transfer, so the published endpoint belongs to the socket that receives.
        using (var udp = new System.Net.Sockets.UdpClient(0))
        {
            System.Net.IPEndPoint? map = null;
            // Mapping failures are swallowed. In that case no endpoint is offered, but polling for
            // the sender's candidates still runs.
            try { map = await FriendPipe.MapAsync(udp, CancellationToken.None); } catch (System.Net.Sockets.SocketException) { } catch (IOException) { }
            if (map != null && IsPublicEnd(map))
                await FriendShareClient.OfferMeetAsync(token!, api, meetId, new[] { FormatEnd(map) });

            var ok = new List<System.Net.IPEndPoint>();
            // Polls for up to 12 seconds, waiting 400 ms between reads. It stops at the first read
            // that yields at least one public candidate.
            var stop = DateTimeOffset.UtcNow.AddSeconds(12);
            while (DateTimeOffset.UtcNow < stop && ok.Count == 0)
            {
                var row = await FriendShareClient.ReadMeetAsync(token!, api, meetId);
                if (row != null && row.Ok && row.FromCandidates != null)
                    foreach (var text in row.FromCandidates)
                    {
                        // The null! initializer only satisfies definite assignment for the out
                        // argument.
                        System.Net.IPEndPoint parsed = null!;
                        if (FriendPipe.TryParseCandidate(text, out parsed) && IsPublicEnd(parsed)) ok.Add(parsed);
                    }
                if (ok.Count == 0) await System.Threading.Tasks.Task.Delay(400);
            }
            if (ok.Count > 0)
                saved = await FriendPipe.ReceiveUdpAsync(udp, meetId, Encrypt, LanInboxDirectory(), TimeSpan.FromSeconds(12), CancellationToken.None, ok);
        }

        // The relay is tried only if there is no successful UDP result, encryption was never
        // requested, a relay is given, and the ticket is exactly 64 characters long. This side
        // joins the relay as "to".
        if ((saved == null || !saved.Ok) && !proved && !string.IsNullOrWhiteSpace(relay) && ticket.Length == 64)
        {
            var link = await FriendPipe.OpenRelayAsync(relay!, meetId, "to", ticket, CancellationToken.None);
            if (link != null)
            {
                // The exception is held so the link is disposed first and then rethrown with its
                // original stack.
                Exception? pipe = null;
                try { saved = await FriendPipe.ReceiveStreamAsync(link, Encrypt, LanInboxDirectory(), CancellationToken.None); }
                catch (Exception ex) { pipe = ex; }
                finally { if (link != null) await link.DisposeAsync(); }
                if (pipe != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pipe).Throw();
            }
        }
        // Only a successful save that has a path is handed on.
        if (saved != null && saved.Ok && !string.IsNullOrWhiteSpace(saved.Path)) AcceptLanFile(saved.Path!, saved.Message);
    }

    private async System.Threading.Tasks.Task<string> SendMeetFileAsync(string? token, string? api, FriendMeetCall meet, string path, string? from)
    {
        // Resets the shared send progress before any transfer reports into it.
        _sendPercent = -1;
        using (var udp = new System.Net.Sockets.UdpClient(0))
        {
            System.Net.IPEndPoint? map = null;
            try { map = await FriendPipe.MapAsync(udp, CancellationToken.None); } catch (System.Net.Sockets.SocketException) { } catch (IOException) { }
            if (map != null && IsPublicEnd(map))
                await FriendShareClient.OfferMeetAsync(token!, api, meet.MeetId, new[] { FormatEnd(map) });

            // Gives up after 22 seconds, or earlier once _closing is set. The candidate list is
            // rebuilt on every read, and each candidate gets its own 4-second attempt.
            var stop = DateTimeOffset.UtcNow.AddSeconds(22);
            while (DateTimeOffset.UtcNow < stop && !_closing)
            {
                var row = await FriendShareClient.ReadMeetAsync(token!, api, meet.MeetId);
                var ok = new List<System.Net.IPEndPoint>();
                if (row != null && row.Ok && row.ToCandidates != null)
                    foreach (var text in row.ToCandidates)
                    {
                        System.Net.IPEndPoint parsed = null!;
                        if (FriendPipe.TryParseCandidate(text, out parsed) && IsPublicEnd(parsed)) ok.Add(parsed);
                    }
                if (ok.Count == 0) { await System.Threading.Tasks.Task.Delay(400); continue; }

                foreach (var tick in ok)
                {
                    var sent = await FriendPipe.SendUdpAsync(udp, tick, meet.Pass, meet.MeetId, path, from,
                        TimeSpan.FromSeconds(4), CancellationToken.None, NoteSendProgress);
                    if (sent != null && sent.Ok) return "";
                    // An empty string means success. Any message other than "没有接通" is final and
                    // returned at once. A null result or "没有接通" moves on to the next candidate.
                    if (sent != null && !string.IsNullOrEmpty(sent.Message) && sent.Message != "没有接通") return sent.Message;
                    if (DateTimeOffset.UtcNow >= stop || _closing) break;
                }
            }
        }

        // A closing window returns without trying the relay.
        if (_closing) return "没有完成";
        // The relay needs both an address and a ticket. This side joins it as "from".
        if (string.IsNullOrWhiteSpace(meet.Relay) || string.IsNullOrWhiteSpace(meet.Ticket)) return "没有接通";
        var link = await FriendPipe.OpenRelayAsync(meet.Relay!, meet.MeetId, "from", meet.Ticket, CancellationToken.None);
        if (link == null) return "没有接通";
        string? text2;
        Exception? pipe = null;
        try
        {
            var sent = await FriendPipe.SendStreamAsync(link, meet.Pass, meet.MeetId, path, from, CancellationToken.None, NoteSendProgress);
            // A null result, or a failure with an empty message, is reported as "没有接通".
            text2 = sent != null && sent.Ok ? "" : (sent == null || string.IsNullOrEmpty(sent.Message) ? "没有接通" : sent.Message);
        }
        catch (Exception ex) { text2 = null; pipe = ex; }
        finally { if (link != null) await link.DisposeAsync(); }
        if (pipe != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pipe).Throw();
        // text2 is assigned on every path that reaches this line, because the exception path has
        // already rethrown.
        return text2!;
    }
}

/// <summary>通知面板一行。</summary>
public sealed class NoticeRow
{
    /// <summary>
    /// A null item yields empty strings and collapsed sections. ActionsVisibility depends on
    /// Primary alone, so a row with only a secondary action shows no action area.
    /// </summary>
    public NoticeRow(NotificationItem item)
    {
        Item = item;
        Text = item?.Text ?? "";
        Detail = item?.Detail ?? "";
        DetailVisibility = Detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Primary = item?.PrimaryAction ?? "";
        Secondary = item?.SecondaryAction ?? "";
        ActionsVisibility = Primary.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SecondaryVisibility = Secondary.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public NotificationItem Item { get; }
    public string Text { get; }
    public string Detail { get; }
    public Visibility DetailVisibility { get; }
    public Visibility ActionsVisibility { get; }
    public string Primary { get; }
    public string Secondary { get; }
    public Visibility SecondaryVisibility { get; }
}

internal sealed class SidebarPerson
{
    public string UserId { get; init; } = "";
    public string Title { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Note { get; init; } = "";
    public bool ThisDevice { get; init; }
    public bool OnLan { get; init; }
    public bool SameAccount { get; init; }
    public string Fingerprint { get; init; } = "";
    public string LanHost { get; init; } = "";
    public int LanPort { get; init; }
    /// <summary>
    /// Rows for this device or a LAN peer are fully opaque. All other rows are dimmed to 0.45.
    /// </summary>
    public double RowOpacity => ThisDevice || OnLan ? 1.0 : 0.45;
}
