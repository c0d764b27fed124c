/*
 * Holds the launcher's progress state, update results and its record of already-applied packages.
 * TienDo carries byte counters and item counters, and its percentages use bytes first and fall
 * back to item counts. GoiDaVa keeps a JSON map from a game-relative, lowercased package path to
 * that package's SHA-256 and size. Ghi re-reads the map, replaces one entry and writes the whole
 * map back through Game.GhiTam. Read and write failures are swallowed so applying updates carries
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
#nullable enable
namespace SolleRia
{
    #region tientrinh
    public sealed class TienDo
    {
        public string Viec;                 // dong chinh dang lam
        public string Muc;                  // dong phu: tep / ban sua
        public long TongByte, DaByte;       // theo byte (manh tai)
        public int TongMuc, XongMuc;        // theo so muc (dot ap / buoc khoi dong)
        public double TocDo;
        public long TongPhu, DaPhu;         // thanh PHU: theo DUNG LUONG TO HON
        public bool LaTai;                  // true: dang tai; false: dang ap
        /// <summary>
        /// Example: TongByte=200 and DaByte=50 give 0.25; with TongByte=0, TongMuc=4 and XongMuc=1
        /// the result is also 0.25; with both totals zero it is 0. Only the byte branch is capped
        /// at 1.
        /// </summary>
        public double PhanTram => TongByte > 0 ? Math.Min(1, (double)DaByte / TongByte)
                                              : (TongMuc > 0 ? (double)XongMuc / TongMuc : 0);
        // Phan tram cho THANH PHU: theo dung luong lon hon
        public double PhanTramPhu => TongPhu > 0 ? Math.Min(1, (double)DaPhu / TongPhu)
                                                : (TongMuc > 0 ? (double)XongMuc / TongMuc : 0);
        /// <summary>
        /// Clamped so a DaByte above TongByte reports 0 rather than a negative count.
        /// </summary>
        public long ConLai => Math.Max(0, TongByte - DaByte);
    }
    #endregion

    #region capnhat
    /// <summary>Ket qua cap nhat.</summary>
    public sealed class KetQuaCapNhat
    {
        public int DaAp, DungSan, DaTai, DaXoa;
        public long ByteTai;                                 // byte da phai tai that (mang)
        public readonly List<string> Loi = new();            // muc KHONG xong + vi sao
        public readonly List<MucTai> DaDung = new();
        /// <summary>
        /// Depends only on Loi, not on the counters, so a run that applied nothing but logged no
        /// errors still counts as done.
        /// </summary>
        public bool Xong => Loi.Count == 0;
    }
    #endregion

    #region capnhat-goi
    /// <summary>Ghi nho cac goi (pck) da ap de lan sau KHONG ap lai khi khong doi.</summary>
    public static class GoiDaVa
    {
        public static string Tep(ThuMucGame g) => System.IO.Path.Combine(g.DuLieu, Localization.Strings.Et());

        public static Dictionary<string, Muc> Doc(ThuMucGame g)
        {
            try
            {
                string tep = Tep(g);
                // The deserialized map is copied into a case-insensitive dictionary so that
                // lookups ignore path casing. A missing or unreadable file yields an empty map, so
                // every package looks unapplied.
                if (System.IO.File.Exists(tep))
                    return new Dictionary<string, Muc>(
                        JsonSerializer.Deserialize<Dictionary<string, Muc>>(System.IO.File.ReadAllBytes(tep),
                            KenhVa.JsonOptions) ?? new(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { /* hong -> bo qua, ap that thong */ }
            return new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Tep co phai goi can nho khong + khoa dang "ban_do/ten" (//, chu thuong).</summary>
        public static string? Khoa(ThuMucGame g, string tep)
        {
            string day = System.IO.Path.GetFullPath(tep);
            // Files outside Goc get no key and are not remembered.
            if (!day.StartsWith(g.Goc + Localization.Strings.O(), StringComparison.OrdinalIgnoreCase)) return null;
            // The key is the part after Goc and one separator character, with forward slashes and
            // in lower case.
            return day.Substring(g.Goc.Length + 1).Replace('\\', '/').ToLowerInvariant();
        }

        public static void Ghi(ThuMucGame g, string pck)        // ghi xong 1 goi
        {
            try
            {
                string? khoa = Khoa(g, pck);
                // Nothing is recorded when the path has no key or the package file is absent.
                if (khoa == null || !System.IO.File.Exists(pck)) return;
                // The map is re-read before each write so entries from earlier packages are kept.
                var ds = Doc(g);
                ds[khoa] = new Muc { Sha256 = TuCapNhat.ShaTep(pck), KichThuoc = new FileInfo(pck).Length };
                Game.GhiTam(Tep(g), JsonSerializer.SerializeToUtf8Bytes(ds, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { /* ghi nho loi thi thoi, khong lam hong viec ap */ }
        }

        public sealed class Muc
        {
            [System.Text.Json.Serialization.JsonPropertyName("sha256")]
            public string Sha256 { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("kich_thuoc")]
            public long KichThuoc { get; set; }
        }
    }
    #endregion

    #region baove
    /// <summary>Game dang giu tep mo.</summary>
    public sealed class GameDangMoException : Exception
    {
        public GameDangMoException() : base(NgonNgu.Translate(Localization.Strings.EU())) { }
    }
    #endregion

}
