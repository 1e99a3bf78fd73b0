namespace VelnoZo.Core;

/// <summary>Why a received file name is refused. Empty and Traversal are the server's words for Missing and Unsafe.</summary>
public enum LanNameProblem
{
    Ok,
    Missing,
    Unsafe,
    Extension,
    /// <summary>
    /// The aliases share their values, so Empty == Missing, and a switch cannot list both as
    /// separate cases.
    /// </summary>
    Empty = Missing,
    Traversal = Unsafe,
}

/// <summary>One file written into the inbox, or why not.</summary>
public sealed class LanSaveResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// Written back as the HTTP status of the receive request.
    /// </summary>
    public int Status { get; init; }
    public string Message { get; init; } = "";
    public string? Path { get; init; }
}

public sealed class LanPairResult
{
    public bool Ok { get; init; }
    public string? Token { get; init; }
    public string Message { get; init; } = "";
}
