/*
 * net48 lacks a few crypto calls that the launcher's code makes in several places; these give the
 * same results with the nearest net48 classes. ImportFromPem reads the base64 between PEM markers
 * (certificates, and an RSA public key through a small DER reader).
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class Net48Compat
{
    internal readonly record struct GcInfo(long TotalAvailableMemoryBytes);

    extension(GC)
    {
        /// <summary>net48 has no GC memory info: the total is the machine's physical memory.</summary>
        internal static GcInfo GetGCMemoryInfo()
        {
            try { return new((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory); } catch (Exception) { return new(0); }
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since start-up, from the high-resolution clock; net48's TickCount is 32-bit.</summary>
        internal static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
    }
    extension(HMACSHA256)
    {
        internal static byte[] HashData(byte[] key, ReadOnlySpan<byte> source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source.ToArray());
        }
    }

    extension(X509Certificate2Collection certificates)
    {
        internal void ImportFromPem(ReadOnlySpan<char> pem)
        {
            foreach (var der in PemBlocks(pem.ToString(), "CERTIFICATE")) certificates.Add(new X509Certificate2(der));
        }
    }

    extension(RSA rsa)
    {
        // Reads the first "PUBLIC KEY" block (SubjectPublicKeyInfo: algorithm, then a bit string
        // holding the modulus and exponent).
        internal void ImportFromPem(ReadOnlySpan<char> pem)
        {
            var spki = PemBlocks(pem.ToString(), "PUBLIC KEY").FirstOrDefault() ?? throw new ArgumentException("No PEM public key");
            int i = 0, j = 0, k = 1;
            var seq = Der(spki, ref i, 0x30);
            Der(seq, ref j, 0x30);
            var key = Der(Der(seq, ref j, 0x03), ref k, 0x30);
            j = 0;
            rsa.ImportParameters(new RSAParameters { Modulus = Der(key, ref j, 0x02).SkipWhile(b => b == 0).ToArray(), Exponent = Der(key, ref j, 0x02) });
        }
    }

    static IEnumerable<byte[]> PemBlocks(string pem, string label)
    {
        string begin = "-----BEGIN " + label + "-----", end = "-----END " + label + "-----";
        for (int start = pem.IndexOf(begin, StringComparison.Ordinal), stop; start >= 0; start = pem.IndexOf(begin, stop, StringComparison.Ordinal))
        {
            stop = pem.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0) throw new CryptographicException("Unterminated PEM block");
            byte[] der;
            try { der = Convert.FromBase64String(pem.Substring(start + begin.Length, stop - start - begin.Length)); }
            catch (FormatException e) { throw new CryptographicException(e.Message, e); }
            yield return der;
        }
    }

    // One DER element with the expected tag at i; returns its content and moves i past it.
    static byte[] Der(byte[] data, ref int i, byte tag)
    {
        if (i + 2 > data.Length || data[i++] != tag) throw new CryptographicException("Bad DER");
        int length = data[i++];
        if (length > 0x80) for (int lengthBytes = length & 0x7f, k = length = 0; k < lengthBytes; k++) length = length << 8 | data[i++];
        if (length > data.Length - i) throw new CryptographicException("Bad DER");
        var content = new byte[length];
        Array.Copy(data, i, content, 0, length);
        i += length;
        return content;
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
