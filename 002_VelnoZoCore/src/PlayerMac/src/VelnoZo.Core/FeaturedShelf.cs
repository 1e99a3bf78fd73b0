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
