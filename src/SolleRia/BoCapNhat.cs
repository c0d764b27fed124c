/*
 * Brings a game folder in line with a release manifest: it picks the items to check, hashes what
 * is on disk, and fetches only the items that differ. Fetched items land as gzip files named by
 * SHA-256 in the download folder. From there loose files are extracted over their targets, and
 * pack entries are written into their archives in batches. Before downloading, RunUpdateAsync
 * tries two cheaper sources that fill the same download folder: files whose key changed are
 * re-encrypted in place, and compressed counterparts are decrypted. Each phase resets the shared
 * progress counters through BeginPhase, and a 250 ms timer reports them. Retired files are
 * deleted, and install state is saved only after a run finishes with Xong.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Api;
using Localization;
using NpcEditor.DuLieu;

namespace SolleRia;

/// <summary>
/// Đối soát tệp trong game với bản vá và tải về những tệp thiếu hoặc lệch.
/// </summary>
public sealed partial class BoCapNhat
{
    /// <summary>
    /// Game folder layout; every disk path is resolved through it (DuongTep, Element, ThuMucTai,
    /// Goc).
    /// </summary>
    private readonly ThuMucGame game;
    /// <summary>
    /// Shared client; it is also passed to BoTaiGame.DocDayDu to read the full installer manifest.
    /// </summary>
    private readonly System.Net.Http.HttpClient http;
    /// <summary>
    /// Base address for the manifest; item download addresses and the installer manifest are
    /// resolved against it through KenhVa.Noi.
    /// </summary>
    private readonly Uri manifestUri;

    /// <summary>Giới hạn số kết nối tải cùng lúc của đợt đang chạy.</summary>
    private SemaphoreSlim? connectionGate;

    /// <summary>Game có đang mở không.</summary>
    public Func<bool> GameDangChay;

    /// <summary>Xin khoá giải mã theo số phiên bản; trả rỗng nếu không có.</summary>
    public Func<int, CancellationToken, Task<byte[]?>>? XinKhoa;

    /// <summary>Báo tiến độ cả đợt (số mục, byte, tốc độ) cho giao diện.</summary>
    public event Action<TienDo>? TienDo;
    /// <summary>
    /// Byte counters for the current phase. BeginPhase resets them, worker threads bump them with
    /// Interlocked, and the 250 ms timer reads them in ReportProgress.
    /// </summary>
    private long totalBytes, doneBytes;
    /// <summary>
    /// Phase label and item name shown in progress reports; workers overwrite them without locking,
    /// so a report may show a slightly stale name.
    /// </summary>
    private string? currentTask;
    private string? currentItem;
    /// <summary>
    /// Pairs of (UTC time, doneBytes) used for the rolling speed; both ReportProgress and
    /// BeginPhase lock on this queue.
    /// </summary>
    private readonly Queue<KeyValuePair<DateTime, long>> speedSamples = new();
    /// <summary>
    /// Copied into result.ByteTai with Interlocked.Read at the end of every RunUpdateAsync.
    /// </summary>
    private long downloadedBytes;
    /// <summary>
    /// Item counters for the current phase; they are reset together with the byte counters in
    /// BeginPhase.
    /// </summary>
    private int totalItems, doneItems;
    /// <summary>
    /// Copied into every progress report as LaTai, so the UI can tell download phases from check
    /// and write phases.
    /// </summary>
    private bool isDownloadPhase;

    /// <summary>
    /// Number of hash groups TaiVaGhi downloads at the same time; values below 1 are raised to 1.
    /// </summary>
    public int SongSong = 4;
    public int SoLanThu = 4;
    public int ChoThuMs = 1000;
    /// <summary>
    /// Size of the connection semaphore created for each download phase; values below 1 are raised
    /// to 1.
    /// </summary>
    public int SoKetNoi = 6;

    /// <summary>
    /// Trần byte dữ liệu đã giải nén được gom lại trước khi ghi vào <c>.pck</c>; chạm trần thì ghi một lần.
    /// </summary>
    public long TranLo = 128L * 1024 * 1024;

    private const string DoneSuffix = ".dung";
    public const string DuoiTaiMoi = ".tai-moi";
    public const string TepBanClientCu = "ban-client.dat";

    public BoCapNhat(ThuMucGame goc, System.Net.Http.HttpClient http, Uri manifest)
    {
        game = goc;
        // Default running-game check; callers may replace the delegate. It is consulted before
        // files are written or deleted, and a true result raises GameDangMoException.
        GameDangChay = DangChayGame;
        this.http = http;
        manifestUri = manifest;
    }

    /// <summary>
    /// Bỏ những mục bên trong một <c>.pck</c> khi bản vá đã thay nguyên tệp <c>.pck</c> đó bằng bản mới hơn hoặc bằng.
    /// </summary>
    internal static List<MucTai> DedupeItems(IEnumerable<MucTai> source)
    {
        // A List input is used as is, so when nothing needs removing the caller gets back the same
        // list instance, not a copy.
        var list = source as List<MucTai> ?? source.ToList();
        // Maps each loose item whose path ends in the pack suffix to the highest TuBan among those
        // items. Paths are normalized to forward slashes and compared case-insensitively, so
        // duplicates collapse to their newest version.
        var bestVersions = list.Where(m => !m.LaPck && (m.DuongDan ?? "").EndsWith(Strings.Eu(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(m => m.DuongDan.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(m => m.TuBan), StringComparer.OrdinalIgnoreCase);
        // No whole-archive replacements means no pack entry can be superseded, so the list is
        // returned unfiltered.
        if (bestVersions.Count == 0) return list;
        // A pack entry survives only when its archive has no replacement or when it is newer than
        // that replacement. Example: with the whole archive at TuBan 12, an entry at TuBan 10 is
        // dropped and one at TuBan 14 is kept, so it is written into the fresh archive afterwards.
        return list.Where(m => !m.LaPck || !bestVersions.TryGetValue((m.Pck ?? "").Replace('\\', '/'), out var best) || m.TuBan > best).ToList();
    }

    /// <summary>Những mục bản vá thêm sau khi bản cài đã đạt tới <paramref name="daCai"/>.</summary>
    public static List<MucTai> MucMoi(ReleaseManifest bv, int daCai)
        => DedupeItems((bv.Tep ?? new List<MucTai>()).Where(m => m.LaPck || !Game.LaTepMid(m.DuongDan))).Where(m => m.TuBan > daCai).ToList();

    /// <summary>Bản đã cài; bản ghi lớn hơn bản trên server thì coi như chưa cài.</summary>
    public static int BanDaCai(ReleaseManifest bv, TrangThaiCai tt) => tt.PhienBanClient <= bv.PhienBan ? tt.PhienBanClient : 0;

    /// <summary>Đưa game về đúng bản trên server.</summary>
    public async Task<KetQuaCapNhat> CapNhatLen(ReleaseManifest bv, TrangThaiCai tt, CancellationToken huy)
    {
        // A recorded version above the server's yields 0, so in that case every item in the
        // manifest counts as new (for example, recorded 57 against server 55).
        var daCai = BanDaCai(bv, tt);
        var them = MucMoi(bv, daCai);
        // Only removals introduced after the installed version are applied; a missing Xoa list
        // counts as empty.
        var xoa = (bv.Xoa ?? new List<MucXoa>()).Where(x => x.TuBan > daCai).ToList();
        // Language switch items are appended to the same lists, so they are checked, downloaded
        // and removed within the same run.
        AddLanguageItems(bv, tt, them, xoa);
        // The final true makes a successful run record the new client version and data language in
        // the install state.
        return await RunUpdateAsync(bv, tt, them, xoa, huy, true).ConfigureAwait(false);
    }

    /// <summary>Kiểm lại toàn bộ tệp của bản vá và tải lại những tệp lệch.</summary>
    public async Task<KetQuaCapNhat> SuaLoi(ReleaseManifest bv, TrangThaiCai tt, CancellationToken huy)
    {
        // Unlike CapNhatLen there is no version filter: every manifest item is re-hashed, and only
        // those that differ are fetched again.
        var items = DedupeItems((bv.Tep ?? new List<MucTai>()).Where(m => m.LaPck || !Game.LaTepMid(m.DuongDan)));
        var removals = (bv.Xoa ?? new List<MucXoa>()).ToList();
        // Gathers the removals of every language pack the manifest offers; the items each switch
        // would add are discarded. The key list is copied first so that MucDoiNgonNgu cannot
        // change the collection being enumerated.
        foreach (var language in (bv.GoiNgonNgu?.Keys ?? Enumerable.Empty<string>()).ToList())
        {
            bv.MucDoiNgonNgu(language, out _, out var removed);
            removals.AddRange(removed);
        }
        return await RunUpdateAsync(bv, tt, items, removals, huy, true).ConfigureAwait(false);
    }

    /// <summary>Thêm các mục đổi ngôn ngữ cho ngôn ngữ dữ liệu và các ngôn ngữ đang treo.</summary>
    internal static void AddLanguageItems(ReleaseManifest manifest, TrangThaiCai state, List<MucTai> items, List<MucXoa> removals)
    {
        // The set is seeded with the items already queued, so an item that appears in several
        // language switches is added only once; removals are not deduplicated.
        var seen = new HashSet<MucTai>(items);
        // The current data language is processed first, followed by each pending language.
        var languages = new List<string> { state.NgonNguDuLieu };
        languages.AddRange(GetDesiredLanguages(state));
        foreach (var language in languages)
        {
            manifest.MucDoiNgonNgu(language, out var added, out var removed);
            foreach (var item in added) if (seen.Add(item)) items.Add(item);
            removals.AddRange(removed);
        }
    }

    /// <summary>Ngôn ngữ đang treo, đã chuẩn hoá và bỏ trùng.</summary>
    internal static List<string> GetDesiredLanguages(TrangThaiCai state)
        => (state.NgonNguDangDoi ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ReleaseManifest.ChuanNn).Distinct().ToList();

    /// <summary>
    /// True when the normalized recorded data language differs from the manifest's, or whenever a
    /// pending list exists, even an empty one; null arguments give false.
    /// </summary>
    public static bool CanDoiNgonNgu(ReleaseManifest bv, TrangThaiCai tt) => bv != null && tt != null
        && (ReleaseManifest.ChuanNn(tt.NgonNguDuLieu) != bv.NgonNguDuLieu || tt.NgonNguDangDoi != null);

    /// <summary>Tải lại những tệp ngoài <c>.pck</c> có tên nằm trong <paramref name="tenHong"/>.</summary>
    public async Task<KetQuaCapNhat> TaiLaiDrm(ReleaseManifest bv, TrangThaiCai tt, IEnumerable<string> tenHong, CancellationToken huy)
    {
        // Names are compared case-insensitively, and a null argument behaves like an empty set,
        // which returns an empty result at once.
        var fileNames = new HashSet<string>(tenHong ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (fileNames.Count == 0) return new KetQuaCapNhat();
        // Matching uses only the file name, so every loose manifest item with that name in any
        // folder is reloaded.
        var items = (bv.Tep ?? new List<MucTai>())
            .Where(m => !m.LaPck && fileNames.Contains(Path.GetFileName((m.DuongDan ?? "").Replace('\\', '/'))))
            .ToList();
        if (items.Count == 0) return new KetQuaCapNhat();
        // The false flag leaves the recorded client version and languages untouched; only the
        // listed files are repaired.
        return await RunUpdateAsync(bv, tt, items, new List<MucXoa>(), huy, false).ConfigureAwait(false);
    }

    /// <summary>Tải lại những mục được báo là lệch.</summary>
    public async Task<KetQuaCapNhat> SuaTep(ReleaseManifest bv, TrangThaiCai tt, IEnumerable<MucTai> lech, CancellationToken huy)
    {
        // Null entries are dropped, and an empty result returns a fresh KetQuaCapNhat without
        // touching the disk or network.
        var items = (lech ?? Enumerable.Empty<MucTai>()).Where(m => m != null).ToList();
        if (items.Count == 0) return new KetQuaCapNhat();
        return await RunUpdateAsync(bv, tt, items, new List<MucXoa>(), huy, false).ConfigureAwait(false);
    }

    /// <summary>Tệp <c>.pck</c> không có hoặc không mở được.</summary>
    private static bool IsPckBroken(string path)
    {
        // Any exception from PckArchive.Open counts as broken; a missing file is broken too.
        if (!File.Exists(path)) return true;
        // The opened archive is only used as a probe and is discarded straight away.
        try { PckArchive.Open(path); return false; }
        catch (Exception) { return true; }
    }

    /// <summary>Hai tên của cùng một chỗ, coi là trùng để bản vá phủ lên bản trên đĩa.</summary>
    private static bool SamePath(string itemPath, string pckPath)
    {
        // Both sides use forward slashes so that mixed separators still compare equal.
        var normalizedItem = itemPath.Replace('\\', '/');
        var normalizedPck = pckPath.Replace('\\', '/');
        if (string.Equals(normalizedItem, normalizedPck, StringComparison.OrdinalIgnoreCase)) return true;

        // Only pack paths ending in the Strings.Eu() suffix can have numbered companions.
        if (!normalizedPck.EndsWith(Strings.Eu(), StringComparison.OrdinalIgnoreCase)) return false;
        // The companion stem is the pack path minus its last four characters, followed by
        // Strings.c().
        var prefix = normalizedPck[..^4] + Strings.c();
        if (!normalizedItem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = normalizedItem[prefix.Length..];
        // After the stem the item path must end or carry an integer, so stem plus "2" matches but
        // stem plus a word does not.
        return rest.Length == 0 || int.TryParse(rest, out _);
    }

    /// <summary>
    /// Với mỗi <c>.pck</c> hỏng trên đĩa, lấy từ bộ cài đầy đủ các mục thay nguyên tệp đó
    /// và đặt chúng thay cho các mục bên trong tệp.
    /// </summary>
    private async Task<List<MucTai>> ResolveRemoteItemsAsync(ReleaseManifest banVa, List<MucTai> localItems, CancellationToken cancel)
    {
        // Collects the archives referenced by the pack entries in the list; entries without a Pck
        // are ignored.
        var pckNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in localItems)
            if (item.LaPck && !string.IsNullOrEmpty(item.Pck)) pckNames.Add(item.Pck.Replace('\\', '/'));

        var pckPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in pckNames)
        {
            // Archives that DuongTep cannot resolve are skipped rather than treated as broken.
            var path = game.DuongTep(name);
            if (path != null && IsPckBroken(path)) pckPaths.Add(name);
        }
        if (pckPaths.Count == 0) return localItems;

        // A broken archive that the list already replaces as a loose file needs no rescue, because
        // the replacement will overwrite it.
        foreach (var item in localItems)
            if (!item.LaPck && (item.DuongDan ?? "").EndsWith(Strings.Eu(), StringComparison.OrdinalIgnoreCase))
                pckPaths.Remove(item.DuongDan.Replace('\\', '/'));
        if (pckPaths.Count == 0) return localItems;

        List<MucTai> replacements;
        try
        {
            // An empty BoCai falls back to the default installer manifest name from Strings.jK();
            // an unresolvable address leaves the list unchanged.
            var uri = KenhVa.Noi(manifestUri, string.IsNullOrWhiteSpace(banVa.BoCai) ? Strings.jK() : banVa.BoCai);
            if (uri == null) return localItems;
            var full = await BoTaiGame.DocDayDu(http, uri, cancel).ConfigureAwait(false);
            if (full?.Tep == null) return localItems;
            // Takes from the full installer every loose file that is the broken archive or one of
            // its numbered companions, as matched by SamePath.
            replacements = full.Tep.Where(m => !m.LaPck && m.DuongDan != null && pckPaths.Any(p => SamePath(m.DuongDan, p))).ToList();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { return localItems; }
        if (replacements.Count == 0) return localItems;

        // The archive paths are normalized the same way as when the set was built, so both lookups
        // agree.
        Func<MucTai, bool> isPckInSet = m => m.LaPck && !string.IsNullOrEmpty(m.Pck) && pckPaths.Contains(m.Pck.Replace('\\', '/'));
        // Every manifest entry of a rebuilt archive is queued, not just the local ones, because a
        // freshly downloaded archive lacks the entries added by later patches; DedupeItems then
        // drops those not newer than the replacement.
        var inManifest = (banVa.Tep ?? new List<MucTai>()).Where(isPckInSet).ToList();
        var result = new List<MucTai>(replacements.Count + localItems.Count + inManifest.Count);
        // Replacements come first; ApplyAll also writes loose files before packs, so the fresh
        // archive exists before entries are written into it.
        result.AddRange(replacements);
        result.AddRange(localItems.Where(m => !isPckInSet(m)));
        result.AddRange(inManifest);
        return result;
    }

    /// <summary>
    /// The order of steps matters. Packs left half-written are restored before hashing, so the
    /// hashes reflect a consistent archive. Re-encrypting and decrypting fill the download folder
    /// before TaiVaGhi, which then skips groups whose gzip is already there. Deletions and state
    /// changes wait until the apply step reports Xong.
    /// </summary>
    private async Task<KetQuaCapNhat> RunUpdateAsync(ReleaseManifest banVa, TrangThaiCai statusInfo, List<MucTai> items, List<MucXoa> removeItems, CancellationToken cancel, bool updateClient)
    {
        Interlocked.Exchange(ref downloadedBytes, 0);
        var dataLanguage = banVa.NgonNguDuLieu;
        var allFiles = banVa.Tep;
        var save = CfgNgonNgu.NhoBang(banVa, statusInfo);
        // When a language switch is needed and the manifest's data language is not pending yet, it
        // is appended to the pending list and saved first, so an interrupted run still carries the
        // switch into the next one.
        if (updateClient && CanDoiNgonNgu(banVa, statusInfo) && !GetDesiredLanguages(statusInfo).Contains(dataLanguage))
        {
            statusInfo.NgonNguDangDoi = string.Join(Strings.IP(), GetDesiredLanguages(statusInfo).Concat(new[] { dataLanguage }));
            save = true;
        }
        if (save)
        {
            // Errors while saving at this point are ignored; the final save after success is not
            // guarded.
            try { statusInfo.Luu(); }
            catch (Exception) { }
        }
        KhoiPhucGoiDo();

        // Done before deduplication, so entries of rebuilt archives that are not newer than their
        // replacement are dropped.
        items = await ResolveRemoteItemsAsync(banVa, items, cancel).ConfigureAwait(false);
        items = DedupeItems(items);
        // Only items whose hash on disk differs from the manifest go on to repair, decryption and
        // download.
        var mismatched = await KiemMuc(items, cancel).ConfigureAwait(false);
        await RepairChangedFilesAsync(mismatched, cancel).ConfigureAwait(false);
        await FetchPackedAsync(banVa, mismatched, cancel).ConfigureAwait(false);

        // With nothing mismatched a blank result is used, so removals and state saving still run.
        var result = mismatched.Count == 0 ? new KetQuaCapNhat() : await TaiVaGhi(mismatched, cancel).ConfigureAwait(false);
        // Items that already matched are added to the count of items that were already correct.
        result.DungSan += items.Count - mismatched.Count;
        result.ByteTai = Interlocked.Read(ref downloadedBytes);

        // Deletion happens only when at least one listed file exists on disk, and never while the
        // game is running.
        if (result.Xong && CoTepXoa(game, removeItems))
        {
            if (GameDangChay()) throw new GameDangMoException();
            // Passing the full manifest list keeps any file the release still ships, even when a
            // removal entry names it.
            XoaTheo(game, removeItems, allFiles, result);
        }
        if (result.Xong)
        {
            result.DaDung.AddRange(items);
            if (updateClient)
            {
                statusInfo.DaCaiClient(banVa.PhienBan, banVa.TenBan);
                // A data language equal to Strings.BF() is stored as null.
                statusInfo.NgonNguDuLieu = dataLanguage == Strings.BF() ? null : dataLanguage;
                statusInfo.NgonNguDangDoi = null;
                statusInfo.CapNhatLuc = DateTime.Now.ToString(Strings.bo());
                statusInfo.Luu();
                // Cleanup runs only after the new version has been saved.
                XoaBanClientCu(game);
            }
            DonRac(game);
        }
        return result;
    }

    /// <summary>Tải bản nén của những tệp lệch có trong danh sách tệp nén, giải mã rồi để sẵn trong thư mục tải.</summary>
    private async Task FetchPackedAsync(ReleaseManifest banVa, List<MucTai> items, CancellationToken cancel)
    {
        // Without a key provider or compressed counterparts there is nothing to decrypt, so
        // mismatched items fall through to the normal download.
        if (XinKhoa == null || banVa.TepNen.Count == 0) return;

        var pairs = new List<KeyValuePair<MucTai, MucTai>>();
        foreach (var item in items.Where(m => !m.LaPck && m.DuongDan != null))
        {
            // A counterpart is the manifest entry in TepNen whose path is the item path plus the
            // Strings.Eq() suffix.
            var targetPath = item.DuongDan.Replace('\\', '/') + Strings.Eq();
            var packed = banVa.TepNen.FirstOrDefault(m => string.Equals((m.DuongDan ?? "").Replace('\\', '/'), targetPath, StringComparison.OrdinalIgnoreCase));
            // An item whose gzip already sits in the download folder is skipped.
            var haveGz = File.Exists(Path.Combine(game.ThuMucTai, item.Sha256.ToLowerInvariant() + Strings.LG()));
            // Counterparts that fail KiemHopLe are ignored, so only valid ones are downloaded.
            if (packed != null && !haveGz && KiemHopLe(packed) == null) pairs.Add(new KeyValuePair<MucTai, MucTai>(item, packed));
        }
        if (pairs.Count == 0) return;

        Directory.CreateDirectory(game.ThuMucTai);
        // The phase total uses the counterparts' compressed sizes, since those are the bytes that
        // get downloaded.
        BeginPhase(NgonNgu.Translate(Strings.LH()), pairs.Sum(p => GetPackedSize(p.Value)), pairs.Count, true);
        // Caches keys by version, including null for versions with no key, so each version is
        // requested only once per phase.
        var keys = new Dictionary<int, byte[]?>();
        try
        {
            using (new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
            using (connectionGate = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
            {
                // Counterparts are processed one after another, not in parallel.
                foreach (var pair in pairs)
                {
                    cancel.ThrowIfCancellationRequested();
                    currentItem = pair.Key.Ten;
                    try { await FetchPackedItemAsync(pair.Key, pair.Value, keys, cancel).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested) { }
                    Interlocked.Increment(ref doneItems);
                }
            }
        }
        finally
        {
            // Cached key bytes are wiped even when the loop throws.
            foreach (var key in keys.Values) if (key != null) CryptographicOperations.ZeroMemory(key);
        }
        ReportProgress();
    }

    /// <summary>
    /// Works on one pair. The decrypted content is stored, not recompressed, as the item's
    /// hash-named gzip, and that file is kept only if KiemGz accepts it.
    /// </summary>
    private async Task FetchPackedItemAsync(MucTai item, MucTai packed, Dictionary<int, byte[]?> keys, CancellationToken cancel)
    {
        var gzPath = Path.Combine(game.ThuMucTai, item.Sha256.ToLowerInvariant() + Strings.LG());
        var tempPath = gzPath + ".tam";
        // A gzip that already exists and passes KiemGz makes the download unnecessary.
        if (File.Exists(gzPath) && KiemGz(gzPath, item)) return;

        var packedGz = await DownloadGzAsync(packed, cancel, true).ConfigureAwait(false);
        try
        {
            using (var input = new GZipStream(new FileStream(packedGz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
            {
                var header = LczFile.ReadHeader(input);
                // A header that is missing, or whose length or TagHex differs from the item's size
                // and hash, makes the method give up without writing anything; TaiVaGhi then
                // downloads the item.
                if (header == null || header.OriginalLength != item.KichThuoc || !string.Equals(header.TagHex, item.Sha256, StringComparison.OrdinalIgnoreCase)) return;
                if (!keys.TryGetValue(header.Version, out var key))
                    keys[header.Version] = key = await XinKhoa!(header.Version, cancel).ConfigureAwait(false);
                if (key == null) return;
                await Task.Run(() =>
                {
                    // CompressionLevel.NoCompression keeps the output in gzip format for ExtractTo
                    // and GiaiNen without paying for compression again.
                    using var output = new GZipStream(new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None), CompressionLevel.NoCompression);
                    LczFile.Decompress(input, header, key, output);
                }, cancel).ConfigureAwait(false);
            }
            // The temporary file replaces the final name only after it has been verified, so a
            // partial decode never looks complete.
            if (KiemGz(tempPath, item)) File.Move(tempPath, gzPath, true);
        }
        finally
        {
            // Both the leftover temporary file and the downloaded counterpart are always removed;
            // errors while deleting are ignored.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (Exception) { }
            try { File.Delete(packedGz); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Deletes leftovers matching several Strings patterns from the Element temp folder, the
    /// download folder and two game folders, and also TepCaiDo. Each delete ignores failures, so
    /// one locked file does not stop the rest.
    /// </summary>
    public static void DonRac(ThuMucGame g)
    {
        Action<string> deleteQuiet = path =>
        {
            try { File.Delete(path); }
            catch (Exception) { }
        };
        var elementTemp = Path.Combine(g.Element, Strings.EV());
        if (Directory.Exists(elementTemp))
            foreach (var file in Directory.GetFiles(elementTemp, Strings.Ev())) deleteQuiet(file);
        if (Directory.Exists(g.ThuMucTai))
        {
            foreach (var file in Directory.GetFiles(g.ThuMucTai, Strings.EW())) deleteQuiet(file);
            foreach (var file in Directory.GetFiles(g.ThuMucTai, Strings.Ew())) deleteQuiet(file);
            foreach (var file in Directory.GetFiles(g.ThuMucTai, Strings.EX())) deleteQuiet(file);
            try
            {
                // The download folder itself is removed only when nothing at all is left in it.
                if (!Directory.EnumerateFileSystemEntries(g.ThuMucTai).Any()) Directory.Delete(g.ThuMucTai);
            }
            catch (Exception) { }
        }
        foreach (var dir in new[] { g.Element, Path.Combine(g.Goc, Strings.Ex()) })
        {
            if (!Directory.Exists(dir)) continue;
            // The list is materialized before deleting so that deleting does not disturb the
            // directory enumeration.
            foreach (var file in Directory.EnumerateFiles(dir, Strings.EY(), SearchOption.AllDirectories).ToList()) deleteQuiet(file);
        }
        if (File.Exists(g.TepCaiDo)) deleteQuiet(g.TepCaiDo);
    }

    /// <summary>
    /// Removes the file named by Strings.Ey() under Element; if the file is locked or denied, it is
    /// left in place.
    /// </summary>
    public static void XoaBanClientCu(ThuMucGame g)
    {
        try
        {
            var path = Path.Combine(g.Element, Strings.Ey());
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null for an empty path, a path ending in Strings.Bp(), or a path outside the two
    /// allowed prefixes, so removal entries can only reach those folders; otherwise the path is
    /// resolved through DuongTep.
    /// </summary>
    public static string? DuongXoa(ThuMucGame g, MucXoa x)
    {
        var path = (x?.DuongDan ?? "").Replace('\\', '/');
        if (path.Length == 0 || path.EndsWith(Strings.Bp())) return null;
        if (!path.StartsWith(Strings.EZ(), StringComparison.OrdinalIgnoreCase) && !path.StartsWith(Strings.Ez(), StringComparison.OrdinalIgnoreCase)) return null;
        return g.DuongTep(path);
    }

    /// <summary>
    /// True when at least one removal entry resolves to a file that exists; a null list gives
    /// false.
    /// </summary>
    public static bool CoTepXoa(ThuMucGame g, IEnumerable<MucXoa> ds)
        => ds != null && ds.Any(x =>
        {
            var path = DuongXoa(g, x);
            return path != null && File.Exists(path);
        });

    /// <summary>
    /// Deletes the listed files with four exceptions: paths the manifest still ships as loose
    /// files, mid files, files LicenseGuard.LaTrangThaiMay accepts, and entries DuongXoa rejects.
    /// Each deleted file increments DaXoa, and its parent folders are pruned when they become
    /// empty.
    /// </summary>
    public static void XoaTheo(ThuMucGame g, IEnumerable<MucXoa> ds, IEnumerable<MucTai> conTep, KetQuaCapNhat kq)
    {
        var keep = new HashSet<string>((conTep ?? Enumerable.Empty<MucTai>()).Where(m => !m.LaPck && m.DuongDan != null).Select(m => m.DuongDan.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
        foreach (var item in ds ?? Enumerable.Empty<MucXoa>())
        {
            if (item == null) continue;
            if (keep.Contains((item.DuongDan ?? "").Replace('\\', '/')) || Game.LaTepMid(item.DuongDan) || LicenseGuard.LaTrangThaiMay(item.DuongDan)) continue;
            var path = DuongXoa(g, item);
            if (path == null || !File.Exists(path)) continue;
            try
            {
                var attributes = File.GetAttributes(path);
                // The read-only flag is cleared first, because otherwise File.Delete would refuse
                // the file.
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                File.Delete(path);
                kq.DaXoa++;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A failed delete is recorded and the loop continues; the folders of that file are
                // not pruned.
                kq.Loi.Add(NgonNgu.Translate(Strings.eA(), new object[] { item.DuongDan, e.Message }));
                continue;
            }
            RemoveEmptyParents(g, Path.GetDirectoryName(path));
        }
    }

    /// <summary>Xoá ngược lên các thư mục rỗng trong game, dừng ở các thư mục gốc.</summary>
    private static void RemoveEmptyParents(ThuMucGame g, string? directory)
    {
        // Climbing stops at the game root, Element, the folder named by Strings.Ex() and the
        // launcher folder, even when they are empty.
        string[] stops = { g.Goc, g.Element, Path.Combine(g.Goc, Strings.Ex()), g.ThuMucLauncher };
        // Only folders under the game root are considered; the trailing backslash is trimmed so
        // stop folders match with or without it.
        while (!string.IsNullOrEmpty(directory)
            && directory.StartsWith(g.Goc + Strings.O(), StringComparison.OrdinalIgnoreCase)
            && !stops.Any(s => string.Equals(s.TrimEnd('\\'), directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // Stops at the first folder that still has entries or is already gone, so only a
                // chain of empty folders is removed.
                if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any()) break;
                Directory.Delete(directory);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { break; }
            directory = Path.GetDirectoryName(directory);
        }
    }

    /// <summary>
    /// Returns one message for each pack restored from a leftover backup, or for each failed
    /// restore; an Element folder that does not exist yields an empty list.
    /// </summary>
    public List<string> KhoiPhucGoiDo()
    {
        var messages = new List<string>();
        if (!Directory.Exists(game.Element)) return messages;
        foreach (var backup in Directory.GetFiles(game.Element, Strings.ea(), SearchOption.AllDirectories))
        {
            // Strips the backup suffix to recover the pack path; the suffix length comes from
            // Strings.q().
            var original = backup.Substring(0, backup.Length - Strings.q().Length);
            try
            {
                if (GhiPckNoi.KhoiPhuc(original)) messages.Add(NgonNgu.Translate(Strings.eB(), new object[] { Path.GetFileName(original) }));
            }
            catch (Exception e)
            {
                messages.Add(Path.GetFileName(original) + Strings.BY() + e.Message);
            }
        }
        return messages;
    }

    /// <summary>Kiểm SHA-256 của từng mục trên đĩa, trả về những mục lệch.</summary>
    public Task<List<MucTai>> KiemMuc(IList<MucTai> ds, CancellationToken huy) => Task.Run(() =>
    {
        // Each item weighs at least one byte, so zero-size items still move the progress bar.
        BeginPhase(NgonNgu.Translate(Strings.hr()), ds.Sum(m => Math.Max(1L, m.KichThuoc)), ds.Count, false);
        var mismatched = new List<MucTai>();
        // Opened archives are kept by path for the whole check, so each archive is opened at most
        // once.
        var packs = new Dictionary<string, PckArchive?>(StringComparer.OrdinalIgnoreCase);
        using (new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
        {
            foreach (var item in ds)
            {
                huy.ThrowIfCancellationRequested();
                currentItem = item.Ten;
                string? hash = null;
                // Any error while hashing leaves the hash null, and a null hash never equals the
                // manifest value, so the item counts as mismatched.
                try { hash = ShaMay(item, packs); }
                catch (Exception) { }
                if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase)) mismatched.Add(item);
                Interlocked.Add(ref doneBytes, Math.Max(1L, item.KichThuoc));
                Interlocked.Increment(ref doneItems);
            }
        }
        ReportProgress();
        return mismatched;
    }, huy);

    /// <summary>
    /// Returns the lowercase SHA-256 of the item as stored, or null when its archive, entry or file
    /// is missing or of the wrong size. A positive KichThuoc is checked before hashing, which saves
    /// reading content that is known to be wrong.
    /// </summary>
    public string? ShaMay(MucTai m, Dictionary<string, PckArchive?> goi)
    {
        string? hash;
        if (m.LaPck)
        {
            var pckPath = game.DuongTep(m.Pck);
            if (pckPath == null || !File.Exists(pckPath)) return null;
            if (!goi.TryGetValue(pckPath, out var pck))
            {
                // A failed open is cached as null, so the other entries of a broken archive return
                // null at once instead of reopening it.
                try { pck = PckArchive.Open(pckPath); }
                catch (Exception) { pck = null; }
                goi[pckPath] = pck;
            }
            var entry = pck?.Find(m.Muc);
            if (entry == null || m.KichThuoc > 0 && entry.Kich != m.KichThuoc) return null;
            // DocKiem data that is invalid gives a null hash, not an exception.
            try { hash = Hex(SHA256.HashData(pck!.DocKiem(entry))); }
            catch (InvalidDataException) { hash = null; }
        }
        else
        {
            var path = game.DuongTep(m.DuongDan);
            if (path == null || !File.Exists(path) || m.KichThuoc > 0 && new FileInfo(path).Length != m.KichThuoc) return null;
            // FileShare.ReadWrite lets the hash be taken even while another process keeps the file
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            hash = Hex(SHA256.HashData(stream));
        }
        return hash;
    }

    /// <summary>
    /// Returns null when the item can be fetched and placed, or a translated reason otherwise. It
    /// requires a 64-character hash, a download address that resolves, and a target: either an
    /// entry in an archive under the Strings.EZ() prefix, or a loose file of type Strings.eE() that
    /// DuongTep resolves.
    /// </summary>
    public string? KiemHopLe(MucTai m)
    {
        if (string.IsNullOrEmpty(m.Sha256) || m.Sha256.Length != 64 || string.IsNullOrEmpty(m.Tai)) return NgonNgu.Translate(Strings.eb());
        if (KenhVa.Noi(manifestUri, m.Tai) == null) return NgonNgu.Translate(Strings.eC());
        if (m.LaPck)
        {
            var pck = (m.Pck ?? "").Replace('\\', '/');
            if (game.DuongTep(pck) == null || !pck.StartsWith(Strings.EZ(), StringComparison.OrdinalIgnoreCase) || !pck.EndsWith(Strings.Eu(), StringComparison.OrdinalIgnoreCase))
                return NgonNgu.Translate(Strings.ec());
            // An entry name that is blank or contains Strings.eD() is rejected.
            if (string.IsNullOrWhiteSpace(m.Muc) || m.Muc.Contains(Strings.eD())) return NgonNgu.Translate(Strings.ed());
            return null;
        }
        if (!string.Equals(m.Loai, Strings.eE(), StringComparison.OrdinalIgnoreCase)) return NgonNgu.Translate(Strings.ee(), new object[] { m.Loai });
        if (game.DuongTep(m.DuongDan) != null) return null;
        return NgonNgu.Translate(Strings.eF());
    }

    /// <summary>Tải các mục về thư mục tải rồi ghi vào game.</summary>
    public async Task<KetQuaCapNhat> TaiVaGhi(IList<MucTai> ds, CancellationToken huy)
    {
        var result = new KetQuaCapNhat();
        var items = new List<MucTai>();
        foreach (var item in ds)
        {
            // Every item is validated before any download starts; one invalid item aborts the
            // whole batch.
            var error = KiemHopLe(item);
            if (error != null) result.Loi.Add(NgonNgu.Translate(Strings.LI(), new object[] { item.Ten, error }));
            else items.Add(item);
        }
        if (result.Loi.Count > 0) return result;

        // Items with the same hash share one download, compared case-insensitively through the
        // lowercase key.
        var groups = items.GroupBy(m => m.Sha256.ToLowerInvariant()).ToList();
        // The space needed is each unique download's compressed size plus every item's unpacked
        // size. For example, two 10 MB items with the same hash and a 4 MB gzip need 24 MB, plus
        // the 64 MB margin.
        CheckFreeSpace(groups.Sum(g => GetPackedSize(g.First())) + items.Sum(m => m.KichThuoc));
        Directory.CreateDirectory(game.ThuMucTai);
        // Groups whose gzip is already in the download folder, from an earlier run or from repair
        // or decryption, are left out of the phase totals.
        var existingKeys = new HashSet<string>(groups.Where(g => File.Exists(Path.Combine(game.ThuMucTai, g.Key + Strings.LG()))).Select(g => g.Key), StringComparer.Ordinal);
        BeginPhase(NgonNgu.Translate(Strings.LH()), groups.Where(g => !existingKeys.Contains(g.Key)).Sum(g => GetPackedSize(g.First())), groups.Count - existingKeys.Count, true);
        var downloaded = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        using (new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
        using (connectionGate = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
        using (var gate = new SemaphoreSlim(Math.Max(1, SongSong)))
        {
            // The SongSong gate limits how many groups download at once; connectionGate applies a
            // separate SoKetNoi limit to connections.
            await Task.WhenAll(groups.Select(async group =>
            {
                await gate.WaitAsync(huy).ConfigureAwait(false);
                try
                {
                    try
                    {
                        var hadFile = existingKeys.Contains(group.Key);
                        // The finished path is stored under the group's hash, which ApplyAll and
                        // WritePacks later look up per item.
                        downloaded[group.Key] = await DownloadGzAsync(group.First(), huy, !hadFile).ConfigureAwait(false);
                        if (!hadFile) Interlocked.Increment(ref doneItems);
                    }
                    catch (OperationCanceledException) when (huy.IsCancellationRequested) { throw; }
                    catch (Exception e)
                    {
                        // The error list is locked because groups finish on different threads; any
                        // failure stops the apply step below.
                        lock (result.Loi) result.Loi.Add(NgonNgu.Translate(Strings.mK(), new object[] { group.First().Ten, e.Message }));
                    }
                }
                finally
                {
                    gate.Release();
                }
            }).ToList()).ConfigureAwait(false);
        }
        ReportProgress();

        result.DaTai = downloaded.Count;
        // On errors the gzip files already downloaded are kept, so a retry skips them.
        if (result.Loi.Count > 0) return result;
        // Checked again after downloading, because the game could have started while downloads
        // ran.
        if (GameDangChay()) throw new GameDangMoException();
        await Task.Run(() => ApplyDownloaded(items, downloaded, result, huy), huy).ConfigureAwait(false);
        // Downloaded gzip files are removed only after every item applied; otherwise they stay for
        // the next run.
        if (result.Xong)
        {
            foreach (var path in downloaded.Values)
            {
                try { File.Delete(path); }
                catch (Exception) { }
            }
        }
        return result;
    }

    private void ApplyDownloaded(List<MucTai> items, ConcurrentDictionary<string, string> downloaded, KetQuaCapNhat result, CancellationToken cancel)
    {
        // Starts a new phase weighted by unpacked size, since this step extracts and writes data
        // instead of downloading it.
        BeginPhase(NgonNgu.Translate(Strings.ef()), items.Sum(m => Math.Max(1L, m.KichThuoc)), items.Count, false);
        using (new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
        {
            ApplyAll(items, downloaded, result, cancel);
        }
        ReportProgress();
    }

    /// <summary>Mục là tệp cập nhật của chính trình cập nhật.</summary>
    internal static bool IsSelfUpdateItem(MucTai item)
        => !item.LaPck && string.Equals((item.DuongDan ?? "").Replace('\\', '/'), Strings.eG(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies in three steps: loose files other than the self-update item, then archive entries,
    /// then the self-update item. The self-update item is written only if nothing failed before it,
    /// so after a failed run it still differs and is checked again.
    /// </summary>
    private void ApplyAll(List<MucTai> items, ConcurrentDictionary<string, string> downloaded, KetQuaCapNhat result, CancellationToken cancel)
    {
        Action<MucTai> apply = item =>
        {
            cancel.ThrowIfCancellationRequested();
            currentItem = item.Ten;
            try
            {
                // ExtractTo verifies the hash and size before the target is replaced, so a failed
                // item leaves the old file in place.
                ExtractTo(item, downloaded[item.Sha256.ToLowerInvariant()]);
                result.DaAp++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                result.Loi.Add(item.Ten + Strings.BY() + e.Message);
            }
            // Progress counts the item even when it failed, so the bar still reaches the total.
            MarkDone(item);
        };
        foreach (var item in items.Where(m => !m.LaPck && !IsSelfUpdateItem(m))) apply(item);
        WritePacks(items, downloaded, result, cancel);
        if (result.Loi.Count == 0)
            foreach (var item in items.Where(IsSelfUpdateItem)) apply(item);
    }

    private void WritePacks(List<MucTai> items, ConcurrentDictionary<string, string> downloaded, KetQuaCapNhat result, CancellationToken cancel)
    {
        // Entries are grouped by resolved archive path; a null path falls into the missing-archive
        // branch, because File.Exists returns false for null.
        foreach (var group in items.Where(m => m.LaPck).GroupBy(m => game.DuongTep(m.Pck), StringComparer.OrdinalIgnoreCase))
        {
            cancel.ThrowIfCancellationRequested();
            var pckPath = group.Key;
            if (!File.Exists(pckPath))
            {
                var message = NgonNgu.Translate(Strings.eg());
                // A missing archive adds the same message only once, however many archives are
                // missing.
                if (!result.Loi.Contains(message)) result.Loi.Add(message);
                continue;
            }
            // The archive is opened as a probe first, so an unreadable one is reported without
            // touching its entries.
            try { PckArchive.Open(pckPath); }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                result.Loi.Add(NgonNgu.Translate(Strings.eH(), new object[] { Path.GetFileName(pckPath) }));
                continue;
            }

            // Entries are keyed by name, so a later item with the same entry name replaces the
            // earlier bytes in the batch.
            var batch = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var batchItems = new List<MucTai>();
            long batchSize = 0;
            foreach (var item in group)
            {
                currentItem = item.Ten;
                try { batch[item.Muc] = GiaiNen(downloaded[item.Sha256.ToLowerInvariant()], item); }
                catch (Exception e)
                {
                    result.Loi.Add(item.Ten + Strings.BY() + e.Message);
                    MarkDone(item, 0);
                    continue;
                }
                // Half of an entry's weight counts once it is decompressed; the other half counts
                // when its batch is written.
                Interlocked.Add(ref doneBytes, HalfWeight(item));
                batchItems.Add(item);
                batchSize += item.KichThuoc;
                // A batch is written once the unpacked sizes reach TranLo. With the default 128
                // MiB and 50 MB entries, the third entry brings the total to 150 MB and triggers
                // the write.
                if (batchSize >= TranLo)
                {
                    FlushPack(pckPath, batch, batchItems, result);
                    batchSize = 0;
                }
            }
            if (batch.Count > 0) FlushPack(pckPath, batch, batchItems, result);
            // GoiDaVa.Ghi runs for every archive that was processed, even if one of its batches
            // failed.
            GoiDaVa.Ghi(game, pckPath);
        }
    }

    /// <summary>
    /// Example: 1001 bytes gives 500 at decompress time and 501 at write time; a 1-byte entry
    /// counts nothing until it is written.
    /// </summary>
    private static long HalfWeight(MucTai item) => Math.Max(1L, item.KichThuoc) / 2;

    private void FlushPack(string pckPath, Dictionary<string, byte[]> batch, List<MucTai> batchItems, KetQuaCapNhat result)
    {
        try
        {
            // Entries that were replaced or added count as applied; entries whose content was
            // already identical count as already correct.
            var written = GhiPckNoi.Write(pckPath, batch, true);
            result.DaAp += written.DaThay.Count + written.DaThem.Count;
            result.DungSan += written.GiongSan.Count;
        }
        catch (Exception e)
        {
            result.Loi.Add(Path.GetFileName(pckPath) + Strings.BY() + e.Message);
        }
        // Batch items are marked done even when the write failed, finishing the half of their
        // weight still owed; the cleared collections are then reused for the next batch.
        foreach (var item in batchItems) MarkDone(item, HalfWeight(item));
        batch.Clear();
        batchItems.Clear();
    }

    private void MarkDone(MucTai item, long alreadyCounted = 0)
    {
        // Adds the item's weight minus what has already been counted. With the default of 0 the
        // full weight is added, as for items that failed before they were batched.
        Interlocked.Add(ref doneBytes, Math.Max(1L, item.KichThuoc) - alreadyCounted);
        Interlocked.Increment(ref doneItems);
    }

    /// <summary>Giải nén gz ra tệp tạm cạnh đích, kiểm SHA-256 và cỡ rồi mới thay tệp đích.</summary>
    private void ExtractTo(MucTai item, string gzPath)
    {
        // The temporary file sits beside the target with the Strings.eh() suffix, so the final
        // move stays on the same volume.
        var target = game.DuongTep(item.DuongDan)!;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var tempPath = target + Strings.eh();
        try
        {
            string hash;
            long length;
            using (var input = new GZipStream(new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
            using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The expected size caps how much CopyHashed will write.
                CopyHashed(input, output, out hash, out length, item.KichThuoc);
                // Flushing to disk before the move keeps the renamed file from being left partly
                // written.
                output.Flush(true);
            }
            // A positive KichThuoc must match exactly; zero or negative skips the size check but
            // never the hash check.
            if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase) || item.KichThuoc > 0 && length != item.KichThuoc)
                throw new InvalidDataException(NgonNgu.Translate(Strings.eI()));
            if (File.Exists(target))
            {
                var attributes = File.GetAttributes(target);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
            }
            // Overwrites the target in one move, after clearing the read-only flag that would
            // otherwise block it.
            File.Move(tempPath, target, true);
        }
        catch
        {
            // Any failure removes the temporary file and rethrows the original error to ApplyAll.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>
    /// Decompresses a whole pack entry into memory. The copy is capped by TaiCoGioiHan.GioiHan
    /// using the expected size and a 256 MiB value, and the bytes are returned only if their hash
    /// and any positive size match.
    /// </summary>
    public static byte[] GiaiNen(string gz, MucTai m)
    {
        using var input = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress);
        using var buffer = new MemoryStream();
        // Runs synchronously without cancellation, because WritePacks calls this from a plain
        // loop.
        TaiCoGioiHan.Chep(input, buffer, TaiCoGioiHan.GioiHan(m.KichThuoc, TaiCoGioiHan.DongCoToiDa), CancellationToken.None).GetAwaiter().GetResult();
        var data = buffer.ToArray();
        if (!string.Equals(Hex(SHA256.HashData(data)), m.Sha256, StringComparison.OrdinalIgnoreCase) || m.KichThuoc > 0 && data.Length != m.KichThuoc)
            throw new InvalidDataException(NgonNgu.Translate(Strings.eI()));
        return data;
    }

    /// <summary>
    /// Checks a stored gzip by decompressing it into Stream.Null; corrupt or unreadable data
    /// returns false instead of throwing.
    /// </summary>
    public static bool KiemGz(string gz, MucTai m)
    {
        try
        {
            string hash;
            long length;
            using (var input = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
            {
                CopyHashed(input, Stream.Null, out hash, out length, m.KichThuoc);
            }
            // A KichThuoc of zero or less skips the size check, just as in ExtractTo.
            return string.Equals(hash, m.Sha256, StringComparison.OrdinalIgnoreCase) && (m.KichThuoc <= 0 || length == m.KichThuoc);
        }
        catch (Exception e) when (e is InvalidDataException || e is IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The item's hash-named gzip in the download folder: kept when KiemGz accepts it, else fetched
    /// from m.Tai beside the manifest into a temporary file that replaces it once it checks out.
    /// dem adds the bytes to the progress; only those read from the network count as fetched.
    /// </summary>
    private async Task<string> DownloadGzAsync(MucTai m, CancellationToken huy, bool dem)
    {
        var gz = Path.Combine(game.ThuMucTai, m.Sha256.ToLowerInvariant() + Strings.LG());
        if (File.Exists(gz) && KiemGz(gz, m)) return gz;
        Directory.CreateDirectory(game.ThuMucTai);
        var tam = gz + ".tam";
        await Downloader.DownloadAsync(http, KenhVa.Noi(manifestUri, m.Tai), tam, GetPackedSize(m), connectionGate, Downloader.MaxSegments, SoLanThu, 1000,
            TaiCoGioiHan.GioiHan(GetPackedSize(m), TaiCoGioiHan.TepGameToiDa), n => { if (dem) Interlocked.Add(ref doneBytes, n); }, huy,
            onMang: n => Interlocked.Add(ref downloadedBytes, n)).ConfigureAwait(false);
        if (!KiemGz(tam, m)) { File.Delete(tam); throw new InvalidDataException(m.Ten); }
        if (File.Exists(gz)) File.Delete(gz);
        File.Move(tam, gz);
        return gz;
    }

    /// <summary>
    /// Copies in 64 KB blocks while hashing. The limit is TaiCoGioiHan.GioiHan of the expected size
    /// and 8 GiB, and a block that would go past it throws before it is written.
    /// </summary>
    private static void CopyHashed(Stream input, Stream output, out string hash, out long length, long expectedSize)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        length = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (read > TaiCoGioiHan.GioiHan(expectedSize, TaiCoGioiHan.TepGameToiDa) - length)
                throw new InvalidDataException(NgonNgu.Translate(Strings.ei()));
            sha.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
            length += read;
        }
        hash = Hex(sha.GetHashAndReset());
    }

    /// <summary>
    /// Falls back to the unpacked size, at least 1, when no compressed size is given; used for
    /// download totals and space checks.
    /// </summary>
    private static long GetPackedSize(MucTai item) => item.KichThuocNen <= 0 ? Math.Max(1L, item.KichThuoc) : item.KichThuocNen;

    /// <summary>
    /// Requires the needed bytes plus a 64 MiB margin on the drive holding the game root. A drive
    /// that is not ready skips the check, and an ArgumentException from DriveInfo is ignored.
    /// </summary>
    private void CheckFreeSpace(long needed)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(game.Goc)!);
            if (drive.IsReady && drive.AvailableFreeSpace < needed + 64L * 1024 * 1024)
                throw new IOException(NgonNgu.Translate(Strings.eJ(), new object[] { drive.Name, KichChu(drive.AvailableFreeSpace), KichChu(needed + 64L * 1024 * 1024) }));
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Switches every progress counter to a new phase; totals are exchanged atomically because the
    /// timer may read them at the same moment.
    /// </summary>
    private void BeginPhase(string task, long total, int count, bool isDownload = false)
    {
        currentTask = task; isDownloadPhase = isDownload; currentItem = null; Interlocked.Exchange(ref totalBytes, total); Interlocked.Exchange(ref doneBytes, 0); totalItems = count; doneItems = 0;
        // Speed samples are cleared so that the previous phase's rate does not leak into this one.
        lock (speedSamples) speedSamples.Clear();
        ReportProgress();
    }

    /// <summary>Gửi một nhịp tiến độ, tốc độ tính trên khoảng bốn giây gần nhất.</summary>
    private void ReportProgress()
    {
        // Reading the event into a local keeps a handler removed on another thread from causing a
        // null call.
        var handler = TienDo;
        if (handler == null) return;

        var done = Interlocked.Read(ref doneBytes);
        var speed = 0d;
        lock (speedSamples)
        {
            var now = DateTime.UtcNow;
            // The window drops samples older than four seconds but always keeps two. Example: 10
            // MB done at t=0 and 30 MB at t=4 gives 5 MB/s; a window shorter than 0.2 s reports 0.
            speedSamples.Enqueue(new(now, done));
            while (speedSamples.Count > 2 && (now - speedSamples.Peek().Key).TotalSeconds > 4) speedSamples.Dequeue();
            var oldest = speedSamples.Peek();
            var elapsed = (now - oldest.Key).TotalSeconds;
            if (elapsed > 0.2) speed = Math.Max(0, (done - oldest.Value) / elapsed);
        }
        handler(new TienDo { Viec = currentTask, Muc = currentItem, TongByte = Interlocked.Read(ref totalBytes), DaByte = done, TongMuc = totalItems, XongMuc = doneItems, TocDo = speed, LaTai = isDownloadPhase });
    }

    /// <summary>
    /// Lowercase hex, the form used for download file names and hash comparisons.
    /// </summary>
    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Formats a byte count in binary units with the current culture, for example 1536 as 1.5 KB
    /// and 3221225472 as 3.00 GB.
    /// </summary>
    public static string KichChu(double b) => b switch
    {
        < 1024 => b.ToString("0") + " B",
        < 1048576 => (b / 1024).ToString("0.0") + " KB",
        < 1073741824 => (b / 1048576).ToString("0.0") + " MB",
        _ => (b / 1073741824).ToString("0.00") + " GB",
    };

    /// <summary>Phiên bản mặc định và khoá của từng tệp trong một bảng chỉ mục.</summary>
    internal sealed class ManifestIndex { public int Version = 1; public readonly Dictionary<string, KeyValuePair<int, byte[]>> Entries = new(StringComparer.OrdinalIgnoreCase); }
    /// <summary>Một tệp trên đĩa cần đổi từ khoá cũ sang khoá mới.</summary>
    private sealed class PatchItem { public MucTai Item = null!; public string SourcePath = null!, TargetPath = null!; public KeyValuePair<int, byte[]> OldChunk; public KeyValuePair<int, byte[]> NewChunk; }

    /// <summary>Đọc bảng chỉ mục: dòng phiên bản mặc định và các dòng tên|khoá|phiên bản.</summary>
    internal static ManifestIndex ParseIndex(IEnumerable<string> lines)
    {
        // Rows are collected first and parsed after every line has been read, so the
        // default-version line affects rows above it as well.
        var index = new ManifestIndex();
        var rows = new List<string[]>();
        foreach (var line in lines ?? Enumerable.Empty<string>())
        {
            var text = (line ?? "").Trim();
            // After the prefix, the first eight characters are skipped; only a positive integer
            // there replaces the default version of 1.
            if (text.StartsWith(Strings.eN(), StringComparison.Ordinal) && int.TryParse(text[8..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) && version > 0) index.Version = version;
            else if (text.StartsWith(Strings.en(), StringComparison.Ordinal)) rows.Add(text[4..].Split('|'));
        }
        // A row needs a non-blank name and exactly 32 hex characters, which give 16 bytes; other
        // rows are skipped.
        foreach (var row in rows) if (row.Length >= 2 && row[0].Trim().Length > 0 && row[1].Trim().Length == 32)
        {
            byte[] key; try { key = Convert.FromHexString(row[1].Trim()); } catch (FormatException) { continue; }
            var rowVersion = index.Version;
            // A missing third field uses the default version. A third field that fails to parse or
            // is below 1 drops the row, and a later row with the same name overwrites an earlier
            // one.
            if (row.Length <= 2 || int.TryParse(row[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rowVersion) && rowVersion >= 1)
                index.Entries[row[0].Trim()] = new(rowVersion, key);
        }
        return index;
    }

    /// <summary>
    /// Những tệp trên đĩa đúng cỡ mà khoá đã đổi giữa chỉ mục cục bộ và chỉ mục mới thì
    /// được mã hoá lại tại chỗ thay vì tải lại cả tệp.
    /// </summary>
    private async Task RepairChangedFilesAsync(List<MucTai> items, CancellationToken cancel)
    {
        // Re-encryption needs both the key provider and a mismatched, valid self-update item,
        // since that item's download provides the new index, as well as a local index file on
        // disk.
        if (XinKhoa == null) return;
        var selfItem = items.FirstOrDefault(IsSelfUpdateItem);
        var localIndexPath = Path.Combine(game.Element, Strings.H());
        if (selfItem == null || KiemHopLe(selfItem) != null || !File.Exists(localIndexPath)) return;

        ManifestIndex localIndex, remoteIndex;
        try
        {
            localIndex = ParseIndex(File.ReadAllLines(localIndexPath));
            Directory.CreateDirectory(game.ThuMucTai);
            string gzPath;
            // The semaphore exists only for this one download and is disposed straight after it.
            using (connectionGate = new SemaphoreSlim(Math.Max(1, SoKetNoi)))
            {
                gzPath = await DownloadGzAsync(selfItem, cancel, true).ConfigureAwait(false);
            }
            using (var reader = new StreamReader(new GZipStream(new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress)))
            {
                // The new index is read straight from the downloaded gzip; any failure in this
                // block cancels the whole repair without an error.
                remoteIndex = ParseIndex(reader.ReadToEnd().Split('\n'));
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { return; }

        var patches = new List<PatchItem>();
        foreach (var item in items.Where(m => !m.LaPck && m.DuongDan != null && !IsSelfUpdateItem(m) && KiemHopLe(m) == null))
        {
            var name = Path.GetFileName(item.DuongDan.Replace('\\', '/'));
            // Files are matched by file name alone and must appear in both indexes.
            if (!localIndex.Entries.TryGetValue(name, out var oldChunk) || !remoteIndex.Entries.TryGetValue(name, out var newChunk)) continue;
            // An entry with the same version and identical 16-byte value is skipped, since it
            // needs no re-encryption.
            if (oldChunk.Key == newChunk.Key && oldChunk.Value.AsSpan().SequenceEqual(newChunk.Value)) continue;
            var sourcePath = game.DuongTep(item.DuongDan);
            // Only files that exist at exactly the expected size can be transformed; anything else
            // is downloaded normally.
            if (sourcePath == null || !File.Exists(sourcePath) || new FileInfo(sourcePath).Length != item.KichThuoc) continue;
            var targetPath = Path.Combine(game.ThuMucTai, item.Sha256.ToLowerInvariant() + Strings.LG());
            // A valid gzip already present makes the patch unnecessary.
            if (!File.Exists(targetPath) || !KiemGz(targetPath, item))
                patches.Add(new PatchItem { Item = item, SourcePath = sourcePath, TargetPath = targetPath, OldChunk = oldChunk, NewChunk = newChunk });
        }
        if (patches.Count == 0) return;

        try
        {
            Directory.CreateDirectory(game.ThuMucTai);
            // Patches run one at a time and each temporary file is moved or deleted, so free space
            // is checked only for the largest file.
            CheckFreeSpace(patches.Max(p => p.Item.KichThuoc));
        }
        catch (IOException) { return; }

        BeginPhase(NgonNgu.Translate(Strings.Lg()), patches.Sum(p => Math.Max(1L, p.Item.KichThuoc)), patches.Count, false);
        var keys = new Dictionary<int, byte[]?>();
        try
        {
            using (new System.Threading.Timer(_ => ReportProgress(), null, 250, 250))
            {
                foreach (var patch in patches)
                {
                    cancel.ThrowIfCancellationRequested();
                    currentItem = patch.Item.Ten;
                    try
                    {
                        // Both keys come from the shared per-phase cache; if either is missing the
                        // file is left for download.
                        var oldKey = await GetKeyAsync(patch.OldChunk.Key, keys, cancel).ConfigureAwait(false);
                        var newKey = await GetKeyAsync(patch.NewChunk.Key, keys, cancel).ConfigureAwait(false);
                        if (oldKey != null && newKey != null)
                            await Task.Run(() => ApplyPatch(patch, oldKey, newKey, cancel), cancel).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested) { }
                    Interlocked.Increment(ref doneItems);
                }
            }
        }
        finally
        {
            // All fetched key bytes are wiped once the phase ends, even after an exception.
            foreach (var key in keys.Values) if (key != null) CryptographicOperations.ZeroMemory(key);
        }
        ReportProgress();
    }

    /// <summary>Lấy khoá theo số phiên bản, có nhớ đệm; khoá không đủ 32 byte coi như không có.</summary>
    private async Task<byte[]?> GetKeyAsync(int chunkId, Dictionary<int, byte[]?> cache, CancellationToken cancel)
    {
        // Cached nulls are returned too, so a version with no key is never requested twice.
        if (cache.TryGetValue(chunkId, out var key)) return key;
        try { key = await XinKhoa!(chunkId, cancel).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { key = null; }
        // Any key that is not exactly 32 bytes is stored and returned as null.
        if (key != null && key.Length != 32) key = null;
        cache[chunkId] = key;
        return key;
    }

    /// <summary>
    /// Mã hoá lại tệp trên đĩa từ khoá cũ sang khoá mới, ghi ra gz tạm; đúng SHA-256 và cỡ thì mới đưa vào thư mục tải.
    /// </summary>
    private void ApplyPatch(PatchItem patch, byte[] oldKey, byte[] newKey, CancellationToken cancel)
    {
        // Output goes to a temporary gzip beside the target, and the target name appears only
        // after the checks pass.
        var tempPath = patch.TargetPath + ".tam";
        var data = new byte[1024 * 1024];
        var keystream = new byte[1024 * 1024];
        var valid = false;
        try
        {
            using (var input = new FileStream(patch.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using (var output = new GZipStream(new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None), CompressionLevel.NoCompression))
                {
                    long offset = 0;
                    int read;
                    while ((read = input.Read(data, 0, data.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // The keystream buffer is zeroed, then passed through the old and new key
                        // transforms at the same file offset; XORing the result into the data
                        // turns content under the old key into content under the new key, without
                        // ever holding the plain bytes.
                        Array.Clear(keystream, 0, read);
                        AesCtrCipher.Transform(oldKey, patch.OldChunk.Value, offset, keystream, 0, read);
                        AesCtrCipher.Transform(newKey, patch.NewChunk.Value, offset, keystream, 0, read);
                        for (int i = 0; i < read; i++) data[i] ^= keystream[i];
                        // The hash is taken over the transformed bytes, which must equal the
                        // manifest hash of the new file.
                        sha.AppendData(data, 0, read); output.Write(data, 0, read); offset += read; Interlocked.Add(ref doneBytes, read);
                    }
                    // The output is accepted only when the byte count equals the expected size.
                    valid = offset == patch.Item.KichThuoc;
                }
                // The hex case is ignored because Convert.ToHexString returns uppercase.
                valid = valid && string.Equals(Convert.ToHexString(sha.GetHashAndReset()), patch.Item.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            if (valid) File.Move(tempPath, patch.TargetPath, true);
        }
        finally
        {
            // The keystream buffer is wiped and the leftover temporary file removed whether or not
            // the patch succeeded.
            CryptographicOperations.ZeroMemory(keystream);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Default for GameDangChay; it asks Game.DangChay about this game folder.
    /// </summary>
    private bool DangChayGame() => Game.DangChay(game);
}
