/*
 * Keeps a line-delimited event feed from the server open and turns it into typed notices. Mo sends
 * a GET and returns the body stream only if the status succeeds and the content type is
 * application/x-ndjson. Doc reads that stream line by line, with a fresh timeout for each line,
 * and passes each line to a BoGhep. BoGhep collects name and data lines and emits a TinSuKien when
 * a blank line arrives. Nghe wraps the supplied opener and Doc in a loop that reports connect and
 * disconnect and waits a random delay before reconnecting, until cancelled. DocTin turns an
 * event's joined data into a typed object, and any unreadable body becomes null.
 */
using System.Buffers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>
/// Một sự kiện có tên từ máy chủ: tên (Loai) và dữ liệu đã ghép (DuLieu).
/// </summary>
public sealed class TinSuKien
{
    /// <summary>
    /// BoGhep uses this same localized value when an event has no name line or an empty one, so the
    /// two cases look the same to handlers.
    /// </summary>
    public string Loai = Localization.Strings.hQ();
    /// <summary>
    /// Holds the event's data lines joined with '\n'; it starts empty and is never null.
    /// </summary>
    public string DuLieu = "";
}

/// <summary>
/// Tin trạng thái máy chủ.
/// </summary>
public sealed class TinTrangThai
{
    /// <summary>
    /// The wire keys come from these attributes, so renaming a property does not change the JSON
    /// format; all other parse settings come from KenhVa.JsonOptions.
    /// </summary>
    [JsonPropertyName("so")]
    public long So { get; set; }

    [JsonPropertyName("may_chu")]
    public string? MayChu { get; set; }

    [JsonPropertyName("thong_bao")]
    public string? ThongBao { get; set; }

    [JsonPropertyName("thong_bao_nn")]
    public Dictionary<string, string>? ThongBaoNn { get; set; }
}

/// <summary>
/// Tin báo có bản mới.
/// </summary>
public sealed class TinBanMoi
{
    [JsonPropertyName("so_ky")]
    public long SoKy { get; set; }

    [JsonPropertyName("phien_ban")]
    public int PhienBan { get; set; }

    [JsonPropertyName("bat_buoc")]
    public bool BatBuoc { get; set; }
}

/// <summary>
/// Nhận luồng sự kiện NDJSON từ máy chủ và ghép các dòng name/data thành tin.
/// </summary>
public static class SuKienMayChu
{
    /// <summary>
    /// If no line arrives within this time, Doc throws TimeoutException, so a silent connection is
    /// dropped and Nghe reconnects.
    /// </summary>
    public const int ChoDongToiDaMs = 45_000;
    /// <summary>
    /// 64 &lt;&lt; 10 is 65,536 characters; it caps both a single line in Doc and the joined data
    /// of one event in BoGhep.
    /// </summary>
    public const int TinToiDa = 64 << 10;

    /// <summary>
    /// Nhịp nối lại ngẫu nhiên; không truyền Random thì dùng Random.Shared.
    /// </summary>
    public static int ChoNoiLaiMs(Random? r) => (r ?? Random.Shared).Next(GianItNhatMs, GianNhieuNhatMs + 1);

