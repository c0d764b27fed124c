using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Api;
using S = Localization.Strings;

namespace SolleRia.Tests;

public sealed class VaoGameTests(MayThay m) : IClassFixture<MayThay>
{
    const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
    internal static object Goi(object o, string ten, params object[] a) => o.GetType().GetMethods(F).Single(x => x.Name == ten && x.GetParameters().Length == a.Length).Invoke(o, a);
    static void Dat(object o, string ten, object v) => o.GetType().GetField(ten, F).SetValue(o, v);
    static T Lay<T>(object o, string ten) => (T)o.GetType().GetField(ten, F).GetValue(o);
    static IEnumerable<Control> Cac(Control c) => c.Controls.Cast<Control>().SelectMany(x => Cac(x).Prepend(x));

    // A game root whose exe (Element/CrossFire.exe) is the stand-in game stubs/game-standin.sh.
    ThuMucGame Goc(bool coGame = true)
    {
        var d = Path.Combine(m.Tam, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(d, "Element"));
        if (coGame) { File.Copy(Path.Combine(m.Repo, "stubs", "game-standin.sh"), Path.Combine(d, "Element", "CrossFire.exe")); MayThay.Chay("chmod", "+x " + Path.Combine(d, "Element", "CrossFire.exe")).WaitForExit(); }
        return new ThuMucGame(d);
    }

    // A window on g whose skin has one server at the stand-in (pinned to its CA, API under /api/).
    CuaSoChinh CuaSo(ThuMucGame g)
    {
        var gd = GoiGiaoDien.MacDinh();
        gd.MayChu.Ca = "ca.pem";
        gd.MayChu.DanhSach = new() { new ServerEntry { Ma = "m1", Manifest = m.U("/va/manifest.json").AbsoluteUri, Api = "/api/" } };
        var skin = Path.Combine(g.Goc, "skin"); Directory.CreateDirectory(skin);
        File.WriteAllBytes(Path.Combine(skin, S.DR()), gd.Json());
        File.Copy(Path.Combine(m.Repo, "stubs", "certs", "ca.pem"), Path.Combine(skin, "ca.pem"), true);
        NgonNgu.Dat(NgonNgu.MacDinh);
        var f = new CuaSoChinh(ThamSo.Doc(new string[0]), g, GoiGiaoDien.DocThuMuc(skin), "x.exe", null);
        _ = f.Handle;
        return f;
    }

    // The window on g fed the stand-in's signed release (read under the stand-in key) through DatKenhThu/DatDuLieu.
    CuaSoChinh CoBan(ThuMucGame g, HttpClient http)
    {
        var f = CuaSo(g);
        var goc = m.U("/va/manifest.json");
        f.DatKenhThu(http, goc, m.U("/api/"));
        f.DatDuLieu(Task.Run(() => ChuKyPhatHanh.Doc(http, goc, default)).Result, null, null);
        return f;
    }

