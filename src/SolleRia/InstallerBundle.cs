/*
 * Holds the JSON model for an installer bundle returned by the server. Each property binds to the
 * snake-case key named in its JsonPropertyName attribute. ThongTinMay carries one in its Installer
 * property, so this shape must match the server's reply.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace SolleRia;

/// <summary>Thông tin một bộ cài do máy chủ trả về.</summary>
public sealed class InstallerBundle
{
    [JsonPropertyName("san_sang")] public bool SanSang { get; set; }
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("so_tep")] public int FileCount { get; set; }
    [JsonPropertyName("tong_byte")] public long TongByte { get; set; }
    [JsonPropertyName("tong_tai")] public long TongTai { get; set; }
    [JsonPropertyName("tep_nen_lon_nhat")] public long TepNenLonNhat { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; }
}
