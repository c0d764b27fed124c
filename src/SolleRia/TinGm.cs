/*
 * GM messages for the main window's feed: the address asked on the API (language and count in the
 * query), the reply, and the feed rows made from it. A row's link is resolved against the notice
 * page, so a relative link opens there.
 */
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Trả lời tin GM.</summary>
public sealed class TraTinGm
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("tin")] public List<Muc>? Tin { get; set; } = new();

    public sealed class Muc
    {
        [JsonPropertyName("tieu_de")] public string? TieuDe { get; set; }
        [JsonPropertyName("noi_dung")] public string? NoiDung { get; set; }
        [JsonPropertyName("mau")] public string? Mau { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }
}

/// <summary>Tin GM trên máy phục vụ.</summary>
public static class TinGm
{
    /// <summary>Địa chỉ hỏi tin: api + "tin-gm?nn=..&so=.."; null khi chưa có api.</summary>
    public static Uri? DiaChi(Uri? api, string nn, int so)
        => api == null ? null : KenhVa.Noi(api, "tin-gm?nn=" + Uri.EscapeDataString(NgonNgu.ChuanHoa(nn) ?? "vn") + "&so=" + Math.Max(1, so));

    /// <summary>Đọc tin; lỗi mạng, JSON hỏng hoặc ok = false đều cho null.</summary>
    public static async Task<TraTinGm?> Doc(HttpClient http, Uri diaChi, CancellationToken huy)
    {
        try { var t = await KenhVa.DocJson<TraTinGm>(http, diaChi, huy, 10).ConfigureAwait(false); return t is { Ok: true } ? t : null; }
        catch (Exception) when (!huy.IsCancellationRequested) { return null; }
    }

    /// <summary>Tối đa <paramref name="so"/> dòng có tiêu đề; liên kết tính theo trang thông báo (cùng máy, HTTPS).</summary>
    public static List<FeedItem> ThanhMuc(TraTinGm tra, Uri? trangThongBao, int so)
        => (tra.Tin ?? new()).Where(m => !string.IsNullOrWhiteSpace(m?.TieuDe)).Take(so)
            .Select(m => new FeedItem(m.TieuDe, m.NoiDung, m.Mau, KenhVa.Noi(trangThongBao, m.Url)?.AbsoluteUri))
            .ToList();
}
