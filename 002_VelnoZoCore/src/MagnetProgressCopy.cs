/*
 * Turns raw magnet-download state into status text, panel geometry and small yes/no decisions, and
 * holds the tracker and DHT defaults. MagnetActivity snapshots one swarm, and
 * MagnetProgressCopy.Headline derives a status from it. Badge, CornerBadge, ShowsProgressBar and
 * MagnetTaskView.Headline all reuse that headline, so they agree with each other. MagnetBoard
 * keeps the ordered swarm keys and the focus, MagnetTaskRows drops duplicate hashes, and
 * MagnetPanelLayout sizes either the expanded card or the corner badge. Most other members are
 * static helpers that clamp NaN, infinite and negative input rather than throwing.
 */
using System.Globalization;

namespace VelnoZo.Core;

/// <summary>Status wording for a magnet download.</summary>
public static class MagnetProgressCopy
{
    public const string AlreadyInList = "这条已在列表里。";
    public const string Connecting = "连接中…";
    public const string Preparing = "在准备…";
    public const string Finding = "在找源…";
    public const string Downloading = "下载中";
    public const string Buffering = "缓冲中";
    public const string Pause = "暂停";
    public const string Resume = "继续";
    public const string PauseDownload = "暂停下载";
    public const string ResumeDownload = "继续下载";
    public const string DownloadPausedToast = "已暂停下载";
    public const string Cancel = "取消";

    /// <summary>
    /// Turns a 0..1 fraction into a whole percent in 0..100, rounding halves away from zero: 0.125
    /// becomes 12.5 and then 13. NaN, infinity and non-positive values give 0, and 1 or more gives
    /// 100. A tiny fraction such as 0.004 also gives 0, which callers treat as no progress.
    /// </summary>
    public static int PercentValue(double fraction)
    {
        if (double.IsNaN(fraction) || double.IsInfinity(fraction) || fraction <= 0)
            return 0;
        if (fraction >= 1) return 100;
        var percent = (int)Math.Round(fraction * 100, MidpointRounding.AwayFromZero);
        if (percent < 0) return 0;
        if (percent > 100) return 100;
        return percent;
    }

    public static string Percent(double fraction) =>
        PercentValue(fraction).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Stays empty until metadata is ready and at least 1% would be shown, so this text never reads
    /// 0%.
    /// </summary>
    public static string PercentOrEmpty(bool metadataReady, double fraction)
    {
        if (!metadataReady) return "";
        if (PercentValue(fraction) <= 0) return "";
        return Percent(fraction);
    }

