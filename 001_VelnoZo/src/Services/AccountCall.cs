/*
 * Plain result types for the account calls in the account client. AccountCall carries one sign-in,
 * session-check or profile reply, and Failed builds the failed case that has only a message.
 * AccountDeviceList holds both parsed device rows and a ready-made display text.
 */
namespace VelnoZo.Services;

/// <summary>One device row from the account's device list.</summary>
public sealed class AccountDeviceInfo
{
    public string Name { get; init; } = "";

    public string Platform { get; init; } = "";

    public string Tag { get; init; } = "";

    /// <summary>
    /// Only non-empty entries are kept, after the device-presence address filter.
    /// </summary>
    public List<string> Addresses { get; init; } = [];

    public bool Online { get; init; }

    public bool Current { get; init; }

    /// <summary>
    /// Port after the device-presence sanitizer; 0 when the reply gave no usable integer.
    /// </summary>
    public int Port { get; init; }
}

/// <summary>One device-list result.</summary>
public sealed class AccountDeviceList
{
    public bool Ok { get; init; }

    public string Message { get; init; } = "";

    public List<AccountDeviceInfo> Rows { get; init; } = [];

    /// <summary>
    /// Device lines joined by blank lines, or a "no other devices yet" note when the list is empty.
    /// </summary>
    public string Text { get; init; } = "";
}

public sealed class AccountCall
{
    public bool Ok { get; init; }

    public bool Cancelled { get; init; }

    public string Message { get; init; } = "";

    public string Token { get; init; } = "";

    public string Account { get; init; } = "";

    public string Nickname { get; init; } = "";

    public string AvatarId { get; init; } = "";

    public string AccountId { get; init; } = "";

    public string LanKey { get; init; } = "";

    /// <summary>
    /// The reply's HTTP status; the client uses 0 when the request never finished, which is not the
    /// same as being signed out.
    /// </summary>
    public int Status { get; init; }

    /// <summary>
    /// Leaves Token, Account and every other field empty and Status at 0.
    /// </summary>
    public static AccountCall Failed(string message)
    {
        return new AccountCall { Ok = false, Message = message };
    }

    /// <summary>
    /// Stays at its default when the reply has no parsable expiry, and the login reader then treats
    /// the result as not ok.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; init; }

    public bool GrokBotEnabled { get; init; }
}
