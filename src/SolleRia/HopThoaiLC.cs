/*
 * Builds a borderless, themed modal dialog that replaces the system message box, and offers static
 * helpers for messages, yes/no questions, and two- or three-button choices. The constructor
 * assembles a draggable title bar with a close label above a body panel. The body's background
 * bitmap is redrawn from the theme package whenever its size or the dialog's own picture changes.
 * HoiDialog is the single path behind every helper: it sizes the text area, picks a Label or a
 * scrollable TextBox, places the buttons and maps the DialogResult to an index. When a content
 * callback is given, a one-second timer re-reads the text until the dialog closes.
 */
using System.Drawing.Drawing2D;

namespace SolleRia;

// Hộp thoại tùy chỉnh theo giao diện (thay hộp thoại hệ thống).
public class HopThoaiLC : Form
{
    /// <summary>
    /// Theme package that supplies every color, font name and background used here; it is read
    /// again after construction by TaoNut, TaoVach, KieuGame and DatLaiAnhNen.
    /// </summary>
    protected readonly GoiGiaoDien UiPackage;
    /// <summary>
    /// Body panel under the title bar; subclasses and HoiDialog add their controls here, and its
    /// BackgroundImage is owned and disposed by this form.
    /// </summary>
    protected readonly Panel Than;
    protected readonly Font PhongDam;

    // Tranh nen rieng hop thoai (neu duoc gan) - ghi de anh nen chinh cua phien.
    private System.Drawing.Bitmap? nenRieng;

    /// <summary>
    /// coThan is the body size in 96-DPI pixels; the title bar height is added on top of it.
    /// </summary>
    public HopThoaiLC(GoiGiaoDien gd, string tieuDe, Size coThan)
    {
        UiPackage = gd;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // KeyPreview lets OnKeyDown see Escape before the focused child control does.
        KeyPreview = true;
        Text = tieuDe;

        Font = TaoPhong(gd, 9.75f, false);
        PhongDam = TaoPhong(gd, 10.5f, dam: true);

        // Nền + viền mỏng 1px
        BackColor = gd.Mau(Localization.Strings.Ce(), Localization.Strings.Bd());
        // The 1px padding leaves a strip of BackColor around the docked children, which forms the
        // border.
        Padding = new Padding(1);

        // Thanh tiêu đề
        Panel tieuDeBar = new Panel { Dock = DockStyle.Top, Height = Scale(34),
            BackColor = Sang(gd.Mau(Localization.Strings.db(), Localization.Strings.Bd()), 12) };
        Label lbTieuDe = new Label
        {
            Text = tieuDe, Dock = DockStyle.Fill,
            ForeColor = gd.Mau(Localization.Strings.Ci(), Localization.Strings.Bd()), Font = PhongDam,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Scale(12), 0, 0, 0),
        };
        Label lbDong = new Label
        {
            Text = Localization.Strings.Cn(), Dock = DockStyle.Right, Width = Scale(38),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
            Cursor = Cursors.Hand,
        };
        // Closing through the title bar yields Cancel, which HoiDialog maps to -1.
        lbDong.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        lbDong.MouseEnter += (_, _) => lbDong.BackColor = Color.FromArgb(150, 40, 30);
        lbDong.MouseLeave += (_, _) => lbDong.BackColor = Color.Transparent;
        // Keo tha hop thoai bang thanh tieu de
        MouseEventHandler keoTha = (_, e) =>
        {
            // Only the left button starts a drag, so other clicks on the bar do nothing.
            if (e.Button == MouseButtons.Left) { Api.NativeWindowMethods.StartWindowDrag(this); }
        };
        // The handler is attached to both the bar and its label because the label fills the bar
        // and would otherwise swallow the mouse-down.
        tieuDeBar.MouseDown += keoTha;
        lbTieuDe.MouseDown += keoTha;
        tieuDeBar.Controls.Add(lbTieuDe);
        tieuDeBar.Controls.Add(lbDong);

        Than = new Panel { Dock = DockStyle.Fill, BackColor = gd.Mau(Localization.Strings.db(), Localization.Strings.Bd()),
            ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
            Padding = new Padding(Scale(16), Scale(12), Scale(16), Scale(14)),
            BackgroundImageLayout = ImageLayout.None };

        // Ve lai nen theo do rong that cua hop thoai.
        Than.SizeChanged += (_, _) => DatLaiAnhNen(muonVe: false);
        // The form owns both bitmaps. The body image is detached before it is disposed so the
        // panel never paints a disposed image.
        Disposed += (_, _) =>
        {
            Image? cu = Than.BackgroundImage;
            Than.BackgroundImage = null;
            cu?.Dispose();
            nenRieng?.Dispose(); nenRieng = null;
        };