    /// <summary>
    /// Non-finite values and speeds under 1 B/s give an empty string. From 1 MiB/s up it shows one
    /// decimal in MB/s, so 1,572,864 B/s gives 1.5 MB/s. Below that it shows KB/s with a floor of
    /// 0.1 and drops a trailing .0. For example, 2048 B/s gives 2 KB/s, 1536 B/s gives 1.5 KB/s,
    /// and 10 B/s (about 0.0098) is lifted to 0.1 KB/s.
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond)
    {
        if (double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond) || bytesPerSecond < 1)
            return "";
        if (bytesPerSecond >= 1024d * 1024d)
        {
            var mb = Math.Round(bytesPerSecond / (1024d * 1024d), 1, MidpointRounding.AwayFromZero);
            if (mb < 1) mb = 1;
            return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        }

        var kb = Math.Round(bytesPerSecond / 1024d, 1, MidpointRounding.AwayFromZero);
        if (kb < 0.1) kb = 0.1;
        // The 0.001 tolerance decides when the one-decimal value is a whole number, which is then
        // printed without a decimal.
        var whole = Math.Round(kb, MidpointRounding.AwayFromZero);
        if (Math.Abs(kb - whole) < 0.001)
            return whole.ToString("0", CultureInfo.InvariantCulture) + " KB/s";
        return kb.ToString("0.0", CultureInfo.InvariantCulture) + " KB/s";
    }

    /// <summary>
    /// Returns the bare Downloading word when the speed text is empty, so a stalled download still
    /// has a label.
    /// </summary>
    public static string DownloadLine(double bytesPerSecond)
    {
        var speed = FormatSpeed(bytesPerSecond);
        if (speed.Length == 0) return Downloading;
        return Downloading + " " + speed;
    }

    /// <summary>
    /// Adds a percent only strictly between 0% and 100%. At either end it shows just the Buffering
    /// word.
    /// </summary>
    public static string BufferLine(double fraction)
    {
        var percent = PercentValue(fraction);
        if (percent <= 0 || percent >= 100) return Buffering;
        return Buffering + " " + Percent(fraction);
    }

    /// <summary>
    /// Builds the per-file status. A finished file shows only 100%. Otherwise percent and speed are
    /// joined by two spaces when both exist, either one is shown alone when only it exists, and 0%
    /// is shown when neither does, so the line is never empty. For example, 0.42 at 2048 B/s gives
    /// "42%  2 KB/s".
    /// </summary>
    public static string FileLine(double fraction, double bytesPerSecond)
    {
        var percent = PercentValue(fraction);
        var percentText = percent > 0 ? Percent(fraction) : "";
        if (percent >= 100) return percentText;
        var speed = FormatSpeed(bytesPerSecond);
        if (percentText.Length > 0 && speed.Length > 0) return percentText + "  " + speed;
        if (speed.Length > 0) return speed;
        if (percentText.Length > 0) return percentText;
        return "0%";
    }

    /// <summary>
    /// Picks one status in a fixed order: paused, then the idle search, then buffering, then the
    /// pre-metadata split, then empty at 100%, then downloading, and Finding last. The order
    /// matters. A paused task reads as paused even while idle or buffering. An idle swarm reads as
    /// Finding even while buffering.
    /// </summary>
    public static string Headline(MagnetActivity activity)
    {
        if (activity.Paused)
            return DownloadPausedToast;

        // Idle means no peers, under 1 B/s and 0% shown. A NaN speed fails both speed tests, so it
        // never counts as idle or as traffic.
        var idle = activity.Peers <= 0 && activity.BytesPerSecond < 1 && PercentValue(activity.Fraction) <= 0;
        if (idle && (activity.Searching || activity.MetadataReady))
            return Finding;

        if (activity.Buffering)
            return BufferLine(activity.Fraction);

        if (!activity.MetadataReady)
        {
            // Before metadata, any sign of life (a metadata fetch, a peer, traffic or visible
            // progress) reads as Preparing. With none of these the status is Connecting.
            if (activity.FetchingMetadata || activity.Peers > 0 || activity.BytesPerSecond >= 1 || PercentValue(activity.Fraction) > 0)
                return Preparing;
            return Connecting;
        }

        // A complete download has no headline, and Badge then falls back to the percent text.
        if (PercentValue(activity.Fraction) >= 100)
            return "";
        if (activity.BytesPerSecond >= 1 || PercentValue(activity.Fraction) > 0 || activity.Peers > 0)
            return DownloadLine(activity.BytesPerSecond);
        return Finding;
    }

    /// <summary>
    /// Headline is empty only at 100% with metadata ready, so a finished task's badge shows 100%.
    /// </summary>
    public static string Badge(MagnetActivity activity)
    {
        var headline = Headline(activity);
        if (headline.Length > 0) return headline;
        if (PercentValue(activity.Fraction) > 0) return Percent(activity.Fraction);
        return "";
    }

    /// <summary>
    /// Adds the task count only from two tasks up. Zero or one task gives the bare title.
    /// </summary>
    public static string PanelTitle(int taskCount)
    {
        if (taskCount >= 2)
            return "磁力 · " + taskCount.ToString(CultureInfo.InvariantCulture);
        return "磁力";
    }

    /// <summary>
    /// Builds the collapsed badge text from the same headline. A downloading headline becomes the
    /// Downloading word, a middle dot and the task count, plus the speed when there is one. Finding
    /// stays as it is. Every other state shows the panel title with the count. With two or more
    /// tasks, the focused task's title is put in front unless it is blank or equals the default
    /// title. For example, three tasks at 2048 B/s focused on A give A, the Downloading word, 3 and
    /// 2 KB/s.
    /// </summary>
    public static string CornerBadge(MagnetActivity activity, int taskCount, string? focusedTitle)
    {
        // Counts below 1 are shown as 1, so the badge never shows a zero count.
        var count = taskCount < 1 ? 1 : taskCount;
        var countText = count.ToString(CultureInfo.InvariantCulture);
        var headline = Headline(activity);
        string line;
        // An ordinal prefix match catches both the bare Downloading word and the DownloadLine form
        // with a speed appended.
        if (headline.StartsWith(Downloading, StringComparison.Ordinal))
        {
            var speed = PercentValue(activity.Fraction) >= 100 ? "" : FormatSpeed(activity.BytesPerSecond);
            line = speed.Length > 0
                ? Downloading + " · " + countText + "  " + speed
                : Downloading + " · " + countText;
        }
        else if (headline == Finding)
        {
            line = Finding;
        }
        else
        {
            line = "磁力 · " + countText;
        }

        if (count < 2) return line;
        var title = string.IsNullOrWhiteSpace(focusedTitle) ? "" : focusedTitle.Trim();
        if (title.Length == 0 || title == "磁力") return line;
        return title + " · " + line;
    }

    /// <summary>
    /// Needs metadata and at least 1%, and no waiting headline. This means paused, buffering,
    /// downloading and complete tasks can show a bar.
    /// </summary>
    public static bool ShowsProgressBar(MagnetActivity activity)
    {
        if (!activity.MetadataReady || PercentValue(activity.Fraction) <= 0)
            return false;
        var headline = Headline(activity);
        return headline != Connecting && headline != Preparing && headline != Finding;
    }
}

