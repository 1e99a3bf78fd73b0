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

    public string WatchUrl => FeaturedShelf.WatchUrl(Vid);
    public string EmbedUrl => FeaturedShelf.EmbedUrl(Vid);
    public string ThumbnailUrl => FeaturedShelf.ThumbnailUrl(Vid);
}

/// <summary>Addresses of a curated video by its 11-character id.</summary>
public static class FeaturedShelf
{
    public static string WatchUrl(string vid) => "https://www.youtube.com/watch?v=" + Uri.EscapeDataString(vid ?? "");
    public static string EmbedUrl(string vid) => "https://www.youtube-nocookie.com/embed/" + Uri.EscapeDataString(vid ?? "");
    public static string ThumbnailUrl(string vid) => "https://i.ytimg.com/vi/" + Uri.EscapeDataString(vid ?? "") + "/hqdefault.jpg";
}
