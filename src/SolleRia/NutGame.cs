/*
 * A button drawn with the skin. It borrows the images of a launcher region (DialogSettings.NutChinh
 * for the primary button, defaulting to the main button's region, and SecondaryButtonImage for the
 * others) and picks one by state like the main window does: disabled, pressed or selected, hover,
 * normal. Without images it draws a block in the skin's accent or input colour. Being a Button it
 * is an IButtonControl, so forms can use it as AcceptButton and it carries a DialogResult.
 */
using Localization;

namespace SolleRia;

// Nút vẽ theo giao diện (ảnh mượn của vùng launcher, không có thì khối màu).
public class NutGame : Button
{
    private readonly GoiGiaoDien gd;
    private readonly bool chinh;
    private bool chon, tro, bam;

    public NutGame(GoiGiaoDien gd, bool chinh)
    {
        this.gd = gd ?? NgonNgu.GoiHien ?? GoiGiaoDien.MacDinh();
        this.chinh = chinh;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    /// <summary>Nút phụ theo giao diện đang dùng (NgonNgu.GoiHien).</summary>
    public NutGame(string chu) : this(null, false) => Text = chu;

    /// <summary>Đang chọn (vd thẻ đang mở): vẽ như đang bấm.</summary>
    public bool Chon
    {
        get => chon;
        set { if (chon != value) { chon = value; Invalidate(); } }
    }

    protected override void OnMouseEnter(EventArgs e) { tro = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { tro = bam = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { bam = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { bam = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        OnPaintBackground(e);
        var g = e.Graphics;
        var r = ClientRectangle;
        var vung = gd.Vung1(chinh ? gd.HopThoai?.NutChinh ?? Strings.Bc() : gd.HopThoai?.SecondaryButtonImage);
        var a = vung?.Image;
        var hinh = (!Enabled ? gd.Anh(a?.Tat) : bam || chon ? gd.Anh(a?.Bam ?? a?.Tro) : tro ? gd.Anh(a?.Tro) : null) ?? gd.Anh(a?.Thuong);
        if (hinh != null) g.DrawImage(hinh, r);
        else
        {
            var mau = gd.Mau(chinh ? Strings.Co() : Strings.CJ(), Strings.Bd());
            mau = HopThoaiLC.Sang(mau, !Enabled ? -30 : bam || chon ? -14 : tro ? 22 : 0);
            using var nen = new SolidBrush(mau);
            using var vien = new Pen(gd.Mau(Strings.Ce(), Strings.Bd()));
            g.FillRectangle(nen, r);
            g.DrawRectangle(vien, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
        if (bam) r.Offset(1, 1);
        TextRenderer.DrawText(g, Text, Font, r, Enabled ? gd.Mau(vung?.TextColor ?? Strings.Ci(), Strings.Bd()) : gd.Mau(Strings.CO(), Strings.Bd()),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }
}
