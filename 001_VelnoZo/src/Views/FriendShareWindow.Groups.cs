/*
 * Handles the group side of the friend chat window and declares the row types that its lists and
 * bubbles bind to. Group actions follow one pattern: guard on IsGroup, optionally re-read the
 * group, show a modal prompt, call FriendShareClient, then stop if _closed was set during the
 * await, report failures through SetStatus, and refresh. LoadGroupAsync and ReplaceGroup keep
 * _groups, _openGroup, _peerName and the title bar in step with the server copy. The nested row
 * classes are mostly init-only carriers; only the status and day-label fields of BubbleRow can
 * change after creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VelnoZo.Core;
using VelnoZo.Services;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace VelnoZo.Views;

public sealed partial class FriendShareWindow
{
    /// <summary>
    /// The overlay's text is copied into InviteBox first, so both boxes hold the same value when
    /// the invite runs through RunAsync.
    /// </summary>
    private void InviteOverlay_Click(object sender, RoutedEventArgs e)
    {
        if (InviteBox != null && InviteOverlayBox != null) InviteBox.Text = InviteOverlayBox.Text;
        RunAsync(InviteAsyncThenClose);
    }
    private async Task InviteAsyncThenClose()
    {
        await InviteAsync();
        // The window may have closed while the invite was awaited, so nothing is touched after
        // that.
        if (_closed) return;
        // The overlay collapses only when InviteBox is missing or ended up empty. If text is still
        // there after the invite, the overlay stays open.
        if (InviteOverlay != null && (InviteBox == null || InviteBox.Text.Length == 0)) InviteOverlay.Visibility = Visibility.Collapsed;
    }

    // 在聊天顶栏底下挂一行灰副词：私聊是在线状态，群聊是「N人」。
    private void PaintPeerSub()
    {
        if (PeerSub == null) return;
        var sub = "";
        if (_peerId.Length > 0)
        {
            if (IsGroup())
            {
                // With no open group or a count of 0 the line reads "群". A count of 5 becomes
                // "5人", formatted with the invariant culture.
                var n = _openGroup?.MemberCount ?? 0;
                sub = n > 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "人" : "群";
            }
            else
            {
                // For a private chat the peer is looked up in _people. If the peer is not found,
                // sub stays empty and the line collapses below.
                var f = _people.FirstOrDefault(row => row.UserId == _peerId);
                if (f != null) sub = FriendHome.Presence(f.Online);
            }
        }
        PeerSub.Text = sub;
        PeerSub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ===== 群 =====

    private void CreateGroup_Click(object sender, RoutedEventArgs e) { RunAsync(CreateGroupAsync); }

    /// 从服务端重新拿一次群，群名、成员和身份都以它为准。
    private async Task LoadGroupAsync(string groupId)
    {
        var got = await FriendShareClient.ReadGroupAsync(_token, _apiBaseUrl, groupId);
        if (_closed) return;
        // A failed read or a missing group leaves all local state unchanged and shows no message.
        if (!got.Ok || got.Group == null) return;
        ReplaceGroup(got.Group);
        // The title and subtitle are repainted only when the fetched group is the chat currently
        // open; a blank name falls back to "群聊".
        if (_peerId == got.Group.GroupId)
        {
            _openGroup = got.Group;
            _peerName = string.IsNullOrWhiteSpace(got.Group.Name) ? "群聊" : got.Group.Name;
            Title = _peerName;
            TitleText.Text = _peerName;
            PaintPeerSub();
        }
    }

    /// <summary>
    /// Upserts by GroupId. The first matching entry is replaced in place, and otherwise the group
    /// is appended. Null groups and groups without an id are ignored. _openGroup is swapped too,
    /// and RememberMutes runs again over both lists.
    /// </summary>
    private void ReplaceGroup(FriendGroupView group)
    {
        if (group == null || string.IsNullOrEmpty(group.GroupId)) return;
        var done = false;
        for (var i = 0; i < _groups.Count; i++)
        {
            if (_groups[i] == null || _groups[i].GroupId != group.GroupId) continue;
            _groups[i] = group;
            done = true;
            break;
        }
        if (!done) _groups.Add(group);
        if (_openGroup != null && _openGroup.GroupId == group.GroupId) _openGroup = group;
        RememberMutes(_people, _groups);
    }

    /// 我的好友里还没在群里的。
    private IReadOnlyList<FriendPerson> GroupCandidates(IReadOnlyList<string> already)
    {
        // Ids are compared ordinally. A null list means nobody is excluded, so every friend with a
        // non-empty UserId is a candidate.
        var inGroup = new HashSet<string>(already ?? Array.Empty<string>(), StringComparer.Ordinal);
        var list = new List<FriendPerson>();
        foreach (var f in _people)
        {
            if (f == null || string.IsNullOrEmpty(f.UserId)) continue;
            if (!inGroup.Contains(f.UserId)) list.Add(f);
        }
        return list;
    }

    private async Task CreateGroupAsync()
    {
        // Creation offers every friend. The pick limit passed here is 19, one below the 20-member
        // cap checked in AddGroupMembersAsync.
        var pool = GroupCandidates(null);
        if (pool.Count == 0) { SetStatus("请选择要一起进群的好友", true); return; }
        var prompt = new GroupPickPrompt("建群", true, pool, 19, FaceOf) { Owner = this };
        if (!prompt.ShowDialog().GetValueOrDefault()) return;
        var done = await FriendShareClient.CreateGroupAsync(_token, _apiBaseUrl, prompt.Name, prompt.SelectedIds);
        if (_closed) return;
        if (!done.Ok) { SetStatus(string.IsNullOrEmpty(done.Message) ? "没有建好这个群。" : done.Message, true); return; }
        // On success the whole window reloads instead of inserting the new group locally.
        await ReloadAsync("群已建好。");
    }

    private async Task RenameGroupAsync()
    {
        if (!IsGroup()) return;
        // The name box is prefilled from the open group, or from _peerName if no group object is
        // held.
        var prompt = new GroupNamePrompt(_openGroup?.Name ?? _peerName) { Owner = this };
        if (!prompt.ShowDialog().GetValueOrDefault()) return;
        var done = await FriendShareClient.RenameGroupAsync(_token, _apiBaseUrl, _peerId, prompt.Name);
        if (_closed) return;
        if (!done.Ok) { SetStatus(string.IsNullOrEmpty(done.Message) ? "群名没有改成。" : done.Message, true); return; }
        // 标题栏和会话列表里的都是现成的 _peerName，不拿一次就得退进来才看得见新名字。
        await LoadGroupAsync(_peerId);
        FillThreads();
        SetStatus("群名已改好。");
    }

    /// 群主拉人。先拿最新的群——成员随时在变，不能拿旧名单。
    private async Task AddGroupMembersAsync()
    {
        // Only a member whose role FriendGroup.IsCreator accepts can add people; other callers
        // return silently.
        if (!IsGroup() || _openGroup == null || !FriendGroup.IsCreator(_openGroup.Role)) return;
        await LoadGroupAsync(_peerId);
        if (_closed || _openGroup == null) return;
        // Candidates are computed from the freshly loaded member list, so friends who joined
        // meanwhile are excluded.
        var inGroup = _openGroup.Members.Select(row => row.UserId).ToList();
        var pool = GroupCandidates(inGroup);
        // The empty-pool check runs before the capacity check, so a full group with no spare
        // friends reports the first message.
        if (pool.Count == 0) { SetStatus("没有可以再拉进来的好友。", true); return; }
        // Example: MemberCount 17 gives room 3, so the picker allows at most 3. A count of 20 or
        // more clamps to 0 and the action is refused.
        var room = Math.Max(0, 20 - _openGroup.MemberCount);
        if (room == 0) { SetStatus("一个群最多 20 人", true); return; }
        var prompt = new GroupPickPrompt("拉人进群", false, pool, room, FaceOf) { Owner = this };
        if (!prompt.ShowDialog().GetValueOrDefault()) return;
        var done = await FriendShareClient.AddGroupMembersAsync(_token, _apiBaseUrl, _peerId, prompt.SelectedIds);
        if (_closed) return;
        if (!done.Ok) { SetStatus(string.IsNullOrEmpty(done.Message) ? "没有拉进人。" : done.Message, true); return; }
        await LoadGroupAsync(_peerId);
        FillThreads();
        SetStatus("已拉进群。");
    }

    /// 看群里的人。先拿最新的群再弹面板；选了要移出的人，先确认再移出。
    private async Task ShowGroupMembersAsync()
    {
        if (!IsGroup()) return;
        await LoadGroupAsync(_peerId);
        if (_closed || _openGroup == null) return;
        var owner = FriendGroup.IsCreator(_openGroup.Role);
        // The panel receives my id and the owner flag. It reports a choice only through
        // KickUserId, which stays empty when nothing was picked.
        var prompt = new GroupMembersPrompt(_openGroup, MeId(), owner, FaceOf) { Owner = this };
        prompt.ShowDialog();
        var kick = prompt.KickUserId;
        // _closed is rechecked here because ShowDialog blocks while the window could be closed
        // behind it.
        if (string.IsNullOrEmpty(kick) || _closed) return;
        if (!DarkNoticeWindow.Confirm(this, "移出", "把这个人移出后，他就看不到这个群的消息了。", "移出", "取消")) return;
        var done = await FriendShareClient.RemoveGroupMemberAsync(_token, _apiBaseUrl, _peerId, kick);
        if (_closed) return;
        if (!done.Ok) { SetStatus(string.IsNullOrEmpty(done.Message) ? "没有移出。" : done.Message, true); return; }
        await LoadGroupAsync(_peerId);
        FillThreads();
        SetStatus("已移出。");
    }

    private async Task LeaveGroupAsync()
    {
        if (!IsGroup()) return;
        if (!DarkNoticeWindow.Confirm(this, "退出群聊", "退出后，你就看不到这个群的消息了。", "退出", "取消")) return;
        // The id is captured before the await so the request and the following steps use the same
        // group even if _peerId changes.
        var id = _peerId;
        var done = await FriendShareClient.LeaveGroupAsync(_token, _apiBaseUrl, id);
        if (_closed) return;
        if (!done.Ok) { SetStatus(string.IsNullOrEmpty(done.Message) ? "没有退出。" : done.Message, true); return; }
        // The chat is left before reloading because, after leaving, this group's conversation is
        // no longer yours to view.
        ShowList();
        await ReloadAsync("已退出这个群。");
    }

    /// <summary>
    /// Frozen static brushes shared by every row.
    /// </summary>
    private static readonly Brush OnlineDotBrush = Freeze(Color.FromRgb(111, 207, 151));
    private static readonly Brush OfflineDotBrush = Freeze(Color.FromRgb(90, 90, 90));


    /// <summary>
    /// One entry in the conversation list, covering both private chats and groups. The Visibility
    /// fields let the template hide unread, presence, dot and mute marks; Search holds text for
    /// filtering.
    /// </summary>
    private sealed class ThreadRow
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Preview { get; init; } = "";
        public string Time { get; init; } = "";
        public ImageSource Face { get; init; }
        public string UnreadText { get; init; } = "";
        public Visibility UnreadVisibility { get; init; } = Visibility.Collapsed;
        public string Presence { get; init; } = "";
        public Visibility PresenceVisibility { get; init; } = Visibility.Collapsed;
        public Visibility DotVisibility { get; init; } = Visibility.Collapsed;
        public Brush PresenceBrush { get; init; } = OfflineDotBrush;
        public bool Invite { get; init; }
        public string MuteMark { get; init; } = "";
        public Visibility MuteVisibility { get; init; } = Visibility.Collapsed;
        public bool Muted { get; init; }
        public bool IsGroup { get; init; }
        public string Search { get; init; } = "";
    }

    /// <summary>
    /// One entry in the friend-request list. ButtonsVisibility controls whether accept and decline
    /// style buttons appear for that row.
    /// </summary>
    private sealed class RequestRow
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Preview { get; init; } = "";
        public Visibility ButtonsVisibility { get; init; } = Visibility.Collapsed;
        public ImageSource Face { get; init; }
    }

    /// <summary>
    /// One attachment choice: a display title and its source string.
    /// </summary>
    private sealed class AttachRow
    {
        public string Title { get; init; } = "";
        public string Source { get; init; } = "";
    }

    /// <summary>
    /// One chat bubble. The kind flags choose which template parts show. StatusBrush, Status,
    /// StatusVisibility and the day fields have setters so they can be updated after the row is
    /// built; everything else is fixed at creation.
    /// </summary>
    private sealed class BubbleRow
    {
        public ShareGrantView Grant { get; init; }   //物品气泡点开播它
        public bool TextMessage { get; init; }       //文字气泡
        public bool ImageMessage { get; init; }      //图片气泡
        public bool VoiceMessage { get; init; }       //语音气泡
        public bool StickerMessage { get; init; }    //表情包气泡
        public string Sender { get; init; } = "";
        public Visibility SenderVisibility { get; init; } = Visibility.Collapsed;
        public bool Mine { get; init; }
        public HorizontalAlignment Align => Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        public string MessageId { get; init; } = "";
        public string Text { get; init; } = "";
        public Visibility TextVisibility { get; init; }
        public ImageSource Picture { get; init; }                // 图片气泡的那张图
        public Visibility PictureVisibility { get; init; } = Visibility.Collapsed;
        public ImageSource Sticker { get; init; }                // 表情包气泡那张图
        public Visibility StickerVisibility { get; init; } = Visibility.Collapsed;
        public string SendState { get; init; } = "";
        public Brush StatusBrush { get; set; }
        public string Status { get; set; } = "";
        public Visibility StatusVisibility { get; set; } = Visibility.Collapsed;
        public bool Recalled { get; init; }
        public bool CanRecall { get; init; }
        public bool CanEdit { get; init; }
        /// <summary>
        /// Only text, image, voice and sticker bubbles that are not recalled can be retried, and
        /// then only when FriendChatSend.CanRetry accepts SendState. A bubble carrying only a Grant
        /// never qualifies.
        /// </summary>
        public bool CanRetry => (TextMessage || ImageMessage || VoiceMessage || StickerMessage) && !Recalled && FriendChatSend.CanRetry(SendState);
        public string CreatedUtc { get; init; } = "";
        public string PreviewTitle { get; init; } = "";
        public Visibility PreviewVisibility { get; init; } = Visibility.Collapsed;
        public Visibility PreviewPictureVisibility { get; init; } = Visibility.Collapsed;
        public string PreviewUrl { get; init; } = "";
        public string PreviewHost { get; init; } = "";
        public Visibility PreviewHostVisibility { get; init; } = Visibility.Collapsed;
        public ImageSource PreviewPicture { get; init; }
        public Visibility PlayVisibility { get; init; } = Visibility.Collapsed;
        /// <summary>
        /// Defaults to BubblePad, 12 horizontal and 8 vertical.
        /// </summary>
        public Thickness BubblePadding { get; init; } = BubblePad;
        public Brush BubbleBrush { get; init; }
        // 分日的那行灰字。
        public string DayLabel { get; set; } = "";
        public Visibility DayVisibility { get; set; } = Visibility.Collapsed;
        public string Clock { get; set; } = "";
    }

    /// <summary>
    /// One choice in the sticker picker: its id, label and image.
    /// </summary>
    private sealed class StickerPickRow
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public ImageSource Picture { get; init; }
    }

    /// <summary>
    /// Frozen brushes for the voice bubble icon, in normal and highlighted states.
    /// </summary>
    private static readonly Brush VoiceIconBrush = Freeze(Color.FromRgb(232, 232, 232));
    private static readonly Brush VoiceHotBrush = Freeze(Color.FromRgb(230, 150, 110));
    private static readonly Thickness BubblePad = new(12, 8, 12, 8);

    /// <summary>
    /// One result of message search. MessageId identifies which bubble the hit belongs to.
    /// </summary>
    private sealed class SearchHitRow
    {
        public string MessageId { get; init; } = "";
        public string Sender { get; init; } = "";
        public string Time { get; init; } = "";
        public string Text { get; init; } = "";
    }
}
