/*
 * Builds the HTTP client used for release data and reads JSON through it. TaoHttp wraps a
 * HttpClientHandler, whose certificate check is the pinned ChungChiGhim callback, inside a
 * handler that refuses non-HTTPS requests. DocJson bounds every fetch with a linked timeout and
 * sends manifest and DayDu reads to ChuKyPhatHanh. DocManifest walks the mirror list in order, and
 * Noi resolves relative paths only onto the same host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class KenhVa
    {
        public static HttpClient TaoHttp(ChungChiGhim ghim, string khoaPhatHanh = null)
        {
            if (ghim == null) throw new ArgumentNullException(nameof(ghim), NgonNgu.Translate("Weblc.KhongGhim.Loi"));
            // Redirects are off, so a response cannot move the request to another address that
            // bypasses these checks. Cookies are off, so no state carries between requests.
            var http = new HttpClient(new HttpsOnlyHandler(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false,
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = ghim.KiemTra,
            }));
            // The client-wide limit is disabled because each call sets its own deadline in
            // DocJson; the default 100-second limit would otherwise cut across those.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // ChuKyPhatHanh.DangKy is given the client, the pin and the optional release key
            // before the client is returned, so registration always precedes any read.
            ChuKyPhatHanh.DangKy(http, ghim, khoaPhatHanh);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SyraRixSolleRia/" + typeof(KenhVa).Assembly.GetName().Version);
            return http;
        }

        public static Uri DiaChiManifest(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || !Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)) return null;
            if (u.Scheme == Uri.UriSchemeHttp)
                u = new UriBuilder(u) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
            return u.Scheme == Uri.UriSchemeHttps ? u : null;
        }

        /// <summary>
        /// Property names match case-insensitively, numbers written as strings are accepted (for
        /// example "phien_ban": "12" reads as 12), and comments and trailing commas are tolerated.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>Từ chối mọi yêu cầu không phải HTTPS.</summary>
        private sealed class HttpsOnlyHandler : DelegatingHandler
        {
            public HttpsOnlyHandler(HttpMessageHandler inner) : base(inner) {}
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken huy)
            {
                // Every outgoing request is checked, including absolute URIs built outside these
                // helpers. A null URI is reported as "?".
                if (req.RequestUri == null || req.RequestUri.Scheme != Uri.UriSchemeHttps)
                    throw new HttpRequestException(NgonNgu.Translate("Weblc.KenhHttps.Loi", req.RequestUri == null ? "?" : req.RequestUri.Scheme));
                return base.SendAsync(req, huy);
            }
        }

        /// <summary>Tải JSON co giới hạn thời gian và kích thước.</summary>
        public static async Task<T> DocJson<T>(HttpClient http, Uri diaChi, CancellationToken huy, int voChiTuGiay = 30)
        {
            // Either the caller's token or the timeout ends the fetch; the linked source is
            // disposed when the method exits.
            using (var hoan = CancellationTokenSource.CreateLinkedTokenSource(huy))
            {
                hoan.CancelAfter(TimeSpan.FromSeconds(voChiTuGiay));
                // ReleaseManifest and DayDu bypass plain deserialization. Every other T is
                // downloaded through TaiCoGioiHan with a cap of 16,777,216 bytes and then
                // deserialized with JsonOptions.
                if (typeof(T) == typeof(ReleaseManifest))
                    return (T)(object)await ChuKyPhatHanh.Doc(http, diaChi, hoan.Token).ConfigureAwait(false);
                if (typeof(T) == typeof(DayDu))
                    return (T)(object)await ChuKyPhatHanh.DocBoCai(http, diaChi, hoan.Token).ConfigureAwait(false);
                var bytes = await TaiCoGioiHan.Tai(http, diaChi, TaiCoGioiHan.JsonToiDa, hoan.Token).ConfigureAwait(false);
                return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
            }
        }

        /// <summary>
        /// Thử lần lượt từng địa chỉ manifest; lỗi thì báo và chuyển sang địa chỉ kế, hết địa chỉ thì ném lỗi.
        /// </summary>
        public static async Task<KeyValuePair<Uri, ReleaseManifest>> DocManifest(HttpClient http, IList<Uri> cacDiaChi,
                                                                      Action<Uri, Exception, Uri> baoLoi, CancellationToken huy)
        {
            // A null or empty list throws before any request is sent.
            if (cacDiaChi == null || cacDiaChi.Count == 0) throw new InvalidDataException(NgonNgu.Translate("Weblc.KenhTrong.Loi"));
            // The loop has no exit test. It ends only by returning a result or by rethrowing after
            // the last address.
            for (int i = 0; ; i++)
            {
                var diaChi = cacDiaChi[i];
                try
                {
                    // Each mirror gets 15 seconds instead of DocJson's default of 30.
                    var bv = await DocJson<ReleaseManifest>(http, cacDiaChi[i], huy, 15).ConfigureAwait(false);
                    return new KeyValuePair<Uri, ReleaseManifest>(diaChi, bv);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !huy.IsCancellationRequested)
                {
                    // The filter lets every failure through except a cancellation from the
                    // caller's own token, so a 15-second timeout counts as a mirror failure.
                    // Caller cancellation propagates at once, without calling baoLoi.
                    var ke = i + 1 < cacDiaChi.Count ? cacDiaChi[i + 1] : null;
                    // baoLoi receives the failed address, the error, and the next address, or null
                    // when none is left. The rethrow keeps the original exception.
                    baoLoi?.Invoke(cacDiaChi[i], ex, ke);
                    if (ke == null) throw;
                }
            }
        }

        /// <summary>Nối đường tương đối vào đường đã tin, từ chối ngoài gốc.</summary>
        public static Uri Noi(Uri goc, string duong)
        {
            if (goc == null || string.IsNullOrWhiteSpace(duong)) return null;
            if (!Uri.TryCreate(goc, duong.Trim(), out var thu)) return null;
            if (thu.Scheme != Uri.UriSchemeHttps) return null;
            return string.Equals(thu.Host, goc.Host, StringComparison.OrdinalIgnoreCase) ? thu : null;
        }
    }
}
