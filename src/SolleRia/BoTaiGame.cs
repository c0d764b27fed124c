/*
 * Downloads and installs game files listed in a manifest. UpdateAsync validates every entry, then
 * scans the disk to find files that are missing, the wrong size or the wrong SHA-256. It downloads
 * one gzip package per distinct hash, in parallel, within a byte budget and a shared connection
 * semaphore. Each package is unpacked into a ".new" file, checked and moved over its target.
 * Entries flagged LaPck go to a separate BoCapNhat whose progress is forwarded. Progress counters
 * are shared fields updated with Interlocked by worker tasks, read by a 250 ms timer and reset by
 * BeginStage at the start of each stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

// Bộ tải game theo manifest: kiểm tra tệp trên đĩa, tải gói nén, giải nén, kiểm băm rồi thay tệp.
public sealed class BoTaiGame
{
    readonly ThuMucGame gameDir;
    readonly HttpClient http;
    readonly Uri manifestUri;
    /// <summary>
    /// Set by ApplyAsync to the semaphore it creates and disposes, and read by
    /// DownloadPackageAsync, which only runs inside that using block.
    /// </summary>
    SemaphoreSlim connectionGate;
    /// <summary>
    /// Lets empty entries be recognised by hash, so they are created directly instead of being
    /// hashed or downloaded.
    /// </summary>
    static readonly string EmptySha256 = BoCapNhat.Hex(SHA256.HashData(Array.Empty<byte>()));
    /// <summary>
    /// When zero or less, UpdateAsync uses the largest packed file plus 256 MiB as the ceiling.
    /// </summary>
    public long TranDangTai;               // tổng byte gói nén được tải cùng lúc, <= 0 = theo gói nén lớn nhất
    /// <summary>
    /// Checked before installing and again before every file replacement; a true result throws
    /// GameDangMoException.
    /// </summary>
    public Func<bool> GameDangChay;        // kiểm tra giữa chừng; trả true = game đang mở
    Action<TienDo> progressHandler;
    public event Action<TienDo> TienDo
    {
        // Compare-and-swap loop: if another thread changed progressHandler between the read and
        // CompareExchange, the combine is redone on the new value, so concurrent subscribers are
        // not lost.
        add
        {
            Action<TienDo> thu = progressHandler;
            Action<TienDo> tru;
            do
            {
                tru = thu;
                Action<TienDo> truMoi = (Action<TienDo>)Delegate.Combine(tru, value);
                thu = System.Threading.Interlocked.CompareExchange(ref progressHandler, truMoi, tru);
            }
            while (thu != tru);
        }
        // Same retry loop as add, using Delegate.Remove.
        remove
        {
            Action<TienDo> thu = progressHandler;
            Action<TienDo> tru;
            do
            {
                tru = thu;
                Action<TienDo> truMoi = (Action<TienDo>)Delegate.Remove(tru, value);
                thu = System.Threading.Interlocked.CompareExchange(ref progressHandler, truMoi, tru);
            }
            while (thu != tru);
        }
    }
    // Số nhóm tải song song, số lần thử, chờ tối thiểu giữa các lần thử.
    public int SongSong = 4, MaxRetries = 4, RetryDelayMs = 1000;

    // Số kết nối tải tối đa dùng chung cho mọi gói.
    public int MaxConnections = 6;

    // Thống kê tải để tính tốc độ thực tế (byte/giây).
    long totalBytes;
    /// <summary>
    /// Counts bytes hashed during verification and packed bytes downloaded during installing; it
    /// can go down when a package is retried.
    /// </summary>
    long doneBytes;        // byte đã xử lý trong phiên hiện tại
    long totalExtra;
    /// <summary>
    /// Unpacked and copied bytes, measured against totalExtra.
    /// </summary>
    long doneExtra;
    int totalItems, doneItems;
    /// <summary>
    /// Pairs of time and doneBytes, kept for ReportProgress's sliding speed window.
    /// </summary>
    readonly Queue<KeyValuePair<DateTime, long>> speedSamples = new();
    string taskLabel, currentItem; bool isVerifying;

    public BoTaiGame(ThuMucGame goc, HttpClient http, Uri dayDu)
    {
        this.gameDir = goc;
        this.GameDangChay = IsGameRunning;
        this.http = http; this.manifestUri = dayDu;
    }

    bool IsGameRunning() => Game.DangChay(gameDir);

    static string VerifyLabel() => NgonNgu.Translate("Đang kiểm tra tóm game");

    /// <summary>The messages of an exception and of all it wraps, inner and aggregated, outermost first.</summary>
    public static IEnumerable<string> LayToanBoLoi(Exception ex) => ex == null ? Enumerable.Empty<string>()
        : new[] { ex.Message }.Concat(ex is AggregateException a ? a.InnerExceptions.SelectMany(LayToanBoLoi) : LayToanBoLoi(ex.InnerException));

    public static Task<DayDu> DocDayDu(HttpClient http, Uri u, CancellationToken huy)
        => KenhVa.DocJson<DayDu>(http, u, huy, 120);

    /// <summary>
    /// Returns null for a valid entry and a translated message otherwise. The hash must be 64
    /// characters, Tai must be set and must resolve against the manifest URL. LaPck entries are
    /// judged by BoCapNhat. All others must be of type "game", lie under game/, mid/ or the
    /// release's own Strings.EZ() folder (the paths BoCapNhat.ResolveRemoteItemsAsync takes from
    /// the same list), and be accepted by DuongTep.
    /// </summary>
    public string KiemHopLe(MucTai m)
    {
        if (string.IsNullOrEmpty(m.Sha256) || m.Sha256.Length != 64 || string.IsNullOrEmpty(m.Tai))
            return NgonNgu.Translate("Manifest thiếu sha256/tai.");
        if (KenhVa.Noi(manifestUri, m.Tai) == null) return NgonNgu.Translate("URL tải không hợp lệ.");
        if (m.LaPck) return new BoCapNhat(gameDir, http, manifestUri).KiemHopLe(m);
        if (!string.Equals(m.Loai, "game", StringComparison.OrdinalIgnoreCase))
            return NgonNgu.Translate("Loại gói không hỗ trợ cho game: {0}.", m.Loai);
        string dd = (m.DuongDan ?? "").Replace('\\', '/');
        if (!dd.StartsWith("game/", StringComparison.OrdinalIgnoreCase)
            && !dd.StartsWith("mid/", StringComparison.OrdinalIgnoreCase)
            && !dd.StartsWith(Localization.Strings.EZ(), StringComparison.OrdinalIgnoreCase))
            return NgonNgu.Translate("Gói game phải nằm trong thư mục game/ hoặc mid/.");
        if (gameDir.DuongTep(dd) == null) return NgonNgu.Translate("Đường dẫn vượt cửa an toàn.");
        return null;
    }

    /// <summary>
    /// Estimate: declared sizes of the non-LaPck entries whose disk size differs, plus the largest
    /// packed file, plus 512 MiB. For example, two missing 100 MiB files and a 300 MiB largest
    /// package give 1012 MiB.
    /// </summary>
    public long CanTrong(DayDu dd)
    {
        long rong = 0;
        foreach (var m in dd.Tep.Where(m => !m.LaPck))
        {
            string p = gameDir.DuongTep(m.DuongDan);
            long kt = p != null && File.Exists(p) ? new FileInfo(p).Length : -1;
            // A missing file is given length -1, so its declared size is always counted.
            if (kt != m.KichThuoc) rong += m.KichThuoc;
        }
        return rong + dd.TepNenLonNhat + 512L * 1024 * 1024;
    }

    /// <summary>
    /// If a KhoMatException escapes, the manifest is read again and the update runs once more; a
    /// second failure propagates. The manifest actually used is returned.
    /// </summary>
    public async Task<KeyValuePair<KetQuaCapNhat, DayDu>> Chay(DayDu dd, CheDoTai cd, CancellationToken huy)
    {
        try { return new(await UpdateAsync(dd, cd, huy).ConfigureAwait(false), dd); }
        catch (KhoMatException) { }
        var dayMoi = await DocDayDu(http, manifestUri, huy).ConfigureAwait(false);
        var kq = await UpdateAsync(dayMoi, cd, huy).ConfigureAwait(false);
        return new(kq, dayMoi);
    }

    async Task<KetQuaCapNhat> UpdateAsync(DayDu dayDu, CheDoTai cheDo, CancellationToken huy)
    {
        var kq = new KetQuaCapNhat();
        if (dayDu == null || !dayDu.SanSang || dayDu.Tep == null || dayDu.Tep.Count == 0)
        { kq.Loi.Add(NgonNgu.Translate("Manifest game rỗng hoặc chưa sẵn sàng.")); return kq; }
        var tep = BoCapNhat.DedupeItems(dayDu.Tep);
        // Every entry is checked before any disk work, and any error aborts the whole run.
        foreach (var m in tep) { string loi = KiemHopLe(m); if (loi != null) kq.Loi.Add(NgonNgu.Translate("{0}: {1}", m.Ten, loi)); }
        if (kq.Loi.Count > 0) return kq;
        if (GameDangChay()) throw new GameDangMoException();
        // Entries for which Game.LaTepMid is true are left out of the disk scan and download set.
        var muc = tep.Where(m => !m.LaPck && !Game.LaTepMid(m.DuongDan)).ToList();
        var goiPck = tep.Where(m => m.LaPck).ToList();
        var daKhop = new List<MucTai>(); // mục đã đúng băm sẵn trên đĩa
        var canTai = await FindMissingFilesAsync(muc, cheDo, daKhop, huy).ConfigureAwait(false);
        kq.DungSan += muc.Count - canTai.Count;
        // Copied before ApplyAsync because ApplyAsync removes empty entries from canTai, and those
        // must still be reported as used.
        var daTai = new List<MucTai>(canTai);
        if (canTai.Count > 0)
        {
            // The same headroom formula as CanTrong, applied only to the entries that actually
            // need downloading.
            EnsureFreeSpace(canTai.Sum(m => m.KichThuoc) + dayDu.TepNenLonNhat + 512L * 1024 * 1024);
            // Math.Max keeps the budget at 1 or more, so ByteBudget always has a positive limit.
            await ApplyAsync(canTai, Math.Max(TranDangTai > 0 ? TranDangTai : dayDu.TepNenLonNhat + 256L * 1024 * 1024, 1), kq, huy).ConfigureAwait(false);
            // A download error stops the run before any LaPck packages are touched.
            if (kq.Loi.Count > 0) return kq;
        }
        if (goiPck.Count > 0)
        {
            // Shares the parallelism, retry and game-running settings so both kinds of package
            // behave alike.
            var boCapNhat = new BoCapNhat(gameDir, http, manifestUri)
            {
                SongSong = SongSong,
                SoLanThu = MaxRetries, ChoThuMs = RetryDelayMs,
                GameDangChay = GameDangChay,
            };
            boCapNhat.TienDo += ForwardProgress;
            var thua = await boCapNhat.KiemMuc(goiPck, huy).ConfigureAwait(false);
            kq.DungSan += goiPck.Count - thua.Count;
            if (thua.Count > 0)
            {
                var ketQua = await boCapNhat.TaiVaGhi(thua, huy).ConfigureAwait(false);
                kq.DaAp += ketQua.DaAp; kq.DaTai += ketQua.DaTai; kq.DungSan += ketQua.DungSan;
                kq.Loi.AddRange(ketQua.Loi);
            }
        }
        // Deleting obsolete files and cleanup happen only after a fully successful run.
        if (kq.Xong) BoCapNhat.XoaTheo(gameDir, dayDu.Xoa, dayDu.Tep, kq);
        if (kq.Xong) { kq.DaDung.AddRange(daTai); kq.DaDung.AddRange(daKhop); kq.DaDung.AddRange(goiPck); BoCapNhat.DonRac(gameDir); }
        return kq;
    }

    // Quét đĩa trên luồng nền: mục thiếu hoặc sai kích thước cần tải ngay, mục còn lại được băm để so.
    Task<List<MucTai>> FindMissingFilesAsync(List<MucTai> danhSach, CheDoTai cheDo, List<MucTai> daKhop, CancellationToken huy)
        => Task.Run(() =>
        {
            // Files whose size passed and which must be hashed, paired with their resolved paths.
            var daChep = new List<KeyValuePair<MucTai, string>>();
            var dung = new List<MucTai>();
            var goi = GoiDaVa.Doc(gameDir);
            foreach (var m in danhSach)
            {
                string p = gameDir.DuongTep(m.DuongDan);
                bool co = File.Exists(p);
                // ChiKhiThieu entries are left alone once present; the caller counts them as
                // already correct.
                if (m.ChiKhiThieu && co) continue;
                GoiDaVa.Muc goiMuc;
                long kt = co ? new FileInfo(p).Length : -1;
                // A size recorded in GoiDaVa for the same path lets a file past the size check.
                // For example, a 10-byte file whose manifest size is 12 moves on to hashing if
                // GoiDaVa records 10.
                bool goiKhop = co && goi.TryGetValue((m.DuongDan ?? "").Replace('\\', '/'), out goiMuc) && goiMuc.KichThuoc == kt;
                if (!co || (kt != m.KichThuoc && !goiKhop)) { dung.Add(m); continue; }
                // Quét nhanh chỉ so kích thước
                if (cheDo == CheDoTai.SuaNhanh) continue;
                // Tệp rỗng đúng băm rỗng thì không cần băm lại
                if (m.KichThuoc == 0 && IsEmptyHash(m)) continue;
                daChep.Add(new(m, p));
            }
            // The verification stage totals only the bytes that will actually be hashed.
            BeginStage(VerifyLabel(), daChep.Sum(a => a.Key.KichThuoc), daChep.Count, 0);
            using (var dh = new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
                foreach (var tep in daChep)
                {
                    huy.ThrowIfCancellationRequested();
                    currentItem = tep.Key.DuongDan;
                    string tong;
                    try { tong = HashFile(tep.Value, huy); }
                    catch (IOException) { tong = null; }
                    GoiDaVa.Muc goiMuc;
                    bool khop = string.Equals(tong, tep.Key.Sha256, StringComparison.OrdinalIgnoreCase);
                    // A hash matching GoiDaVa's record keeps the file, but only an exact manifest
                    // match adds it to daKhop.
                    bool khopGoi = !khop && tong != null
                        && goi.TryGetValue((tep.Key.DuongDan ?? "").Replace('\\', '/'), out goiMuc)
                        && string.Equals(tong, goiMuc.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (!khop && !khopGoi) dung.Add(tep.Key);
                    else if (khop && daKhop != null) daKhop.Add(tep.Key);
                    Interlocked.Increment(ref doneItems);
                }
            ReportProgress();
            return dung;
        }, huy);

    static bool IsEmptyHash(MucTai m) => string.Equals(m.Sha256, EmptySha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads in 1 MiB chunks and adds each chunk to doneBytes for progress. FileShare.ReadWrite
    /// lets the file be hashed while another process has it open for writing.
    /// </summary>
    string HashFile(string duongDan, CancellationToken huy)
    {
        using var fs = new FileStream(duongDan, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        using var bam = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] dem = new byte[1024 * 1024];
        int doc;
        while ((doc = fs.Read(dem, 0, dem.Length)) > 0)
        {
            huy.ThrowIfCancellationRequested();
            bam.AppendData(dem, 0, doc);
            Interlocked.Add(ref doneBytes, doc);
        }
        return BoCapNhat.Hex(bam.GetHashAndReset());
    }

    // Tải song song theo nhóm cùng hash; gói lớn xếp trước, tổng byte đang tải bị giới hạn.
    async Task ApplyAsync(List<MucTai> danhSach, long tran, KetQuaCapNhat kq, CancellationToken huy)
    {
        Directory.CreateDirectory(gameDir.ThuMucTai);
        // ToList is needed because entries are removed from danhSach inside the loop.
        foreach (var m in danhSach.Where(m => m.KichThuoc == 0 && IsEmptyHash(m)).ToList())
        {
            string dich = gameDir.DuongTep(m.DuongDan);
            Directory.CreateDirectory(Path.GetDirectoryName(dich));
            File.WriteAllBytes(dich, Array.Empty<byte>());
            kq.DaAp++; danhSach.Remove(m);
        }
        // Grouping by lowercase hash means identical content is downloaded once; the largest
        // packages start first.
        var nhom = danhSach.GroupBy(m => m.Sha256.ToLowerInvariant()).Select(p => p.ToList()).OrderByDescending(p => PackedSize(p[0])).ToList();
        // Byte total counts each group's package once; the extra total is the sum of all unpacked
        // sizes.
        BeginStage(NgonNgu.Translate("Đang tải game"), nhom.Sum(p => PackedSize(p[0])), danhSach.Count,
            danhSach.Sum(m => m.KichThuoc));
        var tram = new ByteBudget(tran);
        bool ngat = false;
        // connectionGate is assigned and disposed together with ss, so it never outlives this
        // block.
        using (var dh = new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
        using (var ss = connectionGate = new SemaphoreSlim(Math.Max(1, MaxConnections)))
        using (var gioiHanNhom = new SemaphoreSlim(Math.Max(1, SongSong)))
        {
            await Task.WhenAll(nhom.Select(async p =>
            {
                long kichThuoc = PackedSize(p[0]);
                // A parallelism slot is taken first, then budget bytes; both are released in
                // finally blocks.
                await gioiHanNhom.WaitAsync(huy).ConfigureAwait(false);
                try
                {
                    try
                    {
                        await tram.WaitForBudget(kichThuoc, huy).ConfigureAwait(false);
                        try
                        {
                            await InstallGroupAsync(p, huy).ConfigureAwait(false);
                            lock (kq) { kq.DaTai++; kq.DaAp += p.Count; }
                        }
                        finally { tram.Release(kichThuoc); }
                    }
                    catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
                    catch (GameDangMoException) { throw; }
                    catch (KhoMatException ex)
                    {
                        // Other groups still run to the end; the flag turns the failure into a
                        // KhoMatException afterwards, so Chay can re-read the manifest.
                        ngat = true;
                        lock (kq.Loi) kq.Loi.Add(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        lock (kq.Loi) kq.Loi.Add(p[0].DuongDan + ": " + ex.Message);
                    }
                }
                finally { gioiHanNhom.Release(); }
            }).ToList()).ConfigureAwait(false);
        }
        ReportProgress();
        if (ngat) throw new KhoMatException(NgonNgu.Translate("Bỏ qua {0} gói khi tải game.", kq.Loi.Count));
    }

    /// <summary>
    /// Uses KichThuocNen if positive, otherwise the declared size, never less than 1. For example,
    /// KichThuocNen 0 and KichThuoc 0 give 1, so no package costs zero.
    /// </summary>
    static long PackedSize(MucTai m) => m.KichThuocNen <= 0 ? Math.Max(1, m.KichThuoc) : m.KichThuocNen;

    // Tải gói nén của nhóm, giải ra mục đầu tiên rồi chép sang các mục cùng hash.
    async Task InstallGroupAsync(List<MucTai> nhom, CancellationToken huy)
    {
        var nguon = nhom[0]; currentItem = nguon.DuongDan;
        // The package is named by its hash inside ThuMucTai, so an earlier complete download can
        // be reused.
        string tep = Path.Combine(gameDir.ThuMucTai, nguon.Sha256.ToLowerInvariant() + ".gz");
        string mauGoc = gameDir.DuongTep(nguon.DuongDan);
        // A damaged package is deleted and fetched again. With MaxRetries 4, attempts 1 to 3 retry
        // and the fourth InvalidDataException propagates.
        for (int thu = 1; ; thu++)
        {
            await DownloadPackageAsync(nguon, tep, huy).ConfigureAwait(false);
            try
            {
                await Task.Run(() => UnpackPackage(tep, nguon, mauGoc, huy), huy).ConfigureAwait(false);
                break;
            }
            catch (InvalidDataException) when (thu < MaxRetries)
            {
                // Bản .gz hỏng (băm giải nén sai) → xoá rồi tải lại từ đầu.
                DeleteQuiet(tep);
                // Takes back the package's bytes so a re-download is not counted twice.
                Interlocked.Add(ref doneBytes, -PackedSize(nguon));
            }
        }
        DeleteQuiet(tep);
        // Chép bản vừa giải sang các mục cùng hash; dùng tệp tạm riêng của đích rồi đổi tại chỗ.
        foreach (var dich in nhom.Skip(1))
        {
            huy.ThrowIfCancellationRequested();
            string dichGoc = gameDir.DuongTep(dich.DuongDan);
            Directory.CreateDirectory(Path.GetDirectoryName(dichGoc));
            string dichTam = dichGoc + ".new";
            File.Copy(mauGoc, dichTam, true);
            ReplaceFile(dichTam, dichGoc);
            Interlocked.Add(ref doneExtra, dich.KichThuoc);
            Interlocked.Increment(ref doneItems);
        }
    }

    /// <summary>
    /// Streams the gunzipped data into dich plus ".new" while hashing it. The target is replaced
    /// only when both the hash and the byte count match the entry.
    /// </summary>
    void UnpackPackage(string tepNen, MucTai muc, string dich, CancellationToken huy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dich));
        string tam = dich + ".new";
        long daGhi = 0;
        try
        {
            string tong;
            using (var gz = new GZipStream(new FileStream(tepNen, FileMode.Open, FileAccess.Read, FileShare.Read, 65536), CompressionMode.Decompress))
            using (var ra = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (var bam = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] dem = new byte[1024 * 1024];
                int doc;
                while ((doc = gz.Read(dem, 0, dem.Length)) > 0)
                {
                    huy.ThrowIfCancellationRequested();
                    // Stops before writing a chunk that would pass the TaiCoGioiHan.GioiHan limit
                    // for the declared size, so oversized data is never fully written.
                    if (doc > TaiCoGioiHan.GioiHan(muc.KichThuoc, TaiCoGioiHan.TepGameToiDa) - daGhi)
                        throw new InvalidDataException(NgonNgu.Translate("Dữ liệu giải nén lớn hơn kích thước khai báo."));
                    bam.AppendData(dem, 0, doc);
                    ra.Write(dem, 0, doc);
                    daGhi += doc;
                    Interlocked.Add(ref doneExtra, doc);
                }
                // Flushing to disk before the move makes the replaced file's content durable.
                ra.Flush(true);
                tong = BoCapNhat.Hex(bam.GetHashAndReset());
            }
            if (!string.Equals(tong, muc.Sha256, StringComparison.OrdinalIgnoreCase) || daGhi != muc.KichThuoc)
                throw new InvalidDataException(NgonNgu.Translate("Sai mã băm sau khi giải nén: {0}.", muc.DuongDan));
            ReplaceFile(tam, dich);
            Interlocked.Increment(ref doneItems);
        }
        catch
        {
            // Rolls back this package's progress and removes the temp file before rethrowing, so
            // the retry in InstallGroupAsync starts clean.
            Interlocked.Add(ref doneExtra, -daGhi);
            DeleteQuiet(tam);
            throw;
        }
    }

    // Thay tệp đích bằng tệp tạm; dừng nếu game đang mở.
    void ReplaceFile(string nguon, string dich)
    {
        // Checked before every single move, so a game started mid-install stops the run before
        // more files change.
        if (GameDangChay()) throw new GameDangMoException();
        // Clears the read-only attribute so the overwriting move is not refused.
        if (File.Exists(dich)) { var thuocTinh = File.GetAttributes(dich); if ((thuocTinh & FileAttributes.ReadOnly) != 0) File.SetAttributes(dich, thuocTinh & ~FileAttributes.ReadOnly); }
        File.Move(nguon, dich, true);
    }

    async Task DownloadPackageAsync(MucTai muc, string tepNen, CancellationToken huy)
    {
        long kichThuoc = PackedSize(muc);
        if (File.Exists(tepNen))
        {
            // An existing package is reused when its packed size is unknown or its length matches,
            // and counted as already downloaded.
            if (muc.KichThuocNen <= 0 || new FileInfo(tepNen).Length == muc.KichThuocNen)
            {
                Interlocked.Add(ref doneBytes, kichThuoc);
                return;
            }
        }
        // A leftover package of the wrong length is deleted before a fresh download.
        DeleteQuiet(tepNen);
        Uri u = KenhVa.Noi(manifestUri, muc.Tai);
        long gioiHan = TaiCoGioiHan.GioiHan(muc.KichThuocNen, TaiCoGioiHan.TepGameToiDa);
        await Downloader.DownloadAsync(http, u, tepNen, muc.KichThuocNen, connectionGate, MaxConnections, MaxRetries, RetryDelayMs,
            gioiHan, AddDownloaded, huy, Downloader.NguongChia, Downloader.SegmentSize).ConfigureAwait(false);
    }

    /// <summary>
    /// Swallows every exception so cleanup in catch and finally paths never hides the original
    /// error.
    /// </summary>
    static void DeleteQuiet(string duongDan)
    {
        try
        {
            if (File.Exists(duongDan)) File.Delete(duongDan);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Throws IOException when the drive has less free space than needed. An ArgumentException from
    /// DriveInfo or the path root skips the check.
    /// </summary>
    void EnsureFreeSpace(long can)
    {
        try
        {
            var o = new DriveInfo(Path.GetPathRoot(gameDir.Goc));
            if (o.IsReady && o.AvailableFreeSpace < can)
                throw new IOException(NgonNgu.Translate("Ổ {0} không đủ chỗ trống: còn {1}, cần {2}.",
                    o.Name, BoCapNhat.KichChu(o.AvailableFreeSpace), BoCapNhat.KichChu(can)));
        }
        catch (ArgumentException) { }
    }

    void BeginStage(string viec, long tongByte, int tongMuc, long tongPhu)
    {
        taskLabel = viec;
        // The stage is treated as verification only when its label equals VerifyLabel(); every
        // other stage reports LaTai as true.
        isVerifying = viec == VerifyLabel();
        currentItem = null;
        // Counters are reset with Interlocked because the timer and worker tasks of the previous
        // stage may still touch them.
        Interlocked.Exchange(ref totalBytes, tongByte);
        Interlocked.Exchange(ref doneBytes, 0);
        Interlocked.Exchange(ref totalExtra, tongPhu);
        Interlocked.Exchange(ref doneExtra, 0);
        totalItems = tongMuc;
        doneItems = 0;
        lock (speedSamples) speedSamples.Clear();
        ReportProgress();
    }

    /// <summary>
    /// Speed comes from a window of about 4 seconds. For example, if the oldest sample is 3 s old
    /// at 30 MB and doneBytes is now 60 MB, speed is 10 MB/s. At least two samples are kept, spans
    /// under 0.2 s report 0, and drops from retries are clamped to 0.
    /// </summary>
    void ReportProgress()
    {
        var thu = progressHandler;
        if (thu == null) return;
        long daByte = Interlocked.Read(ref doneBytes);
        double tocDo = 0;
        lock (speedSamples)
        {
            var bayGio = DateTime.UtcNow;
            speedSamples.Enqueue(new(bayGio, daByte));
            while (speedSamples.Count > 2 && (bayGio - speedSamples.Peek().Key).TotalSeconds > 4)
                speedSamples.Dequeue();
            var dau = speedSamples.Peek();
            double giay = (bayGio - dau.Key).TotalSeconds;
            if (giay > 0.2) tocDo = Math.Max(0, (daByte - dau.Value) / giay);
        }
        thu(new TienDo
        {
            Viec = taskLabel, Muc = currentItem,
            TongByte = Interlocked.Read(ref totalBytes), DaByte = daByte,
            TongMuc = totalItems, XongMuc = doneItems, TocDo = tocDo,
            TongPhu = Interlocked.Read(ref totalExtra), DaPhu = Interlocked.Read(ref doneExtra),
            LaTai = !isVerifying,
        });
    }

    /// <summary>
    /// Passes BoCapNhat's progress unchanged to this object's subscribers.
    /// </summary>
    void ForwardProgress(TienDo td) => progressHandler?.Invoke(td);

    // Cộng byte vừa tải về vào tiến độ.
    void AddDownloaded(long soByte) => Interlocked.Add(ref doneBytes, soByte);

    // Giới hạn tổng byte của các gói đang tải cùng lúc; gói đầu tiên luôn được đi.
    sealed class ByteBudget
    {
        /// <summary>
        /// A package may always start when nothing is in use, so one larger than the limit runs
        /// alone. With a 500 MB limit, a 400 MB package runs, a 300 MB one waits, and a 600 MB one
        /// waits until used returns to 0.
        /// </summary>
        readonly long limit; long used; readonly object gate = new();
        TaskCompletionSource<bool> released = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public ByteBudget(long gioiHan) => limit = gioiHan;
        public async Task WaitForBudget(long soByte, CancellationToken huy)
        {
            while (true)
            {
                Task cho;
                lock (gate)
                {
                    if (used == 0 || used + soByte <= limit) { used += soByte; break; }
                    // The task is taken under the lock, so any later Release completes the task
                    // the caller waits on.
                    cho = released.Task;
                }
                await cho.WaitAsync(huy).ConfigureAwait(false);
            }
        }
        public void Release(long soByte)
        {
            TaskCompletionSource<bool> da;
            // The completion source is swapped under the lock and the old one completed outside
            // it. This wakes every waiter to recheck, and its continuations do not run inline in
            // the releasing thread.
            lock (gate) { used -= soByte; da = released; released = new(TaskCreationOptions.RunContinuationsAsynchronously); }
            da.TrySetResult(true);
        }
    }
}