/// <summary>
/// Immutable snapshot of one swarm that every MagnetProgressCopy decision reads. Callers fill it
/// with init properties.
/// </summary>
public readonly struct MagnetActivity
{
    public bool Paused { get; init; }
    public bool MetadataReady { get; init; }
    public bool FetchingMetadata { get; init; }
    public int Peers { get; init; }
    public double BytesPerSecond { get; init; }
    /// <summary>Selected-file bytes fraction (0..1).</summary>
    public double Fraction { get; init; }
    public bool Buffering { get; init; }
    public bool Searching { get; init; }

    /// <summary>
    /// Copies every property and replaces only Buffering. A new property added to the struct must
    /// also be copied here, or it resets to its default.
    /// </summary>
    public MagnetActivity WithBuffering(bool buffering) => new()
    {
        Paused = Paused,
        MetadataReady = MetadataReady,
        FetchingMetadata = FetchingMetadata,
        Peers = Peers,
        BytesPerSecond = BytesPerSecond,
        Fraction = Fraction,
        Buffering = buffering,
        Searching = Searching,
    };
}

/// <summary>One magnet on the pile — shared by the badge and the expanded panel.</summary>
public sealed class MagnetTaskView
{
    /// <summary>
    /// Normalises its input. A null hash or null diagnostics become empty, a blank title becomes
    /// the default title, and null files become an empty list. Coalesce later skips a task whose
    /// hash is empty.
    /// </summary>
    public MagnetTaskView(
        string hash,
        string title,
        MagnetActivity activity,
        string diagnostics,
        IReadOnlyList<MagnetFileProgressRow> files)
    {
        Hash = hash ?? "";
        Title = string.IsNullOrWhiteSpace(title) ? "磁力" : title.Trim();
        Activity = activity;
        Diagnostics = diagnostics ?? "";
        Files = files ?? Array.Empty<MagnetFileProgressRow>();
    }

    public string Hash { get; }
    public string Title { get; }
    public MagnetActivity Activity { get; }
    public string Diagnostics { get; }
    public IReadOnlyList<MagnetFileProgressRow> Files { get; }
    /// <summary>
    /// Recomputed on each read from Activity, so it always matches Headline for the same snapshot.
    /// </summary>
    public string Headline => MagnetProgressCopy.Headline(Activity);
}

/// <summary>Short beat of buffering before the first frame.</summary>
public static class MagnetPreroll
{
    /// <summary>
    /// Buffered seconds needed before playback starts. It is also the divisor in Fraction.
    /// </summary>
    public const double Seconds = 4.0;

    /// <summary>Long stall: after this, still rolls with whatever is buffered instead of hanging forever.</summary>
    public static readonly TimeSpan GiveUp = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Starts once 4 s are buffered, or after waiting at least GiveUp (20 s) with less buffered. A
    /// non-finite or negative buffer counts as 0, and a negative wait never reaches the give-up
    /// path. For example, 1.5 s buffered after 21 s starts, but 1.5 s after 10 s does not.
    /// </summary>
    public static bool ShouldStart(double bufferedSeconds, TimeSpan waited)
    {
        if (double.IsNaN(bufferedSeconds) || double.IsInfinity(bufferedSeconds) || bufferedSeconds < 0)
            bufferedSeconds = 0;
        if (bufferedSeconds >= Seconds)
            return true;
        if (waited < TimeSpan.Zero)
            return false;
        return waited >= GiveUp;
    }

    /// <summary>
    /// Progress toward the preroll target: 3 s buffered gives 0.75, and the value is clamped to 1
    /// from 4 s up.
    /// </summary>
    public static double Fraction(double bufferedSeconds)
    {
        if (double.IsNaN(bufferedSeconds) || double.IsInfinity(bufferedSeconds) || bufferedSeconds <= 0)
            return 0;
        var frac = bufferedSeconds / Seconds;
        return frac > 1 ? 1 : frac;
    }
}

/// <summary>
/// One quiet cue while the local copy catches up: it fades in, holds, then fades out.
/// </summary>
public static class MagnetBufferCue
{
    /// <summary>
    /// The three phases of one beat, in milliseconds. CycleMs adds them to 1880 ms and does not
    /// include GapMs.
    /// </summary>
    public const int EnterMs = 160;
    public const int HoldMs = 1400;
    public const int ExitMs = 320;
    /// <summary>Breathing room between beats while still buffering.</summary>
    public const int GapMs = 1600;
    public const double Opacity = 0.94;
    public static int CycleMs => EnterMs + HoldMs + ExitMs;

