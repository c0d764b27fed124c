/*
 * Defines the launcher's JSON settings objects: game-server configuration, per-server entries,
 * window, font and button-image settings, plus a converter for a property editor. MayChuGd holds a
 * list of ServerEntry objects. When that list has no usable entries, it builds a single server
 * from its own Manifest and Ca, and CacMay, TimMay and MayMacDinh all read through that rule.
 * DongBoMacDinh is the one step that changes the list: it drops nulls, makes codes unique, and
 * copies the chosen default's manifest and CA to the top level. TenAnToan and MaTuTen turn free
 * text into restricted file names and server codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>
/// Top-level game-server settings; the optional string properties marked WhenWritingNull are left
/// out of the written JSON while null.
/// </summary>
public sealed class MayChuGd
{
    public const string TepThongBao = "launcher/du-lieu/thong-bao-dang-nhap.htm";

    [JsonPropertyName("manifest")]
    public string Manifest
    {
        get => manifest;
        set => manifest = value;
    }

    [JsonPropertyName("ca")]
    public string Ca
    {
        get => ca;
        set => ca = value;
    }

    [JsonPropertyName("tham_so_game")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ThamSoGame
    {
        get => thamSoGame;
        set => thamSoGame = value;
    }

    [JsonPropertyName("bo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Bo
    {
        get => bo;
        set => bo = value;
    }

    [JsonPropertyName("thu_muc_tai")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ThuMucTai
    {
        get => thuMucTai;
        set => thuMucTai = value;
    }

    [JsonPropertyName("tep_launcher")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TepLauncher
    {
        get => tepLauncher;
        set => tepLauncher = value;
    }

    /// <summary>
    /// Each *HopLe accessor returns the configured name only if TenAnToan accepts it, otherwise
    /// null; only the launcher file must also end in a required suffix.
    /// </summary>
    public string BoHopLe() => TenAnToan(Bo, null);

    public string ThuMucTaiHopLe() => TenAnToan(ThuMucTai, null);

    public string TepLauncherHopLe() => TenAnToan(TepLauncher, Localization.Strings.DT());

    /// <summary>
    /// Accepts a file or folder name and returns it trimmed, or null when any rule fails. Null
    /// input is replaced by a localized default before trimming.
    /// </summary>
    public static string TenAnToan(string ten, string duoi)
    {
        var s = (ten ?? Localization.Strings.C()).Trim();
        // Rejects empty names, names over 60 characters and names starting with a dot, so a
        // 61-character name returns null.
        if (s.Length == 0 || s.Length > 60 || s[0] == '.')
            return null;
        foreach (var ch in s)
        {
            // Only ASCII letters, digits, '.', '_' and '-' pass; any character at code 128 or
            // above fails even if it is a letter.
            if (ch >= 128
                || (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '_' && ch != '-'))
                return null;
        }

        // With a suffix, the name must be strictly longer than it and end with it ignoring case,
        // so the suffix alone is rejected.
        if (duoi != null && (s.Length <= duoi.Length
            || !s.EndsWith(duoi, StringComparison.OrdinalIgnoreCase)))
            return null;

        // The stem is the name minus any suffix, cut at its first dot: without a suffix,
        // "abc.tar.gz" gives stem "abc", and the checks below apply to that stem.
        var thu = duoi != null ? s.Substring(0, s.Length - duoi.Length) : s;
        var cham = thu.IndexOf('.');
        if (cham >= 0)
            thu = thu.Substring(0, cham);
        if (thu.Length == 0 || s.EndsWith(Localization.Strings.e()))
            return null;
        var hoa = thu.ToUpperInvariant();
        // Upper-cased stems equal to any of four configured values are rejected.
        if (hoa == Localization.Strings.Dt() || hoa == Localization.Strings.DU() || hoa == Localization.Strings.Du()
            || hoa == Localization.Strings.DV())
            return null;
        if (hoa.StartsWith(Localization.Strings.Dv()) || hoa.StartsWith(Localization.Strings.DW()))
        {
            // Stems that start with either configured prefix are rejected only when they are
            // exactly four characters and the fourth is a digit from 1 to 9; a 0 or a longer stem
            // passes.
            if (hoa.Length == 4 && hoa[3] >= '1' && hoa[3] <= '9')
                return null;
        }
        return s;
    }

    [JsonPropertyName("thong_bao_tep")]
    public string ThongBaoTep
    {
        get => thongBaoTep;
        set => thongBaoTep = value;
    }

    /// <summary>Nhiều máy chủ: mỗi dòng một máy. Trống thì lấy <c>manifest</c>, <c>ca</c> chung.</summary>
    [JsonPropertyName("danh_sach")]
    [Category("Nhiều máy")]
    [DisplayName("Danh sách máy (trống = một máy, dùng manifest / ca ở trên)")]
    public List<ServerEntry> DanhSach
    {
        get => danhSach;
        set => danhSach = value;
    }

    [JsonPropertyName("mac_dinh")]
    [Category("Nhiều máy")]
    [DisplayName("Máy mặc định")]
    [TypeConverter(typeof(MaMayConverter))]
    public string MacDinh
    {
        get => macDinh;
        set => macDinh = value;
    }

    /// <summary>
    /// Returns a new list of the non-null entries, so callers can modify it without touching
    /// DanhSach. When there are none, it holds one synthesized entry that carries the top-level
    /// Manifest and Ca, so the result always has at least one element.
    /// </summary>
    public List<ServerEntry> CacMay()
    {
        var ds = new List<ServerEntry>();
        foreach (var m in DanhSach ?? new List<ServerEntry>())
        {
            if (m != null)
                ds.Add(m);
        }
        if (ds.Count == 0)
        {
            ds.Add(new ServerEntry { Ma = Localization.Strings.Dw(), Ten = Localization.Strings.DX(),
                Manifest = Manifest, Ca = Ca });
        }
        return ds;
    }

    /// <summary>
    /// Matches on the effective code with ordinal, case-sensitive comparison and returns the first
    /// match; null or empty input returns null without searching.
    /// </summary>
    public ServerEntry TimMay(string ma)
    {
        if (string.IsNullOrEmpty(ma))
            return null;
        return CacMay().FirstOrDefault(m => string.Equals(
            m.MaHieuLuc, ma, StringComparison.Ordinal));
    }

    /// <summary>
    /// Index 0 always exists because CacMay never returns an empty list.
    /// </summary>
    public ServerEntry MayMacDinh() => TimMay(MacDinh) ?? CacMay()[0];

    /// <summary>
    /// Normalizes DanhSach in place and points the top-level settings at the default server. Codes
    /// are made unique before MacDinh is looked up, so the lookup sees the final codes.
    /// </summary>
    public void DongBoMacDinh()
    {
        DanhSach ??= new List<ServerEntry>();
        DanhSach.RemoveAll(m => m == null);
        // With no entries left, MacDinh, Manifest and Ca are left unchanged.
        if (DanhSach.Count == 0)
            return;

        var dung = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in DanhSach)
        {
            var goc = m.MaHieuLuc;
            var khac = goc;
            var so = 2;
            // Duplicate codes get a separator and a counter starting at 2: three entries whose
            // code is "a" become "a", then "a" plus separator plus 2, then plus 3. A generated
            // code that is already taken keeps counting upward.
            while (!dung.Add(khac))
            {
                khac = goc + Localization.Strings.av() + so;
                so++;
            }
            // Ma is written only when the code changed or Ma was already set, which stores it
            // trimmed; entries whose code comes from Ten keep an empty Ma.
            if (khac != goc || !string.IsNullOrWhiteSpace(m.Ma))
                m.Ma = khac;
        }

        // An unknown or empty MacDinh falls back to the first entry, and MacDinh is rewritten to
        // that entry's code.
        var md = TimMay(MacDinh) ?? DanhSach[0];
        MacDinh = md.MaHieuLuc;
        // Manifest is always overwritten, even with null, while Ca is copied only when the entry
        // has a non-blank value.
        Manifest = md.Manifest;
        if (!string.IsNullOrWhiteSpace(md.Ca))
            Ca = md.Ca;
    }

    private string manifest;
    private string thamSoGame;
    private string bo;
    private string thuMucTai;
    private string tepLauncher;
    private string macDinh;
    private string ca = Localization.Strings.ck();
    private string thongBaoTep = Localization.Strings.Dx();
    private List<ServerEntry> danhSach = new List<ServerEntry>();
}

/// <summary>Một máy chủ game + tệp CA — biên tập qua trình sửa launcher.</summary>
public sealed class ServerEntry
{
    public const string TenMayChinh = "Huyền Vũ";
    public const string TieuDeMayChinh = "Huyền Vũ – Ngọc Kiếm Thanh Sương";

    /// <summary>
    /// Returns a localized replacement when the trimmed name matches a configured value ignoring
    /// case; otherwise it returns the input unchanged and untrimmed.
    /// </summary>
    public static string TenHienThi(string ten)
    {
        return string.Equals(ten?.Trim(), Localization.Strings.DY(), StringComparison.OrdinalIgnoreCase)
            ? Localization.Strings.Dy() : ten;
    }

    [JsonPropertyName("ma")]
    [Category("Máy")]
    [DisplayName("Mã (trống = lấy từ tên)")]
    public string Ma
    {
        get => ma;
        set => ma = value;
    }

    [JsonPropertyName("ten")]
    [Category("Máy")]
    [DisplayName("Tên hiện trong ô chọn máy chủ")]
    public string Ten
    {
        get => ten;
        set => ten = value;
    }

    [JsonPropertyName("manifest")]
    [Category("Máy")]
    [DisplayName("Manifest (https://<máy>/va/manifest.json)")]
    public string Manifest
    {
        get => manifest;
        set => manifest = value;
    }

    [JsonPropertyName("manifest_uu_tien")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Category("Máy")]
    [DisplayName("Manifest thử trước (tên miền; trống = chỉ manifest)")]
    public string ManifestUuTien
    {
        get => manifestUuTien;
        set => manifestUuTien = value;
    }

    [JsonPropertyName("manifest_du_phong")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Category("Máy")]
    [DisplayName("Manifest dự phòng (thử sau manifest)")]
    public string ManifestDuPhong
    {
        get => manifestDuPhong;
        set => manifestDuPhong = value;
    }

    /// <summary>
    /// Builds the manifest addresses in trial order: priority, main, then fallback. Values that
    /// KenhVa.DiaChiManifest turns into null are skipped, and a repeated absolute URI keeps only
    /// its first position.
    /// </summary>
    public List<Uri> CacManifest()
    {
        var ds = new List<Uri>();
        foreach (var de in new[] {
            ManifestUuTien, Manifest, ManifestDuPhong })
        {
            var u = KenhVa.DiaChiManifest(de);
            if (u != null && !ds.Any(a => a.AbsoluteUri == u.AbsoluteUri))
                ds.Add(u);
        }
        return ds;
    }

    [JsonPropertyName("ca")]
    [Category("Máy")]
    [DisplayName("Tệp CA riêng (trống = ca.crt chung)")]
    public string Ca
    {
        get => ca;
        set => ca = value;
    }

    [JsonPropertyName("van_tay")]
    [Category("Máy")]
    [DisplayName("Vân tay sha256 CA phải khớp (trống = không đối chiếu)")]
    public List<string> VanTay
    {
        get => vanTay;
        set => vanTay = value;
    }

    [JsonPropertyName("duong_khoa")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Category("Máy")]
    [DisplayName("Đường xin khóa dữ liệu (trống = /va/khoa-du-lieu)")]
    public string DuongKhoa
    {
        get => duongKhoa;
        set => duongKhoa = value;
    }

    [JsonPropertyName("api")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Category("Máy")]
    [DisplayName("lc-api.php của máy (trống = api_qua của manifest / /launcher-ui/lc-api.php)")]
    public string Api
    {
        get => api;
        set => api = value;
    }

    [JsonPropertyName("trang_thai")]
    [Category("Máy")]
    [DisplayName("Địa chỉ trạng thái (trống = trang-thai.json cạnh manifest)")]
    public string TrangThai
    {
        get => trangThai;
        set => trangThai = value;
    }

    [JsonPropertyName("nhom")]
    [Category("Serverlist")]
    [DisplayName("Tên nhóm (dòng đầu serverlist.txt)")]
    public string Nhom
    {
        get => nhom;
        set => nhom = value;
    }

    [JsonPropertyName("serverlist")]
    [Category("Serverlist")]
    [DisplayName("Mục serverlist (trống = theo manifest.may_chu.danh_sach)")]
    public List<Server> Serverlist
    {
        get => serverlist;
        set => serverlist = value;
    }

    /// <summary>
    /// Not serialized: a non-blank Ma wins, trimmed; otherwise the code is derived from Ten each
    /// time it is read.
    /// </summary>
    [JsonIgnore]
    public string MaHieuLuc
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Ma))
                return Ma.Trim();
            return MaTuTen(Ten);
        }
    }

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Ten) ? MaHieuLuc : Ten;
    }

    /// <summary>
    /// Collects the non-null Serverlist entries with the group name; it returns null when there are
    /// none.
    /// </summary>
    public PhanMayChu PhanServerlist()
    {
        var ds = (Serverlist ?? new List<Server>())
            .Where(x => x != null).ToList();
        return ds.Count == 0 ? null : new PhanMayChu { Nhom = Nhom,
            DanhSach = ds };
    }

    /// <summary>
    /// Derives an ASCII code from a display name. FormD splits accented letters into a base letter
    /// plus marks, and the marks are dropped.
    /// </summary>
    public static string MaTuTen(string ten)
    {
        var sb = new StringBuilder();
        var fd = (ten ?? Localization.Strings.C()).Normalize(NormalizationForm.FormD);
        foreach (var ch in fd)
        {
            if (char.GetUnicodeCategory(ch)
                == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            // 'đ' and 'Đ' have no decomposed form, so they are mapped to 'd' by hand.
            var c = ch == 'đ' || ch == 'Đ'
                ? 'd'
                : char.ToLowerInvariant(ch);
            // Every other character becomes a single hyphen, never at the start and never doubled.
            // For example, "Máy Chủ 1" traces to "may-chu-1", and a non-ASCII letter that survives
            // decomposition also becomes a hyphen.
            if (c < 128 && char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }
        var ma = sb.ToString().Trim('-');
        // Trailing hyphens are trimmed; a name that yields nothing gets a localized fallback code.
        return ma.Length == 0 ? Localization.Strings.DZ() : ma;
    }

    private string ma;
    private string ten;
    private string manifest;
    private string manifestUuTien;
    private string manifestDuPhong;
    private string ca;
    private string duongKhoa;
    private string api;
    private string trangThai;
    private string nhom;
    private List<string> vanTay = new List<string>();
    private List<Server> serverlist = new List<Server>();
}

/// <summary>
/// Offers the effective server codes as choices for MacDinh in a property editor.
/// </summary>
public sealed class MaMayConverter : System.ComponentModel.StringConverter
{
    public override bool GetStandardValuesSupported(
        System.ComponentModel.ITypeDescriptorContext context)
    {
        return true;
    }

    public override bool GetStandardValuesExclusive(
        System.ComponentModel.ITypeDescriptorContext context)
    {
        // Not exclusive, so a code that is not in the list can still be typed.
        return false;
    }

    public override System.ComponentModel.TypeConverter.
        StandardValuesCollection GetStandardValues(
        System.ComponentModel.ITypeDescriptorContext context)
    {
        // When the edited object is not a MayChuGd, no choices are offered.
        var mayChu = context?.Instance as MayChuGd;
        return new System.ComponentModel.TypeConverter.StandardValuesCollection(
            mayChu == null ? new string[0]
            : mayChu.CacMay().Select(m => m.MaHieuLuc).ToArray());
    }
}

/// <summary>
/// Window settings; width and height default to 0 when absent from the JSON.
/// </summary>
public sealed class CuaSoGd
{
    [JsonPropertyName("tieu_de")]
    public string TieuDe
    {
        get => tieuDe;
        set => tieuDe = value;
    }

    [JsonPropertyName("rong")]
    public int Rong
    {
        get => rong;
        set => rong = value;
    }

    [JsonPropertyName("cao")]
    public int Cao
    {
        get => cao;
        set => cao = value;
    }

    [JsonPropertyName("nen")]
    public string Nen
    {
        get => nen;
        set => nen = value;
    }

    [JsonPropertyName("bieu_tuong")]
    public string BieuTuong
    {
        get => bieuTuong;
        set => bieuTuong = value;
    }

    [JsonPropertyName("am_thanh_bam")]
    public string AmThanhBam
    {
        get => amThanhBam;
        set => amThanhBam = value;
    }

    [JsonPropertyName("dong_khi_vao_game")]
    public bool DongKhiVaoGame
    {
        get => dongKhiVaoGame;
        set => dongKhiVaoGame = value;
    }

    private string tieuDe;
    private int rong;
    private int cao;
    private string nen;
    private string bieuTuong;
    private string amThanhBam;
    /// <summary>
    /// Defaults to true, so JSON without "dong_khi_vao_game" keeps true after deserialization.
    /// </summary>
    private bool dongKhiVaoGame = true;
}

/// <summary>
/// Font settings: the name defaults to a localized value and the size defaults to 13.
/// </summary>
public sealed class PhongGd
{
    [JsonPropertyName("ten")]
    public string Ten
    {
        get => ten;
        set => ten = value;
    }

    [JsonPropertyName("co")]
    public float Co
    {
        get => co;
        set => co = value;
    }

    private string ten = Localization.Strings.cl();
    private float co = 13f;
}

/// <summary>Thay hình ảnh launcher.</summary>
public sealed class ButtonImages
{
    [JsonPropertyName("thuong")]
    public string Thuong
    {
        get => thuong;
        set => thuong = value;
    }

    [JsonPropertyName("tro")]
    public string Tro
    {
        get => tro;
        set => tro = value;
    }

    [JsonPropertyName("bam")]
    public string Bam
    {
        get => bam;
        set => bam = value;
    }

    [JsonPropertyName("tat")]
    public string Tat
    {
        get => tat;
        set => tat = value;
    }

    [JsonPropertyName("day")]
    public string Day
    {
        get => day;
        set => day = value;
    }

    [JsonPropertyName("nen")]
    public string Nen
    {
        get => nen;
        set => nen = value;
    }

    private string thuong;
    private string tro;
    private string bam;
    private string tat;
    private string day;
    private string nen;
}
