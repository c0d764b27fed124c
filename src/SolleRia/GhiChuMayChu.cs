/*
 * Builds the query address for server-side release notes, downloads the reply under a byte cap and
 * a time limit, and keeps it only when its "ok" flag is true. Gan cleans each note with LamSach
 * and writes it, keyed by the normalized language, into the current manifest and the matching
 * history entries. LichSuTu can instead build a whole history from the reply. Chon reads those
 * per-language notes back, falling back to the language-based text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

/// <summary>Ghi chú phát hành đặt trên máy phục vụ, cập nhật độc lập khỏi bản ứng dụng.</summary>
public sealed class BanGhiChu
{
    [JsonPropertyName("phien_ban")] public int PhienBan { get; set; }
    [JsonPropertyName("ten_ban")] public string? TenBan { get; set; }
    [JsonPropertyName("luc")] public string? Luc { get; set; }
    [JsonPropertyName("bat_buoc")] public bool BatBuoc { get; set; }
    [JsonPropertyName("ghi_chu")] public string? GhiChu { get; set; }
    [JsonPropertyName("sua_luc")] public string? SuaLuc { get; set; }
}

/// <summary>Kết quả đọc ghi chú từ máy phục vụ; chỉ được nhận khi "ok" là true.</summary>
public sealed class TraGhiChu
{
    /// <summary>
    /// Doc discards any reply where this flag is false, so the remaining fields are read only from
    /// accepted replies.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("nn")] public string? LanguageCode { get; set; }
    [JsonPropertyName("ma")] public string? Ma { get; set; }
    [JsonPropertyName("moi_nhat")] public int MoiNhat { get; set; }
    /// <summary>
    /// These list defaults can still be replaced by null from JSON, which is why callers guard both
    /// lists with null checks.
    /// </summary>
    [JsonPropertyName("ban")] public List<BanGhiChu>? Ban { get; set; } = new();
    [JsonPropertyName("lich_su")] public List<BanGhiChu>? LichSu { get; set; } = new();
}

/// <summary>Ghi chú phát hành cập nhật độc lập trên máy phục vụ.</summary>
public static class GhiChuMayChu
{
    /// <summary>Số giây chờ tối đa cho một lần tải ghi chú.</summary>
    public const int GiayCho = 3;
    /// <summary>Trần chiều dài sau lọc ký tự.</summary>
    public const int DaiToiDa = 1000;

    /// <summary>Chọn đoạn theo ngôn ngữ hiện tại; không có thì rơi về bản theo ngôn ngữ.</summary>
    public static string? Chon(IDictionary<string, string>? trucTiep, string macDinh, IDictionary<string, string>? theoNgonNgu)
    {
        // Only a non-blank direct note wins; a missing, empty or whitespace entry falls through to
        // NgonNgu.TheoNgonNgu.
        if (trucTiep is not null && trucTiep.TryGetValue(NgonNgu.Hien ?? "vn", out var chon) && !string.IsNullOrWhiteSpace(chon))
            return chon;
        return NgonNgu.TheoNgonNgu(macDinh, theoNgonNgu);
    }
    /// <summary>Địa chỉ hỏi ghi chú: từ phiên bản, ngôn ngữ và số mục lịch sử tối đa.</summary>
    public static Uri? DiaChi(Uri manifest, ReleaseManifest? bv, int tu, string nn, int so = 30)
    {
        // A null base means no notes address can be formed, and callers then get null.
        var goc = KenhVa.Noi(manifest, bv?.LienKet?.GhiChuBan);
        if (goc is null) return null;
        // The start version is clamped to at least 0, and the history count to 1 through SoLichSu;
        // for example, so = 100 gives 30 and so = 0 gives 1.
        var truyVan = Localization.Strings.gg() + Math.Max(0, tu).ToString() + Localization.Strings.gH() + Uri.EscapeDataString(NgonNgu.ChuanHoa(nn) ?? "vn") + Localization.Strings.gh() + Math.Max(1, Math.Min(SoLichSu, so)).ToString();
        var b = new UriBuilder(goc) { Fragment = Localization.Strings.C() };
        var cu = (b.Query ?? Localization.Strings.C()).TrimStart('?');
        // Any query already on the base address is kept, and the notes parameters are appended
        // after it.
        b.Query = cu.Length == 0 ? truyVan : cu + Localization.Strings.dZ() + truyVan;
        return b.Uri;
    }
    /// <summary>Bỏ ký tự điều khiển (giữ xuống dòng) và dấu định hướng văn bản, cắt theo DaiToiDa rồi bỏ khoảng trắng hai đầu.</summary>
    public static string LamSach(string? s)
    {
        if (string.IsNullOrEmpty(s)) return Localization.Strings.C();
        var b = new StringBuilder(Math.Min(s.Length, DaiToiDa));
        // Tabs become a visible symbol so the control filter keeps them, and CR becomes LF, so
        // "a\r\nb" turns into "a\n\nb".
        var nguon = s.Replace("\t", "␉").Replace('\r', '\n');
        for (var i = 0; i < nguon.Length; i++)
        {
            var ch = nguon[i];
            // The length check comes before the append, so at most DaiToiDa characters are kept
            // before trimming.
            if (b.Length >= DaiToiDa) break;
            // This covers the Unicode bidi embedding and override marks, the isolate marks, and
            // the left-to-right and right-to-left marks.
            var cachHang = (ch >= '\u202A' && ch <= '\u202E') || (ch >= '\u2066' && ch <= '\u2069') || ch == '\u200E' || ch == '\u200F';
            // LF is the only control character kept.
            if (ch == '\n' || (!char.IsControl(ch) && !cachHang)) b.Append(ch);
        }
        // Cutting at DaiToiDa can split a surrogate pair, so a trailing high surrogate is dropped.
        if (b.Length > 0 && char.IsHighSurrogate(b[^1])) b.Length--;
        return b.ToString().Trim();
    }
    /// <summary>Gắn ghi chú đã làm sạch vào bản hiện tại và lịch sử theo ngôn ngữ; trả số mục được gắn.</summary>
    public static int Gan(TraGhiChu? kq, string nn, ReleaseManifest? bv, LichSuBanVa? ls)
    {
        if (kq is null) return 0;
        var nnChuan = NgonNgu.ChuanHoa(nn) ?? "vn";
        var theoBan = new Dictionary<int, string>();
        // History is read before Ban, so a Ban note overwrites a history note for the same
        // version; a note that cleans to nothing never overwrites.
        foreach (var g in (kq.LichSu ?? new List<BanGhiChu>()).Concat(kq.Ban ?? new List<BanGhiChu>()))
        {
            if (g is null || g.PhienBan <= 0) continue;
            var sach = LamSach(g.GhiChu);
            if (sach.Length > 0) theoBan[g.PhienBan] = sach;
        }
        var dem = 0;
        // The count includes the current release plus each history entry that received a note.
        if (bv is not null && theoBan.TryGetValue(bv.PhienBan, out var ghiChu))
        {
            bv.GhiChuTrucTiep[nnChuan] = ghiChu;
            dem++;
        }
        if (ls?.Ban is not null)
        {
            foreach (var muc in ls.Ban)
            {
                if (muc is not null && theoBan.TryGetValue(muc.PhienBan, out var ghi))
                {
                    muc.GhiChuTrucTiep[nnChuan] = ghi;
                    dem++;
                }
            }
        }
        return dem;
    }
    /// <summary>Dựng lịch sử bản từ ghi chú máy phục vụ; mỗi phiên bản lấy mục đầu tiên.</summary>
    public static LichSuBanVa? LichSuTu(TraGhiChu? kq)
    {
        var hopLe = kq?.LichSu?.Where(q => q is not null && q.PhienBan > 0).ToList();
        if (hopLe is null || hopLe.Count == 0) return null;
        // The top version is the larger of MoiNhat and the highest listed version.
        var ls = new LichSuBanVa { PhienBan = Math.Max(kq!.MoiNhat, hopLe.Max(q => q.PhienBan)) };
        // GroupBy keeps first-seen order, so duplicate versions keep their earliest entry.
        foreach (var e in hopLe.GroupBy(g => g.PhienBan).Select(n => n.First()))
            ls.Ban.Add(new BanTrongLichSu { PhienBan = e.PhienBan, TenBan = LamSach(e.TenBan), Luc = e.Luc, BatBuoc = e.BatBuoc, GhiChu = LamSach(e.GhiChu) });
        return ls;
    }
    /// <summary>Tải thân có giới hạn byte và hạn giờ; lỗi hoặc "ok" sai đều trả null.</summary>
    public static async Task<TraGhiChu?> Doc(HttpClient http, Uri? u, CancellationToken huy)
    {
        if (http is null || u is null) return null;
        try
        {
            // The linked source cancels on either the caller's token or the GiayCho timeout.
            using var cat = CancellationTokenSource.CreateLinkedTokenSource(huy);
            cat.CancelAfter(TimeSpan.FromSeconds(GiayCho));
            var b = await TaiCoGioiHan.Tai(http, u, ByteToiDa, cat.Token).ConfigureAwait(false);
            // A JSON null, or a reply whose "ok" is false, yields null, just like any exception,
            // including cancellation.
            return JsonSerializer.Deserialize<TraGhiChu>(b, KenhVa.JsonOptions) is { Ok: true } q ? q : null;
        }
        catch (Exception) { return null; }
    }
    /// <summary>Trần byte của thân phản hồi.</summary>
    public const long ByteToiDa = 1L * 1024 * 1024;
    /// <summary>Số mục lịch sử tối đa mỗi lần hỏi.</summary>
    public const int SoLichSu = 30;
}
