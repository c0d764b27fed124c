/*
 * net48 lacks a few crypto calls that the launcher's code makes in several places; these give the
 * same results with the nearest net48 classes.
 */
using System.Security.Cryptography;

internal static class Net48Compat
{
    extension(HMACSHA256)
    {
        internal static byte[] HashData(byte[] key, ReadOnlySpan<byte> source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source.ToArray());
        }
    }

    extension(Aes aes)
    {
        internal byte[] EncryptCbc(byte[] plaintext, byte[] iv, PaddingMode padding)
        {
            aes.Mode = CipherMode.CBC; aes.Padding = padding;
            using var t = aes.CreateEncryptor(aes.Key, iv);
            return t.TransformFinalBlock(plaintext, 0, plaintext.Length);
        }

        internal byte[] DecryptCbc(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> iv, PaddingMode padding)
        {
            aes.Mode = CipherMode.CBC; aes.Padding = padding;
            using var t = aes.CreateDecryptor(aes.Key, iv.ToArray());
            byte[] c = ciphertext.ToArray();
            return t.TransformFinalBlock(c, 0, c.Length);
        }
    }
}
