using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Api;

namespace SolleRia.Tests;

/// <summary>Builds and starts the stand-in server (stubs/Server, under dotnet) once for the class.</summary>
public sealed class MayThay : IDisposable
{
    public readonly string Repo, Tam = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    public readonly Uri Goc;
    readonly Process p;

    public MayThay()
    {
        Repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Repo, "stubs", "Server"))) Repo = Path.GetDirectoryName(Repo.TrimEnd('/', '\\'));
        Directory.CreateDirectory(Path.Combine(Tam, "pub"));
        // The image is 2x2 so the background test can check a decoded width of 2.
        using (var b = new System.Drawing.Bitmap(2, 2)) b.Save(Path.Combine(Tam, "nen.png"), ImageFormat.Png);
        File.WriteAllText(Path.Combine(Tam, "tb.html"), "<p>tb</p>");
        File.WriteAllText(Path.Combine(Tam, "caidat.json"), "{}"); // settings a test changes while the server runs
        Chay("dotnet", "build " + Path.Combine(Repo, "stubs", "Server") + " -c Release -v q -nologo").WaitForExit();
        // With --port 0 the server picks its own port and reports it on stdout.
        p = Chay("dotnet", $"{Path.Combine(Repo, "stubs/Server/bin/Release/net10.0/StandInServer.dll")} --port 0 --publish {Tam}/pub --Settings {Tam}/caidat.json --AnhNen {Tam}/nen.png --AnhNenGiay 0 --ThongBaoTep {Tam}/tb.html"
            + $" --DongCo:ThuMuc {Tam}/dc --DongCo:PhienBan 2 --GiaoDien:ThuMuc {Tam}/gd --GiaoDien:PhienBan 2 --NhipGiay 1 --TrangThai:thong_bao tb --TaiKhoan:u:MatKhau p --TaiKhoan:u:NhanVat:0:id 7 --MaQua:QUA1:0:id 1 --MaQua:QUA1:0:so_luong 2 --TinGm:0:tieu_de gm1 --TinGm:0:url /tin/1");
        // Stdout is read until a line starting with "listening " (10 characters), and the rest of
        // that line becomes the base URI; if output ends first, Goc stays null and the assertion
        // fails.
        for (string d; (d = p.StandardOutput.ReadLine()) != null;)
            if (d.StartsWith("listening ")) { Goc = new Uri(d.Substring(10).Trim()); break; }
        Assert.NotNull(Goc);
        _ = p.StandardOutput.ReadToEndAsync(); // keeps the server's request log from filling the pipe
    }

    public static Process Chay(string lenh, string thamSo)
    {
        var i = new ProcessStartInfo(lenh, thamSo) { UseShellExecute = false, RedirectStandardOutput = true };
        // Every MSBuild* environment variable inherited from the test process is removed before
        // the child starts.
        foreach (var k in i.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList()) i.EnvironmentVariables.Remove(k);
        return Process.Start(i);
    }

    public ChungChiGhim Ghim(string pem = "ca.pem") => ChungChiGhim.Doc(File.ReadAllBytes(Path.Combine(Repo, "stubs", "certs", pem)));
    public HttpClient Http(string khoa = "") => KenhVa.TaoHttp(Ghim(), khoa == null ? null : File.ReadAllText(Path.Combine(Repo, "stubs", "certs", "ky.pub")));
    public Uri U(string duong) => new(Goc, duong);

    public void Dispose()
    {
        try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
        Directory.Delete(Tam, true);
    }

    // A handler pinned to the stand-in's CA that keeps the last request it sent, and its body.
    public sealed class Ghi(ChungChiGhim g) : DelegatingHandler(new HttpClientHandler { ServerCertificateCustomValidationCallback = g.KiemTra })
    {
        // Both fields are overwritten on each send, so they hold only the latest request.
        public HttpRequestMessage Cuoi; public string Than;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
        {
            (Cuoi, Than) = (r, r.Content == null ? null : System.Text.Encoding.UTF8.GetString(await r.Content.ReadAsByteArrayAsync()));
            return await base.SendAsync(r, c);
        }
    }
}

public sealed class MangTests(MayThay m) : IClassFixture<MayThay>
{
    [Fact]
    public async Task KenhGhim_TuChoiMayKhongVeCaCuaGiaoDien()
    {
        using var dung = m.Http();
        Assert.NotNull(await KenhVa.DocJson<TinTrangThai>(dung, m.U("/trang-thai"), default));
        // Another CA, made here: the stand-in's chain does not end at it.
        MayThay.Chay("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=Khac -days 1 -keyout {m.Tam}/k.key -out {m.Tam}/khac.pem").WaitForExit();
        using var sai = KenhVa.TaoHttp(ChungChiGhim.Doc(File.ReadAllBytes(m.Tam + "/khac.pem")));
        await Assert.ThrowsAnyAsync<Exception>(() => sai.GetAsync(m.U("/trang-thai")));
    }

