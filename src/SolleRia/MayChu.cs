/*
 * Defines the objects that the server status and patch history JSON are read into, with each
 * property mapped to a snake_case name. A few computed properties are marked JsonIgnore, so they
 * are never serialized. They choose which localized text to show and decide whether the gate
 * counts as open.
 */
namespace SolleRia
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text.Json.Serialization;

    public sealed class TrangThaiMayChu
    {
        /// <summary>"" hoặc máy chủ hiện hành => mở cổng.</summary>
        [JsonPropertyName("may_chu")]
        public string MayChu { get; set; }

        [JsonPropertyName("thong_bao")]
        public string ThongBao { get; set; }

        /// <summary>Bản dịch theo mã ngôn ngữ ("vi","en",...).</summary>
        [JsonPropertyName("thong_bao_nn")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> ThongBaoNn { get; set; }

        /// <summary>
        /// Derived text: NgonNgu.TheoNgonNgu picks a value from the default message ThongBao and
        /// the per-language map ThongBaoNn.
        /// </summary>
        [JsonIgnore]
        public string ThongBaoHien => NgonNgu.TheoNgonNgu(ThongBao, ThongBaoNn);

        /// <summary>
        /// True when MayChu is null or empty, or when it equals Localization.Strings.ER() under
        /// ordinal ==. For example, "" gives true, and any other non-matching value gives false.
        /// </summary>
        [JsonIgnore]
        public bool Mo => string.IsNullOrEmpty(MayChu) || MayChu == Localization.Strings.ER();
    }

    public sealed class BanTrongLichSu
    {
        [JsonPropertyName("phien_ban")]
        public int PhienBan { get; set; }

        [JsonPropertyName("ten_ban")]
        public string TenBan { get; set; }

        [JsonPropertyName("luc")]
        public string Luc { get; set; }

        [JsonPropertyName("ghi_chu")]
        public string GhiChu { get; set; }

        [JsonPropertyName("ghi_chu_nn")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> GhiChuNn { get; set; }

        /// <summary>
        /// Keys compare case-insensitively, so "VI" and "vi" reach the same entry. The map is
        /// filled only from code, because its property is getter-only and JsonIgnore.
        /// </summary>
        private readonly Dictionary<string, string> ghiChuTrucTiep = new(StringComparer.OrdinalIgnoreCase);

        [JsonIgnore]
        public Dictionary<string, string> GhiChuTrucTiep => ghiChuTrucTiep;

        /// <summary>
        /// The direct-note map goes first, ahead of the default note and the JSON language map,
        /// when GhiChuMayChu.Chon chooses the shown text.
        /// </summary>
        [JsonIgnore]
        public string GhiChuHien => GhiChuMayChu.Chon(GhiChuTrucTiep, GhiChu, GhiChuNn);

        [JsonPropertyName("bat_buoc")]
        public bool BatBuoc { get; set; }

        [JsonPropertyName("so_muc")]
        public int SoMuc { get; set; }

        /// <summary>
        /// The totals use long so that byte counts beyond the int range do not overflow.
        /// </summary>
        [JsonPropertyName("tong_byte")]
        public long TongByte { get; set; }

        [JsonPropertyName("tong_nen")]
        public long TongNen { get; set; }
    }

    public sealed class LichSuBanVa
    {
        [JsonPropertyName("phien_ban")]
        public int PhienBan { get; set; }

        /// <summary>
        /// Starts as an empty list, so JSON without "ban" leaves it empty rather than null. An
        /// explicit null still yields null, which callers guard against with ?.
        /// </summary>
        [JsonPropertyName("ban")]
        public List<BanTrongLichSu> Ban { get; set; } = new List<BanTrongLichSu>();
    }
}
