/*
 * Builds the version label shown to users. It uses the trimmed release name with any leading v
 * letters removed, and falls back to the number in invariant culture when no name is left.
 */
namespace SolleRia
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Chuỗi hiển thị của số bản: bỏ tiền tố v; thiếu tên => số bản.
    /// </summary>
    public static class BoardNumbering
    {
        public static string Hien(string tenBan, int phienBan)
        {
            // TrimStart strips every leading v or V. For example, " v1.2 " becomes "1.2", and "vv"
            // becomes "", which then falls back to the number.
            var ten = (tenBan ?? "").Trim().TrimStart('v', 'V');
            return ten.Length > 0 ? ten : phienBan.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The manifest name is used only when its PhienBan equals ban. Otherwise the first history
        /// entry with that number supplies the name. With no match at all, ban 7 shows as "7".
        /// </summary>
        public static string Cua(int ban, ReleaseManifest bv, LichSuBanVa ls)
            => Hien(bv != null && bv.PhienBan == ban ? bv.TenBan
                    : ls?.Ban?.FirstOrDefault(b => b.PhienBan == ban)?.TenBan,
                ban);
    }
}
