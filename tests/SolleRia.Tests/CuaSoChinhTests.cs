/*
 * Tests for the launcher's main window and its start-up rules. Some build a window in this process
 * on a fresh temporary root with the built-in layout, then reach private fields and methods by
 * reflection. Others start the built launcher under Mono and watch the X display for its window
 * title. Language, the TextDrawn hook and the current skin are static, so the tests that change
 * them set them back before they end.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Api;
using SolleRia;
using S = Localization.Strings;

public class CuaSoChinhTests
{
    [Fact]
    public void FrameShowsAsBackgroundWhereUser32IsAbsent()
    {
        using var form = new Form();
        using var frame = new Bitmap(8, 6);
        frame.SetPixel(3, 2, Color.Red);
        Api.NativeWindowMethods.UpdateLayeredBitmap(form, frame);
        // On Windows NT the test stops here. The assertions below check only where user32 is
        // absent: there the frame must become the form's background, matching the 8x6 size and
        // keeping the red pixel at (3,2).
        if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT) return;
        var shown = Assert.IsType<Bitmap>(form.BackgroundImage);
        Assert.Equal(frame.Size, shown.Size);
        Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(3, 2).ToArgb());
    }

    /// <summary>
    /// Each call makes a new empty directory named by a fresh GUID under the temp path, so every
    /// test gets its own root. Nothing removes these directories afterwards.
    /// </summary>
    static string Tam() { var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Reflection helpers for non-public instance members. An unknown name makes GetField or
    /// GetMethod return null, so a renamed member fails here at run time as a
    /// NullReferenceException.
    /// </summary>
    static object Lay(object o, string ten) => o.GetType().GetField(ten, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    /// <summary>
    /// The overload is picked from the runtime types of the arguments, so a null argument throws at
    /// x.GetType() before any lookup.
    /// </summary>
    static object Goi(object o, string ten, params object[] a) => o.GetType().GetMethod(ten, BindingFlags.NonPublic | BindingFlags.Instance, null, a.Select(x => x.GetType()).ToArray(), null).Invoke(o, a);
    static void Dat(object o, string ten, object v) => o.GetType().GetField(ten, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v);

    // A window on an empty game root, built from the built-in layout with two unreachable servers and an English table.
    static CuaSoChinh CuaSo()
    {
        var g = GoiGiaoDien.MacDinh();
        g.MayChu.DanhSach = new() { new ServerEntry { Ma = "m1", Manifest = "https://127.0.0.1:1/a/" }, new ServerEntry { Ma = "m2", Manifest = "https://127.0.0.1:1/b/" } };
        g.Dich["en"] = new() { [S.CR()] = "title-en" };
        // The language is reset first because an earlier test may have left another one current.
        NgonNgu.Dat(NgonNgu.MacDinh);
        var f = new CuaSoChinh(ThamSo.Doc(new string[0]), new ThuMucGame(Tam()), g, "x.exe", null);
        // Reading Handle creates the native window, so RefreshView and later calls act on a
        // created form without showing it.
        _ = f.Handle;
        Goi(f, "RefreshView");
        return f;
    }

    [Fact]
    public void Bootstrap_RootRules()
    {
        // With a null first argument this is not another version, while a null second argument is.
        // "A" against "a" with true counts as the same version.
        Assert.False(Bootstrap.IsOtherVersion(null, "a", true));
        Assert.True(Bootstrap.IsOtherVersion("a", null, true));
        Assert.False(Bootstrap.IsOtherVersion("A", "a", true));
        Assert.True(Bootstrap.IsOtherVersion("A", "b", false));
        var goc = Tam();
        // By default the game folder is GameLC under the root. Once a GameLC_LM folder exists,
        // that folder is returned instead.
        Assert.Equal(Path.Combine(goc, "GameLC"), Bootstrap.GetGameFolder(GoiGiaoDien.MacDinh(), goc));
        Directory.CreateDirectory(Path.Combine(goc, "GameLC_LM"));
        Assert.Equal(Path.Combine(goc, "GameLC_LM"), Bootstrap.GetGameFolder(GoiGiaoDien.MacDinh(), goc));
        var nguon = Path.Combine(goc, "l.exe"); File.WriteAllText(nguon, "1");
        // The first call copies the source into "d" and returns the copy's path. The second call
        // returns the same path, and the content "1" shows the file was written.
        var chep = Bootstrap.EnsureLauncherCopy(Path.Combine(goc, "d"), nguon, null, null);
        Assert.Equal("1", File.ReadAllText(chep));
        Assert.Equal(chep, Bootstrap.EnsureLauncherCopy(Path.Combine(goc, "d"), nguon, null, null));
    }

    [Fact]
    public void SecondLauncherOnSameRoot_LockHeldByAnotherProcess_IsRefused()
    {
        // The GUID part keeps the lock name, and so the file temp/<name>.lock, from clashing with
        // other runs.
        string ten = "Mb_" + Guid.NewGuid().ToString("N").Substring(0, 16), kichBan = Path.Combine(Tam(), "giu.cs");
        File.WriteAllText(kichBan, $"var f = new System.IO.FileStream(@\"{Path.Combine(Path.GetTempPath(), ten + ".lock")}\", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite); f.Lock(0, 1); System.Console.WriteLine(1); System.Threading.Thread.Sleep(60000);");
        using var khac = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("csharp", kichBan) { UseShellExecute = false, RedirectStandardOutput = true });
        // The script prints 1 only after f.Lock succeeds, so this read returns once the other
        // process holds byte 0 of the lock file.
        khac.StandardOutput.ReadLine();
        // With a timeout of 0 the held lock gives null straight away.
        Assert.Null(Bootstrap.LockFile(ten, 0));
        khac.Kill(); khac.WaitForExit();
        // Killing the holder releases its lock, so a wait of up to 5000 ms then obtains it.
        using var khoa = Bootstrap.LockFile(ten, 5000);
        Assert.NotNull(khoa);
    }

    // The built launcher (the test project copies it beside itself), started under Mono in thuMuc.
    internal static System.Diagnostics.Process Launcher(string exe, string thuMuc, params string[] a)
    {
        // The exe comes first and every argument is wrapped in double quotes, so paths with spaces
        // reach the launcher whole. MONO_IOMAP=all makes Mono match file paths case-insensitively.
        var i = new System.Diagnostics.ProcessStartInfo("mono", string.Join(" ", a.Prepend(exe).Select(x => "\"" + x + "\""))) { UseShellExecute = false, WorkingDirectory = thuMuc };
        i.EnvironmentVariables["MONO_IOMAP"] = "all";
        return System.Diagnostics.Process.Start(i);
    }

    // Waits up to 60 s for a top-level window with this title on the display (xwininfo, x11-utils).
    static bool WindowShown(string ten)
    {
        // The display is polled every 500 ms, starting a new xwininfo each time. The title is
        // matched with its quotes so that a longer title containing it does not count.
        for (var dongHo = System.Diagnostics.Stopwatch.StartNew(); dongHo.ElapsedMilliseconds < 60000; Thread.Sleep(500))
        {
            using var x = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xwininfo", "-root -children") { UseShellExecute = false, RedirectStandardOutput = true });
            if (x.StandardOutput.ReadToEnd().Contains("\"" + ten + "\"")) return true;
        }
        return false;
    }

    static string Root()
    {
        var goc = Tam();
        // An empty Element/CrossFire.exe is enough for the folder to be treated as a game root
        // here.
        Directory.CreateDirectory(Path.Combine(goc, "Element"));
        File.WriteAllText(Path.Combine(goc, "Element", "CrossFire.exe"), "");
        return goc;
    }

    [Fact]
    public void LauncherOutsideGameRoot_HandsOffToItsCopyInGameLC_WhichOpensTheWindow()
    {
        var d = Tam();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SolleRia.exe"), Path.Combine(d, "SolleRia.exe"));
        Directory.CreateDirectory(Path.Combine(d, "GameLC")); // the game folder is there, so no question is asked
        // Exit code 1 from the first launcher is expected, since it hands off to its copy and
        // leaves.
        using (var dau = Launcher(Path.Combine(d, "SolleRia.exe"), d)) Assert.True(dau.WaitForExit(60000) && dau.ExitCode == 1);
        // The copy runs from GameLC alone, takes that folder as its root and opens the main window.
        var ban = Path.Combine(d, "GameLC", "SolleRia.exe");
        // The copy is found by reading /proc/<pid>/cmdline for its path, so this only works on
        // Linux. Processes whose cmdline cannot be read are skipped by the File.Exists check.
        var sao = System.Diagnostics.Process.GetProcesses().Where(p => File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(ban)).ToList();
        // Single also asserts that exactly one process runs the copy. Every match is killed
        // afterwards, whether or not the assertion holds.
        try { Assert.True(WindowShown(S.CR()) && sao.Single().HasExited == false); }
        finally { foreach (var p in sao) p.Kill(); }
    }

    [Fact]
    public void SecondLauncherOnRootWithTrailingSlash_IsRefused()
    {
        var goc = Root();
        using var dau = Launcher(Path.Combine(AppContext.BaseDirectory, "SolleRia.exe"), goc, S.hU(), goc);
        // The second launcher starts only after the first window appears, and is given the same
        // root with a trailing slash. If the first window never shows, sau stays null and the
        // assertion fails.
        using var sau = WindowShown(S.CR()) ? Launcher(Path.Combine(AppContext.BaseDirectory, "SolleRia.exe"), goc, S.hU(), goc + "/") : null;
        try { Assert.True(sau != null && WindowShown("Manh Bang")); } // Main's refusal
        finally { sau?.Kill(); dau.Kill(); }
    }

    [Fact]
    public void Window_LaysOutRegions_ClickRunsHandler()
    {
        using var f = CuaSo();
        var vung = (List<KeyValuePair<Rectangle, string>>)Lay(f, "hitRegions");
        // The region is looked up by its id in layout coordinates: 44x43 at (1035, 322).
        var nho = vung.Single(v => v.Value == S.aZ() + S.bj()).Key;
        Assert.Equal(new Rectangle(1035, 322, 44, 43), nho);
        float k = (float)Lay(f, "scale");
        // The click point is 20 px inside the region, multiplied by scale to get form pixels. With
        // a scale of 1 it lands at (1055, 342).
        var p = new MouseEventArgs(MouseButtons.Left, 1, (int)((nho.X + 20) * k), (int)((nho.Y + 20) * k), 0);
        // Both a down and an up event are sent, since the handler runs on the release. Here it
        // minimises the window.
        Goi(f, "OnMouseDown", p); Goi(f, "OnMouseUp", p);
        Assert.Equal(FormWindowState.Minimized, f.WindowState);
    }

    [Fact]
    public void LanguageSwitch_RedrawsInNewLanguage()
    {
        using var f = CuaSo();
        var truoc = f.BackgroundImage;
        f.DoiNgonNgu("en");
        Assert.Equal("en", NgonNgu.Hien);
        Assert.Equal("title-en", f.Text);
        // On non-Windows systems the redraw must put a new background image in place of the old
        // one.
        if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT) Assert.NotSame(truoc, f.BackgroundImage);
        // This reset is not in a finally block, so a failed assertion above leaves "en" current
        // for later tests.
        NgonNgu.Dat(NgonNgu.MacDinh);
    }

    [Fact]
    public void ServerSwitch_ClearsPerServerState()
    {
        using var f = CuaSo();
        ((List<FeedItem>)Lay(f, "extraItems")).Add(new FeedItem("t", "n", null));
        // Suffix "1" selects the second entry of the server list, "m2".
        f.Bam(S.BA() + "1");
        Assert.Equal("m2", ((ServerEntry)Lay(f, "currentServer")).Ma);
        Assert.Empty((List<FeedItem>)Lay(f, "extraItems"));
    }

    [Fact]
    public void DisabledButtons_DoNothing()
    {
        using var f = CuaSo(); // no game and no build: graphics and repair are drawn disabled
        var mo = new List<string>();
        using var hen = new System.Windows.Forms.Timer { Interval = 50 };
        // Every 50 ms the timer closes any modal form and records its type name. An empty list
        // then means neither click opened a dialog.
        hen.Tick += (_, _) => { foreach (var d in Application.OpenForms.Cast<Form>().Where(d => d.Modal).ToList()) { mo.Add(d.GetType().Name); d.Close(); } };
        hen.Start();
        f.Bam(S.aZ() + S.bk());
        f.Bam(S.aZ() + S.bK());
        Assert.Empty(mo);
    }

    [Fact]
    public void StatusAndInfoLines_ShowOverrideFullListFailureAndNetworkProbe()
    {
        using var f = CuaSo();
        var hien = new Dictionary<string, string>();
        // The hook keeps the last text drawn per id, with a null id stored under "".
        CuaSoChinh.TextDrawn = (id, chu, _, _, _) => hien[id ?? ""] = chu;
        try
        {
            Dat(f, "OverrideText", LocalizedText.FromLiteral("chu ky lo han")); // as a refused signature window sets it
            // With the probe flagged as running, the info line shows the probe text, while the
            // status line shows the override.
            Dat(f, "NetworkChecked", true); // the probe is running
            Goi(f, "RefreshView");
            Assert.Equal(("chu ky lo han", S.Kf()), (hien[S.CP()], hien[S.Cp()]));

            // The full list from an address that does not answer: its failure, with the error once.
            using var http = new HttpClient();
            // The expected error comes from a direct call against the same unreachable address,
            // port 1 on loopback. This makes the assertion independent of the exception's wording.
            var loi = Assert.ThrowsAny<Exception>(() => BoTaiGame.DocDayDu(http, new Uri("https://127.0.0.1:1/a/" + S.jK()), default).GetAwaiter().GetResult());
            f.DatKenhThu(http, new Uri("https://127.0.0.1:1/a/"), null);
            // LoadFullManifestAsync is run to completion before the drawn info line is read.
            SolleRia.Tests.VaoGameTests.Cho(() => (Task)Goi(f, "LoadFullManifestAsync"));
            Assert.Equal(NgonNgu.Translate(S.jL(), loi.Message), hien[S.Cp()]);
        }
        finally { CuaSoChinh.TextDrawn = null; }
    }

    [Fact]
    public void SkinTitleIconAndTexts_AreTheWindows()
    {
        var skin = Tam();
        // A 16x16 all-red icon is saved into the skin folder, so any pixel of the window icon
        // should come out red.
        using (var b = new Bitmap(16, 16)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(Path.Combine(skin, "bt.png")); }
        var gd = GoiGiaoDien.MacDinh();
        gd.CuaSo.TieuDe = "tieu de";
        gd.CuaSo.BieuTuong = "bt.png";
        File.WriteAllBytes(Path.Combine(skin, S.DR()), gd.Json());
        NgonNgu.Dat(NgonNgu.MacDinh);
        using var f = new CuaSoChinh(ThamSo.Doc(new string[0]), new ThuMucGame(Tam()), GoiGiaoDien.DocThuMuc(skin), "x.exe", null);
        Assert.Equal("tieu de", f.Text);
        using var bt = f.Icon.ToBitmap();
        // The centre pixel of the icon built from bt.png is compared to red.
        Assert.Equal(Color.Red.ToArgb(), bt.GetPixel(8, 8).ToArgb());
        // A skin applied later (a self-update's interface) is the one the texts come from.
        var moi = GoiGiaoDien.MacDinh();
        moi.BangChu[S.Be()] = "san sang";
        // Strings read after this come from the new package's table, through the static current
        // skin.
        Goi(f, "ApplyUiPackage", moi);
        // GoiHien is cleared in finally so that the new package does not carry into other tests.
        try { Assert.Equal("san sang", f.ChuTrangThai); }
        finally { NgonNgu.GoiHien = null; }
    }
}
