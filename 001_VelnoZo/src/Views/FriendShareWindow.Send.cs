/*
 * Sends picture and voice attachments from the chat window and defines the small modal dialogs
 * used for editing a message, renaming a group, picking friends and listing group members. Each
 * send reads the file into memory, inspects it, saves a local cached copy, builds a draft, stores
 * it, and then dispatches the bytes already read unless the window has closed meanwhile. Each
 * dialog lays itself out as a 32-pixel title bar row over a body row. It reports its outcome
 * through DialogResult plus one property read after it closes. FriendPickChrome supplies the
 * person rows and check marks these dialogs share.
 */
using VelnoZo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelnoZo.Views;

public sealed partial class FriendShareWindow
{
    /// <summary>
    /// Every early exit reports a status message and returns before anything is cached or stored.
    /// </summary>
    private async Task SendImage(string path)
    {
        // An empty peer id, a blank path and a missing file all give the same message.
        if (_peerId.Length == 0 || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { SetStatus("没有读到这张图。", true); return; }
        // Signals that typing has stopped, since a picture is being sent instead.
        NotifyTypingAsync(false);

        byte[] bytes;
        // Only I/O and access errors become a status message; any other exception from the read
        // propagates to the caller.
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("没有读到这张图。", true); return; }

        // Inspection yields the mime type used for dispatch; when it fails without a reason, the
        // generic message is shown.
        if (!FriendChatImage.TryInspect(bytes, null, out var mime, out var reason)) { SetStatus(reason ?? "没有读到这张图。", true); return; }

        // 存一份再发：原图不论删改都不动了，重发也稳。
        var localPath = SaveLocalImage(FriendChatSend.NewLocalId(), bytes);
        // An empty path from SaveLocalImage means the cache copy could not be written.
        if (localPath.Length == 0) { SetStatus("没有读到这张图。", true); return; }

        // For a group chat the peer id also fills the group slot; a direct chat passes null there.
        var draft = FriendChatSend.DraftImage(
            MeId(),
            _peerId,
            localPath,
            null,
            IsGroup() ? _peerId : null);

        // Links the draft id to the cached copy, not to the path the user picked.
        RememberPicture(draft.Id, localPath);

        // The draft is stored before dispatch; if the window closed during that await, dispatch is
        // skipped and only the stored draft remains.
        await PersistOutgoingAsync(draft);
        if (_closed) return;
        // Dispatch reuses the bytes read above rather than reading the cache file again.
        await DispatchImageAsync(draft, bytes, mime);
    }

    /// <summary>
    /// Follows the same steps as SendImage, but the caller's seconds value goes through inspection,
    /// which yields the duration actually sent.
    /// </summary>
    private async Task SendVoice(string path, int seconds)
    {
        if (_peerId.Length == 0 || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { SetStatus("没有读到这段语音。", true); return; }
        NotifyTypingAsync(false);

        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("没有读到这段语音。", true); return; }

        // The recording is always presented to inspection as WAV; the mime it returns may differ
        // and is the one used from here on.
        if (!FriendChatVoice.TryInspect(bytes, "audio/wav", seconds, out var mime, out var duration, out var reason)) { SetStatus(reason ?? "没有读到这段语音。", true); return; }

        var localPath = SaveLocalVoice(FriendChatSend.NewLocalId(), bytes, mime);
        if (localPath.Length == 0) { SetStatus("没有读到这段语音。", true); return; }
        // 录音文件保存成缓存后就不需要了。
        try
        {
            // Deletes the source recording only when it is not the cache file itself. Full paths
            // are compared ignoring case, so a path that differs only in letter case still counts
            // as the same file. A failed delete is ignored and the send continues.
            if (!string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(localPath), StringComparison.OrdinalIgnoreCase)
                && File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var draft = FriendChatSend.DraftVoice(
            MeId(),
            _peerId,
            localPath,
            duration,
            null,
            IsGroup() ? _peerId : null);

        // As with images, a window closed during storage stops the send before dispatch.
        await PersistOutgoingAsync(draft);
        if (_closed) return;
        await DispatchVoiceAsync(draft, bytes, mime, duration);
    }
}

/// <summary>
/// Modal editor for a message's text; Text holds the trimmed value only after the user confirms.
/// </summary>
internal sealed class ChatEditPrompt : DarkDialogWindow
{
    private readonly TextBox _box;
    public string Text { get; private set; } = "";

