/*
 * The language hub. Hien holds the current language code ("vn" until Dat sets another) and Changed
 * tells listeners when it changes. Text goes through the skin in GoiHien: its table for the current
 * language when one is present, otherwise the key itself, and either way the arguments are filled
 * in with a string.Format that falls back to appending them when the template is malformed.
 * ChuanHoa accepts "vn" and the languages GoiHien has tables for, and gives null for anything else.
 * The remaining helpers build names, fonts and addresses for the current language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SolleRia;

// Ngôn ngữ hiện tại của launcher; dịch chữ qua giao diện đang dùng.
public static class NgonNgu
{
    /// <summary>Ngôn ngữ gốc, dùng khi chưa chọn hoặc mã lạ.</summary>
    public const string MacDinh = "vn";

    private static string hien = MacDinh;

    /// <summary>Mã ngôn ngữ đang dùng.</summary>
    public static string Hien => hien;

    /// <summary>Giao diện dùng để dịch; null thì chỉ điền tham số vào khóa.</summary>
    public static GoiGiaoDien GoiHien { get; set; }

    /// <summary>Báo khi ngôn ngữ đổi (người gửi là null).</summary>
    public static event EventHandler Changed;

    /// <summary>
    /// Đổi ngôn ngữ. Mã chỉ được cắt khoảng trắng và hạ chữ thường (chưa cần giao diện biết nó), trống
    /// thì về "vn"; Changed chỉ chạy khi mã thật sự đổi.
    /// </summary>
    public static void Dat(string nn)
    {
        nn = Ma(nn) ?? MacDinh;
        if (nn == hien) return;
        hien = nn;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    // Mã gọn: cắt khoảng trắng, chữ thường; trống = null.
    internal static string Ma(string nn) => string.IsNullOrWhiteSpace(nn) ? null : nn.Trim().ToLowerInvariant();

    /// <summary>Mã chuẩn khi là "vn" hoặc một ngôn ngữ GoiHien có bảng chữ; ngược lại null.</summary>
    public static string ChuanHoa(string nn)
    {
        nn = Ma(nn);
        return nn != null && (nn == MacDinh || GoiHien?.CacNgonNgu().Contains(nn) == true) ? nn : null;
    }

    /// <summary>Dịch khóa theo ngôn ngữ hiện tại rồi điền tham số.</summary>
    public static string Translate(string khoa, params object[] thamSo)
        => GoiHien is { } g ? g.Chu(khoa, thamSo) : DienThamSo(khoa, thamSo);

    /// <summary>Như <see cref="Translate"/>, cho câu viết sẵn.</summary>
    public static string Chu(string chu, params object[] thamSo) => Translate(chu, thamSo);

    /// <summary>
    /// string.Format khoan dung: không tham số thì giữ nguyên mẫu (dấu ngoặc nhọn không sao), mẫu hỏng
    /// thì nối tham số vào sau để giá trị vẫn hiện.
    /// </summary>
    internal static string DienThamSo(string mau, object[] thamSo)
    {
        mau ??= "";
        if (thamSo == null || thamSo.Length == 0) return mau;
        try { return string.Format(CultureInfo.CurrentCulture, mau, thamSo); }
        catch (FormatException) { return mau + " " + string.Join(" ", thamSo); }
    }

    /// <summary>Bản theo ngôn ngữ hiện tại (khóa so sau khi gọn mã) nếu có chữ; không thì bản mặc định.</summary>
    public static string TheoNgonNgu(string macDinh, IDictionary<string, string> theoNgonNgu)
    {
        var s = theoNgonNgu?.FirstOrDefault(kv => Ma(kv.Key) == hien).Value;
        return string.IsNullOrWhiteSpace(s) ? macDinh : s;
    }

    /// <summary>Tên máy chủ để hiện: tên thay thế của ServerEntry rồi dịch qua giao diện.</summary>
    public static string MachineName(string ten) => Translate(ServerEntry.TenHienThi(ten) ?? "");

    /// <summary>Chữ trên nút ngôn ngữ: bảng chữ của giao diện cho mã đó, không có thì mã viết hoa.</summary>
    public static string ButtonName(string nn)
    {
        nn = Ma(nn) ?? hien;
        var ten = Translate(nn);
        return ten == nn ? nn.ToUpperInvariant() : ten;
    }

    /// <summary>
    /// Gắn ngôn ngữ (mặc định: hiện tại) vào query của địa chỉ, thay giá trị cũ nếu đã có; phần
    /// "#..." giữ nguyên ở cuối.
    /// </summary>
    public static string ThemNn(string url, string nn = null)
    {
        if (string.IsNullOrEmpty(url)) return url;
        string ten = Localization.Strings.bI() + "=", neo = "";
        int i = url.IndexOf('#');
        if (i >= 0) { neo = url.Substring(i); url = url.Substring(0, i); }
        i = url.IndexOf('?');
        var phan = (i < 0 ? "" : url.Substring(i + 1)).Split('&')
            .Where(p => p.Length > 0 && !p.StartsWith(ten, StringComparison.OrdinalIgnoreCase)).ToList();
        phan.Add(ten + Uri.EscapeDataString(Ma(nn) ?? hien));
        return (i < 0 ? url : url.Substring(0, i)) + "?" + string.Join("&", phan) + neo;
    }

    public static Uri ThemNn(Uri uri, string nn = null) => uri == null ? null : new Uri(ThemNn(uri.AbsoluteUri, nn));

    /// <summary>Tạo phông; họ phông không có (hoặc thiếu kiểu) thì dùng phông sans-serif của hệ thống.</summary>
    public static Font TaoPhong(string ten, float co, FontStyle kieu, GraphicsUnit donVi)
    {
        try
        {
            // Phông giữ họ phông đã tạo, nên chỉ bỏ họ khi không dùng.
            var ho = new FontFamily(ten ?? "");
            if (ho.IsStyleAvailable(kieu)) return new Font(ho, co, kieu, donVi);
            ho.Dispose();
        }
        catch (ArgumentException) { }
        return new Font(FontFamily.GenericSansSerif, co, kieu, donVi);
    }

    /// <summary>
    /// Thu nhỏ phông của nhãn / nút (không tự co giãn) tới khi chữ vừa khung, tối thiểu 7; nhãn được
    /// xuống dòng nên đo theo cả chiều cao.
    /// </summary>
    public static void FitControlText(Control goc)
    {
        foreach (Control c in goc.Controls)
        {
            FitControlText(c);
            if (c.AutoSize || !(c is Label || c is ButtonBase) || string.IsNullOrEmpty(c.Text)) continue;
            var khung = new Size(c.ClientSize.Width - c.Padding.Horizontal - (c is ButtonBase ? 6 : 0), c.ClientSize.Height);
            if (khung.Width <= 0) continue;
            var co = TextFormatFlags.WordBreak;
            var f = c.Font;
            bool Vua(Font p) => c is Label
                ? TextRenderer.MeasureText(c.Text, p, new Size(khung.Width, 0), co).Height <= khung.Height
                : TextRenderer.MeasureText(c.Text, p).Width <= khung.Width;
            while (f.Size > 7f && !Vua(f))
            {
                var nho = new Font(f.FontFamily, Math.Max(7f, f.Size - 0.5f), f.Style, f.Unit);
                if (!ReferenceEquals(f, c.Font)) f.Dispose();
                f = nho;
            }
            if (!ReferenceEquals(f, c.Font)) c.Font = f;
        }
    }
}