    /// <summary>Opacity of a single beat at <paramref name="elapsedMs"/> into it.</summary>
    public static double OpacityAt(double elapsedMs)
    {
        // Piecewise ramp: a linear fade-in over 160 ms, a 0.94 hold until 1560 ms, then a linear
        // fade-out over 320 ms and 0 after that. Both 80 ms and 1720 ms give 0.47. NaN and
        // non-positive times give 0, and positive infinity falls past the exit to 0.
        if (double.IsNaN(elapsedMs) || elapsedMs <= 0)
            return 0;
        if (elapsedMs < EnterMs)
            return Opacity * (elapsedMs / EnterMs);
        if (elapsedMs < EnterMs + HoldMs)
            return Opacity;
        var into = elapsedMs - EnterMs - HoldMs;
        if (into >= ExitMs)
            return 0;
        return Opacity * (1 - into / ExitMs);
    }
}

/// <summary>Which swarms the pile is showing, and which one is focused.</summary>
public sealed class MagnetBoard
{
    /// <summary>
    /// Insertion-ordered keys without duplicates, since Ensure checks Contains. This order decides
    /// the fallback focus in Remove.
    /// </summary>
    private readonly List<string> _keys = new();

    /// <summary>When the pile is on screen at all, it is this one panel — never a tab strip.</summary>
    public int PanelCount => _keys.Count == 0 ? 0 : 1;
    /// <summary>The focused swarm; falls back to the last one when it is removed.</summary>
    public string? Focused { get; private set; }

    /// <summary>
    /// A live read-only view of the internal list. CopyKeys returns a snapshot instead, which later
    /// Ensure or Remove calls do not change.
    /// </summary>
    public IReadOnlyList<string> Keys => _keys;

    /// <summary>
    /// Appends an unknown key and focuses it only when nothing is focused yet. Blank keys are
    /// ignored, and matching is case-sensitive.
    /// </summary>
    public void Ensure(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        if (!_keys.Contains(key)) _keys.Add(key);
        if (string.IsNullOrEmpty(Focused)) Focused = key;
    }

    /// <summary>
    /// Registers the key if needed, then moves the focus to it even when another key was focused.
    /// </summary>
    public void Focus(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        Ensure(key);
        Focused = key;
    }

    /// <summary>
    /// Removing the focused key hands the focus to the last remaining key, or to null when none
    /// remain. Removing any other key leaves the focus alone. For example, with keys a, b and c and
    /// focus on b, removing b focuses c.
    /// </summary>
    public void Remove(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        _keys.Remove(key);
        if (!string.Equals(Focused, key, StringComparison.Ordinal)) return;
        Focused = _keys.Count == 0 ? null : _keys[^1];
    }

    public string[] CopyKeys() => _keys.ToArray();
}

/// <summary>Magnet rows for the panel — identical hashes coalesced into one task.</summary>
public static class MagnetTaskRows
{
    /// <summary>
    /// The list form is used only with two or more distinct tasks.
    /// </summary>
    public static bool UseList(int distinctCount) => distinctCount >= 2;

    /// <summary>
    /// Keeps the first task for each hash in input order and drops null tasks and empty hashes.
    /// Matching is ordinal, so hashes that differ only in letter case stay separate.
    /// </summary>
    public static IReadOnlyList<MagnetTaskView> Coalesce(IReadOnlyList<MagnetTaskView>? tasks)
    {
        if (tasks is null || tasks.Count == 0) return Array.Empty<MagnetTaskView>();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<MagnetTaskView>(tasks.Count);
        for (var i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            if (task is null || string.IsNullOrEmpty(task.Hash)) continue;
            if (seen.Add(task.Hash))
                result.Add(task);
        }

        return result;
    }
}

/// <summary>Geometry for the one torrent card on the stage.</summary>
public static class MagnetPanelLayout
{
    public const double PreferredWidth = 520;
    /// <summary>The narrowest window where the two-line card still reads like itself.</summary>
    public const double ComfortFloor = 480;
    public const double StageGutter = 32;
    public const double MaxHeightFraction = 0.6;
    public const double CornerRadius = 14;
    public const double BadgeWidth = 210;
    public const double BadgeHeight = 30;
    public const double BadgeInset = 16;

    public const double CardInsetX = 40;
    public const double RowTitleDip = 22;
    public const double RowStatusDip = 24;
    public const double RowTrackDip = 10;
    public const double RowActionsDip = 40;
    /// <summary>
    /// RowBody adds up to 96 DIPs and Chrome to 72. Expanded builds its estimated height from both.
    /// </summary>
    public const double RowBody = RowTitleDip + RowStatusDip + RowTrackDip + RowActionsDip;
    public const double RowGap = 8;
    public const double CardPadTop = 16;
    public const double HeaderDip = 30;
    public const double ListGapDip = 12;
    public const double CardPadBottom = 14;
    public const double Chrome = CardPadTop + HeaderDip + ListGapDip + CardPadBottom;
    public const double DiagnosticsChrome = 28;
    public const double FitSlack = 8;