    public ChatEditPrompt(string text)
    {
        DialogKit.Prepare(this, FriendChatSend.EditAction, 420, 220);

        // A null starting text is shown as an empty box.
        _box = new TextBox { Text = text ?? "", TextWrapping = TextWrapping.Wrap, MinHeight = 36 };

        var ok = DialogKit.Button(this, FriendChatSend.EditDone, true);
        ok.IsDefault = true;
        ok.Click += Ok;

        var cancel = DialogKit.Button(this, "取消", false);
        cancel.IsCancel = true;
        cancel.Click += Cancel;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // Cancel sits left of OK with an 8-pixel gap; both align right under the input.
        cancel.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(_box);
        body.Children.Add(actions);

        var layout = new Grid();
        // Row 0 holds the fixed-height title bar and row 1 the body, sized to its content.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(DialogKit.TitleBar(this, FriendChatSend.EditAction));
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;
        // On load the box takes focus with the caret after the last character.
        Loaded += Shown;
    }

    private void Accept()
    {
        var value = (_box.Text ?? "").Trim();
        // Input that trims to nothing, such as "   ", leaves the dialog open and Text unchanged.
        if (value.Length == 0) return;
        Text = value;
        DialogResult = true;
    }

    private void Ok(object sender, RoutedEventArgs e) => Accept();
    private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Shown(object sender, RoutedEventArgs e)
    {
        _box.Focus();
        _box.CaretIndex = _box.Text.Length;
    }
}

/// <summary>
/// Modal for renaming a group; Name is set only when the entered name passes the group name check.
/// </summary>
internal sealed class GroupNamePrompt : DarkDialogWindow
{
    private readonly LabeledInput _box;
    public string Name { get; private set; } = "";

    public GroupNamePrompt(string name)
    {
        DialogKit.Prepare(this, "改群名", 420, 200);

        _box = DialogKit.Input("群名");
        // Typing is capped at 40 characters in the box itself, before the name check runs.
        _box.Box.MaxLength = 40;
        _box.Text = name ?? "";

        var ok = DialogKit.Button(this, "确定", true);
        ok.IsDefault = true;
        ok.Click += (_, _) => Accept();

        var cancel = DialogKit.Button(this, "取消", false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        cancel.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(_box.Element);
        body.Children.Add(actions);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(DialogKit.TitleBar(this, "改群名"));
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;
        Loaded += (_, _) =>
        {
            _box.Box.Focus();
            _box.Box.CaretIndex = _box.Text.Length;
        };
    }

    private void Accept()
    {
        // CheckName returns non-null for a rejected name, which keeps the dialog open; otherwise
        // Name takes the value it hands back rather than the raw box text.
        if (FriendGroup.CheckName(_box.Text, out var name) != null) return;
        Name = name;
        DialogResult = true;
    }
}

/// <summary>选朋友的小窗。选中的人按当前的打算加进去。</summary>
internal sealed class GroupPickPrompt : DarkDialogWindow
{
    private readonly LabeledInput? _name;
    /// <summary>
    /// One entry per shown person with its selection flag and check mark. Tuples are values, so
    /// Toggle writes back a new tuple instead of changing one in place.
    /// </summary>
    private readonly List<(FriendPerson Person, bool On, TextBlock Mark)> _rows = [];
    private readonly int _limit;

    public string Name { get; private set; } = "";
    public List<string> SelectedIds { get; } = [];

    public GroupPickPrompt(string title, bool askName,
        IReadOnlyList<FriendPerson> people, int limit, Func<string, ImageSource?>? faceOf)
    {
        // A limit of zero or below is raised to 1, so at least one person can always be chosen.
        _limit = Math.Max(1, limit);
        DialogKit.Prepare(this, title, 420, 460);

        var choices = new StackPanel();
        foreach (var person in people)
        {
            // People without a user id get no row and can never be selected.
            if (person == null || string.IsNullOrEmpty(person.UserId)) continue;
            var mark = FriendPickChrome.CheckMark();
            var row = FriendPickChrome.PersonRow(
                FriendHome.PersonTitle(person.Nickname, person.Account),
                "",
                faceOf?.Invoke(person.AvatarId),
                mark);
            row.Cursor = Cursors.Hand;
            var chosen = person;
            row.MouseLeftButtonUp += (_, _) => Toggle(chosen, mark);
            choices.Children.Add(row);
            // Every row starts unselected, matching its collapsed check mark.
            _rows.Add((person, false, mark));
        }

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 280,
            Content = choices
        };

        var ok = DialogKit.Button(this, "确定", true);
        ok.IsDefault = true;
        ok.Click += (_, _) => Accept();

        var cancel = DialogKit.Button(this, "取消", false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        cancel.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);

