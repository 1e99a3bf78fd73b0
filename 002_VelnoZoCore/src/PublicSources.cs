namespace VelnoZo.Core;

/// <summary>An openly licensed direct file on the shelf.</summary>
public sealed class FeaturedDirect
{
    /// <summary>
    /// Values are stored as given, without null or format checks.
    /// </summary>
    public FeaturedDirect(string title, string url, string license, string credit, string summary)
    {
        Title = title;
        Url = url;
        License = license;
        Credit = credit;
        Summary = summary;
    }

    public string Title { get; }
    public string Url { get; }
    public string License { get; }
    public string Credit { get; }
    public string Summary { get; }
}

/// <summary>The shelf as one value: curated videos plus direct files.</summary>
public readonly record struct FeaturedCatalog(
    IReadOnlyList<FeaturedItem> Items,
    IReadOnlyList<FeaturedDirect> Direct)
{
    /// <summary>
    /// True when either list has an entry. A default FeaturedCatalog holds null lists, so this
    /// throws on it; use Empty instead.
    /// </summary>
    public bool HasEntries => Items.Count > 0 || Direct.Count > 0;

    /// <summary>
    /// Both lists are empty but not null, so HasEntries is false here.
    /// </summary>
    public static FeaturedCatalog Empty { get; } = new(
        Array.Empty<FeaturedItem>(),
        Array.Empty<FeaturedDirect>());
}
