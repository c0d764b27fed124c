/*
 * Carries one file's check result for JSON: path, expected and actual SHA, and a status, under
 * snake_case names.
 */
using System.Text.Json.Serialization;

namespace SolleRia;

public sealed class FileReport
{
    [JsonPropertyName("duong_dan")]
    public string? DuongDan { get; set; }

    [JsonPropertyName("sha_ky_vong")]
    public string? ShaKyVong { get; set; }

    [JsonPropertyName("sha_thuc_te")]
    public string? ShaThucTe { get; set; }

    [JsonPropertyName("trang_thai")]
    public string? TrangThai { get; set; }
}
