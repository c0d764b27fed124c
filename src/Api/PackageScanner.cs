/*
 * Reports package-list entries whose file is absent or fails a content check. FindMissingEntries
 * reads the list in the game's Element folder and keeps the lines that start with a localized
 * prefix. It takes the name between index 4 and the first '|', and maps it to a path by its
 * suffix. LaGoiHopLe rejects files whose first four bytes equal fixed marker values. It then
 * samples up to eight 64 KiB windows and requires even the lowest Shannon entropy among them to
 * reach the threshold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolleRia;

namespace Api;

/// <summary>
/// Dò danh sách gói của thư mục game, tìm mục bị thiếu hoặc trông như chưa được đóng gói.
/// </summary>
internal static class PackageScanner
{
    private const uint MaDauLo = 1305093103u;
    /// <summary>
    /// The threshold is in bits per byte out of a maximum of 8; a sample in which all 256 byte
    /// values are equally frequent scores exactly 8.
    /// </summary>
    private const double EntropyToiThieu = 7d;

    internal static List<string> FindMissingEntries(ThuMucGame thuMuc)
    {
        var thieu = new List<string>();
        string danhSach = Path.Combine(thuMuc.Element, Localization.Strings.H());
        // A missing list file, like a read failure just below, gives an empty result rather than
        // an error.
        if (!File.Exists(danhSach)) return thieu;
        string[] dongs;
        try { dongs = File.ReadAllLines(danhSach); }
        catch (Exception) { return thieu; }
        foreach (string dongGoc in dongs)
        {
            string dong = dongGoc.Trim();
            if (!dong.StartsWith(Localization.Strings.en(), StringComparison.Ordinal)) continue;
            int vach = dong.IndexOf('|');
            // The name runs from index 4 to the first '|', or to the end of the line if there is
            // none, and is then trimmed.
            string ten = (vach < 0 ? dong.Substring(4) : dong.Substring(4, vach - 4)).Trim();
            if (ten.Length == 0) continue;
            string duongDan = BuildEntryPath(thuMuc, ten);
            // File.Exists is checked first, so LaGoiHopLe only opens files that exist.
            if (!File.Exists(duongDan) || !LaGoiHopLe(duongDan)) thieu.Add(ten);
        }
        return thieu;
    }

    internal static string BuildEntryPath(ThuMucGame thuMuc, string ten)
    {
        // Names ending in one suffix sit in the Element root, names ending in another sit in a
        // subfolder, and everything else goes under "data".
        if (ten.EndsWith(Localization.Strings.Eu(), StringComparison.OrdinalIgnoreCase))
            return Path.Combine(thuMuc.Element, ten);
        if (ten.EndsWith(Localization.Strings.hP(), StringComparison.OrdinalIgnoreCase))
            return Path.Combine(thuMuc.Element, Localization.Strings.hp(), ten);
        return Path.Combine(thuMuc.Element, "data", ten);
    }

    /// <summary>
    /// Tệp có dấu đầu dạng thô bị coi là hỏng; ngoài ra tệp hợp lệ khi entropy thấp nhất
    /// của các mẫu đạt ngưỡng. Không đọc được thì coi là hợp lệ.
    /// </summary>
    private static bool LaGoiHopLe(string duongDan)
    {
        try
        {
            using FileStream fs = File.OpenRead(duongDan);
            byte[] dau = new byte[4];
            // Files shorter than four bytes skip the marker checks and go straight to sampling.
            if (fs.Read(dau, 0, 4) == 4)
            {
                // BitConverter reads the bytes in the machine's byte order.
                uint ma = BitConverter.ToUInt32(dau, 0);
                if (ma == MaDauLo) return false;
                // These extra marker values apply only to names ending in the hP suffix.
                if (duongDan.EndsWith(Localization.Strings.hP(), StringComparison.OrdinalIgnoreCase)
                    && (ma == 256u || ma == 1330926671u || ma == 1717793908u))
                    return false;
            }
            // The read position after the header does not matter, because EntropyThapNhat seeks
            // before each sample.
            return EntropyThapNhat(fs) >= EntropyToiThieu;
        }
        catch (Exception)
        {
            // Any I/O error counts as valid, so unreadable files are never reported as missing.
            return true;
        }
    }

    private static double EntropyThapNhat(FileStream fs, int coMau = 65536, int soMau = 8)
    {
        long dai = fs.Length;
        // An empty file scores 0 and so fails the threshold.
        if (dai <= 0) return 0d;
        double thapNhat = 8d;
        byte[] dem = new byte[coMau];
        int[] tanSo = new int[256];
        for (int i = 0; i < soMau; i++)
        {
            // Offsets are evenly spaced from 0 to dai - coMau: for a 1,000,000-byte file, the step
            // is about 133,495 and the last sample starts at 934,464.
            long viTri = soMau <= 1 ? 0L : (long)((double)i / (soMau - 1) * Math.Max(0L, dai - coMau));
            fs.Seek(viTri, SeekOrigin.Begin);
            // The read is clamped to the bytes remaining, and a single Read may return fewer, so
            // only daDoc bytes are counted.
            int daDoc = fs.Read(dem, 0, (int)Math.Min(coMau, dai - viTri));
            if (daDoc <= 0) continue;
            Array.Clear(tanSo, 0, tanSo.Length);
            for (int k = 0; k < daDoc; k++) tanSo[dem[k]]++;
            double entropy = 0d;
            foreach (int n in tanSo)
            {
                if (n == 0) continue;
                double p = (double)n / daDoc;
                // This is Shannon entropy in bits, summed over byte values that occur.
                entropy -= p * Math.Log(p, 2d);
            }
            if (entropy < thapNhat) thapNhat = entropy;
            // When the file fits in one window, the first sample covers all of it, so the
            // remaining passes are skipped.
            if (dai <= coMau) break;
        }
        return thapNhat;
    }
}
