/*
 * The web window's channel: it answers the requests WebNhung intercepts by sending them through a
 * client pinned to the skin's certificates (KenhVa.TaoHttp), to the allowed host only. A trusted
 * request carries the session (AuthSession) headers and the gate's (GameSession) signature; an
 * untrusted one goes without them. WindowHandle carries the web window's handle to a gate;
 * TrangThongBao styles a page in the skin's web colours.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Api;

namespace SolleRia;

internal sealed class KenhWebGhim : IDisposable
{
    internal sealed class TraLoi { public byte[] Than; public int StatusCode; public string ReasonPhrase, TieuDe, FileName; }
    readonly HttpClient http;
    readonly string may;
    public AuthSession.AuthEndpoint Session;
    public GameSession Checker;

    public KenhWebGhim(ChungChiGhim ghim, string may) { http = KenhVa.TaoHttp(ghim); this.may = may; }

    public async Task<TraLoi> Send(Uri u, string method, List<KeyValuePair<string, string>> headers, Stream body, CancellationToken huy, bool trusted, bool top)
    {
        if (!Game.ChoPhepWeb(u, may)) throw new InvalidDataException(u.Host);
        var rq = new HttpRequestMessage(new HttpMethod(method), u);
        if (body != null && method != HttpMethod.Get.Method) rq.Content = new StreamContent(body);
        foreach (var h in headers)
            if (trusted || !h.Key.StartsWith("Authorization", StringComparison.OrdinalIgnoreCase))
                if (!rq.Headers.TryAddWithoutValidation(h.Key, h.Value)) rq.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
        // A trusted request gets the session headers (a top-level one whatever its method) and,
        // inside the gate's origin, waits its turn and is signed; an untrusted one gets neither.
        if (trusted && AuthSession.ShouldSendHeaders(u, method, top, headers.FirstOrDefault(h => h.Key.Equals("Sec-Fetch-Site", StringComparison.OrdinalIgnoreCase)).Value, Session))
            await AuthSession.AddAuthHeadersAsync(rq, Session);
        if (trusted && Checker != null && Checker.IsAllowedOrigin(u))
        {
            await Checker.ThrottleAsync(u, huy);
            await Checker.SignRequestAsync(rq, huy);
        }
        using var rs = await http.SendAsync(rq, huy);
        var tieuDe = string.Join("\r\n", rs.Headers.Concat(rs.Content.Headers).Select(h => h.Key + ": " + string.Join(",", h.Value)));
        return new TraLoi { Than = await rs.Content.ReadAsByteArrayAsync(), StatusCode = (int)rs.StatusCode, ReasonPhrase = rs.ReasonPhrase, TieuDe = tieuDe, FileName = rs.Content.Headers.ContentDisposition?.FileName };
    }

    public void Dispose() => http.Dispose();
}

internal sealed class WindowHandle : IWin32Window, IDisposable
{
    public IntPtr Handle { get; }
    public readonly bool Chinh;
    public WindowHandle(IntPtr handle, bool chinh) { Handle = handle; Chinh = chinh; }
    public void Dispose() { }
}

internal static class TrangThongBao
{
    /// <summary>The page style from the skin's web box: back, text and link colours; nhung (embedded) also drops the page margin.</summary>
    internal static string CssTrang(GoiGiaoDien g, bool nhung)
    {
        var w = g.Web ?? new WebGd();
        return "html,body{background:" + Css(g.Mau(w.FallbackBackColor, null)) + ";color:" + Css(g.Mau(w.FallbackTextColor, null)) + (nhung ? ";margin:0" : "") + "}a{color:" + Css(g.Mau(w.MauLienKet, null)) + "}";
    }
    static string Css(Color c) => "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
}