    /// <summary>
    /// The card is 520 wide, or narrower so that a 32 DIP gutter remains: a 500-wide stage gives
    /// 468. An unusable stage width falls back to 520, and a stage 32 wide or less gives 0.
    /// </summary>
    public static double CardWidth(double stageWidth)
    {
        if (double.IsNaN(stageWidth) || double.IsInfinity(stageWidth) || stageWidth <= 0)
            return PreferredWidth;
        var fit = stageWidth - StageGutter;
        if (fit >= PreferredWidth) return PreferredWidth;
        if (fit <= 0) return 0;
        return fit;
    }

    /// <summary>
    /// Overload with no measured body, so the height comes from the row estimate alone.
    /// </summary>
    public static MagnetPanelPlace Expanded(
        double stageWidth,
        double stageHeight,
        double clientHeight,
        int rows,
        bool diagnostics) =>
        Expanded(stageWidth, stageHeight, clientHeight, rows, diagnostics, measuredBody: 0);

    /// <param name="measuredBody">Real layout height of the card list (grows for a second line).</param>
    public static MagnetPanelPlace Expanded(
        double stageWidth,
        double stageHeight,
        double clientHeight,
        int rows,
        bool diagnostics,
        double measuredBody)
    {
        var width = CardWidth(stageWidth);
        // At least one row is budgeted. Three rows give 3 × 96 + 2 × 8 = 304.
        var n = Math.Max(1, rows);
        var body = n * RowBody + Math.Max(0, n - 1) * RowGap;
        // A measured list height can only raise the estimate, never lower it.
        if (!double.IsNaN(measuredBody) && !double.IsInfinity(measuredBody) && measuredBody > body)
            body = measuredBody;
        var chrome = Chrome + (diagnostics ? DiagnosticsChrome : 0);
        var wanted = chrome + body + FitSlack;
        // The cap uses the client height, or the stage height if the client height is unusable.
        // The card may take at most 60% of the cap, and with no usable cap it takes its wanted
        // size.
        var cap = clientHeight;
        if (double.IsNaN(cap) || double.IsInfinity(cap) || cap <= 0)
            cap = stageHeight;
        var desired = cap > 0 ? cap * MaxHeightFraction : wanted;
        var h = wanted;
        if (desired > 0 && h > desired) h = desired;
        // The stage height is a hard ceiling on top of the 60% cap. For example, 3 rows with no
        // diagnostics and a client height of 600: wanted is 384, the cap is 360, the viewport is
        // 288, and 304 > 288.5 sets Scrolls.
        if (!double.IsNaN(stageHeight) && !double.IsInfinity(stageHeight) && stageHeight > 0 && h > stageHeight)
            h = stageHeight;
        if (h < 0) h = 0;

        var viewport = h - chrome;
        if (viewport < 0) viewport = 0;
        // The body must exceed the viewport by more than half a DIP before Scrolls is set.
        var scrolls = body > viewport + 0.5;

        var left = 0.0;
        var top = 0.0;
        // Centres the card with non-negative offsets. Without a usable stage size the card sits at
        // the origin.
        if (!double.IsNaN(stageWidth) && !double.IsInfinity(stageWidth) && stageWidth > 0)
            left = Math.Max(0, (stageWidth - width) / 2);
        if (!double.IsNaN(stageHeight) && !double.IsInfinity(stageHeight) && stageHeight > 0)
            top = Math.Max(0, (stageHeight - h) / 2);

        return new MagnetPanelPlace(width, h, left, top, viewport, scrolls);
    }

    /// <summary>
    /// The badge is a fixed 210×30, shrunk to fit a smaller stage and placed 16 DIPs from the
    /// bottom-right corner. An 800×600 stage gives left 574 and top 554. The badge never scrolls.
    /// </summary>
    public static MagnetPanelPlace Collapsed(double stageWidth, double stageHeight)
    {
        var w = BadgeWidth;
        var h = BadgeHeight;
        if (!double.IsNaN(stageWidth) && stageWidth > 0 && w > stageWidth) w = stageWidth;
        if (!double.IsNaN(stageHeight) && stageHeight > 0 && h > stageHeight) h = stageHeight;
        var left = stageWidth > 0 && !double.IsNaN(stageWidth) ? Math.Max(0, stageWidth - w - BadgeInset) : 0;
        var top = stageHeight > 0 && !double.IsNaN(stageHeight) ? Math.Max(0, stageHeight - h - BadgeInset) : 0;
        return new MagnetPanelPlace(w, h, left, top, 0, false);
    }
}

/// <summary>
/// Result of MagnetPanelLayout: the size and top-left offset inside the stage, plus the list's
/// viewport height and scroll flag.
/// </summary>
public readonly struct MagnetPanelPlace
{
    public MagnetPanelPlace(double width, double height, double left, double top, double scrollMax, bool scrolls)
    {
        Width = width;
        Height = height;
        Left = left;
        Top = top;
        ScrollMax = scrollMax;
        Scrolls = scrolls;
    }

    public double Width { get; }
    public double Height { get; }
    public double Left { get; }
    public double Top { get; }
    /// <summary>Visible height of the card list (its scroll viewer's MaxHeight); 0 when collapsed.</summary>
    public double ScrollMax { get; }
    /// <summary>True only when the card is height-capped and the list needs its scrollbar.</summary>
    public bool Scrolls { get; }
}

