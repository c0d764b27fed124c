/*
 * UI tests that drive the dialogs through their own controls, sharing one MayThay class fixture
 * that supplies the temporary root and the addresses the dialogs call. Private controls are read
 * by field name with F, and Tat walks every descendant control. Cho pumps the message loop until a
 * condition holds. KhiMo arms a timer before a blocking modal call, so the test can act inside a
 * dialog that ShowDialog holds open.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Api;
using S = Localization.Strings;

namespace SolleRia.Tests;

// Drives the dialogs' own controls under Xvfb; modal ones are answered by a timer, as in GiaoDienTests.
public sealed class HopThoaiTests(MayThay m) : IClassFixture<MayThay>
{
    /// <summary>
    /// An unknown field name makes GetField return null, so this throws a NullReferenceException.
    /// </summary>
    static T F<T>(object o, string ten) => (T)o.GetType().GetField(ten, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    /// <summary>
    /// Depth-first walk, with each control listed before its own descendants.
    /// </summary>
    static IEnumerable<Control> Tat(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tat(x).Prepend(x));
    static void Cho(Func<bool> xong)
    {
        var t = Stopwatch.StartNew();
        // Application.DoEvents runs pending messages and timer ticks on this thread, so the UI
        // work being waited for can finish. The test fails once 20 s pass.
        while (!xong()) { Assert.True(t.ElapsedMilliseconds < 20000); Application.DoEvents(); Thread.Sleep(10); }
    }
    /// <summary>Runs lam once on the first shown form of type T (a modal one opened after this call).</summary>
    static void KhiMo<T>(Action<T> lam) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer is stopped and disposed before lam runs, so lam runs at most once even if it
        // opens a nested modal loop.
        t.Tick += (_, _) => { if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is T f) { t.Stop(); t.Dispose(); lam(f); } };
        t.Start();
    }
    string Tam() { var d = Path.Combine(m.Tam, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    CuaSoChinh CuaSo(ThuMucGame g) { var w = new CuaSoChinh(ThamSo.Doc(new string[0]), g, GoiGiaoDien.MacDinh(), "x.exe", null); _ = w.Handle; return w; }

    [Fact]
    public void GiftDialog_RedeemsCode_RefusesWrongOne_OpensTopUpOncePortalOpen()
    {
        UiThread.Here();
        var gd = GoiGiaoDien.MacDinh();
        var tt = TrangThaiCai.Doc(Path.Combine(Tam(), "tt.json"));
        using var qua = new QuaTang(m.U("/api/").AbsoluteUri, m.Ghim());
        string mo = null;
        // The open callback records the URL it was given and reports success.
        using var f = new NhanQuaForm(gd, qua, tt, null, new TopUpPage(m.U(TopUpPage.Duong)), (u, _) => (mo = u) != null);
        f.Show();
        F<TextBox>(f, "oTen").Text = "u"; F<TextBox>(f, "oMatKhau").Text = "p"; F<CheckBox>(f, "nhoTen").Checked = true;
        var doi = F<NutGame>(f, "nutNhanQua");
        // Sign-in with the remember box ticked. The wait ends once one character is listed and the
        // redeem button is enabled again.
        F<NutGame>(f, "nutDangNhap").PerformClick();
        Cho(() => F<ComboBox>(f, "cbNhanVat").Items.Count == 1 && doi.Enabled);
        Assert.Equal("u", TrangThaiCai.Doc(tt.Tep).TaiKhoan);

        TextBox ma = F<TextBox>(f, "oMa"), nhat = F<TextBox>(f, "oNhat");
        Label xin = F<Label>(f, "lbXin");
        // A code with surrounding spaces is redeemed, and success clears the code box and writes
        // to the log.
        ma.Text = " qua1 ";
        doi.PerformClick();
        Cho(() => doi.Enabled);
        Assert.NotEmpty(nhat.Text);
        Assert.Empty(ma.Text);
        var log = nhat.Text;
        ma.Text = "SAI";
        doi.PerformClick();
        Cho(() => doi.Enabled);
        // A wrong code is kept in its box, leaves the log unchanged and colours the message label
        // with the skin's colour for that pair of keys.
        Assert.Equal(("SAI", log, gd.Mau(S.Cu(), S.Bd())), (ma.Text, nhat.Text, xin.ForeColor));
        Assert.NotEmpty(xin.Text);

        // The top-up button is pressed only once the portal reports Open. The link it opens must
        // be the top-up path carrying a token.
        Cho(() => f.CurrentPortalStatus == TopUpPage.TrangThai.Open);
        F<NutGame>(f, "tabNap").PerformClick();
        F<NutGame>(f, "napVaoGame").PerformClick();
        Cho(() => mo != null);
        Assert.StartsWith(m.U(TopUpPage.Duong + "?token=").AbsoluteUri, mo);
    }

    [Fact]
    public void SignIn_EmptyFieldsRefusedBeforeRequest_RememberedAccountSavedOrCleared()
    {
        UiThread.Here();
        var gd = GoiGiaoDien.MacDinh();
        var tt = TrangThaiCai.Doc(Path.Combine(Tam(), "tt.json"));
        // An account is already remembered, so the last sign-in can show it being cleared.
        tt.TaiKhoan = "cu";
        using var qua = new QuaTang(m.U("/api/").AbsoluteUri, m.Ghim());
        void DangNhap(string ten, string mk, bool nho)
        {
            using var f = new DangNhapForm(gd, qua, tt);
            f.Show();
            F<TextBox>(f, "oTaiKhoan").Text = ten; F<TextBox>(f, "oMatKhau").Text = mk; F<CheckBox>(f, "chkNhoTaiKhoan").Checked = nho;
            F<Button>(f, "nutDangNhap").PerformClick();
            // The name is trimmed but the password is not, so "  " as a name is refused while any
            // non-empty password passes. A refusal shows the status message and leaves the client
            // signed out.
            if (ten.Trim().Length == 0 || mk.Length == 0)
            {
                Assert.Equal(gd.Chu(S.mA()), F<Label>(f, "nhanTrangThai").Text);
                Assert.False(qua.DaDangNhap);
            }
            else Cho(() => f.DialogResult == DialogResult.OK);
        }
        DangNhap("u", "", true);
        DangNhap("  ", "p", true);
        DangNhap("u", "p", true);
        Assert.Equal("u", TrangThaiCai.Doc(tt.Tep).TaiKhoan);
        DangNhap("u", "p", false);
        Assert.Null(TrangThaiCai.Doc(tt.Tep).TaiKhoan);
    }

    [Fact]
    public void GraphicsButton_OpensDialog_PresetSavedAndReadBackFromIni()
    {
        // Registering the code pages provider makes code page 936 (GBK) available to
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var g = new ThuMucGame(Tam());
        var tep = GraphicsConfig.TepGame(g);
        Directory.CreateDirectory(Path.GetDirectoryName(tep));
        Directory.CreateDirectory(g.Element);
        // An empty game exe is enough to enable the graphics button.
        File.WriteAllText(g.ExeGame, ""); // the button is on only with a game in the folder
        var gbk = Encoding.GetEncoding(936);
        // The full-screen box is off (stored inverted), so saving a resolution asks nothing.
        File.WriteAllBytes(tep, gbk.GetBytes($"[k]\r\nten=\u4e2d\u6587\r\n[{S.fM()}]\r\n{S.Gc()}=1\r\n{S.fm()}=1280\r\n{S.fN()}=800\r\n"));
        using var w = CuaSo(g);
        var gd = w.GiaoDienHienTai;
        DialogResult kq = DialogResult.None;
        // KhiMo is armed before Bam, because Bam blocks in the dialog until it is closed. The
        // handler clicks the preset button and then OK.
        KhiMo<CaiDatDoHoaForm>(f =>
        {
            Tat(f).OfType<Button>().Single(b => b.Text == gd.Chu(S.Ju())).PerformClick();
            Tat(f).OfType<Button>().Single(b => b.Text == gd.Chu(S.Jv())).PerformClick();
            kq = f.DialogResult;
        });
        w.Bam(S.aZ() + S.bk());
        Assert.Equal(DialogResult.OK, kq);

        var doc = GraphicsConfig.Doc(g);
        var cao = new GraphicsSettings();
        GraphicsConfig.ApplyPreset(cao, S.fL());
        // Every value of the preset must appear in the saved file. The resolution stays 1280x800
        // and the full-screen value reads 0.
        Assert.All(cao.Values, kv => Assert.Equal(kv.Value, doc.Values[kv.Key]));
        Assert.Equal((1280, 800, 0), (doc.Rong, doc.Height, doc.Values[S.fl()]));
        // Inverted levels are stored as Max minus the level; other sections and code page 936 text survive.
        Assert.Equal("0", GraphicsConfig.DocMucIni(tep, S.fM())[S.fP()]);
        Assert.Equal("\u4e2d\u6587", GraphicsConfig.DocMucIni(tep, "k")["ten"]);

        // With full screen ticked, a screen-sized resolution asks first; declined, the default entry keeps the stored size.
        KhiMo<CaiDatDoHoaForm>(f =>
        {
            var man = Screen.PrimaryScreen.Bounds.Size;
            var co = F<ComboBox>(f, "_resolutionBox");
            // Ticking full screen and selecting a new entry equal to the primary screen's size is
            // what triggers the confirmation.
            F<Dictionary<string, CheckBox>>(f, "_checkBoxes")[S.fl()].Checked = true;
            co.SelectedIndex = co.Items.Add(man.Width + S.JT() + man.Height);
            var ok = Tat(f).OfType<Button>().Single(b => b.Text == gd.Chu(S.Jv()));
            using var hoi = new System.Windows.Forms.Timer { Interval = 100 };
            // A nested timer answers the confirmation, any visible HopThoaiLC other than f, by
            // pressing the gd.Chu(S.dV()) button. It stops after the first answer.
            hoi.Tick += (_, _) => { if (Application.OpenForms.OfType<HopThoaiLC>().FirstOrDefault(h => h != f && h.Visible) is { } h) { hoi.Stop(); Tat(h).OfType<Button>().Single(b => b.Text == gd.Chu(S.dV())).PerformClick(); } };
            hoi.Start();
            ok.PerformClick();
            // After the declined save, the first entry is selected and OK is pressed again, which
            // keeps the stored size.
            co.SelectedIndex = 0;
            ok.PerformClick();
        });
        w.Bam(S.aZ() + S.bk());
        doc = GraphicsConfig.Doc(g);
        // Neither save changed the stored 1280x800.
        Assert.Equal((1280, 800), (doc.Rong, doc.Height));
    }

    [Fact]
    public void WindowLink_GoesToNavigationHandler()
    {
        var t = typeof(Bootstrap).GetNestedType("LaunchContext", BindingFlags.NonPublic);
        // The nested non-public type is built through its non-public constructor, and its
        // HandleNavigation is bound as the navigation delegate.
        var ctx = Activator.CreateInstance(t, true);
        using var w = CuaSo(new ThuMucGame(Tam()));
        t.GetField("MainWindow").SetValue(ctx, w);
        var mo = (Func<Uri, string, bool, bool>)Delegate.CreateDelegate(typeof(Func<Uri, string, bool, bool>), ctx, t.GetMethod("HandleNavigation", BindingFlags.NonPublic | BindingFlags.Instance));
        Game.MoTrangNhung = mo;
        string hien = null;
        // The first HopThoaiLC to show has its labels and text boxes read, and then its first
        // button closes it.
        KhiMo<HopThoaiLC>(f => { hien = string.Join("\n", Tat(f).Where(c => c is Label or TextBox).Select(c => c.Text)); Tat(f).OfType<Button>().First().PerformClick(); });
        // The static handler is cleared in finally so that no other test uses this context.
        try { w.OpenLink("https://127.0.0.1/tin", "t"); }
        finally { Game.MoTrangNhung = null; }
        Assert.Contains("https://127.0.0.1/tin", hien);

        // With WebViewVersion set (no embedding) the link goes to rundll32 with url.dll's handler (a script on PATH here).
        var bin = Tam();
        var ghi = Path.Combine(bin, "args");
        // The fake rundll32 writes its arguments one per line to a temp file, then renames it. The
        // rename means the file never appears half-written.
        File.WriteAllText(Path.Combine(bin, "rundll32.exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > {ghi}.t && mv {ghi}.t {ghi}\n");
        MayThay.Chay("chmod", "+x " + Path.Combine(bin, "rundll32.exe")).WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // The fake's folder goes first on PATH, which is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        t.GetField("WebViewVersion").SetValue(ctx, "v");
        Game.MoTrangNhung = mo;
        try { w.OpenLink("https://127.0.0.1/tin", "t"); }
        finally { Game.MoTrangNhung = null; Environment.SetEnvironmentVariable("PATH", path); }
        Cho(() => File.Exists(ghi));
        // The arguments must be the handler name and the URL, in that order.
        Assert.Equal(["url.dll,FileProtocolHandler", "https://127.0.0.1/tin"], File.ReadAllLines(ghi));
    }

    [Fact]
    public void IniKeys_SetInTheirSectionOnly()
    {
        // Only x in section [b] changes. y, absent there, is added at the end of that section.
        var chu = Game.DatKhoaIni("[a]\r\nx=1\r\n[b]\r\nx=2\r\n", "b", [new("x", "3"), new("y", "4")]);
        Assert.Equal("[a]\r\nx=1\r\n[b]\r\nx=3\r\ny=4\r\n", chu);
        // With null text the section is created, holding its keys.
        Assert.Equal("[c]\r\nz=5\r\n", Game.DatKhoaIni(null, "c", [new("z", "5")]));
    }

    [Fact]
    public void TopUpUrl_NeedsHttpsPathAndToken_ForeignHostRebuiltOnTrustedPage()
    {
        var p = new TopUpPage(new Uri("https://127.0.0.1/"));
        var tk = new string('a', 64);
        // A URL on a foreign host with the right path and a 64-character token is rebuilt on the
        // page's own host.
        Assert.Equal("https://127.0.0.1/nap-tien.php?token=" + tk, p.ResolveOpenUrl("https://khac.invalid/nap-tien.php?token=" + tk, _ => false));
        // Plain http, another path and a 2-character token are all refused with null.
        Assert.Null(p.ResolveOpenUrl("http://127.0.0.1/nap-tien.php?token=" + tk));
        Assert.Null(p.ResolveOpenUrl("https://127.0.0.1/khac?token=" + tk));
        Assert.Null(p.ResolveOpenUrl("https://127.0.0.1/nap-tien.php?token=ab"));
        // A subdomain of the allowed host passes, but a host that only ends with the same letters
        // does not.
        Assert.True(Game.ChoPhepWeb(new Uri("https://a.may.invalid/"), "may.invalid"));
        Assert.False(Game.ChoPhepWeb(new Uri("https://xmay.invalid/"), "may.invalid"));
    }
}