        // Than is added before the title bar, so the title bar docks to the top first and the Fill
        // panel takes the rest.
        Controls.Add(Than);
        Controls.Add(tieuDeBar);
        // The title bar's 34 is scaled together with the body height, and 2 is added for the 1px
        // border on each side; at 144 DPI, a 460x10 body gives 692 x round(44*1.5)+2 = 68.
        ClientSize = new Size(Scale(coThan.Width) + 2, Scale(coThan.Height + 34) + 2);
        DatLaiAnhNen(muonVe: false);
    }

    // Tranh nen rieng cua hop thoai, thay anh nen chinh.
    protected void DatNenMayChu(System.Drawing.Bitmap anh)
    {
        // Passing the current bitmap again must be a no-op, or the image just set would be
        // disposed below.
        if (ReferenceEquals(anh, nenRieng)) { return; }
        System.Drawing.Bitmap? cu = nenRieng;
        nenRieng = anh;
        DatLaiAnhNen(muonVe: true);
        // The old bitmap is disposed only after the redraw, so the body never draws from a
        // disposed source.
        cu?.Dispose();
    }

    // Co nen rieng hay khong
    internal bool HasBackground => nenRieng != null;

    /// <summary>
    /// muonVe forces a redraw; otherwise the image is rebuilt only when its size no longer matches
    /// the body, or when there is no image yet but a background exists to draw.
    /// </summary>
    private void DatLaiAnhNen(bool muonVe)
    {
        Image? cu = Than.BackgroundImage;
        if (!muonVe && (cu != null ? cu.Size == Than.ClientSize : nenRieng == null && UiPackage.AnhNenHop == null)) { return; }
        Than.BackgroundImage = UiPackage.VeNenHop(Than.ClientSize, null, nenRieng);
        cu?.Dispose();
        // Before the handle exists, child positions are not final; OnLoad repeats this pass.
        if (IsHandleCreated) { CatNenTrongSuot(Than, Than.BackgroundImage as System.Drawing.Bitmap, Point.Empty); }
    }

    // TrackBar khong ve nen trong suot - lay mau nen phia duoi gan vao.
    private static void CatNenTrongSuot(Control c, System.Drawing.Bitmap? nen, Point offset)
    {
        // Walks the control tree, adding each parent's offset so a nested TrackBar samples the
        // part of the bitmap that lies directly behind it.
        if (nen == null) { return; }
        foreach (Control con in c.Controls)
        {
            Point vt = new(offset.X + con.Left, offset.Y + con.Top);
            if (con is TrackBar)
            {
                con.BackColor = AverageColor(nen, new Rectangle(vt, con.Size), con.BackColor);
            }
            else if (con.HasChildren)
            {
                CatNenTrongSuot(con, nen, vt);
            }
        }
    }

    // Mau trung binh cua vung nen (lay mau cach 3px); vung rong -> mau mac dinh.
    internal static Color AverageColor(System.Drawing.Bitmap nen, Rectangle o, Color dung)
    {
        // The rectangle is clipped to the bitmap first; if nothing overlaps, the caller's fallback
        // color is returned, so n is never zero in the division.
        o.Intersect(new Rectangle(Point.Empty, nen.Size));
        if (o.Width <= 0 || o.Height <= 0) { return dung; }
        long r = 0, g = 0, b = 0, n = 0;
        // Only every third pixel in each direction is sampled; a 7x4 region reads x = 0,3,6 and y
        // = 0,3, which is 6 pixels. Alpha is dropped and the result is always opaque.
        for (int y = o.Top; y < o.Bottom; y += 3)
        {
            for (int x = o.Left; x < o.Right; x += 3)
            {
                Color c = nen.GetPixel(x, y);
                r += c.R; g += c.G; b += c.B; n++;
            }
        }
        return Color.FromArgb(255, (int)(r / n), (int)(g / n), (int)(b / n));
    }

    // Quy đổi px (gốc 96 DPI) sang px hiện tại (DPI của màn hình: Mono không có DeviceDpi)
    public int Scale(int x) { using Graphics g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(x * g.DpiX / 96f); }

    /// <summary>
    /// Escape behaves like the close label and returns Cancel.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    // Font trong mọi hộp thoại = font của giao diện.
    public static Font TaoPhong(GoiGiaoDien gd, float co, bool dam)
        => NgonNgu.TaoPhong(gd?.Phong?.Ten, co, dam ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Text fitting runs before the TrackBar pass so the colors are picked at the final layout.
        NgonNgu.FitControlText(this);
        CatNenTrongSuot(Than, Than.BackgroundImage as System.Drawing.Bitmap, Point.Empty);
    }

    // Nút - áp màu từ giao diện
    protected Button TaoNut(string chu, bool chinh, int rong = 110)
    {
        // The primary button uses the theme's accent color, white text and the bold font; the
        // others use the input-field color and the regular font.
        Button n = new Button
        {
            Text = chu, Width = Scale(rong), Height = Scale(32), FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = chinh ? UiPackage.Mau(Localization.Strings.Co(), Localization.Strings.Bd()) : UiPackage.Mau(Localization.Strings.CJ(), Localization.Strings.Bd()),
            ForeColor = chinh ? Color.White : UiPackage.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
            Font = chinh ? PhongDam : Font,
            UseVisualStyleBackColor = false,
        };
        n.FlatAppearance.BorderColor = UiPackage.Mau(Localization.Strings.Ce(), Localization.Strings.Bd());
        // Hover is 22 brighter and press is 14 darker than the button's own color; each channel is
        // clamped by Sang.
        n.FlatAppearance.MouseOverBackColor = Sang(n.BackColor, 22);
        n.FlatAppearance.MouseDownBackColor = Sang(n.BackColor, -14);
        return n;
    }

    // Nút game: chinh = nút nổi bật
    protected NutGame TaoNutGame(string chu, bool chinh, int rong, int cao) => new(UiPackage, chinh)
    {
        Text = chu, Size = new Size(Scale(rong), Scale(cao)),
        Font = chinh ? TaoPhong(UiPackage, 11f, dam: true) : TaoPhong(UiPackage, 9.75f, dam: true),
    };

    // Vạch ngăn: vệt sáng mờ dần 2 đầu theo màu giao diện
    protected Control TaoVach(int rong, int cao = 2)
    {
        // The height is at least 1 so the strip never disappears.
        Panel vach = new() { Size = new Size(rong, Math.Max(1, cao)), BackColor = Color.Transparent };
        vach.Paint += delegate(object? s, PaintEventArgs e)
        {
            if (vach.Width <= 0) { return; }
            Color mau = UiPackage.Mau(Localization.Strings.Co(), Localization.Strings.Bd());
            using LinearGradientBrush butTo = new(new Rectangle(0, 0, vach.Width, vach.Height),
                Color.FromArgb(0, mau), Color.FromArgb(0, mau), 0f);
            // The horizontal gradient is fully transparent at both ends and peaks at the center:
            // alpha 230 for strips thicker than 1px, and 120 for hairlines.
            butTo.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, mau), Color.FromArgb(cao > 1 ? 230 : 120, mau), Color.FromArgb(0, mau) },
                Positions = new[] { 0f, 0.5f, 1f },
            };
            e.Graphics.FillRectangle(butTo, 0, 0, vach.Width, vach.Height);
        };
        return vach;
    }

    /// <summary>
    /// Restyles an already built dialog: the border becomes the darkened average of two theme
    /// colors, widens to 2px, and gains a glowing divider under the title bar.
    /// </summary>
    protected void KieuGame()
    {
        // The body size is captured before the padding changes, because the wider padding shrinks
        // Than on the next layout.
        Size coThanCu = Than.ClientSize;
        BackColor = Sang(Color.FromArgb(255,
            (UiPackage.Mau(Localization.Strings.Co(), Localization.Strings.Bd()).R + UiPackage.Mau(Localization.Strings.Ce(), Localization.Strings.Bd()).R) / 2,
            (UiPackage.Mau(Localization.Strings.Co(), Localization.Strings.Bd()).G + UiPackage.Mau(Localization.Strings.Ce(), Localization.Strings.Bd()).G) / 2,
            (UiPackage.Mau(Localization.Strings.Co(), Localization.Strings.Bd()).B + UiPackage.Mau(Localization.Strings.Ce(), Localization.Strings.Bd()).B) / 2), -40);
        Padding = new Padding(2);
        Control vach = TaoVach(1, Scale(2));   // vệt sáng mờ ngăn kẹp 2 phần
        vach.Dock = DockStyle.Top;
        Controls.Add(vach);
        // The divider is moved to index 1, between Than at 0 and the title bar, so docking stacks
        // title bar, divider, then body from the top.
        Controls.SetChildIndex(vach, 1);
        // Only top-docked panels other than the body and divider are searched, which reaches the
        // title bar's right-docked close label and enlarges its glyph.
        foreach (Control p in Controls)
            if (!ReferenceEquals(p, Than) && !ReferenceEquals(p, vach) && p.Dock == DockStyle.Top)
                foreach (Control c in p.Controls)
                    if (c is Label lb && lb.Dock == DockStyle.Right)
                        lb.Font = TaoPhong(UiPackage, 11.5f, dam: true);
        // 4 covers the 2px border on each side; the height grows by the divider plus 2 for the
        // extra 1px of padding at the top and bottom.
        ClientSize = new Size(coThanCu.Width + 4, ClientSize.Height + Scale(2) + 2);
    }

    protected TextBox TaoO(bool matKhau = false) => new()
    {
        BackColor = UiPackage.Mau(Localization.Strings.CJ(), Localization.Strings.Bd()), ForeColor = UiPackage.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
        BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = matKhau,
    };

    protected Label TaoNhan(string chu, bool phu = false) => new()
    {
        Text = chu, AutoSize = true, BackColor = Color.Transparent,
        ForeColor = phu ? UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd()) : UiPackage.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
    };

    /// <summary>
    /// Shifts every channel by the same amount, clamped to 0..255, and forces full opacity; for
    /// example, (250,100,0) with +12 gives (255,112,12).
    /// </summary>
    public static Color Sang(Color c, int them)
    {
        int Kep(int v) => Math.Max(0, Math.Min(255, v + them));
        return Color.FromArgb(255, Kep(c.R), Kep(c.G), Kep(c.B));
    }

    // Hộp thoại báo tin (1 nút)
    public static void Bao(IWin32Window? cha, GoiGiaoDien gd, string tieuDe, string noiDung)
        => HoiDialog(cha, gd, tieuDe, noiDung, null, null);

    /// <summary>
    /// The second button here yields Cancel rather than Retry, so both it and closing map to -1;
    /// true means the first button only.
    /// </summary>
    public static bool Hoi(IWin32Window? cha, GoiGiaoDien gd, string tieuDe, string noiDung)
        => HoiDialog(cha, gd, tieuDe, noiDung, Dich(gd, Localization.Strings.du()), Dich(gd, Localization.Strings.dV())) == 0;

    // Dịch qua giao diện, hoặc qua Ngôn ngữ khi chưa có giao diện
    private static string Dich(GoiGiaoDien? gd, string khoa)
        => gd == null ? NgonNgu.Translate(khoa) : gd.Chu(khoa);

    // Chọn 1 trong 2 nút: 0 = nut1, 1 = nut2, -1 = đóng hộp thoại
    public static int Chon(IWin32Window? cha, GoiGiaoDien gd, string tieuDe, string noiDung, string nut1, string nut2)
        => HoiDialog(cha, gd, tieuDe, noiDung, nut1, nut2, coHuy: true);

    // Chọn 1 trong 3 nút: 0 = nut1, 1 = nut2, 2 = nutThem, -1 = đóng hộp thoại
    public static int Chon3(IWin32Window? cha, GoiGiaoDien gd, string tieuDe, string noiDung,
        string nut1, string nut2, string nutThem)
        => HoiDialog(cha, gd, tieuDe, noiDung, nut1, nut2, coHuy: true, nutThem: nutThem);

    // Báo tin với nội dung được làm mới mỗi giây khi hộp thoại còn mở
    internal static void ShowMessage(IWin32Window? cha, GoiGiaoDien gd, string tieuDe, Func<string?> layNoiDung)
        => HoiDialog(cha, gd, tieuDe, layNoiDung?.Invoke(), null, null, giuMo: layNoiDung);

    // giuMo != null: nội dung được lấy lại mỗi giây
    private static int HoiDialog(IWin32Window? cha, GoiGiaoDien gd, string tieuDe,
        string? noiDung, string? nut1, string? nut2, bool coHuy = false, Func<string?>? giuMo = null,
        string? nutThem = null)
    {
        // hai is true for two- or three-button forms; Bao passes null and gets a single button
        // with a default translated caption.
        bool hai = nut1 != null;
        using HopThoaiLC d = new HopThoaiLC(gd, tieuDe, new Size(460, 10));
        int rong = d.Scale(428);
        // The text is measured at the fixed content width with word wrap to get its needed height.
        Size coChu = TextRenderer.MeasureText(noiDung ?? Localization.Strings.C(), d.Font, new Size(rong, 0), TextFormatFlags.WordBreak);
        // The text area is capped at 360 scaled pixels; coChu.Height + 10 > coKh below is true only
        // when this cap applies.
        int coKh = Math.Min(d.Scale(360), coChu.Height + 10);
        // The content passes through the same two replacements as every timer refresh, so the
        // first text and later updates are shown in the same form.
        string noiDungHien = (noiDung ?? Localization.Strings.C()).Replace(Localization.Strings.aX(), Localization.Strings.bB()).Replace(Localization.Strings.bB(), Localization.Strings.aX());
        // Không có nền hoặc nội dung dài -> TextBox cuộn được; ngược lại Label trong suốt
        Control? oNoiDung = (gd.AnhNenHop == null || coChu.Height + 10 > coKh)
            ? new TextBox
            {
                Text = noiDungHien, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = gd.Mau(Localization.Strings.db(), Localization.Strings.Bd()), ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
                ScrollBars = coChu.Height + 10 > coKh ? ScrollBars.Vertical : ScrollBars.None,
                Location = new Point(d.Scale(16), d.Scale(14)), Size = new Size(rong, coKh), TabStop = false,
            }
            : new Label
            {
                Text = noiDungHien, AutoSize = false, BackColor = Color.Transparent,
                ForeColor = gd.Mau(Localization.Strings.dC(), Localization.Strings.Bd()),
                Location = new Point(d.Scale(16), d.Scale(14)), Size = new Size(rong, coKh),
                UseMnemonic = false,
            };
        d.Than.Controls.Add(oNoiDung);
        Button nutOk = d.TaoNut(nut1 != null ? nut1 : Dich(gd, Localization.Strings.dv()), true, 100);
        nutOk.DialogResult = DialogResult.OK;
        // With one button it sits at the right (344); with two, OK moves to 236 and the second
        // button takes 344.
        nutOk.Location = new Point(d.Scale(hai ? 236 : 344), coKh + d.Scale(28));
        d.Than.Controls.Add(nutOk);
        d.AcceptButton = nutOk;
        if (hai)
        {
            Button n2 = d.TaoNut(nut2!, false, 100);
            // In Chon and Chon3, the second button returns Retry so it can be told apart from
            // Cancel, which closing produces.
            n2.DialogResult = coHuy ? DialogResult.Retry : DialogResult.Cancel;
            n2.Location = new Point(d.Scale(344), coKh + d.Scale(28));
            d.Than.Controls.Add(n2);
            // Escape and the close label still cancel, but only Hoi binds Escape to the second
            // button as CancelButton.
            if (!coHuy) { d.CancelButton = n2; }
            if (nutThem != null)
            {
                // The third button is wider (168) and sits on the left at 60, returning No.
                Button n3 = d.TaoNut(nutThem, false, 168);
                n3.DialogResult = DialogResult.No;
                n3.Location = new Point(d.Scale(60), coKh + d.Scale(28));
                d.Than.Controls.Add(n3);
            }
        }
        // The height is the text area plus 110 scaled pixels for padding, the button row and the
        // title bar; at 96 DPI, 60px of text gives 172.
        d.ClientSize = new Size(d.Scale(460) + 2, coKh + d.Scale(110) + 2);
        d.Shown += (_, _) => nutOk.Focus();   // focus mặc định vào OK

        System.Windows.Forms.Timer? t = null;
        if (giuMo != null)
        {
            // The timer starts on Shown and runs on the UI thread, so the text updates only while
            // the modal loop is running.
            t = new System.Windows.Forms.Timer { Interval = 1000 };
            t.Tick += (_, _) =>
            {
                // Exceptions from the callback or the assignment are swallowed, so a failing
                // refresh keeps the last text and the timer keeps ticking.
                try { oNoiDung.Text = (giuMo() ?? Localization.Strings.C()).Replace(Localization.Strings.aX(), Localization.Strings.bB()).Replace(Localization.Strings.bB(), Localization.Strings.aX()); }
                catch (Exception) { }
            };
            d.Shown += (_, _) => t.Start();
        }

        try
        {
            DialogResult r = d.ShowDialog(cha);
            // The mapping is OK → 0, Retry → 1, No → 2, and anything else (Cancel from close or
            // Escape) → -1.
            return r switch
            {
                System.Windows.Forms.DialogResult.Retry => 1,   // nut2
                System.Windows.Forms.DialogResult.OK => 0,      // nut1
                System.Windows.Forms.DialogResult.No => 2,      // nutThem
                _ => -1,
            };
        }
        finally { t?.Dispose(); }
    }
}