/// <summary>Whether a status cue may show on the stage.</summary>
public static class MagnetStageCue
{
    /// <summary>
    /// A cue shows only when it has text and the card is collapsed. While the cover is open the
    /// Finding cue is hidden, but other cues are not.
    /// </summary>
    public static bool ShowOnStage(bool cardExpanded, bool coverOpen, string cueText)
    {
        if (string.IsNullOrEmpty(cueText))
            return false;
        if (cardExpanded)
            return false;
        if (coverOpen && string.Equals(cueText, MagnetProgressCopy.Finding, StringComparison.Ordinal))
            return false;
        return true;
    }
}

public static class MagnetMetadataWait
{
    /// <summary>How long to wait for metadata before giving up.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Times out once 180 s have passed. DateTime subtraction ignores Kind, so both values must be
    /// UTC. A start in the future gives a negative span and never times out.
    /// </summary>
    public static bool TimedOut(DateTime startedUtc, DateTime nowUtc)
    {
        return nowUtc - startedUtc >= Limit;
    }
}

public static class MagnetTrackers
{
    /// <summary>Public UDP and HTTP(S) announces, added after a magnet's own trackers.</summary>
    public static readonly string[] Public =
    {
        "udp://tracker.opentrackr.org:1337/announce",
        "udp://open.stealth.si:80/announce",
        "udp://tracker.torrent.eu.org:451/announce",
        "udp://exodus.desync.com:6969/announce",
        "udp://explodie.org:6969/announce",
        "udp://open.tracker.ink:6969/announce",
        "udp://open.demonii.com:1337/announce",
        "udp://tracker-udp.gbitt.info:80/announce",
        "udp://tracker.dler.org:6969/announce",
        "udp://tracker.skyts.net:6969/announce",
        "http://tracker.dler.com:6969/announce",
        "http://tracker.renfei.net:8080/announce",
        "https://tracker.tamersunion.org:443/announce",
        "http://tracker.openbittorrent.com:80/announce",
    };

    public static IReadOnlyList<string> FromMagnet(string? magnet)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(magnet)) return list;

        var q = magnet.IndexOf('?');
        var query = q >= 0 ? magnet[(q + 1)..] : magnet;
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Skips parts that have no '=' or have an empty key.
            if (eq <= 0) continue;
            var key = part[..eq];
            if (!key.Equals("tr", StringComparison.OrdinalIgnoreCase)) continue;
            var raw = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            var url = raw.Trim();
            if (IsAnnounce(url))
                list.Add(url);
        }

        return list;
    }

    /// <summary>
    /// The magnet's own trackers come first, then the public list. Entries are trimmed and
    /// duplicates dropped case-insensitively, so the first spelling seen wins.
    /// </summary>
    public static IReadOnlyList<string> Merge(IEnumerable<string>? fromMagnet)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (fromMagnet is not null)
        {
            foreach (var url in fromMagnet)
                Add(result, seen, url);
        }

        foreach (var url in Public)
            Add(result, seen, url);

        return result;
    }

    /// <summary>
    /// Accepts any absolute URI with the scheme udp, http or https, in any letter case. The host,
    /// port and path are not checked.
    /// </summary>
    public static bool IsAnnounce(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        return uri.Scheme.Equals("udp", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
    }

    private static void Add(List<string> result, HashSet<string> seen, string? url)
    {
        // IsAnnounce returns false for null or blank input, so url is non-null when Trim runs.
        if (!IsAnnounce(url)) return;
        var trimmed = url!.Trim();
        if (seen.Add(trimmed))
            result.Add(trimmed);
    }
}

/// <summary>Which task actions are shown.</summary>
public readonly struct MagnetActionVisibility
{
    public bool Pause { get; init; }
    /// <summary>Only while the download is paused.</summary>
    public bool Resume { get; init; }
    public bool Cancel { get; init; }
    /// <summary>
    /// Pause is offered only while not paused and while neither buffering nor playing. Resume
    /// mirrors the paused state, and Cancel is always shown.
    /// </summary>
    public static MagnetActionVisibility For(bool downloadPaused, bool buffering = false, bool playing = false) =>
        new()
        {
            Pause = !downloadPaused
                && VelnoZo.Core.MagnetDownloadGuard.MayPause(buffering, playing),
            Resume = downloadPaused,
            Cancel = true,
        };
}

