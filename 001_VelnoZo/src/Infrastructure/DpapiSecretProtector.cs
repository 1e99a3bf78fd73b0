using System;
using System.Security.Cryptography;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>Windows DPAPI for the current user: only this person on this PC can open what it seals.</summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// The entropy must stay the same: blobs sealed with one value cannot be opened with another.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelnoZo.NetworkPlaces");

    public string Protect(string plain)
    {
        // Null is sealed as an empty string.
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>A blob that is not base64 throws FormatException; one this user cannot open throws InvalidOperationException.</summary>
    public string Unprotect(string protectedText)
    {
        var sealedBytes = Convert.FromBase64String(protectedText ?? "");
        try {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException ex) {
            throw new InvalidOperationException("这份凭据不是这台电脑的这个用户保存的。", ex);
        }
    }
}
