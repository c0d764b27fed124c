/*
 * Wraps a game's gift HTTPS API around one HttpClient built in the constructor, and holds the
 * session token only in the Phien property. Each public call builds a dictionary body and goes
 * through Send. Send refuses session-bound calls when no token is held, and it clears the token on
 * a 401 or on the error code it treats like one. Send in turn calls the static GoiApi transport,
 * which sends JSON, applies a 30-second limit and turns transport failures, unparsable bodies and
 * rejected replies into LoiApi. DangNhap must succeed before the session calls work, and DangXuat
 * or a rejected token returns the client to the signed-out state.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Api;

namespace SolleRia;

// Client API quà tặng: đăng nhập/phiên/nhân vật/đổi quà (không giao diện). Phiên chỉ giữ trong bộ nhớ.

public sealed class QuaTang : IDisposable
{
    readonly HttpClient http;
    /// <summary>
    /// Scheme, host and path of the configured API with query and fragment removed; every request
    /// URL is this plus a fixed segment plus the endpoint path.
    /// </summary>
    readonly string goc;
    /// <summary>
    /// Set by DangNhap or CopySessionFrom, and cleared by DangXuat or by Send when the server
    /// rejects the session; it is sent as the Authorization credential.
    /// </summary>
    public string? Phien { get; private set; }
    public string? TaiKhoan { get; private set; }
    public bool DaDangNhap => Phien is not null;

    public QuaTang(string api, ChungChiGhim ghim)
    {
        // Only an absolute https URL is accepted, so a relative, blank or http address fails here
        // before any HttpClient is created.
        if (string.IsNullOrWhiteSpace(api) || !Uri.TryCreate(api, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps) throw new ArgumentException(NgonNgu.Translate(Localization.Strings.Hy()));
        if (ghim is null) throw new ArgumentException(NgonNgu.Translate(Localization.Strings.HZ()));
        goc = u.GetLeftPart(UriPartial.Path);
        http = KenhVa.TaoHttp(ghim);
    }

    public async Task DangNhap(string taiKhoan, string matKhau, CancellationToken huy = default)
    {
        // dungPhien is false, so no Authorization header is sent and no existing session is
        // required.
        JsonElement v = await Send(HttpMethod.Post, Localization.Strings.lo(), new Dictionary<string, object?>
        {
            [Localization.Strings.lP()] = taiKhoan,
            [Localization.Strings.lp()] = matKhau,
        }, dungPhien: false, huy: huy).ConfigureAwait(false);
        Phien = GetStringProperty(v, Localization.Strings.gn());
        // When the reply carries no string account field, the name the user typed is kept.
        TaiKhoan = GetStringProperty(v, Localization.Strings.lP()) ?? taiKhoan;   // không có thì dùng tên nhập
        // A 200 reply without a session string is still reported as a LoiApi with status 200.
        if (string.IsNullOrEmpty(Phien)) throw new LoiApi(Localization.Strings.gn(), 200, NgonNgu.Translate(Localization.Strings.lQ()));
    }

    /// <summary>Sao chép phiên quà tặng từ một client khác.</summary>
    internal void CopySessionFrom(QuaTang nguon)
    {
        // A null source is ignored and leaves the current session untouched; only the two strings
        // are copied, not the HttpClient.
        if (nguon is null) return;
        Phien = nguon.Phien;
        TaiKhoan = nguon.TaiKhoan;
    }

    public async Task<List<NhanVat>> DanhSachNhanVat(CancellationToken huy = default)
    {
        JsonElement v = await Send(HttpMethod.Get, Localization.Strings.lR(), null, dungPhien: true, huy).ConfigureAwait(false);
        // A missing or non-array field, or a null deserialization result, yields an empty list
        // rather than null.
        return v.TryGetProperty(Localization.Strings.hd(), out var ds) && ds.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<NhanVat>>(ds.GetRawText(), KenhVa.JsonOptions) ?? [] : [];
    }

    public async Task<RewardResult> ExchangeGift(long nhanVatId, string? ma, CancellationToken huy = default)
    {
        // A null code is replaced before trimming, so Trim never sees null.
        JsonElement v = await Send(HttpMethod.Post, Localization.Strings.lr(), new Dictionary<string, object?>
        {
            [Localization.Strings.lS()] = nhanVatId,
            [Localization.Strings.Hl()] = (ma ?? Localization.Strings.C()).Trim(),
        }, dungPhien: true, huy: huy).ConfigureAwait(false);
        // When the server sends no message string, a translated default fills ThongBao.
        var kq = new RewardResult { ThongBao = GetStringProperty(v, Localization.Strings.ap()) ?? NgonNgu.Translate(Localization.Strings.ls()) };
        // VatPham is left unset when the items field is missing or is not an array.
        if (v.TryGetProperty(Localization.Strings.lT(), out var vp) && vp.ValueKind == JsonValueKind.Array)
            kq.VatPham = JsonSerializer.Deserialize<List<VatPhamQua>>(vp.GetRawText(), KenhVa.JsonOptions);
        return kq;
    }

    public Task<string?> RequestKey(string maMay, CancellationToken huy = default)
        => RequestLicenseKey(maMay, null, huy);

    internal async Task<string?> RequestLicenseKey(string q, IDictionary<string, string>? traTruoc,
        CancellationToken huy = default)
    {
        var than = new Dictionary<string, object?>
        {
            [Localization.Strings.gl()] = q,
        };
        // Only a non-empty map is sent, copied into a new dictionary so the request body does not
        // hold the caller's instance.
        if (traTruoc is { Count: > 0 }) than[Localization.Strings.gN()] = new Dictionary<string, string>(traTruoc);
        JsonElement v = await Send(HttpMethod.Post, Localization.Strings.gO(), than, dungPhien: true, huy: huy).ConfigureAwait(false);
        // The reply is read under the same key string that names the endpoint.
        string? o = GetStringProperty(v, Localization.Strings.gO());
        // Mã hợp lệ dài đúng 64 ký tự.
        if (string.IsNullOrEmpty(o) || o.Length != 64)
            throw new LoiApi(Localization.Strings.Ls(), 200, NgonNgu.Translate(Localization.Strings.Ma()));
        return o;
    }

    /// <summary>Kiểm tra trạng thái đăng nhập. Lỗi API (trừ lỗi phiên) -> false.</summary>
    public async Task<bool> NapTrangThai(CancellationToken huy = default)
    {
        try
        {
            // With no session, Send throws the session code, which the filter below lets through
            // to the caller.
            JsonElement v = await Send(HttpMethod.Get, Localization.Strings.lz(), null, dungPhien: true, huy).ConfigureAwait(false);
            // Only a JSON true counts; a string such as "true", or a missing field, gives false.
            return v.ValueKind == JsonValueKind.Object
                && v.TryGetProperty(Localization.Strings.ER(), out var dn) && dn.ValueKind == JsonValueKind.True;
        }
        catch (LoiApi e) when (e.Code != Localization.Strings.gn()) { return false; }
    }

    public async Task<TopUpResult> Activate(CancellationToken huy = default)
    {
        // An empty dictionary rather than null makes GoiApi send a JSON body of {}.
        JsonElement v = await Send(HttpMethod.Post, Localization.Strings.MA(), new Dictionary<string, object?>(), dungPhien: true, huy: huy).ConfigureAwait(false);
        return new TopUpResult
        {
            IsOpen = v.ValueKind == JsonValueKind.Object && v.TryGetProperty(Localization.Strings.ER(), out var mo)
                && mo.ValueKind == JsonValueKind.True,
            Url = GetStringProperty(v, Localization.Strings.gQ()),
            ThongBao = GetStringProperty(v, Localization.Strings.ap()),
        };
    }

    // ================= nội bộ =================

    internal Task<JsonElement> PostAuthorized(Dictionary<string, object?> than,
        CancellationToken huy = default)
        => Send(HttpMethod.Post, Localization.Strings.Hz(), than, dungPhien: true, huy: huy);

    /// <summary>Đăng xuất: gọi server (bỏ qua lỗi) rồi xoá phiên.</summary>
    public async Task DangXuat()
    {
        // With no session, there is nothing to tell the server and no request is made.
        if (Phien is null) return;
        // CancellationToken.None lets only the 30-second limit in GoiApi end the call; any failure
        // is swallowed so the local session is always dropped afterwards.
        try { await Send(HttpMethod.Post, Localization.Strings.lq(), new Dictionary<string, object?>(), dungPhien: true, huy: CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
        Phien = null;
    }

    private async Task<JsonElement> Send(HttpMethod cach, string duong,
        Dictionary<string, object?>? than, bool dungPhien, CancellationToken huy)
    {
        // Fails locally with status 401 before any network traffic, the same way a server
        // rejection would.
        if (dungPhien && Phien is null) throw new LoiApi(Localization.Strings.gn(), 401, NgonNgu.Translate(Localization.Strings.lt()));
        try
        {
            // The token is attached only for session calls, so a leftover Phien never leaks into
            // the login request.
            return await GoiApi(http, cach, string.Concat(goc, Localization.Strings.lU(), duong), than, dungPhien ? Phien : null, huy).ConfigureAwait(false);
        }
        catch (LoiApi e) when (e.HttpStatus == 401 || e.Code == Localization.Strings.gn())
        {
            // Clearing before rethrowing means callers see DaDangNhap false after any session
            // rejection, including one raised during login.
            Phien = null;
            throw;
        }
    }

    // ================= transport =================

    /// <summary>Gửi yêu cầu JSON (timeout 30 giây), trả về phần tử gốc của phản hồi hoặc ném LoiApi.</summary>
    public static async Task<JsonElement> GoiApi(HttpClient http, HttpMethod cach, string url,
        object? than, string? phien, CancellationToken huy)
    {
        url = NormalizeEndpoint(url);
        using var yc = new HttpRequestMessage(cach, url);
        if (phien is not null) yc.Headers.Authorization = new AuthenticationHeaderValue(Localization.Strings.lu(), phien);
        if (than is not null) yc.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(than))
            { Headers = { ContentType = new MediaTypeHeaderValue(Localization.Strings.lV()){ CharSet = Localization.Strings.lv() } } };
        // The linked source ends the request on either the caller's token or the 30-second limit,
        // and it covers both sending and reading the body; cancellation is not caught here, so it
        // reaches the caller unchanged.
        using var hlk = CancellationTokenSource.CreateLinkedTokenSource(huy);
        hlk.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage tl;
        try { tl = await http.SendAsync(yc, hlk.Token).ConfigureAwait(false); }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        { throw new LoiApi(Localization.Strings.lW(), 0, NgonNgu.Translate(Localization.Strings.lw(), new object?[] { Localization.Strings.lX() }) + ErrorCodes.DescribeException(ex.InnerException)); }
        catch (HttpRequestException ex)
        { throw new LoiApi(Localization.Strings.LT(), 0, NgonNgu.Translate(Localization.Strings.lx(), new object?[] { Localization.Strings.jh() }) + ErrorCodes.DescribeException(ex)); }

        using (tl)
        {
            byte[] raw = await tl.Content.ReadAsByteArrayAsync(hlk.Token).ConfigureAwait(false);
            JsonElement v;
            // Clone keeps the element usable after the parsed document goes out of scope; an empty
            // or non-JSON body, even with a 200 status, ends in the catch.
            try { v = JsonDocument.Parse(raw).RootElement.Clone(); }
            catch (JsonException)
            {
                throw new LoiApi(Localization.Strings.Ls(), (int)tl.StatusCode,
                    NgonNgu.Translate(Localization.Strings.lY(), new object?[] { Localization.Strings.ly() }));
            }
            // A success status is still treated as a failure when the reply object holds this
            // field as JSON false.
            if (!tl.IsSuccessStatusCode || (v.ValueKind == JsonValueKind.Object
                && v.TryGetProperty(Localization.Strings.lZ(), out var ok) && ok.ValueKind == JsonValueKind.False))
            {
                // Without a code field the numeric status becomes the code, for example "503", and
                // a message field in the reply takes precedence over GetErrorMessage.
                var ma = GetStringProperty(v, Localization.Strings.Hl()) ?? ((int)tl.StatusCode).ToString();
                throw new LoiApi(ma, (int)tl.StatusCode, GetStringProperty(v, Localization.Strings.ap())
                    ?? GetErrorMessage(ma, (int)tl.StatusCode), v);
            }
            return v;
        }
    }

    public static string GetErrorMessage(string ma, int http)
    {
        // Checks run in order and the first match wins; a code matching none of them, including a
        // numeric status fallback, gets the generic translated message at the end.
        if (ma == Localization.Strings.ha()) return NgonNgu.Translate(Localization.Strings.hG());
        if (ma == Localization.Strings.hB()) return NgonNgu.Translate(Localization.Strings.hg());
        if (ma == Localization.Strings.HI()) return NgonNgu.Translate(Localization.Strings.hH());
        if (ma == Localization.Strings.hb()) return NgonNgu.Translate(Localization.Strings.hh());
        if (ma == Localization.Strings.gn()) return NgonNgu.Translate(Localization.Strings.hI());
        if (ma == Localization.Strings.hC()) return NgonNgu.Translate(Localization.Strings.hi());
        if (ma == Localization.Strings.ey()) return NgonNgu.Translate(Localization.Strings.hJ());
        if (ma == Localization.Strings.hc()) return NgonNgu.Translate(Localization.Strings.hj());
        if (ma == Localization.Strings.hD()) return NgonNgu.Translate(Localization.Strings.hK());
        if (ma == Localization.Strings.hE()) return NgonNgu.Translate(Localization.Strings.hk());
        if (ma == Localization.Strings.Bw()) return NgonNgu.Translate(Localization.Strings.hL());
        if (ma == Localization.Strings.hd()) return NgonNgu.Translate(Localization.Strings.hl());
        if (ma == Localization.Strings.he()) return NgonNgu.Translate(Localization.Strings.hM());
        if (ma == Localization.Strings.hF()) return NgonNgu.Translate(Localization.Strings.hm());
        if (ma == Localization.Strings.hf()) return NgonNgu.Translate(Localization.Strings.hN());
        if (ma == Localization.Strings.aq()) return NgonNgu.Translate(Localization.Strings.hn());
        return NgonNgu.Translate(Localization.Strings.hO(), new object?[] { Localization.Strings.ho() });
    }

    /// <summary>Trường chuỗi của đối tượng JSON, hoặc null.</summary>
    internal static string? GetStringProperty(JsonElement v, string khoa)
        => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(khoa, out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;

    /// <summary>Thêm ngôn ngữ vào URL khi đường dẫn (bỏ query/fragment) khớp hậu tố cần thêm.</summary>
    internal static string NormalizeEndpoint(string url)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(url)) return url;
        int cat = url.IndexOfAny(new[]{ '?', '#' });
        string duong = cat >= 0 ? url[..cat] : url;
        if (!duong.EndsWith(Localization.Strings.hA(), StringComparison.OrdinalIgnoreCase)) return url;
        return NgonNgu.ThemNn(url);
    }

    /// <summary>
    /// Disposes the HttpClient this instance created; a client that received a session through
    /// CopySessionFrom keeps its own.
    /// </summary>
    public void Dispose() => http.Dispose();
}