/// <summary>A magnet's chosen video files — one or many.</summary>
public sealed class MagnetFilePick
{
    /// <summary>
    /// A null index list becomes empty. The primary index is stored as given, so keeping it inside
    /// the list is up to callers such as Accept.
    /// </summary>
    public MagnetFilePick(int primaryIndex, IReadOnlyList<int> downloadIndexes)
    {
        PrimaryIndex = primaryIndex;
        DownloadIndexes = downloadIndexes ?? Array.Empty<int>();
    }
    public int PrimaryIndex { get; }
    public IReadOnlyList<int> DownloadIndexes { get; }
}

/// <summary>One file's download progress line.</summary>
public sealed class MagnetFileProgressRow
{
    /// <summary>
    /// Blank names get a default label. The fraction is clamped to 0..1, and NaN or infinite values
    /// become 0.
    /// </summary>
    public MagnetFileProgressRow(int index, string name, double fraction)
    {
        Index = index;
        Name = string.IsNullOrWhiteSpace(name) ? "影片" : name.Trim();
        if (double.IsNaN(fraction) || double.IsInfinity(fraction) || fraction < 0) fraction = 0;
        if (fraction > 1) fraction = 1;
        Fraction = fraction;
    }

    public int Index { get; }
    public string Name { get; }
    public double Fraction { get; }
}

public static class MagnetFilePlan
{
    /// <summary>
    /// A picker is needed only with more than one video. Zero or one video needs none.
    /// </summary>
    public static bool NeedsPicker(int videoCount) => videoCount > 1;

    /// <summary>
    /// Only a list of exactly one video is picked automatically, as both the primary and the only
    /// download. Null means the caller has to choose.
    /// </summary>
    public static MagnetFilePick? AutoSingle(IReadOnlyList<MagnetVideoRow>? videos)
    {
        if (videos is null || videos.Count != 1) return null;
        var only = videos[0];
        return new MagnetFilePick(only.Index, new[] { only.Index });
    }

    /// <summary>
    /// Keeps requested indexes that exist in videos, in first-seen order and without duplicates,
    /// and returns null when none remain. If the requested primary was dropped, the first kept
    /// index becomes primary. For example, videos 1, 2 and 4 with downloads 4, 9, 4, 2 and primary
    /// 9 give downloads 4, 2 and primary 4.
    /// </summary>
    public static MagnetFilePick? Accept(
        IReadOnlyList<MagnetVideoRow>? videos,
        int primaryIndex,
        IReadOnlyList<int>? downloads)
    {
        if (videos is null || videos.Count == 0 || downloads is null) return null;
        var allowed = new HashSet<int>();
        foreach (var row in videos)
            allowed.Add(row.Index);

        var unique = new List<int>();
        var seen = new HashSet<int>();
        foreach (var raw in downloads)
        {
            if (!allowed.Contains(raw)) continue;
            if (seen.Add(raw))
                unique.Add(raw);
        }

        if (unique.Count == 0) return null;
        var primary = unique.Contains(primaryIndex) ? primaryIndex : unique[0];
        return new MagnetFilePick(primary, unique);
    }

    /// <summary>
    /// Maps a 0..100 percent to 0..1, so 37.5 gives 0.375. Non-finite or non-positive values give
    /// 0, and 100 or more gives 1.
    /// </summary>
    public static double FractionFromPercent(double percentComplete)
    {
        if (double.IsNaN(percentComplete) || double.IsInfinity(percentComplete) || percentComplete <= 0)
            return 0;
        if (percentComplete >= 100) return 1;
        return percentComplete / 100.0;
    }
}

public static class MagnetConnectSteps
{
    public static readonly string[] Order = { "trackers", "start", "announce" };
}

/// <summary>Timing of the next announce beat.</summary>
public static class MagnetSearchBeat
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(12);
    /// <summary>Restart DHT lookup if 0 nodes for this long.</summary>
    public static readonly TimeSpan DhtRestart = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A beat is due when the interval is zero or negative, when no beat has happened yet
    /// (MinValue), when now is earlier than the last beat, or once the interval has passed. With a
    /// 12 s interval, 11 s after the last beat is not due and 12 s is.
    /// </summary>
    public static bool Due(DateTime lastUtc, DateTime nowUtc, TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero) return true;
        if (lastUtc == DateTime.MinValue) return true;
        if (nowUtc < lastUtc) return true;
        return nowUtc - lastUtc >= interval;
    }
}

/// <summary>Peer count shown: the larger of open connections and available peers.</summary>
public static class MagnetPeerCount
{
    /// <summary>
    /// Negative inputs count as 0, so (-1, 5) gives 5.
    /// </summary>
    public static int Visible(int openConnections, int available)
    {
        if (openConnections < 0) openConnections = 0;
        if (available < 0) available = 0;
        return Math.Max(openConnections, available);
    }
}

/// <summary>Pause must not kill a stream the player already owns.</summary>
public static class MagnetDownloadGuard
{
    public static bool MayPause(bool buffering, bool playing) => !buffering && !playing;
}

