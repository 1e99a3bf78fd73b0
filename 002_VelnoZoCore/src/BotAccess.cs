/*
 * Maps sign-in and bot settings to an access state string, though Decide returns only Login, Open,
 * Offline or Closed.
 */
namespace VelnoZo.Core;

public static class BotAccess
{
    public const string Open = "open";
    public const string Login = "login";
    public const string Closed = "closed";
    public const string Offline = "offline";
    public const string Unavailable = "unavailable";

    public static string Decide(bool signedIn, bool unauthorized, bool confirmed, bool enabled, bool alreadyOpen)
    {
        if (!signedIn || unauthorized)
            return Login;
        // While the setting is unconfirmed, a view that is already open stays Open instead of
        // switching to Offline.
        if (!confirmed)
            return alreadyOpen ? Open : Offline;
        return enabled ? Open : Closed;
    }
}
