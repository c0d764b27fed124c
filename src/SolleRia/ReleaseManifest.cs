/*
 * Describes one release for the launcher and keeps two lists of download entries: plain files in
 * Tep and compressed packages in TepNen, split apart as soon as JSON deserialization finishes.
 * ApDungNgonNgu saves the deserialized lists once, then rebuilds both from those saved lists by
 * overlaying the chosen language pack through Ghep. MucDoiNgonNgu and ShaTheoTieng read the pack
 * that was last applied (NgonNguDuLieu) and the saved base list, so their results depend on
 * whether ApDungNgonNgu has run. Every path comparison uses NormalizePath and ignores case. DayDu
 * applies the same compressed-entry split to its own file list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

using Strings = Localization.Strings;

namespace SolleRia
{
    public sealed class LienKet
    {
        [JsonPropertyName("dang_ky")]     public string DangKy    { get; set; }
        [JsonPropertyName("thong_bao")]   public string ThongBao  { get; set; }
        [JsonPropertyName("api_qua")]     public string ApiQua    { get; set; }
        [JsonPropertyName("huong_dan")]   public string HuongDan  { get; set; }
        [JsonPropertyName("ghi_chu_ban")] public string GhiChuBan { get; set; }
    }

    /// <summary>
    /// After deserialization Tep holds only plain entries and TepNen holds the compressed ones.
    /// </summary>
    public sealed class ReleaseManifest : IJsonOnDeserialized
    {
        /// <summary>
        /// These three values are never read from or written to JSON, so the code that uses the
        /// manifest has to fill them in.
        /// </summary>
        [JsonIgnore] public long SoKy  { get; set; }
        [JsonIgnore] public string BoCaiSha { get; set; }
        [JsonIgnore] public byte[] BangChung    { get; set; }

        [JsonPropertyName("loai")]                  public string Loai             { get; set; }
        [JsonPropertyName("phien_ban_dinh_dang")] public int PhienBanDinhDang { get; set; }
        [JsonPropertyName("phien_ban")]             public int PhienBan            { get; set; }
        [JsonPropertyName("ten_ban")]               public string TenBan           { get; set; }
        [JsonPropertyName("phat_hanh_luc")]     public string PhatHanhLuc  { get; set; }
        [JsonPropertyName("ghi_chu")]               public string GhiChu           { get; set; }
        [JsonPropertyName("ghi_chu_nn")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                            public Dictionary<string, string> GhiChuNn { get; set; }
        [JsonIgnore] public Dictionary<string, string> GhiChuTrucTiep { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Computed on every read by GhiChuMayChu.Chon from the direct notes, the default note and
        /// the per-language notes, so it reflects later changes to any of them.
        /// </summary>
        [JsonIgnore] public string GhiChuHien => GhiChuMayChu.Chon(GhiChuTrucTiep, GhiChu, GhiChuNn);
        [JsonPropertyName("ban_bat_buoc_moi_nhat")] public int BanBatBuocMoiNhat { get; set; }
        [JsonPropertyName("trang_thai")] public string TrangThai { get; set; }
        [JsonPropertyName("lich_su")] public string LichSu { get; set; }
        [JsonPropertyName("launcher")] public PhanLauncher Launcher { get; set; }
        [JsonPropertyName("may_chu")]  public PhanMayChu  MayChu  { get; set; }
        [JsonPropertyName("lien_ket")]    public LienKet LienKet    { get; set; }
        [JsonPropertyName("bo_cai")]           public string BoCai                { get; set; }
        [JsonPropertyName("su_kien")]         public string SuKien            { get; set; }
        [JsonPropertyName("tep")]                 public List<MucTai> Tep { get; set; } = new();
        [JsonPropertyName("xoa")]          public List<MucXoa> Xoa { get; set; } = new();
        [JsonIgnore] public List<MucTai> TepNen { get; } = new List<MucTai>();

        /// <summary>
        /// Copy of TepNen taken on the first ApDungNgonNgu call and used as the base for every
        /// later language overlay.
        /// </summary>
        [JsonIgnore] List<MucTai> tepNenGoc;

        /// <summary>
        /// Runs after System.Text.Json has filled every property, so Tep is complete before the
        /// compressed entries are moved out of it.
        /// </summary>
        void IJsonOnDeserialized.OnDeserialized() { TepNen.AddRange(TakeCompressedFiles(Tep)); }

        /// <summary>Tách các mục nén khỏi danh sách và trả về chúng.</summary>
        internal static List<MucTai> TakeCompressedFiles(List<MucTai> ds)
        {
            // Entries with LaPck set are never taken, even if their path ends with the compressed
            // suffix, and a null path is compared as Strings.C().
            var tepNen = (ds ?? new()).Where(x => !x.LaPck && (x.DuongDan ?? Strings.C()).EndsWith(Strings.Eq(), StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var m in tepNen) ds.Remove(m);
            return tepNen;
        }
        [JsonPropertyName("ngon_ngu")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                            public Dictionary<string, GoiNgonNguVa> GoiNgonNgu            { get; set; }
        [JsonIgnore] public List<MucTai> TepGoc { get; private set; }
        /// <summary>Mã ngôn ngữ Tep đang mặc vào.</summary>
        [JsonIgnore] public string NgonNguDuLieu { get; private set; } = Strings.BF();

        public const string NgonNguGoc = "vi";

        public const string TepCfgNgonNgu = "ngon-ngu.cfg";

        public static string ChuanNn(string nn) =>
            string.IsNullOrWhiteSpace(nn) ? Strings.BF() : nn.Trim().ToLowerInvariant();

        public string NgonNguDuLieuCho(string chon)
        {
            var nn = ChuanNn(chon);
            // Example: " EN " becomes "en" and is returned only if the "en" pack has at least one
            // usable entry; otherwise Strings.BF() is returned.
            return nn == Strings.BF() || MucCua(nn).Count <= 0 ? Strings.BF() : nn;
        }

        /// <summary>Mục của một gói ngôn ngữ; gói không có trả rỗng.</summary>
        public List<MucTai> MucCua(string nn)
        {
            nn = ChuanNn(nn);
            if (nn == Strings.BF() || GoiNgonNgu == null) return new List<MucTai>();
            // Dictionary keys are normalized before comparing, so "EN" and "en" match; when no key
            // matches, Value is null and the result is an empty list.
            var goi = GoiNgonNgu.FirstOrDefault(x => string.Equals(ChuanNn(x.Key), nn, StringComparison.Ordinal));
            // Skips null entries, LaPck entries, blank paths and any entry whose file name equals
            // Strings.ep(), whatever folder it sits in.
            return (goi.Value?.Tep ?? new List<MucTai>()).Where(x => x != null && !x.LaPck && !string.IsNullOrWhiteSpace(x.DuongDan)
                && !string.Equals(Path.GetFileName(x.DuongDan.Replace('\\', '/')), Strings.ep(), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        List<MucTai> PlainFilesOf(string nn) =>
            MucCua(nn).Where(x => !IsCompressed(x)).ToList();

        List<MucTai> CompressedFilesOf(string nn) =>
            MucCua(nn).Where(IsCompressed).ToList();

        static bool IsCompressed(MucTai m) => (m.DuongDan ?? Strings.C()).EndsWith(Strings.Eq(), StringComparison.OrdinalIgnoreCase);

        public string ApDungNgonNgu(string chon)
        {
            // The base lists are saved only once, so repeated calls always overlay onto the
            // deserialized lists, never onto an earlier overlay.
            if (TepGoc == null) { TepGoc = Tep ?? new List<MucTai>(); tepNenGoc = new List<MucTai>(TepNen); }
            var nn = NgonNguDuLieuCho(chon);
            Tep  = Ghep(TepGoc, PlainFilesOf(nn));
            var sua = Ghep(tepNenGoc, CompressedFilesOf(nn));
            TepNen.Clear(); TepNen.AddRange(sua);
            NgonNguDuLieu = nn; return nn;
        }

        /// <summary>
        /// Example: goc [a, b] with phan [a', c] gives [a', b, c], keeping the base order and
        /// adding pack-only paths at the end.
        /// </summary>
        public static List<MucTai> Ghep(List<MucTai> goc, List<MucTai> phan)
        {
            if (phan == null || phan.Count == 0) return new(goc ?? new());
            var theoDuong = new Dictionary<string, MucTai>(StringComparer.OrdinalIgnoreCase);
            // If phan has two entries with the same path, the later one wins.
            foreach (var m in phan) theoDuong[NormalizePath(m.DuongDan)] = m;
            var kq = new List<MucTai>();
            var daThem = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A LaPck base entry is dropped when phan has a path equal to its Pck value; a
            // repeated base path that phan replaces appears only once, through daThem.
            foreach (var m in goc ?? new())
                if (m.LaPck) { if (!theoDuong.ContainsKey(NormalizePath(m.Pck))) kq.Add(m); }
                else { var k = NormalizePath(m.DuongDan); if (theoDuong.TryGetValue(k, out var thay)) { if (daThem.Add(k)) kq.Add(thay); } else kq.Add(m); }
            foreach (var kv in theoDuong) if (daThem.Add(kv.Key)) kq.Add(kv.Value);
            return kq;
        }

        /// <summary>
        /// When tuNn normalizes to the pack already applied, both lists come back empty.
        /// </summary>
        public void MucDoiNgonNgu(string tuNn, out List<MucTai> kiem, out List<MucXoa> xoa)
        {
            kiem = new List<MucTai>();
            xoa = new List<MucXoa>();
            var nn = ChuanNn(tuNn); if (nn == NgonNguDuLieu) return;
            var bo = new HashSet<string>(PlainFilesOf(nn).Concat(PlainFilesOf(NgonNguDuLieu)).Select(x => NormalizePath(x.DuongDan)), StringComparer.OrdinalIgnoreCase);
            var dangCo = new HashSet<string>((Tep ?? new()).Where(x => !x.LaPck).Select(x => NormalizePath(x.DuongDan)), StringComparer.OrdinalIgnoreCase);
            // kiem gets the current plain entries whose path belongs to either the tuNn pack or
            // the applied pack, because their content can differ between the two languages.
            foreach (var m in Tep ?? new()) if (!m.LaPck && bo.Contains(NormalizePath(m.DuongDan))) kiem.Add(m);
            // Files of the tuNn pack that are missing from the current Tep become deletions, and
            // TuBan int.MaxValue is passed on every one.
            foreach (var m in PlainFilesOf(nn))
                if (!dangCo.Contains(NormalizePath(m.DuongDan))) xoa.Add(new MucXoa { DuongDan = m.DuongDan, TuBan = int.MaxValue });
        }

        /// <summary>
        /// Returns one (language, lowercase SHA-256) pair for the base entry under Strings.BF(),
        /// then one pair for each pack that lists the same path; entries without a hash are
        /// skipped.
        /// </summary>
        public List<KeyValuePair<string, string>> ShaTheoTieng(string duongDan)
        {
            var duong = NormalizePath(duongDan); var ds = new List<KeyValuePair<string, string>>();
            // Uses TepGoc when it has been saved so that the base hash is not replaced by an
            // overlay's hash.
            var nen = (TepGoc ?? Tep ?? new()).FirstOrDefault(x => !x.LaPck && string.Equals(NormalizePath(x.DuongDan), duong, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(nen?.Sha256)) ds.Add(new(Strings.BF(), nen.Sha256.ToLowerInvariant()));
            foreach (var nn in (GoiNgonNgu?.Keys ?? Enumerable.Empty<string>()).Select(ChuanNn).Distinct().ToList())
            {
                if (nn == Strings.BF()) continue;
                var m = MucCua(nn).FirstOrDefault(x => string.Equals(NormalizePath(x.DuongDan), duong, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(m?.Sha256)) ds.Add(new(nn, m.Sha256.ToLowerInvariant()));
            }
            return ds;
        }

        /// <summary>
        /// Example: "\\data\\x" becomes "data/x", so backslashes and a leading slash do not affect
        /// matching.
        /// </summary>
        static string NormalizePath(string duong) => (duong ?? Strings.C()).Replace('\\', '/').TrimStart('/');
    }

    public sealed class GoiNgonNguVa { [JsonPropertyName("tep")] public List<MucTai> Tep { get; set; } = new(); }

    public sealed class DayDu : IJsonOnDeserialized
    {
        [JsonPropertyName("loai")]    public string Loai    { get; set; }
        [JsonPropertyName("phien_ban_dinh_dang")] public int PhienBanDinhDang { get; set; }
        [JsonPropertyName("san_sang") ]  public bool SanSang  { get; set; }
        [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
        [JsonPropertyName("dung_luc")]   public string DungLuc   { get; set; }
        [JsonPropertyName("so_tep")]       public int SoTep       { get; set; }
        [JsonPropertyName("tong_byte")]        public long TongByte        { get; set; }
        [JsonPropertyName("tong_tai")]     public long TongTai     { get; set; }
        [JsonPropertyName("tep_nen_lon_nhat")] public long TepNenLonNhat { get; set; }
        [JsonPropertyName("tep")]       public List<MucTai> Tep { get; set; } = new();
        [JsonPropertyName("xoa")]        public List<MucXoa> Xoa { get; set; } = new();
        /// <summary>
        /// Removes the compressed entries from Tep so that Tep keeps only the plain ones.
        /// </summary>
        void IJsonOnDeserialized.OnDeserialized() => ReleaseManifest.TakeCompressedFiles(Tep);
    }
}
