/*
 * Holds the launcher's persisted install state and its JSON round trip. Client version, client
 * name, engine, interface and required version are stored per machine code in BanTheoMay, while
 * the flat properties hold the active machine's copy. DungMay loads that copy, and Luu writes it
 * back before serializing. Release counters live in SoKyTheoMay, keyed by machine plus manifest
 * folder, with SoKyPhatHanh as a global fallback. Doc never throws, so a missing or broken file
 * behaves like a fresh state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia
{
    public sealed class TrangThaiCai
    {
        [JsonIgnore] public string Tep;

        [JsonPropertyName("so_ky_phat_hanh")] public long SoKyPhatHanh { get; set; }

        [JsonPropertyName("phien_ban_client")] public int PhienBanClient { get; set; }

        [JsonPropertyName("ten_ban_client")]
        public string TenBanClient { get; set; }

        [JsonPropertyName("dong_co")] public int DongCo { get; set; }
        [JsonPropertyName("giao_dien")] public int GiaoDien { get; set; }
        [JsonPropertyName("may_chu")] public string MayChu { get; set; }

        [JsonPropertyName("may_dang_chon")] public string MayDangChon { get; set; }

        [JsonPropertyName("ban_bat_buoc")] public int BanBatBuoc { get; set; }

        [JsonPropertyName("ma_may")] public string MaMay { get; set; }

        [JsonPropertyName("ma_ngan")] public string MaNgan { get; set; }

        [JsonPropertyName("da_hoi_loi_tat")] public bool DaHoiLoiTat { get; set; }

        [JsonPropertyName("dong_co_thu")] public int DongCoThu { get; set; }
        [JsonPropertyName("dong_co_thu_ban")] public int DongCoThuBan { get; set; }

        [JsonPropertyName("ngon_ngu")] public string NgonNgu { get; set; }

        [JsonPropertyName("ngon_ngu_du_lieu")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NgonNguDuLieu { get; set; }

        [JsonPropertyName("ngon_ngu_dang_doi")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NgonNguDangDoi { get; set; }

        [JsonPropertyName("bang_chu")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<BangChuDaBiet> BangChu { get; set; }

        // Phiên bản client, động cơ, giao diện và bản bắt buộc tách theo từng máy.
        [JsonPropertyName("ban_theo_may")]
        public Dictionary<string, BanCuaMay> BanTheoMay { get; set; } = new Dictionary<string, BanCuaMay>();

        [JsonPropertyName("may_cua_tep")]
        public string MayCuaTep { get; set; }

        /// <summary>
        /// Null until the first DungMay call. While it is null, ChupMayDung does nothing, so the
        /// flat values are not copied into BanTheoMay.
        /// </summary>
        [JsonIgnore] public string MayDung { get; private set; }

        // Chuyển sang máy khác: cất bộ giá trị của máy đang dùng rồi nạp bộ của máy mới.
        public void DungMay(string ma)
        {
            ma = ma ?? "";
            if (MayDung != null) ChupMayDung();
            MayDung = ma;
            if (BanTheoMay == null) BanTheoMay = new Dictionary<string, BanCuaMay>();
            // Migrates a file that has only flat values. If any of the four ints is nonzero, they
            // move under one machine, and MayCuaTep defaults to that machine. The machine is the
            // part before '|' of the only release-counter key, else MayDangChon, else the machine
            // being selected.
            if (BanTheoMay.Count == 0 && (PhienBanClient | DongCo | GiaoDien | BanBatBuoc) != 0)
            {
                string mayMe = SoKyTheoMay != null && SoKyTheoMay.Count == 1
                    ? SoKyTheoMay.Keys.First().Split('|')[0]
                    : (string.IsNullOrEmpty(MayDangChon) ? ma : MayDangChon);
                BanTheoMay[mayMe] = new BanCuaMay { PhienBanClient = PhienBanClient, TenBanClient = TenBanClient,
                    DongCo = DongCo, GiaoDien = GiaoDien, BanBatBuoc = BanBatBuoc };
                if (MayCuaTep == null) MayCuaTep = mayMe;
            }
            BanCuaMay theMay;
            if (!BanTheoMay.TryGetValue(ma, out theMay)) theMay = new BanCuaMay();
            PhienBanClient = theMay.PhienBanClient; TenBanClient = theMay.TenBanClient;
            DongCo = theMay.DongCo; GiaoDien = theMay.GiaoDien; BanBatBuoc = theMay.BanBatBuoc;
            // Engine, interface and required version still load, but when MayCuaTep names another
            // machine the client version and name are reset to 0 and null.
            if (MayCuaTep != null && MayCuaTep != ma) { PhienBanClient = 0; TenBanClient = null; }
        }

        void ChupMayDung()
        {
            if (MayDung == null) return;
            if (BanTheoMay == null) BanTheoMay = new Dictionary<string, BanCuaMay>();
            BanTheoMay[MayDung] = new BanCuaMay { PhienBanClient = PhienBanClient, TenBanClient = TenBanClient,
                DongCo = DongCo, GiaoDien = GiaoDien, BanBatBuoc = BanBatBuoc };
        }

        [JsonPropertyName("so_ky_theo_may")]
        public Dictionary<string, long> SoKyTheoMay { get; set; } = new Dictionary<string, long>();

        public static string KhoaMocKy(string ma, Uri manifest)
        {
            ma = ma ?? "";
            if (manifest == null) return ma;
            string path = manifest.AbsolutePath ?? "/";
            int cuoi = path.LastIndexOf('/');
            path = cuoi <= 0 ? "" : path.Substring(0, cuoi);
            path = path.TrimEnd('/');
            return ma + "|" + (path.Length == 0 ? "/" : path).ToLowerInvariant();
        }

        // macDinh: máy chưa có khóa nào thì nhận số kỳ toàn cục.
        public long MocKy(string khoa, string ma, bool macDinh)
        {
            khoa = khoa ?? "";
            ma = ma ?? "";
            if (SoKyTheoMay != null)
            {
                // The lookup order matters. An exact key wins, clamped at 0. Any other key for the
                // same machine means this manifest folder has no counter yet, so the result is 0.
                // Only then is a bare machine key used, and last the unclamped SoKyPhatHanh if
                // macDinh is set.
                long so;
                if (SoKyTheoMay.TryGetValue(khoa, out so)) return Math.Max(so, 0);
                string miCung = ma + "|";
                if (SoKyTheoMay.Keys.Any(k => k.StartsWith(miCung, StringComparison.Ordinal))) return 0;
                if (SoKyTheoMay.TryGetValue(ma, out so)) return Math.Max(so, 0);
            }
            return macDinh ? SoKyPhatHanh : 0;
        }

        public void DatMocKy(string khoa, string ma, long n)
        {
            khoa = khoa ?? "";
            ma = ma ?? "";
            if (SoKyTheoMay == null) SoKyTheoMay = new Dictionary<string, long>();
            SoKyTheoMay[khoa] = n;
            // Drops the bare machine key once a scoped key is stored, so MocKy stops falling back
            // to it.
            if (ma != khoa) SoKyTheoMay.Remove(ma);
            // The global counter only rises, and only while exactly one key is stored.
            if (n > SoKyPhatHanh && SoKyTheoMay.Count == 1) SoKyPhatHanh = n;
        }

        // Trả khoá máy vừa gán.
        public string GanMocKy(System.Net.Http.HttpClient http, string ma, Uri manifestDau, bool macDinh)
        {
            string khoa = KhoaMocKy(ma, manifestDau);
            // The callback stores its value under the same key and saves the whole state through
            // Luu.
            ChuKyPhatHanh.GanMoc(http, MocKy(khoa, ma, macDinh), n => { DatMocKy(khoa, ma, n); Luu(); });
            return khoa;
        }

        [JsonPropertyName("tai_khoan")]
        public string TaiKhoan { get; set; }

        [JsonPropertyName("cap_nhat_luc")]
        public string CapNhatLuc { get; set; }

        public void DaCaiClient(int phienBan, string tenBan = null)
        {
            // The name changes when the version changes or a non-blank name is given. A new
            // version with no name clears it, while a blank name for the same version keeps it.
            if (phienBan != PhienBanClient || !string.IsNullOrWhiteSpace(tenBan))
                TenBanClient = string.IsNullOrWhiteSpace(tenBan) ? null : tenBan.Trim();
            PhienBanClient = phienBan;
            if (MayDung != null) MayCuaTep = MayDung;
        }

        public bool NhoTenBan(string tenBan)
        {
            // Acts only for an installed client (version above 0) and a trimmed name that differs.
            // The return value says whether the name changed.
            if (PhienBanClient <= 0 || string.IsNullOrWhiteSpace(tenBan) || tenBan.Trim() == TenBanClient) return false;
            TenBanClient = tenBan.Trim();
            return true;
        }

        // Đọc-giạt: lỗi JSON/quyền ⇒ coi như chưa cài gì (không chặn chạy launcher).
        public static TrangThaiCai Doc(string tep)
        {
            TrangThaiCai tt = null;
            // Any error, including bad JSON or a denied read, is swallowed and yields a default
            // state. Tep is set either way, so Luu writes back to the same file.
            try { if (File.Exists(tep)) tt = JsonSerializer.Deserialize<TrangThaiCai>(File.ReadAllBytes(tep), KenhVa.JsonOptions); } catch (Exception) { }
            tt = tt ?? new TrangThaiCai();
            tt.Tep = tep;
            return tt;
        }

        public void Luu()
        {
            // The snapshot runs first so the active machine's flat values reach BanTheoMay before
            // serializing.
            ChupMayDung();
            Directory.CreateDirectory(Path.GetDirectoryName(Tep));
            byte[] nhap = JsonSerializer.SerializeToUtf8Bytes(this, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // Writing to a .nhap file and then moving it over Tep leaves the old state file intact
            // if the write fails.
            string tam = Tep + ".nhap";
            File.WriteAllBytes(tam, nhap); // UTF-8 không BOM (JsonSerializer viết thẳng)
            File.Move(tam, Tep, true);
        }

        public sealed class BangChuDaBiet
        {
            [JsonPropertyName("nn")] public string NgonNgu { get; set; }
            [JsonPropertyName("sha256")] public string Sha256 { get; set; }
        }

        // Bản tách máy của một máy.
        public sealed class BanCuaMay
        {
            [JsonPropertyName("phien_ban_client")] public int PhienBanClient { get; set; }
            [JsonPropertyName("ten_ban_client")] public string TenBanClient { get; set; }
            [JsonPropertyName("dong_co")] public int DongCo { get; set; }
            [JsonPropertyName("giao_dien")] public int GiaoDien { get; set; }
            [JsonPropertyName("ban_bat_buoc")] public int BanBatBuoc { get; set; }
        }
    }
}
