/*
 * Holds launcher skin data that is saved as JSON and edited in a property grid. VungGd describes
 * one screen region, and its text box lives in VungChu as [x, y, width, height] relative to the
 * region. That box is edited through the derived MarginText string and refitted by
 * KeepMarginsOnResize, which takes the size from before a change and adjusts the box to the
 * current Rong and Height. Properties marked JsonIgnore (CanDocHieuLuc, Khung, MarginText) are
 * computed from stored fields, so only the stored fields reach the file. WebGd, DialogSettings and
 * LienKetGd carry page theming, dialog theming and links.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>
/// Một vùng trên giao diện launcher: <c>id</c> · <c>loai</c> · vị trí
/// <c>x,y</c> + cỡ <c>rong,cao</c> · <c>anh</c> · <c>chu</c> + kiểu chữ.
/// </summary>
public sealed class VungGd
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("loai")] public string? Loai { get; set; }
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
    /// <summary>
    /// A zero Rong is left out of the JSON and reads back as 0, so a region without a size
    /// round-trips unchanged; the same holds for Height, stored under "cao".
    /// </summary>
    [JsonPropertyName("rong"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Rong { get; set; }
    [JsonPropertyName("cao"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Height { get; set; }
    /// <summary>
    /// ExpandableObjectConverter lets the property grid open the nested image settings in place
    /// instead of showing them as one opaque value.
    /// </summary>
    [JsonPropertyName("anh"), TypeConverter(typeof(ExpandableObjectConverter))] public ButtonImages? Image { get; set; }
    [JsonPropertyName("chu")] public string? Text { get; set; }
    /// <summary>Cỡ chữ.</summary>
    [JsonPropertyName("co_chu"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public float FontSize { get; set; }
    /// <summary>Chữ đậm.</summary>
    [JsonPropertyName("dam"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Bold { get; set; }
    /// <summary>Màu chữ.</summary>
    [JsonPropertyName("mau_chu")] public string? TextColor { get; set; }
    /// <summary>Màu viền chữ.</summary>
    [JsonPropertyName("vien_chu")] public string? VienChu { get; set; }
    /// <summary>Căn chữ.</summary>
    [JsonPropertyName("can")] public string? Can { get; set; }
    /// <summary>
    /// Khung chữ [x, y, rong, cao] tính trong hộp vùng.
    /// </summary>
    [JsonPropertyName("vung_chu")] public int[]? VungChu { get; set; }
    /// <summary>Ẩn vùng.</summary>
    [JsonPropertyName("an"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Hidden { get; set; }

    /// <summary>
    /// Chữ tự xuống dòng theo từ trong khung; tắt (mặc định) = một dòng.
    /// </summary>
    [JsonPropertyName("xuong_dong"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [DisplayName("Chữ tự xuống dòng")]
    [Description("Vùng chữ: bẻ dòng theo từ trong khung, dòng cuối vẫn dài thì cắt \"…\". Tắt = một dòng như cũ.")]
    public bool XuongDong { get; set; }

    /// <summary>
    /// Căn dọc chữ: <c>tren</c>, <c>giua</c> hoặc <c>duoi</c>. Trống = giữa.
    /// </summary>
    [JsonPropertyName("can_doc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [DisplayName("Căn dọc (tren / giua / duoi)")]
    [TypeConverter(typeof(CanDocConverter))]
    [Description("Chữ nằm sát mép trên, giữa hay sát mép dưới khung. Trống = giữa (như cũ).")]
    public string? CanDoc { get; set; }

    /// <summary>
    /// <see cref="CanDoc"/> đã đưa về 1 trong 3 giá trị hợp lệ, mặc định
    /// <c>giua</c>.
    /// </summary>
    [JsonIgnore, Browsable(false)]
    public string CanDocHieuLuc
    {
        get
        {
            // A null CanDoc becomes an empty string, so it falls through to "giua". For example, "
            // Duoi " becomes "duoi", and "middle" becomes "giua".
            string t = (CanDoc ?? "").Trim().ToLowerInvariant();
            return t == "tren" || t == "duoi" ? t : "giua";
        }
    }

    /// <summary>Hộp phần tử trong tọa độ màn.</summary>
    [JsonIgnore] public Rectangle Khung => new(X, Y, Rong, Height);

    /// <summary>
    /// Lề chữ <c>"trái,trên,phải,dưới"</c> (pixel tới mép nút) hoặc trống.
    /// Chỉ đặt được khi nút có rộng/cao &gt; 0.
    /// </summary>
    [JsonIgnore]
    [DisplayName("Lề chữ (trái, trên, phải, dưới)")]
    [Description("Khoảng cách từ mép nút tới khung chữ. Đổi cỡ nút (kéo trên hình hoặc sửa rộng / cao) thì khung chữ tự co giãn và căn giữa ngang, chữ luôn ở giữa nút. Trống = căn theo cả nút. Chỉ có tác dụng khi nút có rộng / cao > 0.")]
    public string MarginText
    {
        // The stored box is turned back into four margins. With Rong 300, Height 80 and VungChu
        // [20,10,260,60], it shows "20,10,20,10". A non-null VungChu of the wrong length, or a
        // region with no size, shows "0,0,0,0"; a null VungChu shows an empty string.
        get => VungChu is { Length: 4 } && Rong > 0 && Height > 0
            ? $"{VungChu[0]},{VungChu[1]},{Rong - VungChu[0] - VungChu[2]},{Height - VungChu[1] - VungChu[3]}"
            : VungChu != null ? "0,0,0,0" : "";
        set
        {
            // Blank input clears the text box, and this is allowed even while the region has no
            // size.
            if (string.IsNullOrWhiteSpace(value)) { VungChu = null; return; }
            // The size is checked before parsing, because the box width and height are derived
            // from Rong and Height.
            if (Rong <= 0 || Height <= 0)
                throw new ArgumentException("Nút chưa có rộng / cao — kéo hoặc nhập kích thước trước khi đặt lề chữ.");
            // Commas, semicolons and spaces all act as separators, and empty pieces are dropped,
            // so "20, 10;20 10" gives four numbers.
            string[] p = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int[] m = new int[4];
            if (p.Length != 4) throw new ArgumentException("Cần 4 số: trái, trên, phải, dưới (vd 100,200,100,30).");
            // Mọi lề phải là số nguyên không âm.
            for (int i = 0; i < 4; i++)
                if (!int.TryParse(p[i], out m[i]) || m[i] < 0)
                    throw new ArgumentException("Lề chữ không hợp lệ — phải là số nguyên không âm.");
            // Margins become a box. "20,10,20,10" on a 300 by 80 region gives [20,10,260,60]. If
            // the margins exceed the size, for example "200,0,200,0" on width 300, the width is
            // floored at 1.
            VungChu = new[] { m[0], m[1], Math.Max(1, Rong - m[0] - m[2]), Math.Max(1, Height - m[1] - m[3]) };
        }
    }

    /// <summary>
    /// Co giãn khung chữ theo cỡ nút mới và căn giữa ngang. <c>rongCu</c>/<c>caoCu</c>
    /// = cỡ nút trước khi đổi. Không làm gì khi chưa có lề chữ hoặc cỡ nút chưa &gt; 0.
    /// </summary>
    public void KeepMarginsOnResize(int rongCu, int caoCu)
    {
        // Returns without changes when no four-value box exists or when the old or new size is not
        // positive, so the first sizing of a region leaves VungChu alone.
        if (VungChu is not { Length: 4 } || rongCu <= 0 || caoCu <= 0 || Rong <= 0 || Height <= 0) return;
        // Khung chữ đổi theo cỡ nút, rộng kẹp trong [1, Rong], cao tối thiểu 1.
        int rChu = Math.Min(Rong, Math.Max(1, VungChu[2] + Rong - rongCu));
        // The height also grows by the change in region height, so the top margin and the bottom
        // gap stay the same. Going from 80 to 100 high turns 60 into 80. The result is not capped
        // at Height.
        int cChu = Math.Max(1, VungChu[3] + Height - caoCu);
        // The old left margin is dropped and the box is centred horizontally. For a region 400
        // wide with a box 360 wide, x is 20. The top offset VungChu[1] is kept.
        VungChu = new[] { (Rong - rChu) / 2, VungChu[1], rChu, cChu };
    }
}

/// <summary>Dropdown <c>Căn dọc</c> trong GUI — sát mép trên / sát mép dưới / giữa.</summary>
public sealed class CanDocConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;
    /// <summary>
    /// Not exclusive, so the grid still accepts typed text outside the list; CanDocHieuLuc folds
    /// any such value to "giua".
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => false;
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        => new(new[] { "tren", "giua", "duoi" });
}

/// <summary>
/// Giao diện trang web — ảnh nền chung (phủ tối bằng <see cref="Darkening"/>) và
/// bảng màu dự phòng.
/// </summary>
public sealed class WebGd
{
    [JsonPropertyName("nen"), DisplayName("Ảnh nền chung mọi trang (trống = nền của trang máy chủ)")]
    public string? Background { get; set; }
    [JsonPropertyName("mau_nen"), DisplayName("Màu nền dự phòng (trang không tự đặt nền)")]
    public string FallbackBackColor { get; set; } = "#161209";
    [JsonPropertyName("mau_chu"), DisplayName("Màu chữ dự phòng")]
    public string FallbackTextColor { get; set; } = "#fff1dc";
    [JsonPropertyName("mau_lien_ket"), DisplayName("Màu liên kết dự phòng")]
    public string MauLienKet { get; set; } = "#e9c17a";
    /// <summary>
    /// Used as given, with no clamp applied in this class; the 0–255 range appears only in the
    /// display name.
    /// </summary>
    [JsonPropertyName("phu_toi"), DisplayName("Lớp tối phủ ảnh nền chung (0–255)")]
    public int Darkening { get; set; } = 140;
}

/// <summary>
/// Giao diện hộp thoại: ảnh nền, lớp tối phủ nền và nút mượn ảnh của vùng launcher.
/// </summary>
public sealed class DialogSettings
{
    /// <summary>Mặc định của <see cref="Darkening"/> — lớp tối phủ ảnh nền hộp (0–255).</summary>
    public const int PhuToiMacDinh = 150;

    [JsonPropertyName("nen"), DisplayName("Ảnh nền hộp thoại (trống = theo ô \"dùng ảnh nền trang web\")")]
    public string? Background { get; set; }
    [JsonPropertyName("dung_nen_web"), DisplayName("Ảnh nền hộp trống thì dùng ảnh nền trang web")]
    public bool DungNenWeb { get; set; }
    /// <summary>
    /// Defaults to PhuToiMacDinh, so the default lives in one constant.
    /// </summary>
    [JsonPropertyName("phu_toi"), DisplayName("Lớp tối phủ ảnh nền hộp (0–255)")]
    public int Darkening { get; set; } = PhuToiMacDinh;
    /// <summary>
    /// Holds the id of a VungGd whose images the main dialog button borrows; a null value is
    /// omitted from the JSON.
    /// </summary>
    [JsonPropertyName("nut_chinh"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), DisplayName("Nút chính mượn ảnh của vùng (trống = vao_game)")]
    public string? NutChinh { get; set; }
    [JsonPropertyName("nut_phu"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), DisplayName("Nút phụ mượn ảnh của vùng (trống = nhan_qua)")]
    public string? SecondaryButtonImage { get; set; }
}

/// <summary>Một liên kết: tên và địa chỉ.</summary>
public sealed class LienKetGd
{
    /// <summary>
    /// Both fields are nullable and stored under "ten" and "url".
    /// </summary>
    [JsonPropertyName("ten")] public string? Name { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}
