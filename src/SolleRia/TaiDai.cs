/*
 * Downloads one URL into a target file using either one stream or several ranged parts fetched in
 * parallel. DownloadAsync decides whether to split. It uses HoTro to check for range support, then
 * runs one TaiDoan per part. TaiDoan resumes from whatever is already on disk, retries, and
 * enforces size limits. All parts share the ketNoi semaphore and report byte deltas through
 * onByte (the kept part of a resumed file included), and the bytes read from the network through
 * onMang. The finished bytes are joined into a temporary file, checked against the expected size,
 * and only then moved over the target.
 */
using System.Net;
using System.Net.Http.Headers;

namespace SolleRia;

/// <summary>
/// Thrown on HTTP 404; TaiDoan rethrows it instead of retrying, so a missing file fails at once.
/// </summary>
public sealed class KhoMatException(string ten) : IOException(NgonNgu.Translate(Localization.Strings.hR(), new object[] { ten }));

// Tải tệp dung lượng LỚN có TÁCH ĐOẠN.
public static class Downloader
{
    /// <summary>
    /// Default minimum known size before splitting is considered.
    /// </summary>
    public const long NguongChia = 64L * 1024 * 1024;
    /// <summary>
    /// Default target length of each part; it decides how many parts are used, up to soDaiToiDa.
    /// </summary>
    public const long SegmentSize = 24L * 1024 * 1024;
    // Lần thử lỗi mà tệp đã tiến thêm ít nhất ngưỡng này thì đếm lại số lần thử (mặc định 1MB).
    public static long TienDoDatLai = 1L * 1024 * 1024;
    public const int MaxSegments = 6;