    /// <summary>
    /// Giải thân JSON của một tin; null nếu không có thân hoặc không giải được.
    /// </summary>
    public static T? DocTin<T>(TinSuKien? t) where T : class
    {
        // A null event or blank data returns null without calling the serializer.
        if (t is null || string.IsNullOrWhiteSpace(t.DuLieu)) return null;
        // Malformed JSON and type mismatches surface as JsonException and become null; a body of
        // literal null also yields null.
        try { return JsonSerializer.Deserialize<T>(t.DuLieu, KenhVa.JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Mở luồng NDJSON của máy chủ: chỉ trả luồng khi mã thành công và kiểu nội dung
    /// application/x-ndjson, ngoài ra bỏ đi và ném lỗi. Phần thân được đọc dần.
    /// </summary>
    public static async Task<Stream> Mo(HttpClient http, Uri u, CancellationToken huy)
    {
        var yeuCau = new HttpRequestMessage(HttpMethod.Get, u);
        yeuCau.Headers.Accept.ParseAdd("application/x-ndjson");
        yeuCau.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        HttpResponseMessage dap;
        // The linked source puts a 15 s cap on waiting for the response headers only; it is
        // disposed before the body is read, so the long-lived stream is bounded only by huy and
        // Doc's per-line timeout.
        using (var hoChoHet = CancellationTokenSource.CreateLinkedTokenSource(huy))
        {
            hoChoHet.CancelAfter(15_000);  // chỉ giới hạn thời gian chờ phần đầu đáp
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // consumed as it streams in instead of being buffered whole.
            dap = await http.SendAsync(yeuCau, HttpCompletionOption.ResponseHeadersRead, hoChoHet.Token).ConfigureAwait(false);
        }
        // A missing Content-Type gives an empty string, which fails the check; MediaType excludes
        // parameters such as charset, and the comparison ignores case.
        var kieu = dap.Content.Headers.ContentType?.MediaType ?? "";
        if (!dap.IsSuccessStatusCode || !string.Equals(kieu, "application/x-ndjson", StringComparison.OrdinalIgnoreCase))
        {
            int ma = (int)dap.StatusCode;
            // On rejection, both the response and the request are disposed before throwing; the
            // message carries the status code and the content type, or a localized fallback when
            // the type is empty.
            dap.Dispose();
            yeuCau.Dispose();
            throw new HttpRequestException($"{Localization.Strings.ME()}{ma}{Localization.Strings.BP()}{(kieu.Length > 0 ? kieu : Localization.Strings.Me())}{Localization.Strings.n()}");
        }
        // The caller owns the returned stream; Nghe disposes it through its using declaration.
        return await dap.Content.ReadAsStreamAsync(huy).ConfigureAwait(false);
    }

    /// <summary>
    /// Đọc từng dòng của luồng sự kiện tới khi hết luồng, chuyển mỗi tin trọn vẹn cho nhan.
    /// Mỗi dòng phải tới trong choDongMs, không thì ném TimeoutException.
    /// </summary>
    public static async Task Doc(Stream s, Action<TinSuKien> nhan, CancellationToken huy, int choDongMs = ChoDongToiDaMs)
    {
        // A new BoGhep per call ensures a half-built event from an earlier connection is never
        // carried over.
        var boGhep = new BoGhep();
        // The reader decodes UTF-8 without a byte-order mark; leaveOpen keeps the stream alive so
        // its owner decides when to dispose it.
        using var doc = new StreamReader(s, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        while (true)
        {
            // A new linked source for each line restarts the timer: with 45000 ms, a line arriving
            // after 44 s gives the next line another full 45 s.
            using var hoCho = CancellationTokenSource.CreateLinkedTokenSource(huy);
            hoCho.CancelAfter(choDongMs);
            string? dong;
            // Only a cancellation caused by the timer becomes TimeoutException; cancellation by
            // the caller propagates unchanged. The message shows choDongMs divided by
            // GianItNhatMs, so 45000 becomes 45.
            try { dong = await doc.ReadLineAsync(hoCho.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!huy.IsCancellationRequested)
            { throw new TimeoutException($"{Localization.Strings.MC()}{choDongMs / GianItNhatMs}{Localization.Strings.Mc()}"); }
            if (dong is null) break;                     // luồng đã đóng
            // Length is counted in characters and checked before the line reaches BoGhep.
            if (dong.Length > TinToiDa) throw new InvalidDataException(Localization.Strings.MD());
            var t = boGhep.Nap(dong);
            // The handler runs inline on the reading loop, so an exception from nhan ends Doc.
            if (t != null) nhan(t);
        }
    }

    /// <summary>
    /// Nghe liên tục: mở luồng, báo noi(true) khi đã nối và noi(false) khi đứt,
    /// rồi chờ một nhịp ngẫu nhiên và nối lại cho tới khi bị huỷ.
    /// </summary>
    public static async Task Nghe(Func<CancellationToken, Task<Stream>> moLuong, Action<TinSuKien> nhan, Action<bool>? noi, CancellationToken huy, Random? r = null, Func<int, CancellationToken, Task>? cho = null, int choDongMs = ChoDongToiDaMs)
    {
        while (!huy.IsCancellationRequested)
        {
            // daNoi ensures noi(false) is only reported after a matching noi(true), not when
            // opening fails.
            bool daNoi = false;
            try
            {
                // The using declaration disposes the stream however Doc ends.
                using var luong = await moLuong(huy).ConfigureAwait(false);
                daNoi = true;
                noi?.Invoke(true);
                // Any failure, including a timeout, an oversized line, an HTTP rejection or a
                // handler exception, is swallowed and leads to a reconnect; only cancellation by
                // the caller stops the loop.
                await Doc(luong, nhan, huy, choDongMs).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (huy.IsCancellationRequested) { }
            catch (Exception) { }
            if (daNoi) noi?.Invoke(false);
            if (huy.IsCancellationRequested) break;
            // The cho parameter can replace the real delay, for example to avoid waiting; it
            // defaults to Task.Delay.
            Func<int, CancellationToken, Task> doi = cho ?? Task.Delay;
            // The wait is 1000 to 30000 ms inclusive, because Next's upper bound is exclusive;
            // cancellation during the wait ends the loop.
            try { await doi(ChoNoiLaiMs(r), huy).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public const int GianItNhatMs = 1_000, GianNhieuNhatMs = 30_000;

    /// <summary>
    /// Ghép các dòng name/data thành tin; dòng trống kết thúc một tin.
    /// </summary>
    public sealed class BoGhep
    {
        /// <summary>
        /// State carried across Nap calls: _data stays null until a data line arrives, so an event
        /// with only a name line produces nothing.
        /// </summary>
        private string? _loai; private StringBuilder? _data;

        /// <summary>
        /// Nạp một dòng: trả về tin khi gặp dòng trống kết tin có dữ liệu, ngoài ra null.
        /// </summary>
        public TinSuKien? Nap(string? dong)
        {
            if (dong is null) return null;
            // A blank line ends the event; one is emitted only if at least one data line was seen,
            // and the state is reset either way.
            if (dong.Length == 0)
            {
                TinSuKien? ra = _data is null
                    ? null : new TinSuKien { Loai = string.IsNullOrEmpty(_loai) ? Localization.Strings.hQ() : _loai!, DuLieu = _data.ToString() };
                _loai = null; _data = null;
                return ra;
            }
            if (dong[0] == ':') return null;             // dòng chú thích
            int c = dong.IndexOf(':');
            // A line without a colon is taken as a field name with an empty value, so a bare
            // "data" line adds an empty line to the data.
            string ten = c < 0 ? dong : dong[..c];
            string noi = c < 0 ? "" : dong[(c + 1)..];
            // Only one leading space is removed: "data:  x" yields " x".
            if (noi.StartsWith(" ", StringComparison.Ordinal)) noi = noi[1..];
            // If several name lines arrive, the last one wins.
            if (ten == "name") { _loai = noi; return null; }
            if (ten == "data")
            {
                // Data lines are joined with '\n': "data: a" then "data: b" gives "a\nb".
                if (_data is null) _data = new StringBuilder();
                else _data.Append('\n');
                // The check runs before appending and counts the separator, so the joined data
                // never exceeds TinToiDa.
                if (_data.Length + noi.Length > TinToiDa) throw new InvalidDataException(Localization.Strings.Mb());
                _data.Append(noi);
            }
            return null;                                  // các trường khác bị bỏ qua
        }
    }
}