    // Opens the gift dialog from the window's button; once its background fetch has ended, lam sees it and it closes.
    static void MoQua(CuaSoChinh f, Action<NhanQuaForm> lam)
    {
        var sau = 0;
        using var hen = new System.Windows.Forms.Timer { Interval = 100 };
        hen.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<NhanQuaForm>().FirstOrDefault(d => d.Visible) is { } d && d.BackgroundTask?.IsCompleted != false && ++sau == 3) { lam(d); d.Close(); }
        };
        hen.Start();
        f.Bam(S.aZ() + S.bH());
    }

    // Runs t, pumping the UI thread; each dialog that opens has its texts kept and its first button pressed.
    internal static List<string> Cho(Func<Task> t)
    {
        var thay = new List<string>();
        using var hen = new System.Windows.Forms.Timer { Interval = 50 };
        hen.Tick += (_, _) =>
        {
            foreach (var d in Application.OpenForms.OfType<HopThoaiLC>().Where(d => d.Modal && d.Visible).ToList())
            {
                thay.Add(string.Join("|", Cac(d).Select(c => c.Text).Prepend(d.Text)));
                Cac(d).OfType<Button>().FirstOrDefault()?.PerformClick();
            }
        };
        hen.Start();
        // Awaits go on on this thread through Hang (the UI context may post to the thread of an earlier test).
        var hang = new Hang();
        SynchronizationContext.SetSynchronizationContext(hang);
        var v = t();
        while (!v.IsCompleted) { Application.DoEvents(); while (hang.Q.TryDequeue(out var w)) w(); Thread.Sleep(5); }
        v.GetAwaiter().GetResult();
        return thay;
    }

    sealed class Hang : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<Action> Q = new();
        public override void Post(SendOrPostCallback d, object s) => Q.Enqueue(() => d(s));
    }

    // A click on the window's region with hit key k, until the run's busy flag co is cleared.
    static List<string> Bam(CuaSoChinh f, string k, string co) => Cho(async () =>
    {
        f.Bam(k);
        while ((bool)typeof(CuaSoChinh).GetField(co, F).GetValue(f)) await Task.Delay(20);
    });

    // The window's main button with no build loaded (the publisher key refuses the stand-in's manifest).
    static List<string> VaoTuCuaSo(CuaSoChinh f) => Bam(f, S.aZ() + S.Bc(), "IsLaunching");

    [Fact]
    public void VaoTuCuaSo_DungODieuKienHong_KhoaBiMayThayTuChoi()
    {
        var khong = Goc(false);
        using (var f = CuaSo(khong)) Assert.Empty(VaoTuCuaSo(f));

        var g = Goc();
        using (var f = CuaSo(g))
        {
            Dat(f, "serverState", new TrangThaiMayChu { MayChu = S.Bw() });
            Assert.Contains(S.Ke() + "|", Assert.Single(VaoTuCuaSo(f)));
        }
        using (var f = CuaSo(g))
        {
            ((TrangThaiCai)typeof(CuaSoChinh).GetField("InstallState", F).GetValue(f)).BanBatBuoc = 5;
            Assert.StartsWith(S.Kn() + "|", Assert.Single(VaoTuCuaSo(f)));
        }

        // The key source names the stand-in, which refuses the token (lUgO) and the key (khoa-du-lieu).
        File.WriteAllText(Path.Combine(g.Element, S.H()), S.KI() + new Uri(m.Goc, S.Bp()).AbsoluteUri + "\r\n");
        using (var f = CuaSo(g))
        {
            var khongPhien = Assert.Single(VaoTuCuaSo(f));
            var q = new QuaTang(m.U("/api/").AbsoluteUri, m.Ghim());
            q.DangNhap("u", "p").Wait();
            Dat(f, "loginSession", new KeyValuePair<string, QuaTang>(m.U("/api/").AbsoluteUri, q));
            // Without a kept sign-in no token is asked for (Ms); with one the stand-in's 403 is the refusal (KF).
            Assert.StartsWith(S.Ke() + "||" + S.Ms() + "|", khongPhien);
            Assert.StartsWith(S.Ke() + "||" + S.KF() + "|", Assert.Single(VaoTuCuaSo(f)));
        }
        Assert.False(File.Exists(Path.Combine(g.Element, "mid.dat")));
        Assert.False(File.Exists(Path.Combine(g.Element, "seen.txt")));
    }

    [Fact]
    public void ChoiTrenWeb_DungODieuKienHong()
    {
        using var f = CuaSo(Goc());
        // No embedded browser (WebView2 is absent under Mono), then no build and so no API address.
        Assert.StartsWith(S.aN() + "||" + S.Gz() + "|", Assert.Single(Bam(f, S.Cs(), "isBusy")));
        Game.MoTrangNhungPhien = (u, t, p) => throw new InvalidOperationException();
        try { Assert.StartsWith(S.aN() + "||" + S.jZ() + "|", Assert.Single(Bam(f, S.Cs(), "isBusy"))); }
        finally { Game.MoTrangNhungPhien = null; }
    }

    [Fact]
    public void SauKiemKhoa_GhiTepRoiChayGame_ThoatSomDuocBao()
    {
        var g = Goc();
        using var f = CuaSo(g);
        using var http = m.Http();
        var ds = new PhanMayChu { DanhSach = { new Server { Ip = "127.0.0.1", Cong = 1, DongServerlist = "a" }, new Server { Ip = "127.0.0.1", Cong = 2, DongServerlist = "b" } } };
        Game.GhiMayChuAsync(g, ds, ds.DanhSach[1], 1).Wait(); // an earlier choice: the second server
        // The steps PrepareGameAsync takes after ValidateInstallAsync, in its order.
        Game.GhiMid(g, "m1d");
        var chon = (Server)Goi(f, "PickServer", ds);
        Assert.Same(ds.DanhSach[1], chon);
        Game.GhiMayChuAsync(g, ds, chon, 8).Wait();
        Task.Run(() => Game.TaiThongBao(http, m.U("/thong-bao").AbsoluteUri, g, "tb.html", 3)).Wait();
        var thay = Cho(() => (Task<bool>)Goi(f, "WatchEarlyExitAsync", Game.VaoGame(g, "121"), null));
        // The stand-in game saw every file in its folder when it started, then exited at once with 121.
        Assert.Subset(File.ReadAllLines(Path.Combine(g.Element, "seen.txt")).ToHashSet(), new HashSet<string> { "mid.dat", "serverlist.txt", "server.ini", "tb.html" });
        Assert.StartsWith(S.Ke() + "||" + S.KF() + "|", Assert.Single(thay));
        // Exit 1 has no high bit: not reported, so the window may close.
        Task<bool> lan2 = null;
        Assert.Empty(Cho(() => lan2 = (Task<bool>)Goi(f, "WatchEarlyExitAsync", Game.VaoGame(g, "1"), null)));
        Assert.False(lan2.Result);
    }

    // A gate whose session comes from the stand-in's /phien-thu.
    async Task<GameSession> Cong(HttpClient http)
    {
        var phien = new GameSession("b1", "127.0.0.1", ct => QuaTang.GoiApi(http, HttpMethod.Post, m.U("/phien-thu").AbsoluteUri, new Dictionary<string, object>(), null, ct)) { VpnCheck = () => Task.FromResult(false) };
        Assert.True(await phien.BeginRefresh());
        return phien;
    }

    [Fact]
    public async Task PhienKy_MayThayKiemChuKy()
    {
        using var http = m.Http();
        var phien = await Cong(http);
        async Task<int> Gui(string duong, bool ky, string sau = null)
        {
            using var yc = new HttpRequestMessage(HttpMethod.Get, m.U(duong));
            if (ky) await phien.SignRequestAsync(yc, default);
            if (sau != null) yc.RequestUri = m.U(sau);
            using var tl = await http.SendAsync(yc);
            return (int)tl.StatusCode;
        }
        Assert.Equal(200, await Gui("/ky-thu?a=1", true));
        Assert.Equal(401, await Gui("/ky-thu?a=1", false));
        Assert.Equal(401, await Gui("/ky-thu?a=1", true, "/ky-thu?a=2"));
    }

    [Fact]
    public async Task KenhWeb_TinCayCoPhienVaChuKy_KhongTinThiKhong()
    {
        using var http = m.Http();
        var cong = await Cong(http);
        cong.AllowedOrigin = m.Goc.GetLeftPart(UriPartial.Authority);
        var ghi = new MayThay.Ghi(m.Ghim());
        var may = new string('a', 64);
        // What WebNhung sets on its channel: the API session's endpoint and, once the browser is ready, the gate.
        using var kenh = new KenhWebGhim(m.Ghim(), "127.0.0.1") { Session = new AuthSession.AuthEndpoint(m.U("/ky-thu"), may), Checker = cong };
        typeof(KenhWebGhim).GetField("http", F).SetValue(kenh, new HttpClient(ghi));
        async Task<int> Gui(bool tin) => (await kenh.Send(m.U("/ky-thu?a=1"), "GET", [], null, default, tin, true)).StatusCode;
        Assert.Equal(200, await Gui(true)); // signed: the stand-in checks the signature
        Assert.Equal(may, ghi.Cuoi.Headers.GetValues(S.Lo()).Single());
        Assert.Equal(401, await Gui(false));
        Assert.False(ghi.Cuoi.Headers.Contains(S.Lo()));
    }

    [Fact]
    public void NguonKhoa_MayChu_PhienDangNhap_Luat()
    {
        var g = Goc();
        using var f = CuaSo(g);
        var tep = Path.Combine(g.Element, S.H());
        File.WriteAllText(tep, S.KI() + new Uri(m.Goc, "/khac").AbsoluteUri);
        Assert.Null(LicenseGuard.NguonKhoa(tep));
        File.WriteAllText(tep, S.KI() + new Uri(m.Goc, S.Bp()).AbsoluteUri);
        // The key source's owner is the skin's server with the same scheme, host and port; chu is its manifest.
        var a = new object[] { LicenseGuard.NguonKhoa(tep), null };
        Assert.Equal("m1", ((ServerEntry)Goi(f, "FindOwnerSource", a)).Ma);
        Assert.Equal(m.U("/va/manifest.json"), a[1]);
        Assert.Null(Goi(f, "FindOwnerSource", new Uri("https://127.0.0.1:1" + S.Bp()), null));
        // A kept sign-in serves only its own address; without moi none is asked for.
        var api = m.U("/api/").AbsoluteUri;
        var q = new QuaTang(api, m.Ghim());
        q.DangNhap("u", "p").Wait();
        Dat(f, "loginSession", new KeyValuePair<string, QuaTang>(api, q));
        Assert.Same(q, Goi(f, "GetSession", api, m.Ghim(), true, false));
        Assert.Null(Goi(f, "GetSession", m.U("/khac/").AbsoluteUri, m.Ghim(), true, false));
        // The chunk key's token (FetchTokenAsync without the cached session) is asked for signed in: the
        // stand-in's key server refuses it (403), not the sign-in (401).
        Cho(async () => Assert.Equal(403, (await Assert.ThrowsAsync<LoiApi>(() => (Task<string>)Goi(f, "FetchTokenAsync", m.U("/api/"), m.Ghim(), "ma", false))).HttpStatus));
    }

    [Fact]
    public void SuKien_NoiQuaKenhCuaSo_TinTrangThaiDoiTrangThaiHien()
    {
        using var http = m.Http();
        using var f = CoBan(Goc(), http);
        // A stale maintenance status shows as the feed's first row until the stand-in's status (open) arrives.
        Dat(f, "serverState", new TrangThaiMayChu { MayChu = S.Bw() });
        var baoTri = f.GiaoDienHienTai.Chu(S.Bw());
        Assert.Equal(baoTri, f.TieuDeTin[0]);
        Cho(async () =>
        {
            Goi(f, "StartSubscription");
            for (var i = 0; i < 500 && (!f.SuKienDangNoi || f.TieuDeTin.Contains(baoTri)); i++) await Task.Delay(20);
        });
        Assert.True(f.SuKienDangNoi);
        Assert.DoesNotContain(baoTri, f.TieuDeTin);
        Assert.DoesNotContain(f.GetNews(), r => r.NoiDung?.Contains("may_chu") == true);
        Goi(f, "StopSubscription");
    }

    [Fact]
    public void TinGm_TuMayThay_HienDong_BamMoLienKet()
    {
        using var http = m.Http();
        using var f = CoBan(Goc(), http);
        Cho(f.DocTinGmThu);
        Assert.Contains("gm1", f.TieuDeTin);
        Goi(f, "RefreshView");
        string mo = null;
        Game.MoTrangNhung = (u, _, _) => (mo = u.AbsoluteUri) != null;
        try { f.Bam(S.Bb() + "0"); }
        finally { Game.MoTrangNhung = null; }
        Assert.Equal(m.U("/tin/1").AbsoluteUri, mo);
    }

    [Fact]
    public void VaoTuCuaSo_GhiTepThongBaoTuTrangMayThay()
    {
        var g = Goc();
        using var http = m.Http();
        using var f = CoBan(g, http);
        Lay<TrangThaiCai>(f, "InstallState").PhienBanClient = Lay<ReleaseManifest>(f, "CurrentBuild").PhienBan;
        // No key file: the launch goes past the key check and starts the stand-in game.
        Assert.Empty(VaoTuCuaSo(f));
        Assert.Equal("<p>tb</p>", File.ReadAllText(Path.Combine(g.Element, S.Dx())));
    }

    [Fact]
    public void NhanQua_LanMoThuHai_HienAnhNenDaGiu()
    {
        UiThread.Here();
        using var http = m.Http();
        using var f = CoBan(Goc(), http);
        var nen = false;
        MoQua(f, _ => { });
        // The stand-in answers the second ask with 304 (AnhNenGiay 0).
        MoQua(f, d => nen = d.HasBackground);
        Assert.True(nen);
    }

    [Fact]
    public void NhanQua_DienTenDaNho()
    {
        UiThread.Here();
        var g = Goc();
        var tt = TrangThaiCai.Doc(g.TepTrangThai);
        tt.TaiKhoan = "u";
        tt.Luu();
        using var http = m.Http();
        using var f = CoBan(g, http);
        (string, bool) thay = default;
        MoQua(f, d => thay = (Lay<TextBox>(d, "oTen").Text, Lay<CheckBox>(d, "nhoTen").Checked));
        Assert.Equal(("u", true), thay);
    }
}