    public static async Task DownloadAsync(HttpClient http, Uri u, string tepDich, long kichNen,
        SemaphoreSlim ketNoi, int soDaiToiDa, int soLanThu, int choThuMs, long tranKichThuoc,
        Action<long> onByte, CancellationToken huy,
        long nguongChia = NguongChia, long daiMuc = SegmentSize, Action<long> onMang = null)
    {
        int soDoan = 1;
        // Splitting needs a known size at or above the threshold and more than one allowed part;
        // otherwise the range probe request is skipped entirely.
        bool ho_tro_chia = kichNen >= nguongChia && soDaiToiDa > 1;  // tệp < ngưỡng → 1 luồng
        if (ho_tro_chia)
            ho_tro_chia = await HoTro(http, u, huy).ConfigureAwait(false);
        if (ho_tro_chia)
            soDoan = (int)Math.Min(soDaiToiDa, Math.Max(2L, (kichNen + daiMuc - 1) / daiMuc));

        if (soDoan <= 1)
        {
            // 1 luồng: tải vào tệp tạm rồi đổi TÊN 1 lần -> file đích luôn là bản HOÀN CHỈNH
            await TaiDoan(http, u, tepDich + Localization.Strings.Mg(), 0, -1, soLanThu, choThuMs, tranKichThuoc, onByte, ketNoi, huy, kichNen, onMang).ConfigureAwait(false);
            long kd = new FileInfo(tepDich + Localization.Strings.Mg()).Length;
            // A short temp file is kept, so the next call resumes it instead of starting over.
            if (kichNen > 0 && kd != kichNen)   // sai kích thước → KHÔNG đổi tên; lớn hơn thì xóa tệp tạm
            {
                if (kd > kichNen) XoaTep(tepDich + Localization.Strings.Mg());
                throw new IOException(NgonNgu.Translate(Localization.Strings.MH(), new object[] { Path.GetFileName(tepDich) }));
            }
            File.Move(tepDich + Localization.Strings.Mg(), tepDich, true);
            return;
        }

        // Ceiling division. For example, 10 bytes in 3 parts gives 4 each: ranges 0-3, 4-7 and
        // 8-9, with the last part clamped by kichNen.
        long kich_doan = (kichNen + soDoan - 1) / soDoan;
        var tasks = new Task[soDoan];
        for (int i = 0; i < soDoan; i++)
        {
            long tu = i * kich_doan;
            long den = Math.Min(kichNen, tu + kich_doan) - 1;
            // Each part has its own file, indexed by i. A later call with the same target finds it
            // and resumes from its length.
            string chung = tepDich + Localization.Strings.Mh() + i;
            tasks[i] = TaiDoan(http, u, chung, tu, den, soLanThu, choThuMs, tranKichThuoc, onByte, ketNoi, huy, 0, onMang);
        }
        // If any part fails, its exception surfaces here and the part files stay on disk for a
        // later resume.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // Ghép các đoạn vào file tạm rồi đổi TÊN 1 lần -> file đích luôn là bản HOÀN CHỈNH
        string tepTam = tepDich + Localization.Strings.MI();
        XoaTep(tepTam);
        using (var dich = new FileStream(tepTam, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            // Copying in index order rebuilds the original byte order.
            for (int i = 0; i < soDoan; i++)
            {
                string chung = tepDich + Localization.Strings.Mh() + i;
                using var src = new FileStream(chung, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                await src.CopyToAsync(dich, 1 << 20, huy).ConfigureAwait(false);
            }
        }

        if (new FileInfo(tepTam).Length != kichNen)
        {
            XoaTep(tepTam);
            throw new IOException(NgonNgu.Translate(Localization.Strings.Mi(), new object[] { Path.GetFileName(tepDich) }));
        }

        File.Move(tepTam, tepDich, true);
        // Part files are removed only after the move succeeds.
        for (int i = 0; i < soDoan; i++) XoaTep(tepDich + Localization.Strings.Mh() + i);
    }

    // Máy chủ có phản hồi 206 cho Range đầu tiên không (Range:0-0 → 206)?
    private static async Task<bool> HoTro(HttpClient http, Uri u, CancellationToken huy)
    {
        try
        {
            // Range 0-0 asks for a single byte. Reading only the headers keeps the body from being
            // downloaded.
            using var rq = new HttpRequestMessage(HttpMethod.Get, u);
            rq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(huy);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var phanHoi = await http.SendAsync(rq, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Any failure, including the 15-second timeout, counts as no range support, so the
            // caller falls back to one stream.
            return phanHoi.StatusCode == HttpStatusCode.PartialContent;
        }
        catch (Exception) { return false; }
    }

    // ketNoi: semaphore giới hạn số HTTP GET đồng thời
    // tranKich: giới hạn kích thước khi không biết điểm kết thúc của đoạn
    private static async Task TaiDoan(HttpClient http, Uri u, string dich, long bat, long ket, int soLanThu, int choThuMs, long tranKich,
        Action<long> onByte, SemaphoreSlim ketNoi, CancellationToken huy, long kichKyVong = 0, Action<long> onMang = null)
    {
        // Expected length of this part. For example, bat = 4 and ket = 7 gives 4; with no end and
        // no kichKyVong it is -1 (unknown).
        long kyVong = ket < 0 ? (kichKyVong > 0 ? kichKyVong : -1) : ket - bat + 1;
        // Bytes of this file already reported through onByte, so every report is a delta.
        long kichHienTai = 0;
        long moc = File.Exists(dich) ? new FileInfo(dich).Length : 0;
        // True once the file has grown by at least TienDoDatLai since moc, the baseline length.
        Func<bool> daTien = () => (File.Exists(dich) ? new FileInfo(dich).Length : 0) >= moc + TienDoDatLai;
        // The loop ends only by a return or by an exception that the catch filter does not take.
        for (int lan = 1; ; lan++)
        {
            try
            {
                long co = File.Exists(dich) ? new FileInfo(dich).Length : 0;
                if (kyVong >= 0 && co > kyVong)
                {
                    XoaTep(dich);     // quá kích thước kỳ vọng -> xóa, tải lại sạch
                    co = 0;
                }
                // Already complete: report the bytes not yet counted and return without sending a
                // request.
                if (kyVong >= 0 && co == kyVong) { onByte(co - kichHienTai); return; }
                long viTri = bat + co;

                // Held for the whole body read, not just the request, and released in finally.
                await ketNoi.WaitAsync(huy).ConfigureAwait(false);
                try
                {
                    using var rq = new HttpRequestMessage(HttpMethod.Get, u);
                    if (ket >= 0) rq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(viTri, ket);
                    else if (viTri > 0) rq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(viTri, null);
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(huy);
                    // Reset after every chunk read, so this acts as a 30-second inactivity limit
                    // rather than a total limit.
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    using var phanHoi = await http.SendAsync(rq, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    if (phanHoi.StatusCode == HttpStatusCode.NotFound)
                        throw new KhoMatException(u.AbsolutePath);
                    if (phanHoi.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // Deleting the file makes the retry start at offset zero.
                        XoaTep(dich);   // Range lệch -> tải lại từ đầu
                        throw new IOException(NgonNgu.Translate(Localization.Strings.MJ()));
                    }
                    phanHoi.EnsureSuccessStatusCode();
                    // Resume đoạn đã có: chỉ khi server trả 206.
                    bool tiep_tuc = viTri > bat && phanHoi.StatusCode == HttpStatusCode.PartialContent;
                    // Máy chủ gửi cả tệp (200) cho đoạn có Range: KHÔNG append nhầm vào đoạn cũ - throw để thử lại
                    if (phanHoi.StatusCode == HttpStatusCode.OK && (bat != 0 || ket >= 0))
                        throw new IOException(NgonNgu.Translate(Localization.Strings.Mj()));
                    // Any response that is not a resume rewrites the file from zero.
                    if (!tiep_tuc) co = 0;

                    // If the file restarts, this delta is negative and takes back bytes reported
                    // earlier. For example, with 3 MiB counted and co now 0, it reports -3 MiB.
                    onByte(co - kichHienTai);
                    kichHienTai = co;

                    using var fs = new FileStream(dich, tiep_tuc ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 64 * 1024);
                    using var luong = await phanHoi.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                    var dem = new byte[64 * 1024]; int doc;
                    while ((doc = await luong.ReadAsync(dem, 0, dem.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        // In Append mode the position starts at the existing end, so this checks
                        // the whole file length. For example, kyVong = 4, position 3 and 2 bytes
                        // read gives 5 > 4, which throws.
                        if (kyVong >= 0 && fs.Position + doc > kyVong)
                            throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.MK()));
                        if (kyVong < 0 && fs.Position + doc > tranKich)
                            throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Mk()));
                        await fs.WriteAsync(dem, 0, doc, huy).ConfigureAwait(false);
                        onByte(doc);
                        onMang?.Invoke(doc);
                        kichHienTai += doc;
                        cts.CancelAfter(TimeSpan.FromSeconds(30));
                    }
                }
                finally { ketNoi.Release(); }

                // With an unknown length, the end of the stream means the download is finished.
                if (kyVong < 0) return;
                long thuc = new FileInfo(dich).Length;
                if (thuc >= kyVong) return;
                // Leaves the short file in place, so the retry requests only the missing bytes.
                throw new IOException(NgonNgu.Translate(Localization.Strings.ML(), new object[] { thuc, kyVong }));   // thiếu → retry phần thiếu
            }
            catch (KhoMatException) { throw; }
            catch (Exception ex) when ((ex is not OperationCanceledException || !huy.IsCancellationRequested) && (lan < soLanThu || daTien()))
            {
                // Lỗi mạng: thử lại; tệp đã tiến đủ xa thì đếm lại số lần thử
                if (daTien())
                {
                    // Setting lan to 0 makes the loop's increment start the count again at 1.
                    moc = new FileInfo(dich).Length;
                    lan = 0;
                }
                // Linear backoff. For example, choThuMs = 500 on attempt 3 waits 1500 ms.
                await Task.Delay(choThuMs * Math.Max(1, lan), huy).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Ignores a missing file and swallows any delete error.
    /// </summary>
    private static void XoaTep(string duongDan)
    {
        try
        {
            if (File.Exists(duongDan))
                File.Delete(duongDan);
        }
        catch (Exception) { }
    }
}
