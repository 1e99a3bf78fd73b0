/*
 * Holds the fixed shelf of featured videos. FeaturedItem stores a video id and display text, and
 * its three URL properties delegate to FeaturedShelf, which builds watch, embed and thumbnail
 * addresses from that id. Catalog is created once and pairs these videos with directly
 * downloadable files.
 */
namespace VelnoZo.Core;

/// <summary>A curated public YouTube video on the shelf.</summary>
public sealed class FeaturedItem
{
    public FeaturedItem(string vid, string title, string channel, string topic, string summary)
    {
        Vid = vid;
        Title = title;
        Channel = channel;
        Topic = topic;
        Summary = summary;
    }

    public string Vid { get; }
    public string Title { get; }
    public string Channel { get; }
    public string Topic { get; }
    public string Summary { get; }

    /// <summary>
    /// Computed on each read from Vid, not stored.
    /// </summary>
    public string WatchUrl => FeaturedShelf.WatchUrl(Vid);
    public string EmbedUrl => FeaturedShelf.EmbedUrl(Vid);
    public string ThumbnailUrl => FeaturedShelf.ThumbnailUrl(Vid);
}

/// <summary>Addresses of a curated video by its 11-character id.</summary>
public static class FeaturedShelf
{
    /// <summary>
    /// The id is percent-escaped with Uri.EscapeDataString and null becomes "", so an id such as
    /// "a&amp;b" turns into "a%26b" and cannot add query parameters or path segments.
    /// </summary>
    public static string WatchUrl(string vid) => "https://www.youtube.com/watch?v=" + Uri.EscapeDataString(vid ?? "");
    public static string EmbedUrl(string vid) => "https://www.youtube-nocookie.com/embed/" + Uri.EscapeDataString(vid ?? "");
    public static string ThumbnailUrl(string vid) => "https://i.ytimg.com/vi/" + Uri.EscapeDataString(vid ?? "") + "/hqdefault.jpg";

    /// <summary>What the shelf offers: Blender Foundation's open films, on YouTube and as CC BY files.</summary>
    public static FeaturedCatalog Catalog { get; } = new(
        [
            new FeaturedItem("aqz-KE-bpKQ", "Big Buck Bunny", "Blender", "动画短片", "大兔子和三只捣蛋的啮齿动物。"),
            new FeaturedItem("eRsGyueVLvQ", "Sintel", "Blender", "动画短片", "少女辛黛尔寻找她的小龙。"),
            new FeaturedItem("R6MlUcmOul8", "Tears of Steel", "Blender", "科幻短片", "阿姆斯特丹的一群科学家和机器人。"),
        ],
        [
            new FeaturedDirect("Big Buck Bunny", "https://download.blender.org/peach/bigbuckbunny_movies/big_buck_bunny_720p_h264.mov",
                "CC BY 3.0", "Blender Foundation", "720p 文件，直接用播放器播。"),
            new FeaturedDirect("Sintel", "https://download.blender.org/durian/movies/Sintel.2010.720p.mkv",
                "CC BY 3.0", "Blender Foundation", "720p 文件，直接用播放器播。"),
        ]);
}
