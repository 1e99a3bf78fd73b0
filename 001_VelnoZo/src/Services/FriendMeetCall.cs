/*
 * Result carriers for friend-service calls, each reporting Ok and a Message, with most also
 * carrying the HTTP StatusCode. Strings default to "" and lists to empty, so callers can read them
 * without null checks. Preview and Group are the exceptions and may be null. FriendInboxSync reads
 * FriendMessagePage's Ok and Messages to decide whether to store and acknowledge.
 */
using VelnoZo.Core;

namespace VelnoZo.Services;

/// <summary>
/// Holds a meet's id, pass, relay, ticket and seal, plus candidate lists for both sides and any
/// incoming meets.
/// </summary>
public sealed class FriendMeetCall
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string MeetId { get; init; } = "";
    public string Pass { get; init; } = "";
    public string Relay { get; init; } = "";
    public string Ticket { get; init; } = "";
    public string Seal { get; init; } = "";
    public List<string> FromCandidates { get; init; } = [];
    public List<string> ToCandidates { get; init; } = [];
    public List<IncomingMeet> Incoming { get; init; } = [];
}

/// <summary>
/// Describes a meet offered by another user, with its relay and ticket.
/// </summary>
public sealed class IncomingMeet
{
    public string MeetId { get; init; } = "";
    public string FromUserId { get; init; } = "";
    public string Relay { get; init; } = "";
    public string Ticket { get; init; } = "";
}

public sealed class FriendCall
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public string Message { get; init; } = "";
    public string Id { get; init; } = "";
    // 回来的整段正文；Id 在正文带 id 时只是那个 id。
    public string Body { get; init; } = "";
}

public sealed class FriendImageCall
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a failed call yields zero bytes rather than null.
    /// </summary>
    public byte[] Bytes { get; init; } = [];
    public string ContentType { get; init; } = "";
}

public sealed class FriendLinkPreviewCall
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Null when there is no preview to show.
    /// </summary>
    public FriendLinkPreviewView? Preview { get; init; }
}

public sealed class FriendPage
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public List<FriendPerson> Friends { get; init; } = [];
    public List<FriendInviteView> Incoming { get; init; } = [];
    public List<FriendInviteView> Outgoing { get; init; } = [];
    public List<FriendGroupView> Groups { get; init; } = [];
}

public sealed class FriendGroupPage
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public FriendGroupView? Group { get; init; }
}

public sealed class FriendMessagePage
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public List<FriendMessageView> Messages { get; init; } = [];
    /// <summary>
    /// Indicates whether further messages remain beyond this page.
    /// </summary>
    public bool HasMore { get; init; }
    public int StatusCode { get; init; }
}

public sealed class FriendTypingCall
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public string Message { get; init; } = "";
    public bool Typing { get; init; }
    /// <summary>
    /// Kept as raw text rather than parsed into a time value.
    /// </summary>
    public string ReadThroughUtc { get; init; } = "";
}

public sealed class SharePage
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public List<ShareGrantView> Grants { get; init; } = [];
}
