/*
 * Tests for skin packages and the static language helper NgonNgu. They cover loading a skin folder
 * and falling back on a broken one, and building a skin from a client's image archive. They also
 * read a package appended to an exe, check the answers of the HopThoaiLC questions, and test
 * language normalisation, per-language fallback, tolerant formatting and the language URL
 * parameter. Tests that depend on the skin's languages set NgonNgu.GoiHien themselves first.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Localization;
using SolleRia;

namespace SolleRia.Tests;

// NgonNgu is static: these tests share one class so they never run side by side.
public class GiaoDienTests
{
    /// <summary>
    /// A skin whose base table maps "k" to "mot {0}" and whose "en" table maps it to "one {0}",
    /// which makes "en" a language the skin knows.
    /// </summary>
    static GoiGiaoDien HaiNgonNgu() => new() { BangChu = { ["k"] = "mot {0}" }, Dich = { ["en"] = new() { ["k"] = "one {0}" } } };

    static string ThuMucTam()
    {
        var d = Path.Combine(Path.GetTempPath(), "gd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void SkinFolder_LoadsRegionsAndServer_BrokenFallsBackWithNote()
    {
        var launcher = ThuMucTam();
        // The skin JSON sits in the launcher's skin subfolder, so Nap finds it even with a null
        // first argument.
        Directory.CreateDirectory(Path.Combine(launcher, Strings.df()));
        File.WriteAllText(Path.Combine(launcher, Strings.df(), Strings.DR()), """
            { "phien_ban": 2, "vung": [ { "id": "nut", "loai": "x", "x": 5, "y": 6, "rong": 70, "cao": 20 } ],
              "may_chu": { "danh_sach": [ { "ma": "m1", "manifest": "https://may.invalid/va/manifest.json" } ] } }
            """);
        var notes = new List<string>();
        var gd = GoiGiaoDien.Nap(null, launcher, notes, null);
        // x, y, rong and cao become the rectangle (5, 6, 70, 20).
        Assert.Equal(new Rectangle(5, 6, 70, 20), gd.Vung1("nut").Khung);
        Assert.Equal("https://may.invalid/va/manifest.json", gd.MayChu.MayMacDinh().Manifest);
        Assert.Empty(notes);

        var hong = ThuMucTam();
        // Truncated JSON cannot be parsed.
        File.WriteAllText(Path.Combine(hong, Strings.DR()), "{ \"vung\": [");
        var md = GoiGiaoDien.Nap(hong, ThuMucTam(), notes, null);
        // A broken skin gives the built-in default with no folder and the default regions, and
        // adds exactly one note.
        Assert.Null(md.ThuMuc);
        Assert.Equal(GoiGiaoDien.MacDinh().Vung.Count, md.Vung.Count);
        Assert.Single(notes);
    }

    [Fact]
    public void ClientSkinArchive_BuildsSkinThatLoadsBack()
    {
        var client = ThuMucTam();
        // Builds a blank PNG of the given size in memory.
        byte[] Png(int w, int h)
        {
            using var b = new Bitmap(w, h);
            using var ms = new MemoryStream();
            b.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
        using (var zip = ZipFile.Open(Path.Combine(client, Strings.cI()), ZipArchiveMode.Create))
        {
            var anh = new[] { Strings.ci(), Strings.Dd(), Strings.DE(), Strings.De(), Strings.DF(), Strings.Dg(), Strings.DH(), Strings.Dh(),
                Strings.DI(), Strings.Di(), Strings.DJ(), Strings.Dm(), Strings.DO() }
                .Concat(new[] { Strings.cq(), Strings.cr(), Strings.cs(), Strings.ct() }.Select(n => n + Strings.cu()));
            foreach (var n in anh.Append(Strings.cj()))
                using (var s = zip.CreateEntry(n).Open())
                {
                    // The image named Strings.cj() is 320x200 and every other image is 40x30, so
                    // sizes taken from it can be told apart.
                    var b = Png(n == Strings.cj() ? 320 : 40, n == Strings.cj() ? 200 : 30);
                    s.Write(b, 0, b.Length);
                }
        }
        // No skin package yet, but the client's archive is there: Nap builds one from it.
        var notes = new List<string>();
        // With no skin package present, Nap builds one from the client's archive and writes it
        // under the skin subfolder read back below.
        var gd = GoiGiaoDien.Nap(null, client, notes, null);
        Assert.Empty(notes);
        var lai = GoiGiaoDien.DocThuMuc(Path.Combine(client, Strings.df()));
        // Both the window size and the background size are 320x200, the size of the Strings.cj()
        // image.
        Assert.Equal(new Size(320, 200), lai.KichThuoc);
        Assert.Equal(new Size(320, 200), lai.Anh(lai.CuaSo.Nen)?.Size);
        Assert.NotNull(lai.Vung1(Strings.Bc()));
        Assert.Equal(gd.Vung.Count, lai.Vung.Count);
    }

    [Fact]
    public void PackageAtExeTail_IsReadAndCopiedOut()
    {
        var d = ThuMucTam();
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry(Strings.DR()).Open()))
            w.Write("{ \"may_chu\": { \"bo\": \"b1\" } }");
        var exe = Path.Combine(d, "l.exe");
        // The exe is laid out as "MZ", the zip, the zip length as 8 bytes (zip.Length is a long)
        // and the ASCII marker "LC-GD-01", so a reader can locate the package from the end of the
        // file.
        File.WriteAllBytes(exe, new byte[] { 0x4d, 0x5a }.Concat(zip.ToArray()).Concat(BitConverter.GetBytes(zip.Length))
            .Concat(System.Text.Encoding.ASCII.GetBytes("LC-GD-01")).ToArray());
        Assert.Equal("b1", GoiGiaoDien.DocBoCuaExe(exe));
        Assert.Equal("b1", GoiGiaoDien.Nap(null, d, null, exe).MayChu.Bo);
        // The package is copied out to the skin subfolder, and reading that folder gives the same
        // "b1".
        Assert.True(GoiGiaoDien.ChepGoiDuoiExeRaThuMuc(exe, d));
        Assert.Equal("b1", GoiGiaoDien.DocBoThuMuc(Path.Combine(d, Strings.df())));
    }

    [Fact]
    public void Question_ReturnsAnswerOfPressedButton()
    {
        // A timer polls every 100 ms for an open HopThoaiLC. It searches the children of its
        // children for a button with the given text, stops itself and clicks it, which ends the
        // modal call inside hoi.
        int Bam(Func<int> hoi, string nut)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (_, _) =>
            {
                var f = Application.OpenForms.OfType<HopThoaiLC>().FirstOrDefault();
                var b = f?.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().FirstOrDefault(x => x.Text == nut);
                if (b == null) return;
                t.Stop();
                b.PerformClick();
            };
            t.Start();
            try { return hoi(); } finally { t.Dispose(); }
        }
        var gd = GoiGiaoDien.MacDinh();
        // Buttons are numbered from 0 in argument order, so "b" answers 1 for Chon and "c" answers
        // 2 for Chon3.
        Assert.Equal(1, Bam(() => HopThoaiLC.Chon(null, gd, "t", "n", "a", "b"), "b"));
        Assert.Equal(2, Bam(() => HopThoaiLC.Chon3(null, gd, "t", "n", "a", "b", "c"), "c"));
        // Hoi returns true when the button labelled gd.Chu(Strings.du()) is pressed, which maps to
        // 0 here.
        Assert.Equal(0, Bam(() => HopThoaiLC.Hoi(null, gd, "t", "n") ? 0 : -1, gd.Chu(Strings.du())));
    }

    [Fact]
    public void ChuanHoa_KnowsVnAndSkinLanguagesOnly()
    {
        NgonNgu.GoiHien = HaiNgonNgu();
        // Input is trimmed and lower-cased. "en" is accepted only because the current skin has an
        // "en" table, while "vn" is accepted on its own.
        Assert.Equal("en", NgonNgu.ChuanHoa(" EN "));
        Assert.Equal("vn", NgonNgu.ChuanHoa("vn"));
        Assert.Null(NgonNgu.ChuanHoa("xx"));
        Assert.Null(NgonNgu.ChuanHoa(" "));
    }

    [Fact]
    public void TheoNgonNgu_FallsBackToDefault()
    {
        NgonNgu.GoiHien = HaiNgonNgu();
        NgonNgu.Dat("en");
        // Keys match regardless of case, so "EN" serves the current "en".
        Assert.Equal("e", NgonNgu.TheoNgonNgu("d", new Dictionary<string, string> { ["EN"] = "e" }));
        // A whitespace-only entry for the current language falls back to the default, not to
        // another language's entry such as "vn".
        Assert.Equal("d", NgonNgu.TheoNgonNgu("d", new Dictionary<string, string> { ["en"] = " ", ["vn"] = "v" }));
        Assert.Equal("d", NgonNgu.TheoNgonNgu("d", null));
    }

    [Fact]
    public void Translate_ToleratesBadFormat_ThemNnReplacesLanguage()
    {
        NgonNgu.GoiHien = null;
        // With a format that cannot be applied, the arguments are appended after a space: "a {0"
        // with 7 gives "a {0 7". With no arguments the text is returned unchanged.
        Assert.Equal("a {0 7", NgonNgu.Translate("a {0", 7));
        Assert.Equal("{x}", NgonNgu.Translate("{x}"));
        string p = Strings.bI() + "=";
        // The old language parameter is removed and the new one appended after the other query
        // parameters, before the fragment.
        Assert.Equal("https://h.invalid/a?b=1&" + p + "en#z", NgonNgu.ThemNn("https://h.invalid/a?" + p + "vn&b=1#z", "en"));
    }
}
