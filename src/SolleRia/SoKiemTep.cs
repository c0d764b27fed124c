/*
 * Keeps a per-machine checklist of Dong records as JSON that is AES-CBC encrypted and HMAC-SHA256
 * signed, with keys derived from maMay. Doc reads and verifies a file and returns an empty
 * checklist on any problem. Ghi serializes, encrypts with a fresh IV and replaces the file through
 * a temporary copy. A file written under one maMay fails verification under another.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia;

public sealed class SoKiemTep
{
    private static readonly byte[] DauTep = { 76, 67, 83, 75, 1 };

    [JsonPropertyName("m")]
    public Dictionary<string, Dong> Muc { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("v")]
    public int ViTriSoat { get; set; }

    private static void TaoKhoa(string maMay, out byte[] khoaMa, out byte[] khoaKy)
    {
        // Hashes the machine id once, then derives two separate 32-byte keys with distinct HMAC
        // labels: one for AES-256 and one for the signature.
        byte[] goc = SHA256.HashData(Encoding.UTF8.GetBytes(Localization.Strings.HL() + maMay));
        khoaMa = HMACSHA256.HashData(goc, Encoding.ASCII.GetBytes(Localization.Strings.Hl()));
        khoaKy = HMACSHA256.HashData(goc, Encoding.ASCII.GetBytes(Localization.Strings.HM()));
    }

    internal static byte[] Encrypt(byte[] du, string maMay)
    {
        TaoKhoa(maMay, out byte[] khoaMa, out byte[] khoaKy);
        using var aes = Aes.Create();
        aes.Key = khoaMa;
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] ma = aes.EncryptCbc(du, iv, PaddingMode.PKCS7);
        // The layout is the 5-byte header, a 16-byte IV, the ciphertext, then a 32-byte HMAC over
        // everything before it. A 20-byte payload pads to 32, giving 5+16+32+32 = 85 bytes.
        byte[] kq = new byte[DauTep.Length + 16 + ma.Length + 32];
        DauTep.CopyTo(kq, 0);
        iv.CopyTo(kq, DauTep.Length);
        ma.CopyTo(kq, DauTep.Length + 16);
        HMACSHA256.HashData(khoaKy, kq.AsSpan(0, kq.Length - 32)).CopyTo(kq, kq.Length - 32);
        return kq;
    }

    internal static byte[]? Decrypt(byte[]? du, string maMay)
    {
        // 69 bytes is the smallest valid file, since PKCS7 always adds at least one 16-byte block.
        if (du == null || du.Length < DauTep.Length + 16 + 16 + 32
            || !du.AsSpan(0, DauTep.Length).SequenceEqual(DauTep))
            return null;
        TaoKhoa(maMay, out byte[] khoaMa, out byte[] khoaKy);
        // The signature is checked in fixed time before any decryption. A mismatch gives null, as
        // bad padding does.
        if (!CryptographicOperations.FixedTimeEquals(
                HMACSHA256.HashData(khoaKy, du.AsSpan(0, du.Length - 32)),
                du.AsSpan(du.Length - 32)))
            return null;
        using var aes = Aes.Create();
        aes.Key = khoaMa;
        try
        {
            return aes.DecryptCbc(
                du.AsSpan(DauTep.Length + 16, du.Length - DauTep.Length - 16 - 32),
                du.AsSpan(DauTep.Length, 16),
                PaddingMode.PKCS7);
        }
        catch (CryptographicException) { return null; }
    }

    public static SoKiemTep Doc(string tep, string maMay)
    {
        try
        {
            if (!File.Exists(tep)) return new SoKiemTep();
            byte[]? du = Decrypt(File.ReadAllBytes(tep), maMay);
            SoKiemTep? so = du == null ? null : JsonSerializer.Deserialize<SoKiemTep>(du);
            if (so == null) return new SoKiemTep();
            // Rebuilt so that lookups ignore case whatever dictionary the deserializer produced,
            // with null entries dropped.
            so.Muc = (so.Muc ?? new Dictionary<string, Dong>()).Where(p => p.Value != null)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            return so;
        }
        catch (Exception) { return new SoKiemTep(); }
    }

    public void Ghi(string tep, string maMay)
    {
        byte[] du = Encrypt(JsonSerializer.SerializeToUtf8Bytes(this), maMay);
        Directory.CreateDirectory(Path.GetDirectoryName(tep)!);
        // Writing to a temporary file and then moving it over the target keeps a partial write
        // from replacing a good file. Unlike Doc, errors here propagate.
        string tam = tep + Localization.Strings.Hm();
        File.WriteAllBytes(tam, du);
        File.Move(tam, tep, true);
    }

    public sealed class Dong
    {
        [JsonPropertyName("k")]
        public long Kich { get; set; }

        [JsonPropertyName("g")]
        public long Gio { get; set; }

        [JsonPropertyName("s")]
        public string? Sha { get; set; }
    }
}
