/*
 * Decides whether a request may carry the machine identifier and ticket headers, then attaches
 * them. Initialize stores one immutable AuthEndpoint in a volatile field, and GetCurrent hands it
 * out. Callers pass that snapshot to both ShouldSendHeaders and AddAuthHeadersAsync, so both steps
 * see the same endpoint and token even if Initialize or Clear runs in between. Headers are only
 * attached when a snapshot exists, the method or system flag allows it, GameSession.IsEmptyOrNone passes, and
 * the URI matches the HTTPS endpoint exactly.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolleRia;

namespace Api
{
    /// <summary>
    /// Phiên xác thực API: giữ điểm cuối và mã máy, gắn header mã máy và header phiếu vào các yêu cầu
    /// gửi tới đúng điểm cuối HTTPS đã khai báo.
    /// </summary>
    internal static class AuthSession
    {
        internal const string MayHeaderName = "X-LC-May";
        internal const string DmHeaderName = "X-LC-DM";

        /// <summary>
        /// Null means no session; the object is replaced as a whole and never modified, so a reader
        /// always gets an endpoint and token that belong together.
        /// </summary>
        private static volatile AuthEndpoint _current;
        internal sealed class AuthEndpoint
        {
            internal readonly Uri Endpoint;
            internal readonly string Token;
            internal AuthEndpoint(Uri endpoint, string token) { Endpoint = endpoint; Token = token; }
        }
        internal static AuthEndpoint GetCurrent() => _current;

        /// <summary>Đặt điểm cuối và mã máy cho phiên; khi có điểm cuối thì nạp trước các giá trị header.</summary>
        internal static void Initialize(Uri rut, string vanTayMay)
        {
            _current = rut == null ? null : new AuthEndpoint(rut, vanTayMay);
            // The returned result is discarded; AddAuthHeadersAsync calls SettingsProvider.GetHeadersAsync()
            // again and awaits it there.
            if (rut != null) SettingsProvider.GetHeadersAsync();
        }
        internal static void Clear() => _current = null;

        internal static bool IsSameEndpoint(Uri a, Uri b)
        {
            // Relative URIs and any scheme other than HTTPS never match, so headers never go over
            // plain HTTP, even to the same host.
            if (a == null || b == null || !a.IsAbsoluteUri || !b.IsAbsoluteUri) return false;
            if (a.Scheme != Uri.UriSchemeHttps || b.Scheme != Uri.UriSchemeHttps) return false;
            if (!string.Equals(a.GetLeftPart(UriPartial.Authority), b.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(ChuanHoaDuongDan(a), ChuanHoaDuongDan(b), StringComparison.Ordinal);
        }
        /// <summary>
        /// The root path "/" is kept as it is, while "/api/" becomes "/api"; query strings are not
        /// part of AbsolutePath, so they never affect the match.
        /// </summary>
        private static string ChuanHoaDuongDan(Uri a) { string p = a.AbsolutePath; return p.Length <= 1 ? p : p.TrimEnd('/'); }

        internal static bool ShouldSendHeaders(Uri rut, string httpMethod, bool hethong, string duyetDo, AuthEndpoint snapshot)
        {
            if (snapshot == null) return false;
            // Requests not flagged hethong must use the method returned by
            // Localization.Strings.Fd(), compared without regard to case.
            if (!hethong && !string.Equals(httpMethod, Localization.Strings.Fd(), StringComparison.OrdinalIgnoreCase)) return false;
            if (!GameSession.IsEmptyOrNone(duyetDo)) return false;
            return IsSameEndpoint(rut, snapshot.Endpoint);
        }

        /// <summary>
        /// Ghép các header hợp lệ thành giá trị phiếu. Trả <c>null</c> khi không có header nào hợp lệ.
        /// </summary>
        internal static string JoinValidHeaders(IReadOnlyDictionary<string, string> headers)
        {
            if (headers == null) return null;

            var parts = new List<string>();
            foreach (string h in HeaderNames)
            {
                // Only names in HeaderNames are ever read, and missing or null values are skipped.
                if (!headers.TryGetValue(h, out string v) || v == null) continue;
                // The header named by Localization.Strings.FE() is checked with TuVach and every
                // other header with TuPhieu; a failing value is dropped without discarding the
                // rest.
                if ((h == Localization.Strings.FE() ? TuVach : TuPhieu).IsMatch(v))
                    parts.Add(h + Localization.Strings.Fe() + v);
            }
            // Parts follow the order of HeaderNames, so the same inputs always give the same
            // joined value.
            return parts.Count > 0 ? string.Join(Localization.Strings.FF(), parts) : null;
        }

        internal static readonly string[] HeaderNames =
        {
            Localization.Strings.Ff(), Localization.Strings.FG(), Localization.Strings.Fg(),
            Localization.Strings.FH(), Localization.Strings.Fh(), Localization.Strings.FE()
        };
        private static readonly Regex TuPhieu = new Regex(Localization.Strings.FI(), RegexOptions.CultureInvariant);
        private static readonly Regex TuVach = new Regex(Localization.Strings.Fi(), RegexOptions.CultureInvariant);

        /// <summary>Xóa rồi gắn lại header mã máy và header phiếu ngay trước khi gửi.</summary>
        internal static async Task AddAuthHeadersAsync(HttpRequestMessage req, AuthEndpoint snapshot)
        {
            // Both headers are removed before the null check, so a request resent after Clear goes
            // out without stale values.
            req.Headers.Remove(Localization.Strings.Lo());
            req.Headers.Remove(Localization.Strings.LP());
            if (snapshot == null) return;
            // An invalid token only skips this header; the ticket header below can still be added.
            if (MachineId.IsValidId(snapshot.Token))
                req.Headers.TryAddWithoutValidation(Localization.Strings.Lo(), snapshot.Token);
            var headers = await SettingsProvider.GetHeadersAsync().ConfigureAwait(false);
            var phieu = JoinValidHeaders(headers);
            if (phieu != null)
                req.Headers.TryAddWithoutValidation(Localization.Strings.LP(), phieu);
        }
    }
}
