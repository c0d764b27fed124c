/*
 * Defines the JSON models for account characters and gift items, plus the result of redeeming a
 * gift. The result holds a message and the list of items received.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleRia;

/// <summary>Một nhân vật trên tài khoản.</summary>
public sealed class NhanVat
{
    [JsonPropertyName("id")] public long Id { get; set; }
    /// <summary>Tên nhân vật trong game.</summary>
    [JsonPropertyName("ten")] public string Name { get; set; }
    [JsonPropertyName("cap")] public int Cap { get; set; }
    [JsonPropertyName("nghe")] public string Nghe { get; set; }

    /// <summary>
    /// Chooses the two-argument text when Nghe is null or empty, and the three-argument text
    /// otherwise. Both come from NgonNgu.Translate.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Nghe)
            ? NgonNgu.Translate("L16", Name, Cap)
            : NgonNgu.Translate("L17", Name, Cap, Nghe);
}

/// <summary>Một vật phẩm trong quà.</summary>
public sealed class VatPhamQua
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("ten")] public string Name { get; set; }
    [JsonPropertyName("so_luong")] public int SoLuong { get; set; }
}

/// <summary>Kết quả đổi quà.</summary>
public sealed class RewardResult
{
    public string ThongBao;
    /// <summary>
    /// Starts as an empty list, so readers can iterate it without a null check.
    /// </summary>
    public List<VatPhamQua> VatPham = new List<VatPhamQua>();
}
