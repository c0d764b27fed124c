/*
 * A sign-in dialog that lays out account and password boxes, a remember checkbox, sign-in and
 * cancel buttons, and a status label docked along the bottom. A click on the sign-in button, or
 * Enter through AcceptButton, runs DangNhapAsync. It checks the input, locks the inputs and awaits
 * quaTang.DangNhap. On success it saves or clears the remembered account in trangThai and closes
 * with OK. The dangXuLy flag links that request to the closing handler, which refuses any close
 * while it is set.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace SolleRia;

public sealed class DangNhapForm : HopThoaiLC
{
    private readonly QuaTang quaTang;
    private readonly TrangThaiCai trangThai;
    private readonly TextBox oTaiKhoan;
    private readonly TextBox oMatKhau;
    private readonly CheckBox chkNhoTaiKhoan;
    private readonly Label nhanTrangThai;
    private readonly Button nutDangNhap;
    private readonly Button nutHuy;
    /// <summary>
    /// Set only from just before the request until its finally block; Form_FormClosing reads it to
    /// cancel closing.
    /// </summary>
    private bool dangXuLy;

    public DangNhapForm(GoiGiaoDien gd, QuaTang qua, TrangThaiCai tt) : this(gd, qua, tt, false)
    {
    }

    /// <summary>
    /// dangKy picks both the window caption and the heading text; the public constructor always
    /// passes false.
    /// </summary>
    internal DangNhapForm(GoiGiaoDien gd, QuaTang qua, TrangThaiCai tt, bool dangKy) : base(gd,
        gd.Chu(dangKy ? Strings.KV() : Strings.Ku()),
        new Size(440, 300))
    {
        quaTang = qua;
        trangThai = tt;
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };
        nhanTrangThai = new Label
        {
            Dock = DockStyle.Bottom,
            Height = Scale(40),
            ForeColor = gd.Mau(Strings.Cu(), Strings.Bd()),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Label tieuDe = TaoNhan(gd.Chu(dangKy ? Strings.KW() : Strings.Kv()), phu: true);
        tieuDe.AutoSize = false;
        tieuDe.Size = new Size(Scale(400), Scale(40));
        tieuDe.Location = new Point(0, 0);
        Label nhanTaiKhoan = TaoNhan(gd.Chu(Strings.Kw()));
        nhanTaiKhoan.Location = new Point(0, Scale(52));
        oTaiKhoan = TaoO(matKhau: false);
        oTaiKhoan.Location = new Point(Scale(110), Scale(48));
        oTaiKhoan.Width = Scale(290);
        // Falls back to Strings.C() when no account was remembered, the same value later used to
        // clear the password box.
        oTaiKhoan.Text = tt.TaiKhoan ?? Strings.C();
        Label nhanMatKhau = TaoNhan(gd.Chu(Strings.KX()));
        nhanMatKhau.Location = new Point(0, Scale(90));
        oMatKhau = TaoO(matKhau: true);
        oMatKhau.Location = new Point(Scale(110), Scale(86));
        oMatKhau.Width = Scale(290);
        chkNhoTaiKhoan = new CheckBox
        {
            Text = gd.Chu(Strings.Kx()),
            AutoSize = true,
            ForeColor = gd.Mau(Strings.dC(), Strings.Bd())
        };
        chkNhoTaiKhoan.FlatStyle = FlatStyle.Flat;
        chkNhoTaiKhoan.Location = new Point(Scale(110), Scale(120));
        chkNhoTaiKhoan.Checked = !string.IsNullOrEmpty(tt.TaiKhoan);
        chkNhoTaiKhoan.FlatAppearance.BorderColor = gd.Mau(Strings.Ce(), Strings.Bd());
        chkNhoTaiKhoan.FlatAppearance.CheckedBackColor = gd.Mau(Strings.Co(), Strings.Bd());
        nutDangNhap = TaoNut(gd.Chu(Strings.KY()), chinh: true, rong: 130);
        nutDangNhap.Location = new Point(Scale(270), Scale(156));
        nutDangNhap.Click += NutDangNhap_Click;
        nutHuy = TaoNut(gd.Chu(Strings.Ky()), chinh: false, rong: 90);
        nutHuy.Location = new Point(Scale(170), Scale(156));
        nutHuy.DialogResult = DialogResult.Cancel;
        Label ghiChu = TaoNhan(gd.Chu(Strings.KZ()), phu: true);
        ghiChu.AutoSize = false;
        ghiChu.Size = new Size(Scale(400), Scale(36));
        ghiChu.Location = new Point(0, Scale(198));
        panel.Controls.AddRange(new Control[9] { tieuDe, nhanTaiKhoan, oTaiKhoan, nhanMatKhau, oMatKhau, chkNhoTaiKhoan, nutHuy, nutDangNhap, ghiChu });
        Than.Controls.Add(panel);
        // The Fill panel is added before the Bottom label, so WinForms docks the label first and
        // the panel fills only the space above it.
        Than.Controls.Add(nhanTrangThai);
        AcceptButton = nutDangNhap;
        CancelButton = nutHuy;
        Shown += Form_Shown;
        FormClosing += Form_FormClosing;
    }

    private async Task DangNhapAsync()
    {
        string taiKhoan = oTaiKhoan.Text.Trim();
        // Only the account is trimmed, so an account of "  " counts as empty while the password is
        // sent as typed; an empty field shows a message and returns before dangXuLy is set or
        // anything is disabled.
        if (taiKhoan.Length == 0 || oMatKhau.Text.Length == 0)
        {
            nhanTrangThai.Text = UiPackage.Chu(Strings.mA());
            return;
        }
        UseWaitCursor = true;
        dangXuLy = true;
        // The checkbox is left enabled, and its state is read only after the await, so toggling it
        // during the request still takes effect.
        foreach (Control control in new Control[4] { nutDangNhap, nutHuy, oTaiKhoan, oMatKhau })
        {
            control.Enabled = false;
        }
        nhanTrangThai.ForeColor = UiPackage.Mau(Strings.Cx(), Strings.Bd());
        nhanTrangThai.Text = UiPackage.Chu(Strings.ma());
        bool dangNhapOk = false;
        try
        {
            await quaTang.DangNhap(taiKhoan, oMatKhau.Text);
            oMatKhau.Text = Strings.C();
            trangThai.TaiKhoan = chkNhoTaiKhoan.Checked ? taiKhoan : null;
            // A failed save is ignored, so the sign-in still counts and the dialog still closes.
            try
            {
                trangThai.Luu();
            }
            catch (Exception)
            {
            }
            dangNhapOk = true;
        }
        catch (LoiApi loi)
        {
            // A LoiApi shows its own message; any other exception shows a fixed generic text
            // instead.
            nhanTrangThai.ForeColor = UiPackage.Mau(Strings.Cu(), Strings.Bd());
            nhanTrangThai.Text = loi.Message;
        }
        catch (Exception)
        {
            nhanTrangThai.ForeColor = UiPackage.Mau(Strings.Cu(), Strings.Bd());
            nhanTrangThai.Text = UiPackage.Chu(Strings.mB());
        }
        finally
        {
            // Runs before the close below, so dangXuLy is already false and Form_FormClosing lets
            // that close through.
            dangXuLy = false;
            UseWaitCursor = false;
            foreach (Control control in new Control[4] { nutDangNhap, nutHuy, oTaiKhoan, oMatKhau })
            {
                control.Enabled = true;
            }
        }
        if (dangNhapOk)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Needs to be async void to match the Click event signature; it only awaits the task.
    /// </summary>
    private async void NutDangNhap_Click(object sender, EventArgs e)
    {
        await DangNhapAsync();
    }

    private void Form_Shown(object sender, EventArgs e)
    {
        (oTaiKhoan.Text.Length > 0 ? oMatKhau : oTaiKhoan).Focus();
    }

    private void Form_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (dangXuLy)
        {
            // This covers every way of closing, including the window's close button, while a
            // request is running.
            e.Cancel = true;
        }
    }
}
