/*
 * The dialog takes the player through a sign-in panel and then a logged-in panel with two tabs:
 * one claims a gift code for a chosen character, the other opens the top-up portal. A successful
 * sign-in loads the character list and starts a portal-status check in the background. The top-up
 * tab becomes visible only after that check reports Open. Every network step disables the controls
 * through TatNut and re-enables them afterwards. API errors go through BaoLoi, which returns to
 * the sign-in panel when the session is gone. One cancellation source stops the background-image
 * fetch and the portal check when the form closes, and a logout follows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SolleRia;

/// <summary>
/// Nhận quà bằng mã cho nhân vật của tài khoản game.
/// </summary>
public sealed class NhanQuaForm : HopThoaiLC {
    /// <summary>
    /// Width shared by the client area and all four panels.
    /// </summary>
    private const int Rong = 428;
    private readonly QuaTang quaTang;
    private readonly TrangThaiCai trangThai;
    private readonly TopUpPage napQb;
    /// <summary>
    /// Shows a URL with a title and returns false when it could not; when null, NapVao always ends
    /// with the not-opened message.
    /// </summary>
    private readonly Func<string, string, bool>? hienThi;
    private readonly Panel trangDangNhap = TaoTrang(Rong, new Padding(0, 18, 0, 14));
    private readonly Panel trangVatPham = TaoTrang(Rong, new Padding(0, 18, 0, 14), false);
    private readonly Panel trangQua = TaoTrang(Rong, new Padding(0, 16, 0, 14), false);
    private readonly Panel trangNap = TaoTrang(Rong, new Padding(0, 16, 0, 14), false);
    private readonly TextBox oTen = TaoOChu(CoMotDong, "Nhập tên Loginserver");
    private readonly TextBox oMatKhau = TaoOChu(CoMk, "Nhập mật khẩu", pass: true);
    private readonly TextBox oMa = TaoOChu(CoMotDong, "Nhập mã nhận quà");
    private readonly TextBox oNhat = TaoOChu(CoNhieuDong, "Nhật ký trao quà sẽ hiện tại đây", ghiOnly: true);
    private readonly CheckBox nhoTen = TaoHopKiem("Nhớ tên đăng nhập ở máy này", false);
    private readonly ComboBox cbNhanVat = TaoDanhSach();
    private readonly Label lbTB;
    private readonly Label lbXin;
    private readonly Label lbNap;
    private readonly Label lbNapGhi;
    private readonly NutGame nutDangNhap;
    private readonly NutGame nutNhanQua;
    private readonly NutGame nutNapNhanVat;
    private readonly NutGame nutDangXuat;
    private readonly NutGame tabQua;
    private readonly NutGame tabNap;
    private readonly NutGame napVaoGame = new(Localization.Strings.ln());
    /// <summary>
    /// Cancelled in OnFormClosed so the portal check and background fetch stop with the form; both
    /// return silently on cancellation.
    /// </summary>
    private readonly CancellationTokenSource huy = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first 60-second comparison in SetLoggedInView always
    /// triggers a check.
    /// </summary>
    private DateTime lanPingCuoi;

    /// <summary>
    /// Lets callers await the background fetch; it stays null until NapAnh runs.
    /// </summary>
    internal Task<ServerBackground.BackgroundResult>? BackgroundTask { get; private set; }
    internal Task<bool>? LoginCheckTask { get; private set; }
    /// <summary>
    /// Starts as DangKiem, so TatNut and CapNhatCamNap keep the top-up button disabled until a check
    /// reports Open.
    /// </summary>
    internal TopUpPage.TrangThai CurrentPortalStatus { get; private set; } = TopUpPage.TrangThai.DangKiem;

    public NhanQuaForm(GoiGiaoDien gd, QuaTang quaTang, TrangThaiCai trangThai, ServerBackground? anhNen, TopUpPage napQb, Func<string, string, bool>? hienThi) : base(gd, gd.Chu(Localization.Strings.CA()), new Size(Rong, 430)) {
        this.quaTang = quaTang;
        this.trangThai = trangThai;
        this.napQb = napQb;
        this.hienThi = hienThi;
        lbTB = TaoNhan(UiPackage.Chu(Localization.Strings.lr()));
        lbXin = TaoNhan("");
        lbNap = TaoNhan("");
        lbNapGhi = TaoNhan("");
        nutDangNhap = new(UiPackage.Chu(Localization.Strings.lj()));
        nutNhanQua = new(UiPackage.Chu(Localization.Strings.ll()));
        nutNapNhanVat = new(UiPackage.Chu(Localization.Strings.lm()));
        nutDangXuat = new(UiPackage.Chu(Localization.Strings.ln()));
        tabQua = new(UiPackage.Chu(Localization.Strings.lB()));
        tabNap = new(UiPackage.Chu(Localization.Strings.lC()));
        ClientSize = new Size(Rong, 430);
        // The background is fetched only when a ServerBackground is supplied.
        if (anhNen is not null) Load += async (_, _) => await NapAnh(anhNen);
        // The remembered account name (saved at sign-in) fills the name box and ticks the remember box.
        oTen.Text = trangThai.TaiKhoan ?? Localization.Strings.C();
        nhoTen.Checked = !string.IsNullOrEmpty(trangThai.TaiKhoan);
        // Puts the cursor straight in the password box when the name field already has text.
        Shown += (_, _) => (oTen.Text.Length > 0 ? oMatKhau : oTen).Focus();
        tabNap.Visible = false;
        trangQua.Visible = false;
        trangNap.Visible = false;
        AcceptButton = nutDangNhap;
        nutDangNhap.Click += async (_, _) => await ThuDangNhap();
        nutNhanQua.Click += async (_, _) => await ThuNhanQua();
        nutNapNhanVat.Click += async (_, _) => await NapNhanVat();
        // Returns to the sign-in panel only after the logout call completes.
        nutDangXuat.Click += async (_, _) => { await quaTang.DangXuat(); VeDangNhap(); };
        tabQua.Click += (_, _) => SetLoggedInView(false);
        tabNap.Click += (_, _) => SetLoggedInView(true);
        napVaoGame.Click += async (_, _) => await NapVao();
        // The panels flow their controls; the status line sits under whichever panel shows.
        trangDangNhap.Controls.AddRange(new Control[] { oTen, oMatKhau, nhoTen, nutDangNhap });
        trangQua.Controls.AddRange(new Control[] { cbNhanVat, nutNapNhanVat, oMa, nutNhanQua, oNhat });
        trangNap.Controls.AddRange(new Control[] { lbNap, lbNapGhi, napVaoGame });
        trangVatPham.Controls.AddRange(new Control[] { lbTB, tabQua, tabNap, nutDangXuat, trangQua, trangNap });
        lbXin.Dock = DockStyle.Bottom; trangQua.Dock = trangNap.Dock = DockStyle.None;
        Than.Controls.AddRange(new Control[] { lbXin, trangVatPham, trangDangNhap });
    }

    // Layout helpers for the field initialisers: a flowing panel of width rong, text boxes of a line height, a check box, a list.
    private const int CoMotDong = 26, CoMk = 26, CoNhieuDong = 120;
    private static Panel TaoTrang(int rong, Padding dem, bool hien = true) => new FlowLayoutPanel { Width = rong - 32, MaximumSize = new Size(rong - 32, 0), Padding = dem, Visible = hien, BackColor = Color.Transparent, Dock = DockStyle.Top, AutoSize = true };
    private static TextBox TaoOChu(int cao, string goiY, bool pass = false, bool ghiOnly = false) => new() { Height = cao, Width = Rong - 32, Multiline = cao > CoMotDong, ReadOnly = ghiOnly, UseSystemPasswordChar = pass, AccessibleDescription = goiY, ScrollBars = cao > CoMotDong ? ScrollBars.Vertical : ScrollBars.None };
    private static CheckBox TaoHopKiem(string chu, bool chon) => new() { Text = chu, Checked = chon, AutoSize = true, BackColor = Color.Transparent };
    private static ComboBox TaoDanhSach() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Rong - 32 };

    private Label TaoNhan(string chu) => new() { Text = chu, AutoSize = true, Font = PhongDam, ForeColor = UiPackage.Mau(Localization.Strings.Ci(), Localization.Strings.Bd()), BackColor = Color.Transparent };

    /// <summary>Bat/tat nut luc dang giao tiep.</summary>
    private void TatNut(bool dang) {
        UseWaitCursor = dang;
        foreach (Control k in new Control[] { nutDangNhap, nutNhanQua, nutNapNhanVat, nutDangXuat, oTen, oMatKhau, oMa, cbNhanVat, tabQua, tabNap }) k.Enabled = !dang;
        // The top-up button needs both an idle form and Open status, so ending a call never
        // enables it while the portal is closed or unchecked.
        napVaoGame.Enabled = !dang && CurrentPortalStatus == TopUpPage.TrangThai.Open;
    }
    private void VeDangNhap() {
        trangVatPham.Visible = false;
        trangDangNhap.Visible = true;
        AcceptButton = nutDangNhap;
        oMatKhau.Focus();
    }
    /// <summary>
    /// chuyen true shows the top-up tab and makes Enter press napVaoGame instead of the claim
    /// button. Opening that tab 90 seconds after the last check starts a new check; opening it
    /// after 30 seconds does not.
    /// </summary>
    internal void SetLoggedInView(bool chuyen) {
        tabQua.Chon = !chuyen;
        tabNap.Chon = chuyen;
        trangQua.Visible = !chuyen;
        trangNap.Visible = chuyen;
        AcceptButton = chuyen ? napVaoGame : nutNhanQua;
        lbXin.Text = Localization.Strings.C();
        if (chuyen) {
            if ((DateTime.UtcNow - lanPingCuoi).TotalSeconds > 60) _ = NapNapQb();
        }
    }
    private async Task ThuDangNhap() {
        string ten = oTen.Text.Trim();
        // Only the name is trimmed; the password is checked and sent as typed.
        if (ten.Length == 0 || oMatKhau.Text.Length == 0) { lbXin.Text = UiPackage.Chu(Localization.Strings.mb()); return; }
        TatNut(true);
        lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd());
        lbXin.Text = UiPackage.Chu(Localization.Strings.mC());
        try {
            await quaTang.DangNhap(ten, oMatKhau.Text);
            oMatKhau.Text = Localization.Strings.C();
            // When the box is unchecked the stored account becomes null, so a previously
            // remembered name is forgotten on this login.
            trangThai.TaiKhoan = nhoTen.Checked ? ten : null;
            // A failed save is ignored so the login still completes.
            try { trangThai.Luu(); } catch (Exception) { }
            lbXin.Text = Localization.Strings.C();
            lbTB.Text = UiPackage.Chu(Localization.Strings.mc(), quaTang.TaiKhoan!);
            trangDangNhap.Visible = false; trangVatPham.Visible = true;
            SetLoggedInView(false);
            // The portal check runs unawaited alongside the character load.
            _ = NapNapQb();
            await NapNhanVat();
        } catch (LoiApi e) { lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cu(), Localization.Strings.Bd()); lbXin.Text = e.Message; }
        finally { TatNut(false); }
    }
    private async Task NapNhanVat() {
        TatNut(true);
        try {
            List<NhanVat> ds = await quaTang.DanhSachNhanVat();
            // The list is rebuilt each time and the first character is preselected; an empty
            // result leaves nothing selected and shows the no-characters message.
            cbNhanVat.Items.Clear();
            foreach (NhanVat nv in ds) cbNhanVat.Items.Add(nv);
            if (cbNhanVat.Items.Count > 0) cbNhanVat.SelectedIndex = 0;
            lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd());
            lbXin.Text = ds.Count == 0 ? UiPackage.Chu(Localization.Strings.mH()) : Localization.Strings.C();
            // The code box gets focus only while the gift tab is showing.
            if (trangQua.Visible) oMa.Focus();
        } catch (LoiApi e) { BaoLoi(e); }
        finally { TatNut(false); }
    }

    private async Task ThuNhanQua() {
        // The character is checked before the code, so with both missing only the character
        // message appears.
        if (cbNhanVat.SelectedItem is not NhanVat nv) { lbXin.Text = UiPackage.Chu(Localization.Strings.mD()); return; }
        if (oMa.Text.Trim().Length == 0) { lbXin.Text = UiPackage.Chu(Localization.Strings.md()); return; }
        TatNut(true);
        lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd());
        lbXin.Text = UiPackage.Chu(Localization.Strings.mE());
        try {
            RewardResult kq = await quaTang.ExchangeGift(nv.Id, oMa.Text);
            // Replaces the previous log with the server message followed by one MoTaVatPham line
            // per item, separated by Localization.Strings.aX().
            oNhat.Text = $"{kq.ThongBao}{Localization.Strings.aX()}{string.Join(Localization.Strings.aX(), kq.VatPham.Select(f => MoTaVatPham(f)))}{Localization.Strings.aX()}";
            lbXin.ForeColor = UiPackage.Mau(Localization.Strings.BW(), Localization.Strings.Bd());
            lbXin.Text = UiPackage.Chu(Localization.Strings.me(), nv.Name);
            // The code is reset only after success, so a rejected code stays in the box for
            // editing.
            oMa.Text = Localization.Strings.C();
        } catch (LoiApi e) { BaoLoi(e); }
        finally { TatNut(false); }
    }
    private void BaoLoi(LoiApi e) {
        lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cu(), Localization.Strings.Bd());
        lbXin.Text = e.Message;
        // An error that leaves DaDangNhap false means the session is gone, so the sign-in panel is
        // shown again.
        if (!quaTang.DaDangNhap) VeDangNhap();
    }
    private async Task NapNapQb() {
        // The timestamp is set before the call, so another tab switch within 60 seconds starts no
        // second check even if this one fails.
        lanPingCuoi = DateTime.UtcNow;
        bool mo;
        try {
            LoginCheckTask = quaTang.NapTrangThai(huy.Token);
            mo = await LoginCheckTask;
        } catch (OperationCanceledException) { return; } catch (ObjectDisposedException) { return; }
        catch (LoiApi e) { if (!IsDisposed) BaoLoi(e); return; }
        // The form may have closed while the check was awaited.
        if (IsDisposed) return;
        CurrentPortalStatus = mo ? TopUpPage.TrangThai.Open : TopUpPage.TrangThai.Dong;
        CapNhatCamNap();
    }
    private void CapNhatCamNap() {
        bool mo = CurrentPortalStatus == TopUpPage.TrangThai.Open;
        tabNap.Visible = mo;
        lbNap.Text = UiPackage.Chu(Localization.Strings.kL());
        lbNap.ForeColor = UiPackage.Mau(Localization.Strings.BW(), Localization.Strings.Bd());
        lbNapGhi.Text = UiPackage.Chu(Localization.Strings.kl());
        lbNapGhi.ForeColor = UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd());
        napVaoGame.Enabled = mo && !UseWaitCursor;
        // A portal that closes while its tab is showing switches the view back to the gift tab.
        if (!mo && trangNap.Visible) SetLoggedInView(false);
    }
    private async Task NapVao() {
        // Guards against Enter reaching napVaoGame while the portal is not Open.
        if (CurrentPortalStatus != TopUpPage.TrangThai.Open) return;
        TatNut(true);
        lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cx(), Localization.Strings.Bd());
        lbXin.Text = UiPackage.Chu(Localization.Strings.mF());
        TopUpResult kq;
        try {
            kq = await quaTang.Activate();
        } catch (LoiApi e) { TatNut(false); BaoLoi(e); return; }
        TatNut(false);
        if (IsDisposed) return;
        // A closed answer updates the status, hides the tab, and shows the server's message or a
        // fallback when that message is blank.
        if (!kq.IsOpen) {
            CurrentPortalStatus = TopUpPage.TrangThai.Dong; CapNhatCamNap();
            lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Br(), Localization.Strings.Bd());
            lbXin.Text = string.IsNullOrWhiteSpace(kq.ThongBao) ? UiPackage.Chu(Localization.Strings.mf()) : kq.ThongBao;
            return;
        }
        // The returned URL must pass Game.ChoPhepWeb against Game.MayChoPhep; a null result means
        // it was refused and nothing is opened.
        string? duongDan = napQb?.ResolveOpenUrl(kq.Url, u => Game.ChoPhepWeb(u, Game.MayChoPhep));
        if (duongDan is null) { lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cu(), Localization.Strings.Bd()); lbXin.Text = UiPackage.Chu(Localization.Strings.mG()); return; }
        lbXin.Text = Localization.Strings.C();
        if (hienThi is null || !hienThi(duongDan, UiPackage.Chu(Localization.Strings.mg()))) {
            lbXin.ForeColor = UiPackage.Mau(Localization.Strings.Cu(), Localization.Strings.Bd());
            // Game.LyDoKhongMo supplies the reason when it is set; otherwise a generic message is
            // shown.
            lbXin.Text = Game.LyDoKhongMo ?? UiPackage.Chu(Localization.Strings.GZ());
        }
    }
    private async Task NapAnh(ServerBackground anhNen) {
        ServerBackground.BackgroundResult kq;
        // The kept image shows first, so a 304 or a still-fresh cache leaves it in place.
        DatNenMayChu(anhNen.DocBanLuu());
        try {
            // Runs the fetch off the UI thread and keeps the task in BackgroundTask for outside
            // callers.
            BackgroundTask = Task.Run(() => anhNen.Hoi(huy.Token));
            kq = await BackgroundTask;
        } catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is ObjectDisposedException or IOException or HttpRequestException or InvalidOperationException) { return; }
        // If the form closed meanwhile, the image is disposed here because nothing else will take
        // it.
        if (IsDisposed || huy.IsCancellationRequested) { kq.Anh?.Dispose(); return; }
        // Moi sets the new image and KhongCo clears the background; any other state leaves the
        // current background unchanged.
        if (kq.TrangThai == ServerBackground.TrangThai.Moi) DatNenMayChu(kq.Anh);
        else if (kq.TrangThai == ServerBackground.TrangThai.KhongCo) DatNenMayChu(null);
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // Cancels first so pending checks and fetches see the token before the form is torn down.
        huy.Cancel();
        base.OnFormClosed(e);
        // Waits at most 3 seconds for the logout and ignores any failure so closing always
        // finishes.
        try { quaTang.DangXuat().Wait(3000); } catch (Exception) { }
    }
    /// <summary>
    /// Formats one granted item from its name and quantity.
    /// </summary>
    private string MoTaVatPham(VatPhamQua f) => UiPackage.Chu(Localization.Strings.kM(), f.Name, f.SoLuong);
}
