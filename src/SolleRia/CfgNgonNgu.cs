/*
 * Works out which language is installed by hashing the text table file and looking the digest up,
 * first in the manifest's per-language hashes and then in the hash list remembered in the install
 * state. NhoBang merges the manifest hashes into that remembered list, so a table that drops out
 * of the manifest can still be recognised later. TiengTrenDia hashes the file on disk and resolves
 * it through TiengCuaBang. WriteElementFile writes the start option that NoiDung builds.
 * SignatureWindowException holds the signing time, expiry time and local clock, and turns them
 * into a player message that blames the clock when it looks skewed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SolleRia
{
    public static class CfgNgonNgu
    {
        public const string BangChu = "element/data/chu-theo-ma.data";
        /// <summary>
        /// Only the entries carried over from the state are capped; every manifest entry is added
        /// before the check, so the merged list can hold more than this.
        /// </summary>
        public const int MaxEntries = 24;

        public static string NoiDung(string nn)
            => "-DRIGHT_TEXT_LANG \"" + ReleaseManifest.ChuanNn(nn) + "\"";

        public static bool NhoBang(ReleaseManifest bv, TrangThaiCai tt)
        {
            if (bv == null || tt == null) return false;
            var all = bv.ShaTheoTieng(BangChu);
            if (all.Count == 0) return false;
            var han = (tt.BangChu ?? new List<TrangThaiCai.BangChuDaBiet>())
                .Where(b => b != null && !string.IsNullOrEmpty(b.Sha256)).ToList();
            var merged = new List<TrangThaiCai.BangChuDaBiet>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Manifest entries come first and duplicates are dropped by hash, ignoring case; if
            // two languages share one hash, the first one seen keeps it.
            foreach (var kv in all)
                if (seen.Add(kv.Value)) merged.Add(new TrangThaiCai.BangChuDaBiet { NgonNgu = kv.Key, Sha256 = kv.Value });
            foreach (var b in han)
            {
                if (merged.Count >= MaxEntries) break;
                if (seen.Add(b.Sha256))
                    merged.Add(new TrangThaiCai.BangChuDaBiet { NgonNgu = ReleaseManifest.ChuanNn(b.NgonNgu), Sha256 = b.Sha256.ToLowerInvariant() });
            }
            // The comparison is by position and ordinal, so a reorder or a different case in a
            // stored language or hash counts as a change and the list is replaced.
            bool doi = tt.BangChu == null || merged.Count != tt.BangChu.Count
                || merged.Where((b, i) => tt.BangChu[i] == null
                    || b.NgonNgu != tt.BangChu[i].NgonNgu || b.Sha256 != tt.BangChu[i].Sha256).Any();
            if (doi) tt.BangChu = merged;
            return doi;
        }
        public static string TiengCuaBang(string sha, ReleaseManifest bv, TrangThaiCai tt)
        {
            // A null hash, for example from a failed read, resolves to no language.
            if (string.IsNullOrEmpty(sha)) return null;
            if (bv != null)
                foreach (var kv in bv.ShaTheoTieng(BangChu))
                    if (string.Equals(kv.Value, sha, StringComparison.OrdinalIgnoreCase)) return kv.Key;
            var c = (tt?.BangChu)?.FirstOrDefault(b => b != null
                && string.Equals(b.Sha256, sha, StringComparison.OrdinalIgnoreCase));
            return c == null ? null : ReleaseManifest.ChuanNn(c.NgonNgu);
        }

        public static string TiengTrenDia(ThuMucGame goc, ReleaseManifest bv, TrangThaiCai tt)
        {
            bool dangDoi = tt?.NgonNguDangDoi != null;
            string ngonNguCu = ReleaseManifest.ChuanNn(tt?.NgonNguDuLieu);
            string p = goc?.DuongTep(CfgNgonNgu.BangChu);
            // With no table file, a pending switch returns the marker text instead of the old
            // language.
            if (p == null || !File.Exists(p)) return dangDoi ? "[Đang đổi ngôn ngữ]" : ngonNguCu;
            string ShaTrenDia() {
                try
                {
                    // The share flags let the hash be read while another process still writes or
                    // deletes the file; a failure here gives null.
                    using (var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var sha = SHA256.Create())
                            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
            }
            string tieng = TiengCuaBang(ShaTrenDia(), bv, tt);
            if (tieng != null) return tieng;
            // An unknown hash during a pending switch gives null rather than the stale stored
            // language.
            return dangDoi ? null : ngonNguCu;
        }
        public static bool WriteElementFile(ThuMucGame goc, string nn)
        {
            try
            {
                string p = Path.Combine(goc.Element, "right-text-lang.txt");
                string nd = NoiDung(nn);
                // An identical file is left untouched, which avoids needless writes.
                if (File.Exists(p) && string.Equals(File.ReadAllText(p), nd, StringComparison.Ordinal))
                    return true;
                // UTF-8 is written without a BOM, so the file starts directly with the option
                // text.
                File.WriteAllText(p, nd, new UTF8Encoding(false));
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            { return false; }
        }
    }
    public sealed class SignatureWindowException : Exception
    {
        public readonly long CapLuc, ExpiresAt, LocalClock;
        public readonly bool DongHoCham;
        public DateTimeOffset? ServerTime { get; internal set; }

        /// <summary>
        /// The signing time counts as "in the future" only past 300 seconds of slack; for example
        /// capLuc 1000 and gioMay 600 give 1000 &gt; 900, so the slow-clock message is used.
        /// </summary>
        public SignatureWindowException(long capLuc, long hetHan, long gioMay) :
            base(capLuc > gioMay + 300
                ? NgonNgu.Translate("Đồng hồ máy bạn đang chậm.")
                : NgonNgu.Translate("Chữ ký lỡ hạn rồi."))
        {
            CapLuc = capLuc;
            ExpiresAt = hetHan;
            LocalClock = gioMay;
            DongHoCham = capLuc > gioMay + 300;
        }

        public static SignatureWindowException Find(Exception ex)
        {
            // Walks the InnerException chain, so the error is found even when it is wrapped.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is SignatureWindowException l) return l;
            return null;
        }

        /// <summary>
        /// A positive value means the local clock is ahead of the server's clock.
        /// </summary>
        public long? LechGio => ServerTime.HasValue
            ? LocalClock - ServerTime.Value.ToUnixTimeSeconds() : (long?)null;

        /// <summary>
        /// A skew of more than 600 seconds either way counts as a clock problem, even when the
        /// signature was not in the future.
        /// </summary>
        public bool DoDongHoMay => DongHoCham
            || (LechGio.HasValue && Math.Abs(LechGio.Value) > 600);

        public string CauNguoiChoi(string tenMayChu)
        {
            Func<long, string> hienGio = epoch =>
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime();
                return dt.ToString("dd/MM/yyyy HH:mm");
            };
            if (DoDongHoMay)
                return !ServerTime.HasValue
                    ? NgonNgu.Translate("Chữ ký lỡ hạn — đồng hồ máy chơi có thể chậm. Máy này: {0}.", hienGio(LocalClock))
                    : NgonNgu.Translate("Chữ ký lỡ hạn — đồng hồ máy chơi đang lệch. Máy này: {0}, máy chủ: {1}.",
                        hienGio(LocalClock), hienGio(ServerTime.Value.ToUnixTimeSeconds()));
            // A null server name becomes empty text, and the expiry time is shown as local time.
            return NgonNgu.Translate("Chữ ký lỡ hạn — xin thử lại. Máy {0}: {1}.", tenMayChu ?? "", hienGio(ExpiresAt));
        }
    }
}
