/*
 * Holds the user-facing text for the report, block and account deletion screens, and checks the
 * fields of a report form. TryReason, TryKind, TryTargetId and TryNote each treat null as empty
 * and trim their input. Each one returns false when the input falls outside its fixed set or
 * shape, so a caller can check a report field by field before sending it.
 */
namespace VelnoZo.Core;

public static class SafetyCopy
{
    public const string Report = "举报";
    public const string Block = "拉黑";
    public const string Unblock = "解除拉黑";
    public const string BlockList = "黑名单";
    public const string DeleteAccount = "删除账号";
    public const string PersonTitle = "资料";
    public const string MessageTitle = "收到的分享";

    /// <summary>
    /// These labels are also accepted as input by TryReason, along with the lowercase English
    /// codes.
    /// </summary>
    public const string ReasonHarassment = "骚扰";
    public const string ReasonSexual = "色情";
    public const string ReasonCopyright = "侵权";
    public const string ReasonOther = "其他";
    public const string NoteHint = "补充说明，可以不填";
    public const string Submit = "提交";
    public const string Cancel = "取消";
    public const string Continue = "继续";
    public const string Know = "知道了";

    public const string Received = "已收到。我们会查看。";
    public const string Contact = "privacy@videoapp.example";
    /// <summary>
    /// Const concatenation, so every message that embeds Contact changes together with it.
    /// </summary>
    public const string ContactLine = "也可以写信到 " + Contact;

    public const string NeedReason = "请选择原因";
    /// <summary>
    /// The number in this text must match NoteMax, which is the limit TryNote enforces.
    /// </summary>
    public const string NoteTooLong = "说明最多 500 字";
    public const string NoteRejected = "说明里不能有控制字符";
    public const string BadTarget = "没有这条记录";
    public const string NeedLogin = "请先登录";
    public const string Blocked = "已拉黑";
    public const string Unblocked = "已解除拉黑";
    public const string BlockEmpty = "黑名单是空的";
    public const string CannotSend = "不能再发给对方";
    public const string CannotSelf = "不能拉黑自己";
    public const string NoSuchPerson = "没有这个用户";
    public const string LocalOnly = "已在这台设备拉黑";
    public const string ReportUnavailable = "举报还没送到。请写信到 " + Contact;
    public const string DeleteUnavailable =
        "账号还没删掉。请写信到 " + Contact + "，或稍后再试。";

    /// <summary>
    /// DeleteAgain repeats this warning after its own lead sentence; edit both together.
    /// </summary>
    public const string DeleteBody =
        "删除不可恢复，资料与好友关系会被清除。";
    public const string DeleteAgain =
        "再点一次才会删除。删除不可恢复，资料与好友关系会被清除。";
    public const string DeleteDone = "账号已删除";
    public const string DeleteFailed = "没有删掉，稍后再试";
    public const string DeleteConfirmRequired = "请确认删除不可恢复，资料与好友关系会被清除。";
    public const string DeleteMailSent = "如果这个邮箱已注册，验证码会发到邮箱";
    public const string DeleteWebLead =
        "填写注册邮箱并勾选确认。我们会把验证码发到邮箱。填入验证码后再提交，账号会立即删除，没有等待期。";

    public const string PicsBody =
        "我们收集你的电邮、昵称及设备标识，用于创建与维护账号、好友与消息通知。数据存放于新加坡服务器。处理者包括云服务商及推送服务商；使用在线字幕时还包括字幕检索服务。我们不会把你的资料售予他人。你可查阅、改正资料，并可在 App 内删除账号。详见《私隐政策》。";

    /// <summary>
    /// English counterpart of PicsBody; the two carry the same notice and should stay in step.
    /// </summary>
    public const string PicsBodyEn =
        "We collect your email, nickname and device identifier to create and maintain your account, friends and message notices. Data is stored on servers in Singapore. Processors include the cloud provider and push providers; subtitle lookup services are also included when online subtitles are used. We do not sell your information. You can access and correct your information, and you can delete your account in the app. See the Privacy Policy.";
    public const string PicsRead = "我已阅读";
    public const string PrivacyName = "《私隐政策》";
    public const string PrivacyUrl = "https://videoapp.example/privacy";
    public const string PicsNeedRead = "请先阅读" + PrivacyName;

    public const string PasteLink = "粘贴链接";
    public const string AddressClosed = "这条地址在这台设备上打不开。请打开视频文件，或粘贴视频链接。";

    public const string OpenFileOrLink = "先打开文件，或粘贴链接";
    public const string OpenVideoOrLink = "请打开视频文件，或粘贴视频链接";
    public const string ShareHttpOnly =
        "只能分享 http(s) 链接。本地文件、局域网和网盘不能分享。";

    /// <summary>
    /// Counted in UTF-16 code units, since TryNote compares string Length.
    /// </summary>
    public const int NoteMax = 500;

    /// <summary>
    /// Report target kinds are lowercase because TryKind lowercases the input before comparing.
    /// </summary>
    public const string KindFriend = "friend";
    public const string KindContent = "content";
    public const string KindMessage = "message";

    public static bool TryReason(string? value, out string code, out string label)
    {
        // Matching is exact after trimming: the label constant or its lowercase English code both
        // give that code and label, while HARASSMENT is rejected because the comparison is
        // case-sensitive.
        switch ((value ?? "").Trim())
        {
            case ReasonHarassment or "harassment":
                code = "harassment";
                label = ReasonHarassment;
                return true;
            case ReasonSexual or "sexual":
                code = "sexual";
                label = ReasonSexual;
                return true;
            case ReasonCopyright or "copyright":
                code = "copyright";
                label = ReasonCopyright;
                return true;
            case ReasonOther or "other":
                code = "other";
                label = ReasonOther;
                return true;
            default:
                code = "";
                label = "";
                return false;
        }
    }

    public static bool TryKind(string? value, out string kind)
    {
        kind = (value ?? "").Trim().ToLowerInvariant();
        return kind is KindFriend or KindContent or KindMessage;
    }

    public static bool TryTargetId(string? value, out string id)
    {
        id = (value ?? "").Trim();
        // Ids must be 8 to 64 characters of ASCII letters, digits, '-' or '_'; e.g. a 7-character
        // id fails before the character scan.
        if (id.Length < 8 || id.Length > 64)
        {
            return false;
        }
        foreach (var ch in id)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    public static bool TryNote(string? value, out string note, out string? error)
    {
        note = (value ?? "").Trim();
        error = null;
        // An empty or all-whitespace note is valid and comes back as the empty string with no
        // error.
        if (note.Length == 0)
        {
            return true;
        }
        if (note.Length > NoteMax)
        {
            error = NoteTooLong;
            return false;
        }
        foreach (var ch in note)
        {
            // Tab, line feed and carriage return are allowed so multi-line notes pass; any other
            // control character rejects the note.
            if (char.IsControl(ch) && ch != '\t' && ch != '\n' && ch != '\r')
            {
                error = NoteRejected;
                return false;
            }
        }

        return true;
    }
}
