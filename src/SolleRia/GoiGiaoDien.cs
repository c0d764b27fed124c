/*
 * The skin package: the JSON root of a skin folder (file Strings.DR()) and what the window and
 * dialogs draw with. Nap picks the skin in this order: the folder named on the command line, the
 * launcher's skin folder (Strings.df() under the launcher folder), the package carried at the tail
 * of the exe, a package built from the game client's original skin archive (DungTuSkinGoc), and
 * finally MacDinh, the built-in skin with no images. A source that fails adds a note and the next
 * one is tried. Files a skin names (images, sound, CA) are read from its folder or, for the exe's
 * package, from memory. Colours are looked up by name in BangMau, then read as a colour code, then
 * in the built-in palette MauGoc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Localization;

namespace SolleRia;

// Gói giao diện launcher: cửa sổ, vùng, màu, chữ theo ngôn ngữ, máy chủ, hộp thoại.
public sealed class GoiGiaoDien
{
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("ten")] public string Ten { get; set; }
    /// <summary>Ngôn ngữ của bảng <see cref="BangChu"/>, cũng là ngôn ngữ mở đầu (trống = "vn").</summary>
    [JsonPropertyName("ngon_ngu"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string NgonNguGoc { get; set; }
    [JsonPropertyName("may_chu")] public MayChuGd MayChu { get; set; } = new();
    [JsonPropertyName("cua_so")] public CuaSoGd CuaSo { get; set; } = new();
    [JsonPropertyName("phong")] public PhongGd Phong { get; set; } = new();
    [JsonPropertyName("vung")] public List<VungGd> Vung { get; set; } = new();
    /// <summary>Tên màu → mã màu (#rrggbb, #aarrggbb, r,g,b hoặc tên màu).</summary>
    [JsonPropertyName("mau")] public Dictionary<string, string> BangMau { get; set; } = new();
    /// <summary>Khóa → chữ, theo ngôn ngữ <see cref="NgonNguDau"/>.</summary>
    [JsonPropertyName("chu")] public Dictionary<string, string> BangChu { get; set; } = new();
    /// <summary>Bảng chữ của các ngôn ngữ khác: mã ngôn ngữ → (khóa → chữ).</summary>
    [JsonPropertyName("dich")] public Dictionary<string, Dictionary<string, string>> Dich { get; set; } = new();
    [JsonPropertyName("lien_ket")] public List<LienKetGd> LienKet { get; set; } = new();
    [JsonPropertyName("web"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public WebGd Web { get; set; }
    [JsonPropertyName("hop_thoai"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DialogSettings HopThoai { get; set; }
    /// <summary>Tính năng → bật/tắt; tính năng không ghi là bật.</summary>
    [JsonPropertyName("tinh_nang")] public Dictionary<string, bool> TinhNang { get; set; } = new();

    /// <summary>Thư mục của gói (null: gói dựng sẵn hoặc gói đuôi exe).</summary>
    [JsonIgnore] public string ThuMuc { get; private set; }
    /// <summary>Mã máy chủ đang chọn (không lưu vào tệp).</summary>
    [JsonIgnore] public string MaDangDung { get; set; }

    // Tệp của gói đuôi exe, theo đường dẫn tương đối "a/b".
    private Dictionary<string, byte[]> tepGoi;
    private readonly Dictionary<string, Bitmap> anh = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions TuyChon = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

    // Dấu cuối exe có mang gói: [zip][độ dài zip, 8 byte][DauGoi, 8 byte].
    private static readonly byte[] DauGoi = Encoding.ASCII.GetBytes("LC-GD-01");

    // Bảng màu dựng sẵn: dùng khi gói không đặt màu đó.
    private static readonly Dictionary<string, string> MauGoc = new()
    {
        [Strings.Bd()] = "#e8e0d0", [Strings.dC()] = "#e8e0d0", [Strings.Ci()] = "#fff1dc", [Strings.BB()] = "#fff1dc",
        [Strings.Ce()] = "#8a6a3a", [Strings.Co()] = "#b8862f", [Strings.CE()] = "#241e16", [Strings.db()] = "#1c1812",
        [Strings.CJ()] = "#2c261d", [Strings.Cy()] = "#a0140f0a", [Strings.Cx()] = "#a89c88", [Strings.Cr()] = "#bfb3a0",
        [Strings.Dl()] = "#a89c88", [Strings.CO()] = "#807868", [Strings.Cu()] = "#e05a4a", [Strings.BW()] = "#6cc070",
        [Strings.Br()] = "#e0b040",
    };

    // ---- nạp ----

    /// <summary>
    /// Nạp giao diện: tùy chọn dòng lệnh, thư mục giao diện của launcher, gói đuôi exe, skin gốc của
    /// client, rồi gói dựng sẵn. Nguồn hỏng được ghi vào <paramref name="ghiChu"/> (có thể null).
    /// </summary>
    public static GoiGiaoDien Nap(string tuyChon, string thuMucLauncher, List<string> ghiChu, string exe)
    {
        string thuMuc = string.IsNullOrEmpty(thuMucLauncher) ? null : Path.Combine(thuMucLauncher, Strings.df());
        var nguon = new (string Ten, Func<GoiGiaoDien> Doc)[]
        {
            (tuyChon, () => DocThuMuc(tuyChon)),
            (thuMuc, () => File.Exists(Path.Combine(thuMuc, Strings.DR())) ? DocThuMuc(thuMuc) : null),
            (exe, () => GoiCuaExe(exe)),
            // Chưa có gói nào: dựng từ skin gốc của client nếu tìm thấy.
            (thuMuc, () => !File.Exists(Path.Combine(thuMuc, Strings.DR())) && DungTuSkinGoc.TimGocSkin(thuMucLauncher) is { } goc ? DungTuSkinGoc.Dung(goc, thuMuc, null, null) : null),
        };
        foreach (var (ten, doc) in nguon)
        {
            if (string.IsNullOrEmpty(ten)) continue;
            try { if (doc() is { } g) return g; }
            catch (Exception ex) { ghiChu?.Add(NgonNgu.Chu("Giao dien {0} hong, dung giao dien khac: {1}", ten, ex.Message)); }
        }
        return MacDinh();
    }

    /// <summary>Đọc gói từ thư mục; thiếu tệp mô tả hoặc JSON hỏng thì ném lỗi.</summary>
    public static GoiGiaoDien DocThuMuc(string thuMuc)
    {
        var g = DocJson(File.ReadAllBytes(Path.Combine(thuMuc, Strings.DR())));
        g.ThuMuc = Path.GetFullPath(thuMuc);
        return g;
    }

    private static GoiGiaoDien DocJson(byte[] b)
    {
        var g = JsonSerializer.Deserialize<GoiGiaoDien>(b, TuyChon) ?? throw new InvalidDataException(NgonNgu.Chu("Tep giao dien rong"));
        // JSON ghi null thì về mặc định, để người gọi không phải kiểm.
        g.MayChu ??= new(); g.CuaSo ??= new(); g.Phong ??= new(); g.Vung ??= new(); g.BangMau ??= new();
        g.BangChu ??= new(); g.Dich ??= new(); g.LienKet ??= new(); g.TinhNang ??= new();
        g.Vung.RemoveAll(v => v == null);
        return g;
    }

    /// <summary>JSON của gói (UTF-8, thụt lề).</summary>
    public byte[] Json() => JsonSerializer.SerializeToUtf8Bytes(this, TuyChon);

    /// <summary>
    /// Gói dựng sẵn ở dạng đơn giản nhất: không ảnh, vẽ bằng bảng màu; các vùng đặt theo khung cố
    /// định của DungTuSkinGoc.
    /// </summary>
    public static GoiGiaoDien MacDinh()
    {
        var g = new GoiGiaoDien { PhienBan = 1, Ten = "Mac dinh", CuaSo = new CuaSoGd { Rong = 1200, Cao = 760 } };
        VungGd V(string id, string loai, int x, int y, int r, int c, float co = 0, string can = null) =>
            new() { Id = id, Loai = loai, X = x, Y = y, Rong = r, Height = c, FontSize = co, Can = can };
        g.Vung.Add(V(Strings.Bc(), Strings.CF(), 1004, 590, 150, 150, 21));
        g.Vung[0].Bold = true;
        g.Vung.Add(V(Strings.bg(), Strings.Bd(), 984, 738, 190, 20, 12.5f, Strings.Cj()));
        var ids = new[] { Strings.bi(), Strings.bH(), Strings.ap(), Strings.bJ(), Strings.Bx(), Strings.bK(), Strings.bk(), Strings.bh() };
        for (int i = 0; i < ids.Length; i++) g.Vung.Add(V(ids[i], Strings.CF(), 302 + i * 89, 373, 88, 39, 13.5f));
        g.Vung.Add(V(Strings.bj(), Strings.CF(), 1035, 322, 44, 43));
        g.Vung.Add(V(Strings.bL(), Strings.CF(), 1075, 305, 44, 43));
        g.Vung.Add(V(Strings.CP(), Strings.Bd(), 313, 616, 490, 21, 13.5f, Strings.CT()));
        g.Vung.Add(V(Strings.Cp(), Strings.Bd(), 313, 636, 490, 20, 12.5f, Strings.CT()));
        g.Vung.Add(V(Strings.CQ(), Strings.Bd(), 803, 616, 150, 21, 12.5f, Strings.Cz()));
        g.Vung.Add(V(Strings.Cq(), Strings.Bd(), 803, 636, 150, 20, 12f, Strings.Cz()));
        g.Vung.Add(V(Strings.CU(), Strings.Cf(), 312, 672, 649, 18));
        g.Vung.Add(V(Strings.Dn(), Strings.Cf(), 297, 710, 683, 18));
        g.Vung.Add(V(Strings.BC(), Strings.BC(), 328, 428, 461, 185, 13));
        g.Vung.Add(V(Strings.CG(), Strings.CG(), 797, 428, 196, 185, 13));
        return g;
    }

    // ---- gói đuôi exe ----

    // Zip gắn ở đuôi exe, hoặc null khi exe không mang gói / không đọc được.
    private static byte[] GoiDuoiExe(string exe)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(exe));
            long dai = r.BaseStream.Length;
            if (dai < 16) return null;
            r.BaseStream.Seek(-16, SeekOrigin.End);
            long n = r.ReadInt64();
            if (!r.ReadBytes(8).SequenceEqual(DauGoi) || n <= 0 || n > dai - 16) return null;
            r.BaseStream.Seek(-16 - n, SeekOrigin.End);
            return r.ReadBytes((int)n);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) { return null; }
    }

    // Các tệp khác rỗng trong zip, khóa theo đường dẫn "a/b" không phân biệt hoa thường.
    private static Dictionary<string, byte[]> TepTrongZip(byte[] zip)
    {
        var d = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using var ar = new ZipArchive(new MemoryStream(zip));
        foreach (var e in ar.Entries.Where(e => e.Length > 0))
        {
            using var s = e.Open();
            var ms = new MemoryStream();
            s.CopyTo(ms);
            d[Khoa(e.FullName)] = ms.ToArray();
        }
        return d;
    }

    private static string Khoa(string ten) => ten.Replace('\\', '/').TrimStart('/');

    private static GoiGiaoDien DocZip(byte[] zip)
    {
        var tep = TepTrongZip(zip);
        var g = DocJson(tep.TryGetValue(Strings.DR(), out var b) ? b : throw new FileNotFoundException(Strings.DR()));
        g.tepGoi = tep;
        return g;
    }

    /// <summary>Gói đuôi exe; null khi exe không mang gói.</summary>
    public static GoiGiaoDien GoiCuaExe(string exe) => GoiDuoiExe(exe) is { } z ? DocZip(z) : null;

    /// <summary>Bộ (bundle) của gói đuôi exe; null khi không có hoặc không đọc được.</summary>
    public static string DocBoCuaExe(string exe)
    {
        try { return GoiCuaExe(exe)?.MayChu.BoHopLe(); }
        catch (Exception) { return null; }
    }

    /// <summary>Bộ (bundle) của gói trong thư mục; null khi không có hoặc không đọc được.</summary>
    public static string DocBoThuMuc(string thuMuc)
    {
        try { return DocThuMuc(thuMuc).MayChu.BoHopLe(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Chép gói đuôi exe ra thư mục giao diện của launcher (trước khi exe bị thay), chỉ khi thư mục
    /// đó chưa có gói. Trả true khi đã chép.
    /// </summary>
    public static bool ChepGoiDuoiExeRaThuMuc(string exe, string thuMucLauncher)
    {
        string ra = Path.Combine(thuMucLauncher, Strings.df());
        var zip = GoiDuoiExe(exe);
        if (zip == null || File.Exists(Path.Combine(ra, Strings.DR()))) return false;
        foreach (var kv in TepTrongZip(zip))
        {
            // Đường dẫn ra ngoài thư mục bị bỏ qua.
            var p = ThuMucGame.DuongAnToan(ra, kv.Key);
            if (p == null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, kv.Value);
        }
        return true;
    }

    // ---- tệp, ảnh, màu ----

    /// <summary>Nội dung một tệp của gói (đường dẫn tương đối); null khi trống, thiếu hoặc ra ngoài gói.</summary>
    public byte[] DocTep(string ten)
    {
        if (string.IsNullOrWhiteSpace(ten)) return null;
        if (tepGoi != null) return tepGoi.TryGetValue(Khoa(ten), out var b) ? b : null;
        var p = ThuMuc == null ? null : ThuMucGame.DuongAnToan(ThuMuc, ten);
        return p != null && File.Exists(p) ? File.ReadAllBytes(p) : null;
    }

    /// <summary>Giải mã ảnh thành Bitmap riêng (không giữ luồng).</summary>
    public static Bitmap AnhDiemAnh(byte[] b)
    {
        using var ms = new MemoryStream(b);
        using var a = Image.FromStream(ms);
        return new Bitmap(a);
    }

    /// <summary>Ảnh của gói (nhớ sau lần đọc đầu); null khi không có hoặc không giải mã được.</summary>
    public Bitmap Anh(string ten)
    {
        if (string.IsNullOrWhiteSpace(ten)) return null;
        lock (anh)
        {
            if (anh.TryGetValue(ten, out var b)) return b;
            try { b = DocTep(ten) is { } d ? AnhDiemAnh(d) : null; }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is System.Runtime.InteropServices.ExternalException) { b = null; }
            return anh[ten] = b;
        }
    }

    /// <summary>Đọc mã màu: #rrggbb, #aarrggbb, "r,g,b" hoặc tên màu.</summary>
    public static bool DocMa(string s, out Color mau)
    {
        mau = Color.Empty;
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return false;
        if (s[0] == '#' && (s.Length == 7 || s.Length == 9)
            && uint.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint x))
        {
            mau = Color.FromArgb(unchecked((int)(s.Length == 7 ? 0xFF000000 | x : x)));
            return true;
        }
        var p = s.Split(',');
        if (p.Length == 3 && p.All(t => byte.TryParse(t.Trim(), out _)))
        {
            mau = Color.FromArgb(byte.Parse(p[0].Trim()), byte.Parse(p[1].Trim()), byte.Parse(p[2].Trim()));
            return true;
        }
        mau = Color.FromName(s);
        return mau.IsKnownColor;
    }

    /// <summary>Màu theo tên (bảng màu của gói, mã màu, bảng dựng sẵn), rồi theo tên dự phòng; cuối cùng là xám.</summary>
    public Color Mau(string ten, string duPhong) => MauCua(ten) ?? MauCua(duPhong) ?? Color.Gray;

    private Color? MauCua(string s)
    {
        if (s == null) return null;
        if (BangMau.TryGetValue(s, out var v) && DocMa(v, out var c)) return c;
        if (DocMa(s, out c) || MauGoc.TryGetValue(s, out v) && DocMa(v, out c)) return c;
        return null;
    }

    // ---- chữ, ngôn ngữ ----

    /// <summary>
    /// Chữ của khóa theo ngôn ngữ hiện tại: bảng <see cref="Dich"/> của ngôn ngữ đó, hoặc
    /// <see cref="BangChu"/> khi đó là ngôn ngữ gốc của gói; không có thì chính khóa. Rồi điền tham số.
    /// </summary>
    public string Chu(string khoa, params object[] thamSo)
    {
        khoa ??= "";
        string nn = NgonNgu.Hien, mau = null;
        Dich.FirstOrDefault(d => NgonNgu.Ma(d.Key) == nn).Value?.TryGetValue(khoa, out mau);
        if (mau == null && nn == NgonNguDau()) BangChu.TryGetValue(khoa, out mau);
        return NgonNgu.DienThamSo(mau ?? khoa, thamSo);
    }

    /// <summary>Ngôn ngữ mở đầu của gói.</summary>
    public string NgonNguDau() => NgonNgu.Ma(NgonNguGoc) ?? NgonNgu.MacDinh;

    /// <summary>Các ngôn ngữ gói có chữ: ngôn ngữ đầu rồi các bảng dịch.</summary>
    public List<string> CacNgonNgu() => new[] { NgonNguDau() }.Concat(Dich.Keys.Select(NgonNgu.Ma)).Where(n => n != null).Distinct().ToList();

    /// <summary>Vùng nút ngôn ngữ dựng thêm khi gói có từ hai ngôn ngữ (góc trên trái, cỡ tự tính).</summary>
    public VungGd TaoVungNgonNgu() => CacNgonNgu().Count < 2 ? null : new VungGd { Id = Strings.bI(), Loai = Strings.CF(), X = 12, Y = 10 };

    /// <summary>Cỡ chữ nút ngôn ngữ theo chiều cao nút.</summary>
    public static float CoChuNutNgonNgu(int cao) => Math.Max(9f, cao * 0.46f);

    /// <summary>
    /// Bề rộng nút ngôn ngữ đủ cho tên dài nhất: lề hai bên, biểu tượng, mũi tên và 6px quanh chữ,
    /// như CuaSoChinh.DrawLanguageButton xếp.
    /// </summary>
    public int RongNutNgonNgu(int cao, float coChu, bool dam)
    {
        using var f = NgonNgu.TaoPhong(Phong.Ten, coChu, dam ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        int chu = CacNgonNgu().Max(n => TextRenderer.MeasureText(NgonNgu.ButtonName(n), f).Width);
        return 2 * Math.Max(8, cao / 3) + (int)Math.Round(cao * 0.6) + Math.Max(7, cao / 4) + 12 + chu;
    }

    // ---- vùng, cửa sổ, tính năng ----

    /// <summary>Vùng đầu tiên có mã đã cho, hoặc null.</summary>
    public VungGd Vung1(string id) => id == null ? null : Vung.FirstOrDefault(v => v.Id == id);

    /// <summary>Cỡ cửa sổ: theo gói, không có thì theo ảnh nền, rồi 1200x760.</summary>
    [JsonIgnore]
    public Size KichThuoc => CuaSo.Rong > 0 && CuaSo.Cao > 0 ? new Size(CuaSo.Rong, CuaSo.Cao) : Anh(CuaSo.Nen)?.Size ?? new Size(1200, 760);

    /// <summary>Tính năng mà một vùng thuộc về: chính mã vùng.</summary>
    public static string TinhNangCua(string id) => string.IsNullOrEmpty(id) ? null : id;

    /// <summary>Tính năng bật? (không ghi trong gói = bật).</summary>
    public bool Bat(string tinhNang) => tinhNang == null || !TinhNang.TryGetValue(tinhNang, out bool b) || b;

    // ---- chứng chỉ ----

    /// <summary>
    /// Bộ ghim CA cho một máy chủ: tệp CA riêng của máy (trống = CA chung), lọc theo vân tay khi
    /// máy có ghi. <paramref name="tenGhim"/> là tệp đã dùng. Null khi thiếu hoặc không khớp.
    /// </summary>
    public ChungChiGhim GhimCua(ServerEntry may, out string tenGhim)
    {
        tenGhim = string.IsNullOrWhiteSpace(may?.Ca) ? MayChu.Ca : may.Ca;
        var ghim = ChungChiGhim.Doc(DocTep(tenGhim));
        return ghim != null && may?.VanTay is { Count: > 0 } vt ? ghim.FilterByFingerprints(vt) : ghim;
    }

    /// <summary>Bộ ghim của máy đang chọn (hoặc máy mặc định).</summary>
    public ChungChiGhim Ghim() => GhimCua(MayChu.TimMay(MaDangDung) ?? MayChu.MayMacDinh(), out _);

    // ---- hộp thoại ----

    /// <summary>Ảnh nền hộp thoại: của hộp, hoặc nền trang web khi được phép; null khi không có.</summary>
    [JsonIgnore]
    public Bitmap AnhNenHop => Anh(HopThoai?.Background) ?? (HopThoai?.DungNenWeb == true ? Anh(Web?.Background) : null);

    /// <summary>
    /// Nền hộp thoại cỡ <paramref name="co"/>: ảnh (riêng, hoặc <see cref="AnhNenHop"/>) phủ kín khung
    /// giữ tỉ lệ, rồi lớp tối (null = theo gói). Null khi không có ảnh.
    /// </summary>
    public Bitmap VeNenHop(Size co, int? phuToi, Bitmap nenRieng)
    {
        var a = nenRieng ?? AnhNenHop;
        if (a == null || co.Width <= 0 || co.Height <= 0) return null;
        var b = new Bitmap(co.Width, co.Height);
        using var g = Graphics.FromImage(b);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        float k = Math.Max((float)co.Width / a.Width, (float)co.Height / a.Height);
        g.DrawImage(a, (co.Width - a.Width * k) / 2, (co.Height - a.Height * k) / 2, a.Width * k, a.Height * k);
        int toi = Math.Max(0, Math.Min(255, phuToi ?? HopThoai?.Darkening ?? DialogSettings.PhuToiMacDinh));
        using var phu = new SolidBrush(Color.FromArgb(toi, Color.Black));
        g.FillRectangle(phu, 0, 0, co.Width, co.Height);
        return b;
    }
}
