using System.Security.Cryptography;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Krypterer og dekrypterer data med AES-GCM. Resultatet består af nonce, tag og det krypterede indhold.
/// </summary>
internal static class Sealing
{
    public static byte[] Seal(byte[] payload, byte[] key)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] ciphertext = new byte[payload.Length];
        byte[] tag = new byte[16];

        using AesGcm gcm = new(key, tag.Length);
        gcm.Encrypt(nonce, payload, ciphertext, tag);

        byte[] output = new byte[nonce.Length + tag.Length + ciphertext.Length];
        nonce.CopyTo(output, 0);
        tag.CopyTo(output, nonce.Length);
        ciphertext.CopyTo(output, nonce.Length + tag.Length);
        return output;
    }

    /// <summary>
    /// Returnerer <c>null</c> hvis data er for korte, hvis nøglen er forkert, eller hvis data er ændret.
    /// </summary>
    public static byte[]? Unseal(byte[] data, byte[] key)
    {
        if (data.Length < 12 + 16)
        {
            return null;
        }

        try
        {
            ReadOnlySpan<byte> nonce = data.AsSpan(0, 12);
            ReadOnlySpan<byte> tag = data.AsSpan(12, 16);
            ReadOnlySpan<byte> ciphertext = data.AsSpan(28);
            byte[] plain = new byte[ciphertext.Length];

            using AesGcm gcm = new(key, tag.Length);
            gcm.Decrypt(nonce, ciphertext, tag, plain);
            return plain;
        }
        catch
        {
            return null;
        }
    }
}
