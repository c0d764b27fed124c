/*
 * Tests start-up handling: how ThamSo.Doc reads launcher arguments, whether its restart line
 * round-trips, how a game folder is recognised and which extra entries still allow installing,
 * resolving relative paths inside the folder, and whether a saved language is the one a fresh
 * process opens in. Each test gets its own empty temporary folder goc, which Dispose deletes with
 * everything in it.
 */
using System.IO;
using System.Text;
using S = Localization.Strings;

namespace SolleRia.Tests;

public sealed class KhoiDongTests : IDisposable
{
    readonly string goc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    public KhoiDongTests() => Directory.CreateDirectory(goc);
    public void Dispose() => Directory.Delete(goc, true);

    // Splits a command line the way Windows programs do (2n backslashes + quote -> n and a quote
    // toggle; 2n+1 -> n and a literal quote; other backslashes literal).
    static List<string> Tach(string dong)
    {
        // trong says whether a quoted span is open; co says whether the current argument has
        // begun, so a bare pair of quotes still yields an empty argument while runs of spaces
        // yield none.
        var r = new List<string>(); var sb = new StringBuilder(); bool trong = false, co = false;
        for (int i = 0; i < dong.Length; i++)
        {
            char c = dong[i];
            if (c == '\\')
            {
                // n counts the whole run of backslashes and i then moves past it; for example,
                // three backslashes then a quote give n = 3, which keeps one backslash and a
                // literal quote and leaves quoting unchanged.
                int n = 1; while (i + n < dong.Length && dong[i + n] == '\\') n++;
                i += n;
                // On a quote, i stays on it so the loop's increment consumes it; otherwise i steps
                // back so the next character goes through the loop normally.
                if (i < dong.Length && dong[i] == '"') { sb.Append('\\', n / 2); if (n % 2 == 1) sb.Append('"'); else trong = !trong; }
                else { sb.Append('\\', n); i--; }
                co = true;
            }
            else if (c == '"') { trong = !trong; co = true; }
            else if (c == ' ' && !trong) { if (co) r.Add(sb.ToString()); sb.Clear(); co = false; }
            else { sb.Append(c); co = true; }
        }
        if (co) r.Add(sb.ToString());
        return r;
    }

    [Fact]
    public void RestartLine_ReparsesToSameOptionsPlusAfterUpdate()
    {
        // These values hold a space, a trailing backslash and embedded quotes, which the restart
        // line must escape for Tach to read them back unchanged.
        var ts = ThamSo.Doc(new[] { S.hU().ToUpperInvariant(), @"C:\Game Dir\", "x", S.hu(), @"say \""hi"" c:\a\\", S.hV(), "m.json" });
        var lai = ThamSo.Doc(Tach(ts.DongKhoiDongLai()).ToArray());
        Assert.False(ts.SauTuCapNhat);
        Assert.True(lai.SauTuCapNhat);
        Assert.Equal(new[] { ts.Goc, ts.GiaoDien, ts.Manifest }, new[] { lai.Goc, lai.GiaoDien, lai.Manifest });
        Assert.Equal(ts.GiuLai, lai.GiuLai);
    }

    [Fact]
    public void Doc_TakesNextArgAsValue_DropsNameWithoutValue_FlagAnywhere()
    {
        // S.hU() takes the next argument as its value even though that is S.hV(), S.hv() acts as a
        // flag, and the last S.hV() has no value left and is dropped, so GiuLai keeps only the
        // first pair.
        var ts = ThamSo.Doc(new[] { S.hU(), S.hV(), S.hv(), S.hV() });
        Assert.Equal(S.hV(), ts.Goc);
        Assert.Null(ts.Manifest);
        Assert.True(ts.SauTuCapNhat);
        Assert.Equal(new[] { S.hU(), S.hV() }, ts.GiuLai);
    }

    [Fact]
    public void GameRoot_RecognisedAndInstallableAndSafePathsStayInside()
    {
        Assert.False(ThuMucGame.LaGoc(goc));
        Directory.CreateDirectory(Path.Combine(goc, "Element"));
        File.WriteAllText(Path.Combine(goc, "Element", "CrossFire.exe"), "");
        Assert.True(ThuMucGame.LaGoc(goc));

        string exe = Path.Combine(goc, "launcher.exe");
        File.WriteAllText(exe, "");
        // The exe passed as the second argument is not counted as an extra entry, but an unrelated
        // file such as notes.txt is.
        Assert.True(ThuMucGame.TaiVaoDuoc(goc, exe));
        File.WriteAllText(Path.Combine(goc, "notes.txt"), "");
        Assert.False(ThuMucGame.TaiVaoDuoc(goc, exe));

        Assert.Null(ThuMucGame.DuongAnToan(goc, "Data/../../x.txt"));
        Assert.Equal(Path.Combine(goc, "Data", "x.txt"), ThuMucGame.DuongAnToan(goc, "Data/x.txt"));
    }

    [Fact]
    public void SavedLanguage_IsTheOneTheNextStartOpensIn()
    {
        var g = new ThuMucGame(Path.Combine(goc, "game"));
        Directory.CreateDirectory(g.Element);
        File.WriteAllText(Path.Combine(g.Element, "CrossFire.exe"), "");
        var skin = Path.Combine(goc, "skin");
        Directory.CreateDirectory(skin);
        var gd = GoiGiaoDien.MacDinh();
        gd.Dich["en"] = new(); // the skin offers English
        File.WriteAllBytes(Path.Combine(skin, S.DR()), gd.Json());
        var tt = TrangThaiCai.Doc(g.TepTrangThai);
        tt.NgonNgu = "en"; // chosen in the window at an earlier start
        tt.Luu();
        using var p = global::CuaSoChinhTests.Launcher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolleRia.exe"), goc, S.hU(), g.Goc, S.hu(), skin);
        // The start writes the open language into the game's language file.
        var tep = Path.Combine(g.Element, "right-text-lang.txt");
        // This polls up to 600 times at 50 ms, about 30 seconds, for the language file, then waits
        // 300 ms more so its contents are written before the process is killed.
        for (var i = 0; i < 600 && !File.Exists(tep); i++) Thread.Sleep(50);
        Thread.Sleep(300);
        p.Kill();
        p.WaitForExit();
        Assert.Equal(CfgNgonNgu.NoiDung("en"), File.ReadAllText(tep));
    }

    [Theory]
    [InlineData("DATA", true)]          // listed name, any case
    [InlineData("Data-1~backup", true)] // ~backup holding Data
    [InlineData("Game~backup", false)]  // ~backup without Data
    [InlineData("x.lcbackup", true)]    // allowed suffix
    public void TaiVaoDuoc_OneExtraEntry(string ten, bool duoc)
    {
        Directory.CreateDirectory(Path.Combine(goc, ten));
        Assert.Equal(duoc, ThuMucGame.TaiVaoDuoc(goc, null));
    }

    [Theory]
    [InlineData("/etc/x")]  // rooted
    [InlineData("C:x")]     // drive
    [InlineData("a//b")]    // empty segment
    [InlineData("a/b.")]    // trailing dot, which Windows drops
    public void DuongAnToan_Refuses(string rel) => Assert.Null(ThuMucGame.DuongAnToan(goc, rel));
}