    [Fact]
    public async Task Manifest_NhanDuoiKhoaThay_TuChoiDuoiKhoaPhatHanh_VaSoCu()
    {
        using var http = m.Http();
        var bv = await ChuKyPhatHanh.Doc(http, m.U("/ban/"), default);
        Assert.True(bv.SoKy > 0);
        using var phatHanh = m.Http(null);
        await Assert.ThrowsAsync<InvalidDataException>(() => ChuKyPhatHanh.Doc(phatHanh, m.U("/ban/"), default));
        using var cu = m.Http();
        // GanMoc with bv.SoKy + 1000 sets a number the served manifest cannot reach, so Doc then
        // refuses it.
        ChuKyPhatHanh.GanMoc(cu, bv.SoKy + 1000, _ => { });
        await Assert.ThrowsAsync<InvalidDataException>(() => ChuKyPhatHanh.Doc(cu, m.U("/ban/"), default));
    }

    [Fact]
    public async Task TrangThai_GhiChu_SuKien_AnhNen_DocQuaLopRieng()
    {
        using var http = m.Http();
        Assert.Equal("tb", (await KenhVa.DocJson<TinTrangThai>(http, m.U("/trang-thai"), default)).ThongBao);
        var bv = await ChuKyPhatHanh.Doc(http, m.U("/ban/"), default);
        var ghiChu = await GhiChuMayChu.Doc(http, GhiChuMayChu.DiaChi(m.U("/ban/"), bv, 0, "vn"), default);
        Assert.True(ghiChu.Ok);
        Assert.Equal(bv.PhienBan, ghiChu.MoiNhat);

        // The 20-second token caps the wait; the callback cancels it once a message parses as
        // TinTrangThai, so the read ends in OperationCanceledException with tin holding that
        // message.
        using var huy = new CancellationTokenSource(20000);
        TinTrangThai tin = null;
        using (var luong = await SuKienMayChu.Mo(http, m.U("/su-kien"), huy.Token))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SuKienMayChu.Doc(luong, t =>
            {
                tin ??= SuKienMayChu.DocTin<TinTrangThai>(t);
                if (tin != null) huy.Cancel();
            }, huy.Token));
        Assert.Equal("tb", tin.ThongBao);

        using var nen = new ServerBackground(m.U(ServerBackground.Duong), http, Path.Combine(m.Tam, "du"), true);
        var dau = await nen.Hoi(default);
        Assert.Equal(ServerBackground.TrangThai.Moi, dau.TrangThai);
        Assert.Equal(2, dau.Anh.Width);
        // The server runs with --AnhNenGiay 0, and this second ask comes back as GiuNguyen with
        // reason 304.
        var sau = await nen.Hoi(default);
        Assert.Equal((ServerBackground.TrangThai.GiuNguyen, "304"), (sau.TrangThai, sau.LyDo));
    }

    [Fact]
    public async Task KhoaBanQuyen_GuiPhienBanMaMayVaBan_MayKhoaThayLuonTuChoi()
    {
        var ghi = new MayThay.Ghi(m.Ghim());
        using var http = new HttpClient(ghi);
        // As CuaSoChinh.ValidateInstallAsync asks: key source, machine code, key-file version, engine version 3, build 7, kept id, token.
        var loi = await Assert.ThrowsAsync<LoiApi>(() => ApiHelpers.DownloadUpdateAsync(http, m.Goc, m.U(Localization.Strings.Bp()), "may", 1, Localization.Strings.Bc(), 3, 7, "may",
            () => Task.FromResult("ve"), LicenseGuard.WriteKeyFile, CancellationToken.None, false, true, ApiHelpers.KeyDataPath));
        Assert.Equal(403, loi.HttpStatus);
        var than = JsonDocument.Parse(ghi.Than).RootElement;
        // The body must carry engine version 3 as a string, the machine code, and build 7 as a
        // number, while the token "ve" from the callback goes in Authorization.
        Assert.Equal(("3", "may", 7), (than.GetProperty(Localization.Strings.gl()).GetString(), than.GetProperty(Localization.Strings.Cq()).GetString(), than.GetProperty(Localization.Strings.CQ()).GetInt32()));
        Assert.Equal("ve", ghi.Cuoi.Headers.Authorization.Parameter);
    }
}
