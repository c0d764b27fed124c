/*
 * Tests SoKiemTep, a checklist file that reads back only under the machine code it was written
 * with and reads as empty when a byte is altered, and the shape checks in
 * LicenseGuard.WriteKeyFile. The folder is not created up front, so Dispose removes it only if a
 * test made it.
 */
using System.IO;

namespace SolleRia.Tests;

public sealed class SoKiemTepTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    string Tep => Path.Combine(dir, "so.bin");
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    void GhiSo()
    {
        // One entry and ViTriSoat 7 are written under machine code may-1, the baseline each
        // checklist test reads back.
        var so = new SoKiemTep { ViTriSoat = 7 };
        so.Muc["Element/A.pck"] = new SoKiemTep.Dong { Kich = 5, Gio = 9, Sha = "ab" };
        so.Ghi(Tep, "may-1");
    }

    [Fact]
    public void Checklist_ReadsBackOnlyUnderTheMachineCodeItWasWrittenWith()
    {
        GhiSo();
        var lai = SoKiemTep.Doc(Tep, "may-1");
        Assert.Equal(7, lai.ViTriSoat);
        Assert.Equal("ab", lai.Muc["element/a.pck"].Sha); // lookups ignore case after reading
        Assert.Single(Directory.GetFiles(dir));           // no temporary copy left
        // A different machine code reads as an empty checklist rather than throwing.
        Assert.Empty(SoKiemTep.Doc(Tep, "may-2").Muc);
    }

    [Theory]
    [InlineData(0)]  // file header
    [InlineData(30)] // ciphertext, caught by the signature
    public void Checklist_TamperedByteReadsAsEmpty(int viTri)
    {
        GhiSo();
        var b = File.ReadAllBytes(Tep); b[viTri] ^= 1; File.WriteAllBytes(Tep, b);
        var lai = SoKiemTep.Doc(Tep, "may-1");
        Assert.Empty(lai.Muc);
        // ViTriSoat also falls back to 0 instead of the 7 written.
        Assert.Equal(0, lai.ViTriSoat);
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde")]  // 63 digits
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg")] // not hex
    public void KeyFile_BadShapeRefusedBeforeTouchingDisk(string ve)
    {
        Assert.Throws<LicenseGuard.KeyWriteException>(() => LicenseGuard.WriteKeyFile(dir, ve));
        // A refused key leaves no folder behind.
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void KeyFile_WrittenAndReplacedWhenCaseDiffers()
    {
        string ve = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
        LicenseGuard.WriteKeyFile(dir, ve);
        LicenseGuard.WriteKeyFile(dir, ve.ToUpperInvariant());
        // A second write that differs only in case replaces the first, leaving one file.
        Assert.Equal(ve.ToUpperInvariant(), File.ReadAllText(Path.Combine(dir, Localization.Strings.bv())));
        Assert.Single(Directory.GetFiles(dir));
    }
}
