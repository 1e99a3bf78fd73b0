namespace VelnoZo.Core;

/// <summary>
/// 把账户 JSON 封成只有本机本人能解开的文字。Unprotect 遇到坏数据只抛
/// InvalidOperationException 或 FormatException，存储层只接这两种。
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Whatever this returns must give back the same plain text through Unprotect.
    /// </summary>
    string Protect(string plain);

    string Unprotect(string protectedText);
}