        var body = new StackPanel { Margin = new Thickness(20) };
        // The name field exists only when askName is set; Accept checks the name only in that
        // case.
        if (askName)
        {
            _name = DialogKit.Input("群名");
            _name.Box.MaxLength = 40;
            _name.Element.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));
            body.Children.Add(_name.Element);
        }
        body.Children.Add(scroll);
        body.Children.Add(actions);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(DialogKit.TitleBar(this, title));
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;
    }

    /// <summary>
    /// Looks the person up by user id and flips the selection. Unselecting is always allowed.
    /// Selecting is refused once the selected count reaches the limit: with a limit of 3 and three
    /// people on, a fourth click does nothing and its mark stays hidden.
    /// </summary>
    private void Toggle(FriendPerson person, TextBlock mark)
    {
        var index = _rows.FindIndex(row => row.Person.UserId == person.UserId);
        if (index < 0) return;
        var row = _rows[index];
        if (row.On)
        {
            _rows[index] = (row.Person, false, row.Mark);
            mark.Visibility = Visibility.Collapsed;
            return;
        }
        if (_rows.Count(item => item.On) >= _limit) return;
        _rows[index] = (row.Person, true, row.Mark);
        mark.Visibility = Visibility.Visible;
    }

    private void Accept()
    {
        // SelectedIds is rebuilt from the rows on every OK press, so a rejected attempt leaves no
        // stale ids behind.
        SelectedIds.Clear();
        foreach (var row in _rows) if (row.On) SelectedIds.Add(row.Person.UserId);
        // With nobody selected, OK keeps the dialog open.
        if (SelectedIds.Count == 0) return;
        if (_name != null)
        {
            if (FriendGroup.CheckName(_name.Text, out var name) != null) return;
            Name = name;
        }
        DialogResult = true;
    }
}

/// <summary>群成员列表。</summary>
internal sealed class GroupMembersPrompt : DarkDialogWindow
{
    /// <summary>
    /// Empty unless a remove button was clicked; that click sets the id and closes the dialog with
    /// a true result.
    /// </summary>
    public string KickUserId { get; private set; } = "";

    /// <summary>
    /// Group member list; pressing a member's remove button closes it with that member's id as the
    /// result.
    /// </summary>
    public GroupMembersPrompt(FriendGroupView group, string meId, bool canKick,
        Func<string, ImageSource?>? faceOf)
    {
        DialogKit.Prepare(this, "群成员", 420, 460);

        var list = new StackPanel();
        foreach (var member in group.Members)
        {
            if (member == null || string.IsNullOrEmpty(member.UserId)) continue;
            var title = FriendHome.PersonTitle(member.Nickname, member.Account);
            var caption = FriendGroup.MemberCaption(member.Role, member.UserId == meId);
            FrameworkElement? trailing = null;
            // A remove button appears only when canKick is set, and never on the row for meId.
            if (canKick && member.UserId != meId)
            {
                var userId = member.UserId;
                var kick = new Button { Content = "移出" };
                // FindResource throws if no LinkButton style can be found.
                kick.Style = (Style)FindResource("LinkButton");
                kick.Foreground = DialogKit.Warn;
                kick.Padding = new Thickness(8, 4, 0, 4);
                kick.VerticalAlignment = VerticalAlignment.Center;
                kick.Click += (_, _) =>
                {
                    KickUserId = userId;
                    DialogResult = true;
                };
                trailing = kick;
            }
            list.Children.Add(FriendPickChrome.PersonRow(
                title, caption, faceOf?.Invoke(member.AvatarId), trailing));
        }

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 360,
            Content = list
        };

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(scroll);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(DialogKit.TitleBar(this, "群成员"));
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Content = layout;
    }
}

/// <summary>
/// Builds the shared person row of avatar, name with an optional caption, and an optional trailing
/// element, plus the check mark used by the picker.
/// </summary>
internal static class FriendPickChrome
{
    public static Grid PersonRow(string title, string caption, ImageSource? face, FrameworkElement? trailing)
    {
        // The transparent background lets clicks on empty parts of the row reach handlers attached
        // to it, as the picker's row-wide click does.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 4), Background = Brushes.Transparent };
        // Columns: avatar sized to content, text taking the remaining width, trailing element
        // sized to content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var portrait = new Ellipse
        {
            Width = 36,
            Height = 36,
            Margin = new Thickness(0, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without an image the avatar circle is a flat solid fill.
        if (face != null)
            portrait.Fill = new ImageBrush { ImageSource = face, Stretch = Stretch.UniformToFill };
        else
            portrait.Fill = new SolidColorBrush(Color.FromRgb(42, 47, 58));
        row.Children.Add(portrait);

        var copy = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 8, 6)
        };
        copy.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.FromRgb(242, 244, 248)),
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // An empty caption adds no second line; the picker passes "" so its rows show the name
        // only.
        if (!string.IsNullOrEmpty(caption))
            copy.Children.Add(new TextBlock
            {
                Text = caption,
                Foreground = DialogKit.Muted,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0)
            });
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);

        if (trailing != null)
        {
            // The trailing element is centered vertically and placed in the last column.
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }
        return row;
    }

    /// <summary>
    /// The mark starts collapsed; the picker's Toggle shows or hides it as a row is selected or
    /// cleared.
    /// </summary>
    public static TextBlock CheckMark() => new()
    {
        Text = "✓",
        Foreground = new SolidColorBrush(Color.FromRgb(242, 244, 248)),
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
        Visibility = Visibility.Collapsed
    };
}
