/*
 * Tests the in-place .pck patcher GhiPckNoi: replacements written through a journal, FaultHook to
 * stop a write at a chosen step, and KhoiPhuc to roll an interrupted write back. The archive comes
 * from CapNhatTests.Goi with one entry and can be split so that its tail lies in a second part
 * file.
 */
using System.IO;
using System.Text;
using NpcEditor.DuLieu;
using static NpcEditor.DuLieu.GhiPckNoi;

namespace SolleRia.Tests;

public sealed class PckTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string pck;
    static readonly byte[] Cu = Encoding.ASCII.GetBytes("old entry bytes");
    /// <summary>
    /// Moi is 200 bytes against Cu's 15, so replacing the entry changes the archive's length, which
    /// the rollback test checks.
    /// </summary>
    static readonly byte[] Moi = Encoding.ASCII.GetBytes(new string('x', 200));

    public PckTests() { Directory.CreateDirectory(dir); pck = Path.Combine(dir, "gfx.pck"); }
    public void Dispose() { PckArchive.ClearCache(); Directory.Delete(dir, true); }

    // The archive of CapNhatTests.Goi with one raw entry (e0.txt); the last `duoi` bytes of the
    // cluster go to a second part when duoi > 0.
    byte[] TaoGoi(int duoi = 0)
    {
        var b = CapNhatTests.Goi(new[] { Encoding.ASCII.GetString(Cu) });
        File.WriteAllBytes(pck, b.Take(b.Length - duoi).ToArray());
        if (duoi > 0) File.WriteAllBytes(Phan2, b.Skip(b.Length - duoi).ToArray());
        return b;
    }

    string Phan2 => Path.ChangeExtension(pck, null) + Localization.Strings.c();
    static Dictionary<string, byte[]> Thay(params string[] keys) => keys.ToDictionary(k => k, _ => Moi);
    byte[] Doc() { var g = PckArchive.Open(pck); return g.DocKiem(g.Find("e0.txt")); }

    void GhiDo(int buoc)
    {
        // The hook fails the write at step buoc and is cleared in finally so later writes in the
        // same test run normally; a journal must be left behind.
        FaultHook = b => b == buoc;
        try { Assert.ThrowsAny<Exception>(() => Write(pck, Thay("e0.txt"))); }
        finally { FaultHook = null; }
        Assert.True(HasJournal(pck));
    }

    [Fact]
    public void ReadsPatchesInPlaceAndRollsBackInterruptedWrite()
    {
        TaoGoi();
        Assert.Equal(Cu, Doc());
        byte[] truoc = File.ReadAllBytes(pck);
        GhiDo(4); // data, index, footer and new size all on disk, journal not yet removed
        Assert.NotEqual(truoc.Length, new FileInfo(pck).Length);
        Assert.True(KhoiPhuc(pck));
        // Rollback restores the exact original bytes and removes the journal.
        Assert.Equal(truoc, File.ReadAllBytes(pck));
        Assert.False(HasJournal(pck));

        var kq = Write(pck, Thay("e0.txt"));
        Assert.Equal(new[] { "e0.txt" }, kq.DaThay);
        Assert.Equal(Moi, Doc());
        Assert.False(HasJournal(pck));
    }

    [Fact]
    public void TwoPartArchive_FooterAcrossParts_RollbackRestoresBothParts()
    {
        byte[] b = TaoGoi(duoi: 100);
        Assert.Equal(Cu, Doc());
        GhiDo(4);
        Assert.True(KhoiPhuc(pck));
        Assert.Equal(b, File.ReadAllBytes(pck).Concat(File.ReadAllBytes(Phan2)));
    }

    [Fact]
    public void DamagedJournal_IsDroppedAndArchiveLeftAsIs()
    {
        byte[] b = TaoGoi();
        GhiDo(1);
        // One bit of the journal's last byte is flipped and the 4 bytes of "tail" are appended;
        // KhoiPhuc discards the journal and leaves the archive alone at b.Length + 4 bytes.
        var j = File.ReadAllBytes(NhatKy(pck)); j[^1] ^= 1; File.WriteAllBytes(NhatKy(pck), j);
        File.AppendAllText(pck, "tail");
        Assert.True(KhoiPhuc(pck));
        Assert.False(HasJournal(pck));
        Assert.Equal(b.Length + 4, new FileInfo(pck).Length);
    }

    [Fact]
    public void PartShorterThanJournal_IsRefusedAndJournalKept()
    {
        TaoGoi();
        GhiDo(1);
        // Cutting one byte makes the archive shorter than the journal expects, so recovery throws
        // and the journal stays.
        using (var fs = File.OpenWrite(pck)) fs.SetLength(fs.Length - 1);
        Assert.Throws<InvalidDataException>(() => KhoiPhuc(pck));
        Assert.True(HasJournal(pck));
    }

    [Fact]
    public void TwoSpellingsOfOneEntry_AreRefusedBeforeAnythingIsWritten()
    {
        byte[] b = TaoGoi();
        // "e0.txt" and "/E0.TXT" name the same entry, and the clash is caught before any byte or
        // journal is written.
        Assert.Throws<ArgumentException>(() => Write(pck, Thay("e0.txt", "/E0.TXT")));
        Assert.Equal(b, File.ReadAllBytes(pck));
        Assert.False(HasJournal(pck));
    }
}
