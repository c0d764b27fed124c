/*
 * STAND-IN for the game's servers, used only for development and tests. The publisher's servers are
 * not available, so this small HTTPS server answers the launcher's requests on 127.0.0.1 from a
 * published game folder and a few settings (appsettings.json or --name value arguments): the signed
 * release manifest, the full file list, gzip files by SHA-256 (with Range), status, history, notes,
 * the event feed, the background image, machine info, file reports, GM news and the gift API. Its licence
 * key server always refuses. Certificates come from its own CA (stubs/make-certs.sh) and manifests
 * are signed with its own stand-in key, which the launcher's publisher key rightly refuses.
 * Wire names such as "Lk", "eU" or "gn" are the values of the launcher's Localization.Strings
 * accessors in this project, where each stand-in accessor returns its own name.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server.Features;
using StandIn;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration;
// --settings <file>: a further JSON settings file (accounts, gift codes, notes...); arguments still win.
if (cfg["Settings"] is { } them) { cfg.AddJsonFile(Path.GetFullPath(them), false, true); cfg.AddCommandLine(args); }
string Cert(string ten) => Path.Combine(AppContext.BaseDirectory, "certs", ten);
using var pem = X509Certificate2.CreateFromPemFile(Cert("leaf.pem"), Cert("leaf.key"));
var leaf = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Cert("ca.pem")));
using var khoaKy = RSA.Create();
khoaKy.ImportFromPem(File.ReadAllText(Cert("ky.key")));
string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
string[] vanTay = [Hex(SHA256.HashData(ca.RawData)), Hex(SHA256.HashData(leaf.RawData))];
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, cfg.GetValue("Port", 5443), l => l.UseHttps(leaf)));
var app = builder.Build();

var daKy = new Dictionary<string, (string NoiDung, byte[] Ky)>();
var taoLuc = new Dictionary<string, long>();
long soCuoi = 0;
var phien = new ConcurrentDictionary<string, string>();
var daDoi = new ConcurrentDictionary<string, bool>();
var veNap = new ConcurrentDictionary<string, bool>();
var cacMay = new ConcurrentDictionary<string, (DateTimeOffset Dau, int Lan)>();
var json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

string Goc(HttpContext h) => "https://" + h.Request.Host;
IResult Json(JsonNode o) => Results.Text(o.ToJsonString(json), "application/json");
IResult Loi(int ma, string tin) => Results.Text(new JsonObject { ["lZ"] = false, ["ap"] = tin }.ToJsonString(json), "application/json", statusCode: ma);
async Task<JsonElement> Than(HttpRequest r)
{
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement.Clone(); }
    catch (JsonException) { return default; }
}
string? Chu(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v)
    ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;
// A settings section as JSON; leaf values stay text, which the launcher's JsonOptions reads into numbers too.
JsonNode? Cfg(IConfigurationSection s)
{
    if (s.Value != null) return JsonValue.Create(s.Value);
    var con = s.GetChildren().ToList();
    if (con.Count == 0) return null;
    return con.All(x => int.TryParse(x.Key, out _))
        ? new JsonArray(con.OrderBy(x => int.Parse(x.Key)).Select(Cfg).ToArray())
        : new JsonObject(con.Select(x => KeyValuePair.Create(x.Key, Cfg(x))));
}
int BatBuoc() => cfg.GetValue("BanBatBuoc", 0);
JsonObject TrangThai() => Cfg(cfg.GetSection("TrangThai")) as JsonObject ?? new JsonObject { ["may_chu"] = "" };
JsonObject GhiChuBan((int Ban, DateTimeOffset Luc, int SoMuc, long Byte, long Nen) v) => new()
{
    ["phien_ban"] = v.Ban, ["ten_ban"] = cfg[$"TenBan:{v.Ban}"], ["luc"] = v.Luc.ToString("o"),
    ["bat_buoc"] = v.Ban <= BatBuoc(), ["ghi_chu"] = cfg[$"GhiChu:{v.Ban}"],
};

JsonObject Manifest(Ban b, string goc)
{
    var m = new JsonObject
    {
        ["phien_ban_dinh_dang"] = 1, ["phien_ban"] = b.PhienBan, ["ten_ban"] = cfg[$"TenBan:{b.PhienBan}"],
        ["phat_hanh_luc"] = b.Luc.ToString("o"), ["ghi_chu"] = cfg[$"GhiChu:{b.PhienBan}"], ["ban_bat_buoc_moi_nhat"] = BatBuoc(),
        ["trang_thai"] = "/trang-thai", ["lich_su"] = "/lich-su", ["bo_cai"] = "/bo-cai", ["su_kien"] = "/su-kien",
        ["lien_ket"] = new JsonObject
        {
            ["dang_ky"] = "/", ["thong_bao"] = cfg["ThongBaoTep"] == null ? null : "/thong-bao",
            ["api_qua"] = goc + "/api/", ["ghi_chu_ban"] = "/ghi-chu",
        },
        ["may_chu"] = Cfg(cfg.GetSection("MayChu")),
        ["tep"] = b.TepVa.DeepClone(), ["xoa"] = b.Xoa.DeepClone(),
    };
    if (b.DongCo != null || b.GiaoDien != null)
        m["launcher"] = new JsonObject { ["dong_co"] = b.DongCo?.DeepClone(), ["giao_dien"] = b.GiaoDien?.DeepClone() };
    return m;
}

// Signed as ChuKyPhatHanh.ValidateSignature reads it: {eU: base64 payload, eu: base64 RSA PKCS#1 SHA-256 signature}.
// The same bytes are served again until the content changes or half the lifetime has passed, because the
// launcher refuses a second document under an equal serial.
byte[] Ky(string diaChi, Ban b)
{
    var m = Manifest(b, diaChi[..diaChi.IndexOf('/', 8)]);
    var noiDung = m.ToJsonString() + b.DayDuSha;
    lock (daKy)
    {
        var bay = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var song = Math.Clamp((long)(cfg.GetValue("HieuLucGio", 24.0) * 3600), 120, 7776000);
        if (daKy.TryGetValue(diaChi, out var cu) && cu.NoiDung == noiDung && bay < taoLuc[diaChi] + song / 2) return cu.Ky;
        var so = soCuoi = Math.Max(bay, soCuoi + 1);
        var tai = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["eV"] = "ev", ["eT"] = diaChi, ["eZ"] = so, ["eY"] = bay, ["ey"] = bay + song,
            ["eW"] = new JsonArray(vanTay.Select(v => (JsonNode)v).ToArray()), ["FB"] = b.DayDuSha, ["FC"] = m,
        });
        var ky = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["eU"] = Convert.ToBase64String(tai),
            ["eu"] = Convert.ToBase64String(khoaKy.SignData(tai, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });
        taoLuc[diaChi] = bay;
        daKy[diaChi] = (noiDung, ky);
        return ky;
    }
}

app.Use(async (h, next) => { await next(); Console.WriteLine($"{h.Request.Method} {h.Request.Path}{h.Request.QueryString} {h.Response.StatusCode}"); });

// Signed manifest: the launcher fetches <manifest address> + Strings.Lk(), whatever path the skin names.
app.MapGet("/{**duong}", (HttpContext h) =>
{
    var duong = h.Request.Path.Value ?? "";
    if (!duong.EndsWith("Lk", StringComparison.Ordinal)) return Results.NotFound();
    var diaChi = new Uri(Goc(h) + duong[..^2]).GetLeftPart(UriPartial.Path);
    return Results.Bytes(Ky(diaChi, Kho.Lay(cfg)), "application/json");
});
app.MapGet("/bo-cai", () => Results.Bytes(Kho.Lay(cfg).DayDu, "application/json"));
app.MapGet("/tep/{sha}", (string sha) => Regex.IsMatch(sha, "^[0-9a-f]{64}$") && File.Exists(Kho.Gz(sha))
    ? Results.File(Kho.Gz(sha), "application/gzip", enableRangeProcessing: true) : Results.NotFound());
app.MapGet("/trang-thai", () => Json(TrangThai()));
app.MapGet("/lich-su", () =>
{
    var b = Kho.Lay(cfg);
    var ban = b.LichSu.AsEnumerable().Reverse().Select(v =>
    {
        var o = GhiChuBan(v);
        o["so_muc"] = v.SoMuc; o["tong_byte"] = v.Byte; o["tong_nen"] = v.Nen;
        return (JsonNode)o;
    });
    return Json(new JsonObject { ["phien_ban"] = b.PhienBan, ["ban"] = new JsonArray(ban.ToArray()) });
});
// Notes query, as GhiChuMayChu.DiaChi builds it: gg<from version>gH<language>gh<count>.
app.MapGet("/ghi-chu", (HttpContext h) =>
{
    var t = Regex.Match(h.Request.QueryString.Value ?? "", @"gg(\d+)gH(.*)gh(\d+)$");
    if (!t.Success) return Json(new JsonObject { ["ok"] = false });
    var b = Kho.Lay(cfg);
    int tu = int.Parse(t.Groups[1].Value), so = Math.Clamp(int.Parse(t.Groups[3].Value), 1, 30);
    var lichSu = b.LichSu.Where(v => v.Ban >= tu).Reverse().Take(so).Select(v => (JsonNode)GhiChuBan(v)).ToArray();
    return Json(new JsonObject
    {
        ["ok"] = true, ["nn"] = Uri.UnescapeDataString(t.Groups[2].Value), ["moi_nhat"] = b.PhienBan,
        ["ban"] = new JsonArray(GhiChuBan(b.LichSu[^1])), ["lich_su"] = new JsonArray(lichSu),
    });
});
// Event feed: "name:"/"data:" lines ended by a blank line, and a ":" keep-alive line well inside the launcher's 45 s.
app.MapGet("/su-kien", async (HttpContext h) =>
{
    h.Response.ContentType = "application/x-ndjson";
    h.Response.Headers.CacheControl = "no-cache";
    string? trangThaiCu = null, banCu = null;
    var soTin = 0;
    try
    {
        while (!h.RequestAborted.IsCancellationRequested)
        {
            var gui = ":\n";
            var tt = TrangThai();
            if (tt.ToJsonString() != trangThaiCu)
            {
                trangThaiCu = tt.ToJsonString();
                tt["so"] = ++soTin;
                gui += $"name: trang_thai\ndata: {tt.ToJsonString()}\n\n";
            }
            var b = Kho.Lay(cfg);
            if (b.DauVet != banCu)
            {
                banCu = b.DauVet;
                var moi = new JsonObject { ["so_ky"] = Interlocked.Read(ref soCuoi), ["phien_ban"] = b.PhienBan, ["bat_buoc"] = b.PhienBan <= BatBuoc() };
                gui += $"name: ban_moi\ndata: {moi.ToJsonString()}\n\n";
            }
            await h.Response.WriteAsync(gui, h.RequestAborted);
            await h.Response.Body.FlushAsync(h.RequestAborted);
            await Task.Delay(TimeSpan.FromSeconds(cfg.GetValue("NhipGiay", 15.0)), h.RequestAborted);
        }
    }
    catch (OperationCanceledException) { }
});
// Background image with ETag; the launcher sends the stored ETag under the header Strings.kY().
app.MapGet("/launcher-ui/anh-nen.php", (HttpContext h) =>
{
    var tep = cfg["AnhNen"];
    if (tep == null || !File.Exists(tep)) return Results.NotFound();
    var du = File.ReadAllBytes(tep);
    var etag = "\"" + Hex(SHA256.HashData(du))[..16] + "\"";
    h.Response.Headers.ETag = etag;
    h.Response.Headers.CacheControl = "max-age=" + cfg.GetValue("AnhNenGiay", 300);
    if (h.Request.Headers["kY"] == etag || h.Request.Headers.IfNoneMatch == etag) return Results.StatusCode(304);
    // The two media types the launcher accepts are its stand-in Strings.IN() and Strings.Im() values.
    return Results.Bytes(du, du.Length > 3 && du[0] == 0x89 && du[1] == 'P' ? "image/x-IN" : "image/x-Im");
});
app.MapGet("/thong-bao", () => cfg["ThongBaoTep"] is { } t && File.Exists(t) ? Results.File(Path.GetFullPath(t), "text/html; charset=utf-8") : Results.NotFound());
app.MapGet("/nap-tien.php", (string? token) => token != null && veNap.ContainsKey(token)
    ? Results.Content("<!doctype html><meta charset=utf-8><title>nap</title><p>Stand-in top-up page.</p>", "text/html") : Results.NotFound());

// Machine info (MachineId.SendMachineInfo): api address + Strings.lO().
app.MapPost("/api/lO", async (HttpContext h) =>
{
    var ma = Chu(await Than(h.Request), "gl");
    if (ma == null || !Regex.IsMatch(ma, "^[0-9a-f]{64}$")) return Loi(400, "Mã máy không hợp lệ.");
    var moi = !cacMay.ContainsKey(ma);
    var may = cacMay.AddOrUpdate(ma, _ => (DateTimeOffset.UtcNow, 1), (_, c) => (c.Dau, c.Lan + 1));
    var b = Kho.Lay(cfg);
    return Json(new JsonObject
    {
        ["may_moi"] = moi, ["ma_ngan"] = ma[..8].ToUpperInvariant(), ["lan_dau"] = may.Dau.ToString("o"), ["so_lan_cai"] = may.Lan,
        ["bo_cai"] = new JsonObject
        {
            ["san_sang"] = b.CaTep.Count > 0, ["phien_ban"] = b.PhienBan, ["so_tep"] = b.CaTep.Count, ["tong_byte"] = b.CaTep.Sum(t => t.Kich),
            ["tong_tai"] = b.CaTep.Sum(t => t.KichNen), ["tep_nen_lon_nhat"] = b.CaTep.Select(t => t.KichNen).DefaultIfEmpty().Max(),
            ["url"] = Goc(h) + "/bo-cai",
        },
        // Updates forbidden while the setting ThongBaoCam holds the notice to show.
        ["cam_cap_nhat"] = cfg["ThongBaoCam"] != null, ["thong_bao_cam"] = cfg["ThongBaoCam"],
    });
});
// File reports (CuaSoChinh.SendFileReportsAsync): new Uri(api, Strings.jM()).
app.MapPost("/api/jM", async (HttpContext h) =>
{
    var than = await Than(h.Request);
    Console.WriteLine("bao cao tep: " + (than.ValueKind == JsonValueKind.Undefined ? "?" : than.GetRawText()));
    return Json(new JsonObject { ["lZ"] = true });
});
// GM news (TinGm.DiaChi): api address + "tin-gm?nn=..&so=..", the first so messages of the settings' list TinGm.
app.MapGet("/api/tin-gm", (int so) =>
{
    var tin = Cfg(cfg.GetSection("TinGm")) as JsonArray ?? [];
    while (tin.Count > so) tin.RemoveAt(tin.Count - 1);
    return Json(new JsonObject { ["ok"] = true, ["tin"] = tin });
});
// Licence key server stand-in (ApiHelpers.FetchKeyAsync): always refuses, whatever is sent.
IResult TuChoi() => Loi(403, "Máy chủ khóa thay thế không cấp khóa.");
app.MapPost(ApiKhoa(cfg["DuongKhoa"]), TuChoi);
if (cfg["DuongKhoa"] != null) app.MapPost("/va/khoa-du-lieu", TuChoi);

// GameSession signing (tests only; the launcher's own session request, lUHz below, stays refused): /phien-thu hands
// out a session as ApplySession reads it {gO token, go 64-hex key, gp server time}; /ky-thu checks the headers
// SignRequestAsync adds: Lq the token, L_R (Strings.LR) "<time>e<hex HMAC-SHA256 of time bB METHOD bB path?query>" under the key
// HMAC-SHA256(session key, seed), the seed being SHA-256("gr" + "gI") as GameSession.CreateKey makes it from the
// stand-in strings and its all-zero packed words.
var khoaPhien = new ConcurrentDictionary<string, byte[]>();
app.MapPost("/phien-thu", () =>
{
    var (ve, khoa) = (Hex(RandomNumberGenerator.GetBytes(16)), RandomNumberGenerator.GetBytes(32));
    khoaPhien[ve] = HMACSHA256.HashData(khoa, SHA256.HashData("grgI"u8.ToArray()));
    return Json(new JsonObject { ["gO"] = ve, ["go"] = Hex(khoa), ["gp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
});
app.MapMethods("/ky-thu", ["GET", "POST"], (HttpContext h) =>
{
    var ky = h.Request.Headers["L_R"].ToString().Split('e', 2);
    if (!khoaPhien.TryGetValue(h.Request.Headers["Lq"].ToString(), out var khoa) || ky.Length < 2 || !long.TryParse(ky[0], out var luc)
        || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - luc) > 300
        || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(khoa, System.Text.Encoding.UTF8.GetBytes(
            $"{luc}bB{h.Request.Method.ToUpperInvariant()}bB{h.Request.Path}{h.Request.QueryString}")), Regex.IsMatch(ky[1], "^[0-9a-f]{64}$") ? Convert.FromHexString(ky[1]) : []))
        return Loi(401, "Chữ ký phiên không hợp lệ.");
    return Json(new JsonObject { ["lZ"] = true });
});

// Gift API (QuaTang): api address + Strings.lU() + the endpoint's Strings accessor value.
app.MapMethods("/api/lU{op}", ["GET", "POST"], async (string op, HttpContext h) =>
{
    var than = await Than(h.Request);
    if (op == "lo")
    {
        var ten = Chu(than, "lP") ?? "";
        var tk = cfg.GetSection("TaiKhoan").GetChildren().FirstOrDefault(x => x.Key == ten);
        if (tk == null || tk["MatKhau"] != Chu(than, "lp")) return Loi(401, "Sai tài khoản hoặc mật khẩu.");
        var token = Hex(RandomNumberGenerator.GetBytes(32));
        phien[token] = tk.Key;
        return Json(new JsonObject { ["gn"] = token, ["lP"] = tk.Key });
    }
    var auth = h.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("lu ", StringComparison.Ordinal) || !phien.TryGetValue(auth[3..].Trim(), out var taiKhoan))
        return Loi(401, "Phiên không hợp lệ.");
    var nhanVat = Cfg(cfg.GetSection($"TaiKhoan:{taiKhoan}:NhanVat")) as JsonArray ?? [];
    var nap = cfg.GetValue("NapMo", true);
    switch (op)
    {
        case "lR": return Json(new JsonObject { ["hd"] = nhanVat });
        case "lr":
            var id = Chu(than, "lS");
            var ma = (Chu(than, "Hl") ?? "").Trim();
            if (!nhanVat.Any(n => n?["id"]?.ToString() == id)) return Loi(403, "Nhân vật không thuộc tài khoản.");
            var qua = cfg.GetSection("MaQua").GetChildren().FirstOrDefault(x => string.Equals(x.Key, ma, StringComparison.OrdinalIgnoreCase));
            if (ma.Length == 0 || qua == null) return Loi(404, "Mã quà không tồn tại.");
            if (!daDoi.TryAdd($"{taiKhoan}|{id}|{qua.Key}", true)) return Loi(409, "Mã quà đã được dùng.");
            return Json(new JsonObject { ["ap"] = "Đã nhận quà.", ["lT"] = Cfg(qua) as JsonArray ?? [] });
        case "lz": return Json(new JsonObject { ["ER"] = nap });
        case "MA":
            if (!nap) return Json(new JsonObject { ["ER"] = false, ["ap"] = "Cổng nạp đang đóng." });
            var ve = Hex(RandomNumberGenerator.GetBytes(32));
            veNap[ve] = true;
            return Json(new JsonObject { ["ER"] = true, ["gQ"] = Goc(h) + "/nap-tien.php?token=" + ve });
        case "lq":
            phien.TryRemove(auth[3..].Trim(), out _);
            return Json(new JsonObject());
        case "gO": case "Hz": return TuChoi(); // licence key and launch ticket: always refused
        default: return Results.NotFound();
    }
});

await app.StartAsync();
Console.WriteLine("listening " + string.Join(' ', app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
    .Features.Get<IServerAddressesFeature>()!.Addresses));
Console.WriteLine("ca sha256 " + vanTay[0]);
await app.WaitForShutdownAsync();

// The key path the launcher posts to: ApiHelpers.KeyDataPath, or a server entry's duong_khoa.
static string ApiKhoa(string? duong) => string.IsNullOrWhiteSpace(duong) ? "/va/khoa-du-lieu" : duong.Trim();
