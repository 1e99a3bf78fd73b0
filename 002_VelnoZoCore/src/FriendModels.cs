namespace VelnoZo.Core;

using System.Text.Json.Serialization;

// 好友、群、分享在接口里的样子（camelCase，读时不分大小写）。

public sealed class FriendPerson
{
    public string UserId { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarId { get; set; } = "";
    // 在群成员里是这个人在群里的身份。
    public string Role { get; set; } = "";
    public bool Online { get; set; }
    public bool Muted { get; set; }
}

public sealed class FriendGroupView
{
    public string GroupId { get; set; } = "";
    public string Name { get; set; } = "";
    // 我在这个群里的身份。
    public string Role { get; set; } = "";
    public int MemberCount { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, on construction.
    /// </summary>
    public List<FriendPerson> Members { get; set; } = [];
    public bool Muted { get; set; }
}

// 本机记住的好友，只留四样。
public sealed class RememberedFriend
{
    public string UserId { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarId { get; set; } = "";
}

/// <summary>
/// All fields default to empty. PickPreview treats a blank Url as no preview.
/// </summary>
public sealed class FriendLinkPreviewView
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string Host { get; set; } = "";
    public string Image { get; set; } = "";
}

/// <summary>
/// Explicit JSON names fix the wire names whatever the serializer's naming policy.
/// </summary>
public sealed class ShareItemInput
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("source")]
    public string Source { get; init; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Fractional seconds are allowed here.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public double DurationSeconds { get; init; }

    [JsonPropertyName("fromGrant")]
    public bool FromGrant { get; init; }
}

public sealed class ShareItemView
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Source { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public double DurationSeconds { get; set; }
}

public sealed class ShareRecipientView
{
    public string UserId { get; set; } = "";
    public string Account { get; set; } = "";
    public string State { get; set; } = "";
}
