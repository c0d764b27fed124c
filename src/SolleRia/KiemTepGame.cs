/*
 * Verifies each release-manifest item against the bytes on disk and keeps a per-machine record
 * (SoKiemTep) of verified stamps, so unchanged files skip rehashing. BuildItems filters the
 * manifest and DayDu entries and removes duplicates by KeyOf. KiemNhanh walks every item: it
 * reuses a record row when size, write time and SHA still agree, and otherwise calls
 * HashAndRecord, which hashes through HashFile and then updates or drops the row. SoatLai rehashes
 * recorded items round-robin within a byte budget, resuming from record.ViTriSoat. The shared
 * reports dictionary, guarded by lock(reports), feeds MucLech, AllMatched and BaoCaoLech, while a
 * one-slot semaphore keeps KiemNhanh, SoatLai and GhiNhan from overlapping.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace SolleRia;

/// <summary>
/// Kiểm tra byte từng tệp trong thư mục game, so với manifest ký của bản vá mới nhất.
///
/// Mỗi tệp khớp được ghi vào <see cref="SoKiemTep"/>, nên quét lại bỏ qua mà không băm
/// những tệp còn nguyên kích thước và giờ.
/// </summary>
public sealed class KiemTepGame
{
    public string Phien { get; } = Guid.NewGuid().ToString(Localization.Strings.EK());

    private readonly ThuMucGame root;
    private readonly List<MucTai> items;
    private readonly string recordPath;
    private readonly string machineId;
    /// <summary>
    /// Latest report per item, keyed by KeyOf and compared case-insensitively; every read and write
    /// happens under lock(reports), because queries can run while a scan thread fills it.
    /// </summary>
    private readonly Dictionary<string, FileReport> reports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys hashed by HashAndRecord or written by GhiNhan during this instance's life; SoatLai
    /// skips them so no file is hashed twice. It is only touched while gate is held.
    /// </summary>
    private readonly HashSet<string> hashedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single permit, so only one of KiemNhanh, SoatLai or GhiNhan changes record and recordDirty
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly SoKiemTep record;
    /// <summary>
    /// These counters are written on the worker thread and read through Interlocked or Volatile by
    /// progress readers on other threads.
    /// </summary>
    private int completedCount;
    private int hashStarts;
    /// <summary>
    /// Set whenever record changes in memory; cleared only after a successful write in SaveRecord.
    /// </summary>
    private bool recordDirty;
    private long totalBytes;
    private long doneBytes;
    /// <summary>
    /// Minimum milliseconds between periodic saves during a pass; the final save in each pass's
    /// finally block runs regardless.
    /// </summary>
    internal int saveIntervalMs = 1500;

    public long Serial { get; }
    public int PhienBan { get; }
    public int ItemCount => items.Count;
    public int Completed => Volatile.Read(ref completedCount);

    /// <summary>
    /// Byte-weighted progress, for example totalBytes 1000 and doneBytes 250 give 0.25. Before
    /// KiemNhanh sets totalBytes it falls back to the item count, and an empty item list reports 1.
    /// </summary>
    public double PhanTram
    {
        get
        {
            long tong = Interlocked.Read(ref totalBytes);
            if (tong > 0)
            {
                return Math.Min(1d, (double)Interlocked.Read(ref doneBytes) / tong);
            }
            if (ItemCount != 0)
            {
                return Math.Min(1d, (double)Completed / ItemCount);
            }
            return 1d;
        }
    }

    /// <summary>
    /// A null manifest or one with SoKy of zero or less is rejected. A null maMay becomes
    /// Localization.Strings.C(), and the record is read for that machine id.
    /// </summary>
    public KiemTepGame(ThuMucGame goc, ReleaseManifest bv, DayDu dd, string maMay)
    {
        if (bv == null || bv.SoKy <= 0)
        {
            throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Hn()));
        }

        root = goc;
        Serial = bv.SoKy;
        PhienBan = bv.PhienBan;
        machineId = maMay ?? Localization.Strings.C();
        items = BuildItems(bv, dd);
        recordPath = RecordFilePath(goc);
        record = SoKiemTep.Doc(recordPath, machineId);
    }

    public static string RecordFilePath(ThuMucGame goc) => Path.Combine(goc.DuLieu, Localization.Strings.HN());

    /// <summary>
    /// DayDu contributes only non-pack entries whose extension matches one of two strings. Manifest
    /// entries are added afterwards, so on an equal key the manifest entry replaces the DayDu one.
    /// At most 4096 items are kept.
    /// </summary>
    internal static List<MucTai> BuildItems(ReleaseManifest bv, DayDu dd)
    {
        Dictionary<string, MucTai> chon = new(StringComparer.OrdinalIgnoreCase);
        foreach (MucTai muc in (dd?.Tep ?? new List<MucTai>()).Where(j => !j.LaPck && (string.Equals(Path.GetExtension(j.DuongDan), Localization.Strings.DT(), StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(j.DuongDan), Localization.Strings.lj(), StringComparison.OrdinalIgnoreCase))))
        {
            Add(muc);
        }
        foreach (MucTai muc in (bv.Tep ?? new List<MucTai>()))
        {
            Add(muc);
        }
        return chon.Values.Take(4096).ToList();

        void Add(MucTai muc)
        {
            // duongTep is the file on disk, which is the archive for pack entries; duongMuc is the
            // entry name inside the pack, or the same path for plain files. Backslashes become slashes
            // before any check.
            string duongTep = (muc.LaPck ? muc.Pck : muc.DuongDan)?.Replace('\\', '/');
            string duongMuc = (muc.LaPck ? muc.Muc?.Replace('\\', '/') : duongTep);
            // Rejects ChiKhiThieu entries, paths without the EZ() prefix or refused by
            // DuongAnToan, empty or e()/eD() segments, paths containing any of three substrings,
            // LaTepMid files, the Hs() suffix, the fi() file name, SHA values that fail IsValidId,
            // and pack entries sized outside 0..16 MiB.
            if (muc.ChiKhiThieu || duongTep == null || !duongTep.StartsWith(Localization.Strings.EZ(), StringComparison.OrdinalIgnoreCase) || ThuMucGame.DuongAnToan(Localization.Strings.Hq(), duongTep) == null || duongMuc == null ||
                duongMuc.Split('/').Any(p => p.Length == 0 || p == Localization.Strings.e() || p == Localization.Strings.eD()) ||
                duongTep.IndexOf(Localization.Strings.HR(), StringComparison.OrdinalIgnoreCase) >= 0 || duongTep.IndexOf(Localization.Strings.Hr(), StringComparison.OrdinalIgnoreCase) >= 0 || duongTep.IndexOf(Localization.Strings.HS(), StringComparison.OrdinalIgnoreCase) >= 0 || Game.LaTepMid(duongTep) || duongTep.EndsWith(Localization.Strings.Hs(), StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(duongTep), Localization.Strings.fi(), StringComparison.OrdinalIgnoreCase) ||
                !MachineId.IsValidId(muc.Sha256?.ToLowerInvariant()) || (muc.LaPck && (muc.KichThuoc < 0 || muc.KichThuoc > 16777216)))
            {
                return;
            }
            // A plain entry is dropped when the manifest also lists entries inside a pack at that
            // same path, so the archive is checked per entry rather than as a whole file.
            if (!muc.LaPck && bv.Tep != null && bv.Tep.Any(m => m.LaPck && string.Equals(m.Pck?.Replace('\\', '/'), duongTep, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            chon[KeyOf(muc)] = muc;
        }
    }

    /// <summary>
    /// A pack entry key joins the archive path and the entry name with Localization.Strings.HO(),
    /// for example "a/b.pck" plus HO() plus "x/y". Callers pass items whose path fields were
    /// already checked for null.
    /// </summary>
    internal static string KeyOf(MucTai muc)
    {
        if (!muc.LaPck)
        {
            return muc.DuongDan.Replace('\\', '/');
        }
        return muc.Pck.Replace('\\', '/') + Localization.Strings.HO() + muc.Muc.Replace('\\', '/');
    }

    private string LocalPath(MucTai muc) => root.DuongTep(muc.LaPck ? muc.Pck : muc.DuongDan);

    /// <summary>
    /// Size plus UTC last-write ticks form the stamp compared against record rows; returns null
    /// when the file is absent or its info cannot be read.
    /// </summary>
    private static SoKiemTep.Dong ReadStamp(string duong)
    {
        try
        {
            FileInfo fi = new(duong);
            return fi.Exists ? new SoKiemTep.Dong { Kich = fi.Length, Gio = fi.LastWriteTimeUtc.Ticks } : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Each call resets the counters, and totalBytes becomes the sum of SizeOf over all items. The
    /// dictionary caches opened archives by path, so a pack with many entries is opened once per
    /// pass.
    /// </summary>
    public async Task KiemNhanh(CancellationToken huy)
    {
        await gate.WaitAsync(huy).ConfigureAwait(false);
        try
        {
            await Task.Run(delegate
            {
                Interlocked.Exchange(ref completedCount, 0);
                Interlocked.Exchange(ref doneBytes, 0L);
                Interlocked.Exchange(ref totalBytes, items.Sum(SizeOf));
                Dictionary<string, NpcEditor.DuLieu.PckArchive> goi = new(StringComparer.OrdinalIgnoreCase);
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    foreach (MucTai muc in items)
                    {
                        huy.ThrowIfCancellationRequested();
                        string ma = KeyOf(muc);
                        SoKiemTep.Dong stamp = ReadStamp(LocalPath(muc));
                        long expected = SizeOf(muc);
                        long hashed = 0;
                        // Clamps credit to the manifest size, so a file larger than expected
                        // cannot push doneBytes past its share. For example, with expected 100 and
                        // two 64-byte chunks it credits 64, then 36.
                        Action<long> onHashed = delegate(long n)
                        {
                            long credit = Math.Min(n, expected - hashed);
                            if (credit > 0)
                            {
                                hashed += credit;
                                Interlocked.Add(ref doneBytes, credit);
                            }
                        };
                        FileReport baoCaoTep;
                        // A cached row is reused only when the stamp exists, the size and ticks
                        // match exactly and the stored SHA is well formed; no hashing happens and
                        // hashStarts is left unchanged.
                        if (stamp != null && record.Muc.TryGetValue(ma, out var dong) && dong.Kich == stamp.Kich && dong.Gio == stamp.Gio && MachineId.IsValidId(dong.Sha))
                        {
                            baoCaoTep = ReportFromRecord(muc, dong.Sha);
                        }
                        else
                        {
                            baoCaoTep = HashAndRecord(muc, stamp, goi, huy, onHashed);
                        }
                        // Tops up whatever was not credited (cached rows, missing or short files),
                        // so each item advances doneBytes by exactly its expected size; with
                        // expected 100 and 40 hashed, 60 is added.
                        if (expected > hashed)
                        {
                            Interlocked.Add(ref doneBytes, expected - hashed);
                        }
                        lock (reports)
                        {
                            reports[ma] = baoCaoTep;
                        }
                        Interlocked.Increment(ref completedCount);
                        // Invoked on the worker thread, not the caller's thread.
                        progressChanged?.Invoke(Completed);
                        if (recordDirty && stopwatch.ElapsedMilliseconds >= saveIntervalMs)
                        {
                            SaveRecord();
                            stopwatch.Restart();
                        }
                    }
                }
                finally
                {
                    // The finally block also runs on cancellation or an exception, so hashes
                    // finished so far are still written.
                    if (recordDirty)
                    {
                        SaveRecord();
                    }
                }
            }, huy).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    internal Action<int> progressChanged;

    /// <summary>
    /// nganSach is a byte budget; every item actually hashed costs at least 4096 even if it is
    /// smaller.
    /// </summary>
    public async Task SoatLai(long nganSach, CancellationToken huy)
    {
        await gate.WaitAsync(huy).ConfigureAwait(false);
        try
        {
            await Task.Run(delegate
            {
            int so = items.Count;
            if (so == 0)
            {
                return;
            }
            Dictionary<string, NpcEditor.DuLieu.PckArchive> goi = new(StringComparer.OrdinalIgnoreCase);
            Stopwatch dong = Stopwatch.StartNew();
            try
            {
            // dem < so visits each item at most once per call, even if budget remains.
            for (int dem = 0; dem < so && nganSach > 0; dem++)
            {
                huy.ThrowIfCancellationRequested();
                // The double modulo turns any stored cursor into a valid index; for example
                // ViTriSoat -1 with 5 items gives ((-1 % 5) + 5) % 5 = 4.
                int viTri = ((record.ViTriSoat % so) + so) % so;
                MucTai muc = items[viTri];
                // The cursor advances before the skip test, so skipped items also move it, and
                // recordDirty makes the new position persist.
                record.ViTriSoat = (viTri + 1) % so;
                recordDirty = true;
                string ma = KeyOf(muc);
                // Only files previously recorded as verified are rechecked, and never twice in one
                // instance.
                if (hashedKeys.Contains(ma) || !record.Muc.ContainsKey(ma))
                {
                    continue;
                }
                SoKiemTep.Dong stamp = ReadStamp(LocalPath(muc));
                // The stamp taken before hashing is passed as truoc, so a file that changes while
                // being hashed loses its record row. No progress callback is passed here.
                FileReport ketQua = HashAndRecord(muc, stamp, goi, huy);
                lock (reports)
                {
                    reports[ma] = ketQua;
                }
                // Pack entries cost their manifest size and plain files their current size, at
                // least 4096. For example, a budget of 10000 with files of 3000 and 8000 bytes
                // drops to 5904 and then to -2096, which ends the loop.
                nganSach -= Math.Max(4096L, muc.LaPck ? muc.KichThuoc : stamp?.Kich ?? 0);
                if (dong.ElapsedMilliseconds >= saveIntervalMs)
                {
                    SaveRecord();
                    dong.Restart();
                }
            }
            }
            finally
            {
                if (recordDirty)
                {
                    SaveRecord();
                }
            }
            }, huy).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Items without any report yet are not listed; only those whose status is HP() or HQ() are.
    /// </summary>
    public List<MucTai> MucLech()
    {
        lock (reports)
        {
            return items.Where(IsMismatchedOrMissing).ToList();
        }
    }

    /// <summary>
    /// An item without a report counts as unmatched; an empty item list gives true.
    /// </summary>
    public bool AllMatched
    {
        get
        {
            lock (reports)
            {
                return items.All(IsMatched);
            }
        }
    }

    /// <summary>
    /// Leaves out items with no report and those with status Ho(), so statuses such as the Hp()
    /// that HashFile keeps when it stops early are included.
    /// </summary>
    public List<FileReport> BaoCaoLech()
    {
        lock (reports)
        {
            return items.Select(ReportOf).Where(r => r != null && r.TrangThai != Localization.Strings.Ho()).ToList();
        }
    }

    private FileReport ReportOf(MucTai muc)
    {
        if (!reports.TryGetValue(KeyOf(muc), out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Static variant that reads the record from disk and writes it back only when at least one row
    /// was added; it touches no instance state.
    /// </summary>
    public static void GhiNhanVaoSo(ThuMucGame goc, string maMay, IEnumerable<MucTai> dung)
    {
        List<MucTai> danh = FilterRecordable(dung);
        if (danh.Count == 0)
        {
            return;
        }
        string tep = RecordFilePath(goc);
        SoKiemTep so = SoKiemTep.Doc(tep, maMay ?? Localization.Strings.C());
        if (RecordMatches(goc, so, danh, null) > 0)
        {
            so.Ghi(tep, maMay ?? Localization.Strings.C());
        }
    }

    /// <summary>
    /// Updates this instance's in-memory record and reports and marks the keys as hashed, so
    /// SoatLai will not recheck them later in this instance.
    /// </summary>
    public async Task GhiNhan(IEnumerable<MucTai> dung)
    {
        List<MucTai> danh = FilterRecordable(dung);
        if (danh.Count == 0)
        {
            return;
        }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            int soGhi;
            lock (reports)
            {
                soGhi = RecordMatches(root, record, danh, reports);
            }
            if (soGhi == 0)
            {
                return;
            }
            foreach (MucTai muc in danh)
            {
                hashedKeys.Add(KeyOf(muc));
            }
            recordDirty = true;
            SaveRecord();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Keeps items with a valid SHA and the path fields their kind needs. As in BuildItems, a plain
    /// entry whose path is also the archive of a pack entry in the list is removed.
    /// </summary>
    private static List<MucTai> FilterRecordable(IEnumerable<MucTai> dung)
    {
        List<MucTai> mucTais = (from f in dung ?? Enumerable.Empty<MucTai>()
                                where f != null && MachineId.IsValidId(f.Sha256?.ToLowerInvariant()) && (f.LaPck ? (!string.IsNullOrEmpty(f.Pck) && !string.IsNullOrEmpty(f.Muc)) : (!string.IsNullOrEmpty(f.DuongDan)))
                                select f).ToList();
        HashSet<string> pckPaths = new(from f in mucTais
                                       where f.LaPck
                                       select f.Pck.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
        return mucTais.Where(f => f.LaPck || !pckPaths.Contains(f.DuongDan.Replace('\\', '/'))).ToList();
    }

    /// <summary>
    /// Takes each item's SHA as given, without hashing, and stores it with the file's current
    /// stamp; items whose file has no stamp are skipped and not counted. A null from DuongTep falls
    /// back to Localization.Strings.C().
    /// </summary>
    private static int RecordMatches(ThuMucGame goc, SoKiemTep so, List<MucTai> danh, Dictionary<string, FileReport> baoCao)
    {
        int dem = 0;
        foreach (MucTai muc in danh)
        {
            SoKiemTep.Dong dong = ReadStamp(goc.DuongTep(muc.LaPck ? muc.Pck : muc.DuongDan) ?? Localization.Strings.C());
            if (dong != null)
            {
                string ma = KeyOf(muc);
                string sha = muc.Sha256.ToLowerInvariant();
                so.Muc[ma] = new SoKiemTep.Dong
                {
                    Kich = dong.Kich,
                    Gio  = dong.Gio,
                    Sha  = sha
                };
                if (baoCao != null)
                {
                    baoCao[ma] = new FileReport
                    {
                        DuongDan   = ma,
                        ShaKyVong  = sha,
                        ShaThucTe  = sha,
                        TrangThai  = Localization.Strings.Ho()
                    };
                }
                dem++;
            }
        }
        return dem;
    }

    /// <summary>
    /// Without the reparse attribute the result is false; with it, the result is true when a link
    /// target exists or reading it fails with an I/O or access error. GetAttributes itself throws
    /// for a missing path.
    /// </summary>
    internal static bool IsReparsePoint(string duong)
    {
        FileAttributes thuocTinh = File.GetAttributes(duong);
        if ((thuocTinh & FileAttributes.ReparsePoint) == 0)
        {
            return false;
        }
        try
        {
            FileSystemInfo info = (thuocTinh & FileAttributes.Directory) == 0 ? new FileInfo(duong) : new DirectoryInfo(duong);
            return (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return true;
        }
    }

    private bool IsMismatchedOrMissing(MucTai muc)
    {
        if (reports.TryGetValue(KeyOf(muc), out var baoCaoTep))
        {
            return baoCaoTep.TrangThai == Localization.Strings.HP() || baoCaoTep.TrangThai == Localization.Strings.HQ();
        }
        return false;
    }

    private bool IsMatched(MucTai muc)
    {
        if (reports.TryGetValue(KeyOf(muc), out var baoCaoTep))
        {
            return baoCaoTep.TrangThai == Localization.Strings.Ho();
        }
        return false;
    }

    /// <summary>
    /// At least 1, so zero-length items still add to the byte totals, and totalBytes is positive
    /// whenever items exist.
    /// </summary>
    private static long SizeOf(MucTai muc) => Math.Max(1, muc.KichThuoc);
    internal int ChecksStarted() => Volatile.Read(ref hashStarts);
    /// <summary>
    /// The recorded hash may differ from this manifest's expected hash, which yields HP() without
    /// any hashing.
    /// </summary>
    private FileReport ReportFromRecord(MucTai muc, string sha)
    {
        string kyVong = muc.Sha256.ToLowerInvariant();
        return new FileReport
        {
            DuongDan   = KeyOf(muc),
            ShaKyVong  = kyVong,
            ShaThucTe  = sha,
            TrangThai  = (string.Equals(sha, kyVong, StringComparison.OrdinalIgnoreCase) ? Localization.Strings.Ho() : Localization.Strings.HP())
        };
    }

    /// <summary>
    /// I/O and access errors are swallowed; recordDirty then stays set, so the next periodic or
    /// final save tries again.
    /// </summary>
    private void SaveRecord()
    {
        try
        {
            record.Ghi(recordPath, machineId);
            recordDirty = false;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A row is stored only when a hash was produced and the stamps before and after hashing are
    /// identical. A file that was missing beforehand or modified meanwhile loses its row and is
    /// hashed again on the next pass. The actual hash is stored even when it mismatches.
    /// </summary>
    private FileReport HashAndRecord(MucTai muc, SoKiemTep.Dong truoc, Dictionary<string, NpcEditor.DuLieu.PckArchive> goi, CancellationToken huy, Action<long> onHashed = null)
    {
        Interlocked.Increment(ref hashStarts);
        string ma = KeyOf(muc);
        hashedKeys.Add(ma);
        FileReport ketQua = HashFile(muc, goi, huy, onHashed);
        SoKiemTep.Dong sau = ReadStamp(LocalPath(muc));
        if (ketQua.ShaThucTe != null && truoc != null && sau != null && sau.Kich == truoc.Kich && sau.Gio == truoc.Gio)
        {
            record.Muc[ma] = new SoKiemTep.Dong
            {
                Kich = sau.Kich,
                Gio  = sau.Gio,
                Sha  = ketQua.ShaThucTe
            };
        }
        else
        {
            record.Muc.Remove(ma);
        }
        recordDirty = true;
        return ketQua;
    }

    /// <summary>
    /// The status starts as Hp() and stays so, with ShaThucTe null, when a reparse point is found,
    /// a pack entry exceeds 16 MiB or a listed exception is caught.
    /// </summary>
    private FileReport HashFile(MucTai muc, Dictionary<string, NpcEditor.DuLieu.PckArchive> goi, CancellationToken huy, Action<long> onHashed = null)
    {
        FileReport baoCaoTep = new()
        {
            DuongDan   = KeyOf(muc),
            ShaKyVong  = muc.Sha256.ToLowerInvariant(),
            TrangThai  = Localization.Strings.Hp()
        };
        string duong = LocalPath(muc);
        try
        {
            if (!File.Exists(duong))
            {
                baoCaoTep.TrangThai = Localization.Strings.HQ();
                return baoCaoTep;
            }

            // Walks from the file up through its parent directories while the path is at least as
            // long as root.Goc, checking each level for a link.
            for (string dd = duong; dd != null && dd.Length >= root.Goc.Length; dd = Path.GetDirectoryName(dd))
            {
                if (IsReparsePoint(dd))
                {
                    return baoCaoTep;
                }
            }

            if (muc.LaPck)
            {
                if (!goi.TryGetValue(duong, out var pck))
                {
                    goi[duong] = pck = NpcEditor.DuLieu.PckArchive.Open(duong);
                }
                NpcEditor.DuLieu.PackEntry mucPck = pck.Find(muc.Muc);
                if (mucPck == null)
                {
                    baoCaoTep.TrangThai = Localization.Strings.HQ();
                    return baoCaoTep;
                }
                if (mucPck.Kich > 16777216)
                {
                    return baoCaoTep;
                }
                baoCaoTep.ShaThucTe = BoCapNhat.Hex(SHA256.HashData(pck.DocKiem(mucPck)));
                // A pack entry is read whole, so its full size is credited at once.
                onHashed?.Invoke(mucPck.Kich);
            }
            else
            {
                using FileStream fileStream = new(duong, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
                using IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[65536];
                int read;
                while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each 64 KiB chunk; OperationCanceledException
                    // is not in the catch filter, so it leaves the method.
                    huy.ThrowIfCancellationRequested();
                    incrementalHash.AppendData(buffer, 0, read);
                    onHashed?.Invoke(read);
                }
                baoCaoTep.ShaThucTe = BoCapNhat.Hex(incrementalHash.GetHashAndReset());
            }
            // Ho() when the hashes match ignoring case, otherwise HP().
            baoCaoTep.TrangThai = (string.Equals(baoCaoTep.ShaThucTe, baoCaoTep.ShaKyVong, StringComparison.OrdinalIgnoreCase) ? Localization.Strings.Ho() : Localization.Strings.HP());
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is System.Security.SecurityException) { }
        return baoCaoTep;
    }
}
