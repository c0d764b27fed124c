/*
 * Models the top-up page. It builds the page address from the manifest's site root and validates a
 * server-supplied address before choosing which URL to open. TrangThai names the page's states.
 * TopUpResult carries whether it is open, the URL and a message.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>
/// Cổng nạp — người chơi mở từ launcher để nạp tiền. Cổng chỉ mở một trang,
/// không gọi API nào.
/// </summary>
public sealed class TopUpPage
{
    /// <summary>Đường cổng nạp trên máy chủ.</summary>
    public const string Duong = "/nap-tien.php";

    public enum TrangThai
    {
        /// <summary>Cổng đang kiểm tra.</summary>
        DangKiem,
        /// <summary>Cổng mở.</summary>
        Open,
        /// <summary>Cổng đóng hẳn.</summary>
        Dong,
    }

    public readonly Uri Trang;

    public TopUpPage(Uri trang) { Trang = trang ?? throw new ArgumentNullException(nameof(trang)); }

    /// <summary>Địa chỉ trang nạp, neo vào gốc trang của manifest.</summary>
    public static Uri BuildTopUpUri(Uri manifest, ReleaseManifest bv)
    {
        return KenhVa.Noi(ServerBackground.GocTrang(manifest, bv), Duong);
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the same shape IsValidId checks for machine
    /// ids.
    /// </summary>
    private static readonly Regex TokenPattern = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Đường sẽ mở cho một địa chỉ máy chủ gửi về. Chỉ nhận https, đúng đường
    /// cổng nạp và có token hợp lệ. Khi <paramref name="choPhep"/> chấp nhận
    /// địa chỉ gửi về thì mở nguyên địa chỉ đó, còn không thì dựng lại trên trang tin cậy.
    /// </summary>
    public string ResolveOpenUrl(string urlMayChu, Func<Uri, bool> choPhep = null)
    {
        // Only absolute https URLs whose path equals Duong, ignoring case, pass this check.
        // Everything else returns null.
        if (string.IsNullOrWhiteSpace(urlMayChu) || !Uri.TryCreate(urlMayChu.Trim(), UriKind.Absolute, out var dc)
            || dc.Scheme != Uri.UriSchemeHttps) return null;
        if (!dc.AbsolutePath.Equals(Duong, StringComparison.OrdinalIgnoreCase))
            return null;

        string tk = null;
        // Scans query pairs for "token=" and unescapes the value. If the key repeats, the last
        // occurrence wins. A missing or malformed token returns null.
        foreach (var k in dc.Query.TrimStart('?').Split('&'))
            if (k.StartsWith("token=", StringComparison.Ordinal)) tk = Uri.UnescapeDataString(k[6..]);
        if (tk is null || !TokenPattern.IsMatch(tk)) return null;

        if (choPhep is not null && choPhep(dc)) return dc.ToString();
        return new Uri(Trang, Duong + "?token=" + tk).ToString();
    }
}

/// <summary>Kết quả mở cổng nạp.</summary>
public sealed class TopUpResult
{
    public bool IsOpen;
    public string Url;
    public string ThongBao;
}
