/*
 * JSON shapes for the launcher part of the update manifest: two groups, each with a version
 * number, entries to download and paths to delete, mapped through System.Text.Json using the
 * snake-case names in the attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Localization;

namespace SolleRia
{
    /// <summary>
    /// One file to fetch; entries whose Loai matches Strings.Ep() case-insensitively are addressed
    /// by Pck and Muc, and all others by DuongDan.
    /// </summary>
    public sealed class MucTai
    {
        [JsonPropertyName("loai")] public string Loai { get; set; }
        [JsonPropertyName("duong_dan")] public string DuongDan { get; set; }
        [JsonPropertyName("pck")] public string Pck { get; set; }
        [JsonPropertyName("muc")] public string Muc { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; }
        [JsonPropertyName("kich_thuoc")] public long KichThuoc { get; set; }
        [JsonPropertyName("kich_thuoc_nen")] public long KichThuocNen { get; set; }
        [JsonPropertyName("tai")] public string Tai { get; set; }
        [JsonPropertyName("nen")] public string Nen { get; set; }
        [JsonPropertyName("tu_ban")] public int TuBan { get; set; }
        [JsonPropertyName("chi_khi_thieu")] public bool ChiKhiThieu { get; set; }
        /// <summary>
        /// Left out of written JSON when null.
        /// </summary>
        [JsonPropertyName("thay_sha256")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string ThaySha256 { get; set; }

        [JsonIgnore] public bool LaPck { get { return string.Equals(Loai, Strings.Ep(), System.StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// For those entries the display name joins Pck and Muc with Strings.EQ(); otherwise it is
        /// DuongDan.
        /// </summary>
        [JsonIgnore] public string Ten { get { return LaPck ? Pck + Strings.EQ() + Muc : DuongDan; } }
    }

    public sealed class MucXoa
    {
        [JsonPropertyName("duong_dan")] public string DuongDan { get; set; }
        [JsonPropertyName("tu_ban")] public int TuBan { get; set; }
    }

    public sealed class NhomLauncher
    {
        [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
        /// <summary>
        /// Lists start empty, so a manifest that omits them gives empty lists rather than null.
        /// </summary>
        [JsonPropertyName("tep")] public List<MucTai> Tep { get; set; } = new List<MucTai>();
        [JsonPropertyName("xoa")] public List<MucXoa> Xoa { get; set; } = new List<MucXoa>();
        /// <summary>
        /// Excluded from JSON in both directions, so it only ever holds what code assigns.
        /// </summary>
        [JsonIgnore] public byte[] BangChung { get; set; }
    }

    public sealed class PhanLauncher
    {
        [JsonPropertyName("dong_co")] public NhomLauncher DongCo { get; set; }
        [JsonPropertyName("giao_dien")] public NhomLauncher GiaoDien { get; set; }
    }
}
