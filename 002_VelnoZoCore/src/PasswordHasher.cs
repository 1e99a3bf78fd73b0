/*
 * Hashes passwords with PBKDF2 over SHA-256 at 600,000 iterations: Create draws a fresh 16-byte
 * random salt and derives a 32-byte hash, and Verify re-derives with the stored salt and compares.
 */
using System.Security.Cryptography;

namespace VelnoZo.Core;

public static class PasswordHasher
{
    public const int Iterations = 600_000;
    public const int SaltSize = 16;
    public const int HashSize = 32;

    public static (byte[] Hash, byte[] Salt) Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return (Derive(password, salt), salt);
    }

    public static byte[] Derive(string password, byte[] salt)
    {
        using var derive = new Rfc2898DeriveBytes(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256);
        return derive.GetBytes(HashSize);
    }

    public static bool Verify(string password, byte[] hash, byte[] salt)
    {
        // Null or wrong-size inputs fail before the slow derivation runs; FixedTimeEquals then
        // compares without stopping early at the first differing byte.
        if (hash == null || salt == null || hash.Length != HashSize || salt.Length != SaltSize)
        {
            return false;
        }

        var computed = Derive(password, salt);
        return CryptographicOperations.FixedTimeEquals(computed, hash);
    }
}