/// <summary>Public DHT bootstrap nodes.</summary>
public static class MagnetDhtBootstrap
{
    public static readonly string[] Endpoints =
    {
        "dht.libtorrent.org:25401",
        "router.utorrent.com:6881",
        "dht.transmissionbt.com:6881",
        "router.bitcomet.com:6881",
        "dht.aelitis.com:6881",
    };

    /// <summary>
    /// Splits at the last colon. The port must be plain digits, because NumberStyles.None rejects
    /// signs and spaces, and it must lie in 1..65535. The trimmed host must be non-empty and
    /// contain no spaces. For example, host.example:6881 parses, while ":6881" and "host:" fail.
    /// </summary>
    public static bool TryParse(string? text, out string host, out int port)
    {
        host = "";
        port = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var colon = text.LastIndexOf(':');
        if (colon <= 0 || colon >= text.Length - 1) return false;
        if (!int.TryParse(text[(colon + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port)) return false;
        if (port < 1 || port > 65535) return false;
        host = text[..colon].Trim();
        return host.Length > 0 && host.IndexOf(' ') < 0;
    }
}

public static class MagnetDhtNodes
{
    /// <summary>
    /// Size of one node record: a 20-byte id, a 4-byte IPv4 address and a 2-byte port, as Compact
    /// lays it out.
    /// </summary>
    public const int CompactSize = 26;

    /// <summary>
    /// Returns an empty array on invalid input instead of throwing. The port is written high byte
    /// first, so 6881 becomes 0x1A, 0xE1.
    /// </summary>
    public static byte[] Compact(ReadOnlySpan<byte> nodeId, byte[] address, int port)
    {
        if (nodeId.Length != 20 || address is null || address.Length != 4 || port < 1 || port > 65535)
            return Array.Empty<byte>();
        var buf = new byte[CompactSize];
        nodeId.CopyTo(buf);
        address.CopyTo(buf, 20);
        buf[24] = (byte)(port >> 8);
        buf[25] = (byte)port;
        return buf;
    }

    /// <summary>
    /// Works in two passes. The first sizes the buffer from inputs whose length is a positive
    /// multiple of 26, and the second copies those same inputs in order. All other inputs are
    /// skipped, and the result is empty when none qualify.
    /// </summary>
    public static byte[] Concat(params byte[][] nodes)
    {
        var total = 0;
        if (nodes is not null)
        {
            foreach (var node in nodes)
            {
                if (node is null || node.Length == 0 || node.Length % CompactSize != 0) continue;
                total += node.Length;
            }
        }

        if (total == 0) return Array.Empty<byte>();

        var buf = new byte[total];
        var offset = 0;
        // total is non-zero only when nodes was non-null, so this loop never sees null.
        foreach (var node in nodes!)
        {
            if (node is null || node.Length == 0 || node.Length % CompactSize != 0) continue;
            node.CopyTo(buf, offset);
            offset += node.Length;
        }

        return buf;
    }

    /// <summary>True only for the fixed 26-byte compact cache seeds (never bencode).</summary>
    public static bool CacheLooksCompact(ReadOnlySpan<byte> cached)
    {
        // Accepts 26 to 1664 bytes in steps of 26.
        if (cached.Length == 0 || cached.Length % CompactSize != 0) return false;
        // 64 nodes max — reject an oversized blob.
        if (cached.Length > CompactSize * 64) return false;
        return cached[0] != 0x6C; // bencode list
    }
}

public static class MagnetDiagnosticsCopy
{
    /// <summary>Single short line of swarm diagnostics.</summary>
    public static string Line(
        string state,
        int trackersReady,
        int trackersListed,
        bool dhtReady,
        int dhtNodes,
        int peers,
        string? error,
        DateTime? beatUtc = null)
    {
        // Produces the state (a dash when blank), tracker ready/listed, the DHT state and node
        // count, and the peer count. Listed is raised to at least ready and negative counts print
        // as 0, so ready 3 with listed 2 prints 3/3. The beat time is added only while there are
        // no peers or DHT is not ready. A non-blank error comes last.
        var dht = dhtReady ? "开" : "未就绪";
        var ready = Math.Max(0, trackersReady);
        var listed = Math.Max(ready, trackersListed);
        var line = $"状态 {(string.IsNullOrWhiteSpace(state) ? "—" : state.Trim())}  tracker {ready}/{listed}  DHT {dht} {Math.Max(0, dhtNodes)}  peers {Math.Max(0, peers)}";
        if (peers <= 0 || !dhtReady)
        {
            if (beatUtc.HasValue && beatUtc.Value != DateTime.MinValue)
                line += $"  仍在 announce/DHT {Beat(beatUtc.Value)}";
        }
        if (!string.IsNullOrWhiteSpace(error))
            line += $"  {error.Trim()}";
        return line;
    }

    public static string Beat(DateTime utc)
    {
        // UTC values are converted to local time first. Local and Unspecified values are formatted
        // as given, as a 24-hour HH:mm:ss time.
        var local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
        return local.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
