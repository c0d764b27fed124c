using System.IO;
using System.Text;
using NpcEditor.DuLieu;
using static NpcEditor.DuLieu.GhiPckNoi;

namespace SolleRia.Tests;

/// <summary>Install, update, verify/repair and self-update against the stand-in server, in the window's order.</summary>
public sealed class CapNhatTests(MayThay m) : IClassFixture<MayThay>, IDisposable
{
    readonly ThuMucGame g = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    readonly List<TienDo> tienDo = [];
    // A window's file check may still write its record here after a test ends; the delete is tried again until it holds.
    public void Dispose() { PckArchive.ClearCache(); for (var i = 0; Directory.Exists(g.Goc); i++) try { Directory.Delete(g.Goc, true); } catch (IOException) when (i < 50) { Thread.Sleep(100); } }

    // A published version n: files by relative path; a value of byte[][] is a one-or-more-entry PCK archive.
    void Ban(int n, Dictionary<string, object> tep)
    {
        var d = Path.Combine(m.Tam, "pub", n.ToString());
        if (n == 1) foreach (var c in Directory.GetDirectories(Path.Combine(m.Tam, "pub"))) Directory.Delete(c, true);
        foreach (var t in tep)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, t.Key)));
            File.WriteAllBytes(Path.Combine(d, t.Key), t.Value as byte[] ?? Goi((string[])t.Value));
        }
    }

    // A PCK archive whose entries e0.txt, e1.txt... hold the given texts, stored raw.
    internal static byte[] Goi(string[] muc)
    {
        var du = muc.Select(Encoding.ASCII.GetBytes).ToArray();
        var ms = new MemoryStream(); ms.Write(new byte[12], 0, 12);
        var off = new List<int>();
        foreach (var b in du) { off.Add((int)ms.Length); ms.Write(b, 0, b.Length); }
        int idx = (int)ms.Length;
        for (var i = 0; i < du.Length; i++)
        {
            var h = new byte[PckArchive.EntryHeaderSize];
            Encoding.ASCII.GetBytes($"e{i}.txt").CopyTo(h, 0);
            WriteUInt32(h, 260, (uint)off[i]); WriteUInt32(h, 264, (uint)du[i].Length); WriteUInt32(h, 268, (uint)du[i].Length);
            var r = Frame(h); ms.Write(r, 0, r.Length);
        }
        int f = (int)ms.Length, total = f + PckArchive.FooterSize;
        var o = ms.ToArray(); Array.Resize(ref o, total);
        WriteUInt32(o, 0, PckArchive.MagicHeader); WriteUInt32(o, 4, (uint)total);
        WriteUInt32(o, f, PckArchive.FooterMagic); WriteUInt32(o, f + 8, (uint)idx ^ PckArchive.OffsetKey);
        WriteUInt32(o, f + 268, PckArchive.TrailerMagic); WriteUInt32(o, f + 272, (uint)du.Length); WriteUInt32(o, f + 276, PckArchive.Version);
        return o;
    }

    string Muc(string pck, int i) { PckArchive.ClearCache(); var a = PckArchive.Open(g.DuongTep(pck)); return Encoding.ASCII.GetString(a.DocKiem(a.Find($"e{i}.txt"))); }

    // The window's update run (CuaSoChinh.RunUpdateAsync): BoCapNhat.CapNhatLen on the signed release, progress to its callback.
    async Task<(KetQuaCapNhat, ReleaseManifest, TrangThaiCai)> CapNhat(HttpClient http)
    {
        var bv = await ChuKyPhatHanh.Doc(http, m.U("/ban/"), default);
        var tt = TrangThaiCai.Doc(g.TepTrangThai);
        var bo = new BoCapNhat(g, http, m.U("/ban/"));
        bo.TienDo += tienDo.Add;
        return (await bo.CapNhatLen(bv, tt, default), bv, tt);
    }

    static readonly Dictionary<string, object> Ban1 = new()
    {
        ["Element/CrossFire.exe"] = Encoding.ASCII.GetBytes("exe 1"), ["Element/a.txt"] = Encoding.ASCII.GetBytes("a 1"),
        ["Element/goi.Eu"] = new[] { "muc zero 1", "muc one 1" },
    };

    // A window on g with the stand-in's signed release and API address api, as the release session hands them over.
    CuaSoChinh CuaSoBan(HttpClient http, Uri api = null)
    {
        var bv = Task.Run(() => ChuKyPhatHanh.Doc(http, m.U("/ban/"), default)).Result;
        var w = new CuaSoChinh(ThamSo.Doc(new string[0]), g, GoiGiaoDien.MacDinh(), "x.exe", null);
        _ = w.Handle;
        w.DatKenhThu(http, m.U("/ban/"), api);
        w.DatDuLieu(bv, null, null);
        return w;
    }

    static object Lay(CuaSoChinh w, string ten) => typeof(CuaSoChinh).GetField(ten, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(w);

    // A click on the main button and the update run it starts, until the run ends; the dialogs it opened.
    static List<string> NutChinh(CuaSoChinh w) => VaoGameTests.Cho(async () =>
    {
        w.Bam(Localization.Strings.aZ() + Localization.Strings.Bc());
        while (Lay(w, "StatusText") != null) await Task.Delay(20);
    });

    [Fact]
    public void NutChinhCuaSo_CaiBanDaKy_TienDoVaKetQuaHienTrenCuaSo()
    {
        UiThread.Here();
        Ban(1, Ban1);
        using var http = m.Http();
        using var w = CuaSoBan(http);
        Assert.True(w.NutChinhBat);
        w.Bam(Localization.Strings.aZ() + Localization.Strings.Bc()); // the main button
        var daThay = new HashSet<TienDo>();
        var dongHo = System.Diagnostics.Stopwatch.StartNew();
        var ketQua = Localization.Strings.cG().Split(' ')[0]; // the result line when bytes were fetched
        while (!(w.NutChinhBat && (w.ChuThongTin ?? "").Contains(ketQua)) && dongHo.ElapsedMilliseconds < 20000)
        {
            if (Lay(w, "progress") is TienDo t) daThay.Add(t);
            System.Windows.Forms.Application.DoEvents(); Thread.Sleep(5);
        }
        Assert.True(w.NutChinhBat);
        Assert.True(g.CoGame);
        Assert.Equal("a 1", File.ReadAllText(g.DuongTep("Element/a.txt")));
        Assert.Equal("muc one 1", Muc("Element/goi.Eu", 1));
        Assert.Equal(1, TrangThaiCai.Doc(g.TepTrangThai).PhienBanClient);
        Assert.Contains(daThay, t => t.TongByte > 0);
        Assert.Contains(ketQua, w.ChuThongTin);
    }

    [Fact]
    public void CuaSo_CaiLoiRoiThanhCong_KhongConChuLoi()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        using var w = CuaSoBan(http);
        Directory.CreateDirectory(g.DuongTep("Element/a.txt")); // a folder where the file goes: its write fails
        Assert.Single(NutChinh(w));
        Assert.StartsWith(Localization.Strings.HT().Split(' ')[0], w.ChuTrangThai);
        Directory.Delete(g.DuongTep("Element/a.txt"));
        Assert.Empty(NutChinh(w));
        Assert.Equal(Localization.Strings.Be(), w.ChuTrangThai);
        Assert.DoesNotContain((List<KeyValuePair<LocalizedText, LocalizedText>>)Lay(w, "LogEntries"), e => e.Key?.HasKey(Localization.Strings.JZ()) == true);
    }

    [Fact]
    public void CuaSo_DongKhiDangCai_DungLaiRoiDong()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        var w = CuaSoBan(http);
        var choDong = false;
        VaoGameTests.Cho(async () =>
        {
            w.Bam(Localization.Strings.aZ() + Localization.Strings.Bc());
            w.Close();
            choDong = !w.IsDisposed; // the window waits for the run to stop
            while (!w.IsDisposed) await Task.Delay(20);
        });
        Assert.True(choDong);
        Assert.Equal(0, TrangThaiCai.Doc(g.TepTrangThai).PhienBanClient); // the install did not go on
    }

    [Fact]
    public void CuaSo_LoiApiKhiCai_HienMotLanKhiRunDung()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        using var w = CuaSoBan(http);
        var loi = new LoiApi(Localization.Strings.aq(), 401, "het phien");
        // What DownloadChunkAsync does on the worker thread when the key server refuses the session.
        Func<Action<TienDo>, CancellationToken, Task<KetQuaCapNhat>> capNhat = (_, huy) =>
        {
            VaoGameTests.Goi(w, "ApplyApiResponse", loi);
            throw new OperationCanceledException(huy);
        };
        var thay = VaoGameTests.Cho(() => (Task)VaoGameTests.Goi(w, "RunUpdateAsync", LocalizedText.Theo(Localization.Strings.Bc()), capNhat, (Func<KetQuaCapNhat, LocalizedText>)(_ => null), false));
        var chu = Api.ErrorCodes.FormatError(loi.Code, loi.Message);
        Assert.Equal(chu, w.ChuTrangThai);
        Assert.Contains(chu, Assert.Single(thay));
    }

    [Fact]
    public void CuaSo_MayChuCamCapNhat_NutChinhChiBao()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        using var w = CuaSoBan(http, m.U("/api/"));
        var caiDat = Path.Combine(m.Tam, "caidat.json");
        File.WriteAllText(caiDat, "{\"ThongBaoCam\": \"cam cap nhat\"}");
        try
        {
            // The machine info each release session asks for, until the server has read its new setting.
            var thay = VaoGameTests.Cho(async () =>
            {
                for (var i = 0; i < 50 && Lay(w, "noticeText") == null; i++)
                {
                    await (Task)VaoGameTests.Goi(w, "RefreshMachineInfoAsync", Localization.Strings.ER(), null, null, null);
                    await Task.Delay(100);
                }
            });
            Assert.Contains("cam cap nhat", Assert.Single(thay));
            Assert.Contains("cam cap nhat", Assert.Single(NutChinh(w)));
            Assert.False(g.CoGame);
        }
        finally { File.WriteAllText(caiDat, "{}"); }
    }

    [Fact]
    public void CuaSo_NgonNguDuLieuKhac_NutChinhCaiGoiNgonNgu()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        using var w = CuaSoBan(http);
        NutChinh(w);
        ((TrangThaiCai)Lay(w, "InstallState")).NgonNguDangDoi = "en"; // a language switch is pending
        var capNhat = false;
        VaoGameTests.Cho(async () =>
        {
            w.Bam(Localization.Strings.aZ() + Localization.Strings.Bc());
            capNhat = Lay(w, "StatusText") != null; // an update run, not the game
            while (Lay(w, "StatusText") != null) await Task.Delay(20);
        });
        Assert.True(capNhat);
        Assert.Null(((TrangThaiCai)Lay(w, "InstallState")).NgonNguDangDoi);
    }

    [Fact]
    public async Task CapNhatBanMoi_ChiTaiMucDoi_GhiPckTaiCho_NhatKyKhoiPhucLanSau()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        Assert.True((await CapNhat(http)).Item1.Xong);
        Ban(2, new() { ["Element/CrossFire.exe"] = Encoding.ASCII.GetBytes("exe 1"), ["Element/a.txt"] = Encoding.ASCII.GetBytes("a 2"), ["Element/goi.Eu"] = new[] { "muc zero 1", "muc one 2" } });
        var goi = g.DuongTep("Element/goi.Eu");
        GhiPckNoi.FaultHook = b => b == 3; // the write stops after its index, before the new size
        KetQuaCapNhat dung;
        try { dung = (await CapNhat(http)).Item1; } finally { GhiPckNoi.FaultHook = null; }
        Assert.Equal((false, 2), (dung.Xong, dung.DaTai)); // a.txt and one entry fetched, the exe not
        Assert.True(HasJournal(goi));
        Assert.Single(new BoCapNhat(g, null, null).KhoiPhucGoiDo()); // the window's start (PrepareGameFolderAsync)
        Assert.False(HasJournal(goi));
        Assert.Equal("muc one 1", Muc("Element/goi.Eu", 1));
        var (kq, _, _) = await CapNhat(http);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        Assert.Equal((1, 1), (kq.DaAp, kq.DungSan)); // a.txt was replaced by the stopped run, the entry now
        Assert.Equal("a 2", File.ReadAllText(g.DuongTep("Element/a.txt")));
        Assert.Equal(("muc zero 1", "muc one 2"), (Muc("Element/goi.Eu", 0), Muc("Element/goi.Eu", 1)));
    }

    [Fact]
    public async Task KiemVaSua_TepHongVaThieu_BaoMayChu_TaiLai()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        var (_, bv, tt) = await CapNhat(http);
        File.WriteAllText(g.DuongTep("Element/a.txt"), "a X");
        File.Delete(g.DuongTep("Element/CrossFire.exe"));
        // As CuaSoChinh.RunStartupAsync and FinishGameCheckAsync: check against the release and the full list.
        var kiem = new KiemTepGame(g, bv, await BoTaiGame.DocDayDu(http, m.U("/bo-cai"), default), "may");
        await kiem.KiemNhanh(default);
        var lech = kiem.MucLech();
        Assert.Equal(["Element/CrossFire.exe", "Element/a.txt"], lech.Select(x => x.DuongDan).OrderBy(x => x, StringComparer.Ordinal));
        var bao = kiem.BaoCaoLech();
        Assert.Equal(lech.Select(x => x.DuongDan).OrderBy(x => x), bao.Select(b => b.DuongDan).OrderBy(x => x));
        Assert.False(kiem.AllMatched);
        // SendFileReportsAsync's post
        await QuaTang.GoiApi(http, HttpMethod.Post, new Uri(m.U("/api/"), Localization.Strings.jM()).AbsoluteUri,
            new Tuple<string, string, long, int, FileReport[]>("may", kiem.Phien, kiem.Serial, kiem.PhienBan, bao.ToArray()), null, default);
        var kq = await new BoCapNhat(g, http, m.U("/ban/")).SuaTep(bv, tt, lech, default);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        await kiem.KiemNhanh(default);
        Assert.Empty(kiem.MucLech());
        Assert.True(kiem.AllMatched);
        Assert.Equal("a 1", File.ReadAllText(g.DuongTep("Element/a.txt")));
    }

    [Fact]
    public async Task TuCapNhat_ThayTepDongCoVaGiaoDien_KhoiDongLaiVoiThamSo()
    {
        Ban(1, Ban1);
        // The new launcher release: its engine is a script that writes the arguments it starts with.
        foreach (var (d, rel, noiDung) in new[] { ("dc", "dong_co.exe", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/da-chay\"\n"), ("dc", "phu.dll", "phu 2"), ("gd", "web/index.html", "gd 2"), ("gd", Localization.Strings.DR(), "{}") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(m.Tam, d, rel)));
            File.WriteAllText(Path.Combine(m.Tam, d, rel), noiDung);
        }
        var lc = Path.Combine(g.Goc, "lc");
        Directory.CreateDirectory(Path.Combine(lc, "gd", "cu"));
        File.WriteAllText(Path.Combine(lc, "SolleRia.exe"), "ban 1");
        using var http = m.Http();
        var bv = await ChuKyPhatHanh.Doc(http, m.U("/ban/"), default);
        // As CuaSoChinh.UpdateLauncherAsync, with LauncherPath lc/SolleRia.exe and the options it started with.
        var exe = Path.Combine(lc, "SolleRia.exe");
        Assert.True(TuCapNhat.CanCapNhat(bv.Launcher.DongCo, 1));
        Assert.Equal(2, await TuCapNhat.CapNhatDongCo(http, m.U("/ban/"), bv.Launcher.DongCo, exe, default));
        Assert.Equal("phu 2", File.ReadAllText(Path.Combine(lc, "phu.dll")));
        Assert.True(await TuCapNhat.CapNhatGiaoDien(http, m.U("/ban/"), bv.Launcher.GiaoDien, Path.Combine(lc, "gd"), default));
        Assert.Equal("gd 2", File.ReadAllText(Path.Combine(lc, "gd", "web", "index.html")));
        Assert.False(Directory.Exists(Path.Combine(lc, "gd", "cu")));
        MayThay.Chay("chmod", "+x " + exe).WaitForExit(); // Windows has no execute bit
        var ts = ThamSo.Doc([Localization.Strings.hU(), g.Goc]);
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, ts.DongKhoiDongLai()) { UseShellExecute = false, WorkingDirectory = lc }))
            p.WaitForExit();
        Assert.Equal(ts.DongKhoiDongLai().Replace("\"", ""), File.ReadAllText(Path.Combine(lc, "da-chay")).Trim());
        // The next start (Bootstrap.Main) removes what the swap left.
        TuCapNhat.DonBanCu(lc, lc);
        Assert.Empty(Directory.GetFileSystemEntries(lc, "*" + TuCapNhat.DuoiCu, SearchOption.AllDirectories));
    }

    [Fact]
    public async Task TepSaiSha_BiTuChoi_TaiQuaTran_Dung()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        var (_, bv, tt) = await CapNhat(http);
        var a = bv.Tep.First(x => x.DuongDan == "Element/a.txt");
        File.WriteAllText(g.DuongTep("Element/a.txt"), "a X");
        // The served bytes are a.txt's, the expected SHA-256 the exe's.
        a.Sha256 = bv.Tep.First(x => x.DuongDan == "Element/CrossFire.exe").Sha256;
        Assert.False((await new BoCapNhat(g, http, m.U("/ban/")).SuaTep(bv, tt, [a], default)).Xong);
        Assert.Equal("a X", File.ReadAllText(g.DuongTep("Element/a.txt")));
        await Assert.ThrowsAsync<InvalidDataException>(() => TaiCoGioiHan.Tai(http, m.U(bv.Tep[0].Tai), 4, default));
    }

    [Fact]
    public async Task TaiTiep_KetQuaChiDemByteTaiQuaMang()
    {
        Ban(1, Ban1);
        using var http = m.Http();
        var a = (await ChuKyPhatHanh.Doc(http, m.U("/ban/"), default)).Tep.First(x => x.DuongDan == "Element/a.txt");
        // An earlier run stopped after 10 bytes of a.txt's gzip (BoCapNhat.DownloadGzAsync's one-stream temp file).
        var nen = await (await http.GetAsync(m.U(a.Tai))).Content.ReadAsByteArrayAsync();
        Directory.CreateDirectory(g.ThuMucTai);
        File.WriteAllBytes(Path.Combine(g.ThuMucTai, a.Sha256 + Localization.Strings.LG() + ".tam" + Localization.Strings.Mg()), nen.Take(10).ToArray());
        var (kq, _, _) = await CapNhat(http);
        Assert.True(kq.Xong, string.Join("\n", kq.Loi));
        // Everything fetched for an empty root is the full list's files; the kept 10 bytes were not fetched again.
        Assert.Equal((await BoTaiGame.DocDayDu(http, m.U("/bo-cai"), default)).Tep.Sum(t => t.KichThuocNen) - 10, kq.ByteTai);
    }

    [Fact]
    public void NutSua_DayDuTuMayChu_TraLaiTepHongVaThieu()
    {
        UiThread.Here();
        Ban(1, Ban1);
        using var http = m.Http();
        Task.Run(() => CapNhat(http)).GetAwaiter().GetResult();
        File.WriteAllText(g.DuongTep("Element/a.txt"), "a X");
        File.Delete(g.DuongTep("Element/goi.Eu"));
        using var w = CuaSoBan(http);
        // The repair button, its first choice (repair through BoTaiGame with the full list), until that run ends.
        VaoGameTests.Cho(async () =>
        {
            w.Bam(Localization.Strings.aZ() + Localization.Strings.bK());
            while (Lay(w, "StatusText") == null && !File.Exists(g.DuongTep("Element/goi.Eu"))) await Task.Delay(20);
            while (Lay(w, "StatusText") != null) await Task.Delay(20);
        });
        Assert.Equal("a 1", File.ReadAllText(g.DuongTep("Element/a.txt")));
        Assert.Equal("muc one 1", Muc("Element/goi.Eu", 1));
    }

    [Fact]
    public async Task TaiDai_BiNgat_TaiTiepTuTepDo_KhopSha()
    {
        var du = new byte[3 << 20]; new Random(1).NextBytes(du);
        Ban(1, new() { ["game/lon.bin"] = du });
        using var http = m.Http();
        var muc = (await BoTaiGame.DocDayDu(http, m.U("/bo-cai"), default)).Tep.Single();
        var dich = Path.Combine(g.Goc, "lon.gz"); Directory.CreateDirectory(g.Goc);
        // Three ranged parts, as BoTaiGame.DownloadPackageAsync with lower thresholds.
        Task Tai(Action<long> moiByte, CancellationToken huy) => Downloader.DownloadAsync(http, KenhVa.Noi(m.U("/bo-cai"), muc.Tai), dich, muc.KichThuocNen,
            new SemaphoreSlim(6), 3, 4, 10, long.MaxValue, moiByte, huy, 1, muc.KichThuocNen / 3 + 1);
        using var ngat = new CancellationTokenSource();
        long da = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Tai(b => { if ((da += b) > muc.KichThuocNen / 2) ngat.Cancel(); }, ngat.Token));
        var doan = Enumerable.Range(0, 3).Select(i => dich + Localization.Strings.Mh() + i).Where(File.Exists).Select(f => new FileInfo(f).Length).Where(n => n > 0).ToList();
        Assert.NotEmpty(doan);
        var bao = new System.Collections.Concurrent.ConcurrentQueue<long>();
        await Tai(bao.Enqueue, default);
        Assert.All(doan, n => Assert.Contains(n, bao)); // each part reports what it kept, then asks for the rest by Range
        Assert.Equal(muc.KichThuocNen, bao.Sum());
        Assert.True(BoCapNhat.KiemGz(dich, muc));
    }
}
