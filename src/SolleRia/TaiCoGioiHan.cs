/*
 * Caps how many bytes from HTTP responses and streams are held in memory, throwing
 * InvalidDataException once a limit is passed. Tai and TaiKemGio send a GET, reject a declared
 * Content-Length above the cap, and then pass the body stream to Doc. Doc buffers the body through
 * Chep, which checks the cap on every chunk read, so the limit holds even when the header is
 * missing. GioiHan checks a single size against a cap, and no state is kept between calls.
 */
using System;

namespace SolleRia;

/// <summary>
/// Giới hạn kích thước khi tải phản hồi mạng và khi chép luồng.
/// </summary>
public static class TaiCoGioiHan
{
    /// <summary>Trần bộ nhớ cho phản hồi JSON.</summary>
    public const long JsonToiDa = 16L * 1024 * 1024;        // 16 MB

    /// <summary>Trần bộ nhớ cho dữ liệu nhị phân.</summary>
    public const long DongCoToiDa = 256L * 1024 * 1024;     // 256 MB

    /// <summary>Trần bộ nhớ cho tải xuống tệp thuần trực tiếp.</summary>
    public const long TepGameToiDa = 8L * 1024 * 1024 * 1024;   // 8 GB

    /// <summary>Trả về kích thước đã kiểm tra, hoặc trần nếu kích thước bằng 0.</summary>
    public static long GioiHan(long kichThuoc, long tran)
    {
        if (kichThuoc < 0 || kichThuoc > tran)
        {
            throw new System.IO.InvalidDataException(NgonNgu.Translate(Localization.Strings.hq()));
        }
        // Negative sizes have already thrown, so only zero maps to the cap. For example,
        // GioiHan(0, JsonToiDa) returns 16 MB and GioiHan(500, JsonToiDa) returns 500.
        return kichThuoc <= 0 ? tran : kichThuoc;
    }

    public static async System.Threading.Tasks.Task<byte[]> Doc(
        System.IO.Stream vao, long toiDa, System.Threading.CancellationToken ct)
    {
        using var ra = new System.IO.MemoryStream();
        // Chep throws before the memory stream grows past toiDa, so ToArray never copies more than
        // the cap.
        await Chep(vao, ra, toiDa, ct).ConfigureAwait(false);
        return ra.ToArray();
    }

    public static async System.Threading.Tasks.Task<long> Chep(
        System.IO.Stream vao, System.IO.Stream ra, long toiDa,
        System.Threading.CancellationToken ct)
    {
        if (toiDa < 0) throw new System.IO.InvalidDataException(NgonNgu.Translate(Localization.Strings.MF()));
        var bo = new byte[65536];
        long da = 0;
        int n;
        while ((n = await vao.ReadAsync(bo.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // Comparing with the remaining room instead of da + n cannot overflow. For example,
            // with toiDa 100000 and da 65536, a read of n 65536 exceeds 34464 and throws before
            // that chunk is written.
            if (n > toiDa - da)
            {
                throw new System.IO.InvalidDataException(NgonNgu.Translate(Localization.Strings.Mf()));
            }
            await ra.WriteAsync(bo.AsMemory(0, n), ct).ConfigureAwait(false);
            da += n;
        }
        return da;
    }

    /// <summary>Tải phản hồi với điều kiện trần tại cả Content-Length
    /// và khi đọc nội dung.</summary>
    public static async System.Threading.Tasks.Task<byte[]> Tai(
        System.Net.Http.HttpClient http, System.Uri u, long toiDa,
        System.Threading.CancellationToken ct)
    {
        var (bo, _) = await TaiKemGio(http, u, toiDa, ct).ConfigureAwait(false);
        return bo;
    }

    /// <summary>Cùng với <c>Tai</c> nhưng đồng thời trả về giá trị <c>Date:</c> từ máy chủ
    /// (nếu có).</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.KeyValuePair<byte[], System.DateTimeOffset?>>
        TaiKemGio(System.Net.Http.HttpClient http, System.Uri u, long toiDa,
                  System.Threading.CancellationToken ct)
    {
        using var yc = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, u);
        // ResponseHeadersRead returns once the headers arrive, so the body is not buffered before
        // the checks below run.
        using var phanHoi = await http.SendAsync(yc,
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        phanHoi.EnsureSuccessStatusCode();
        // Giới hạn theo Content-Length tại đây giúp dừng sớm
        var clen = phanHoi.Content.Headers.ContentLength;
        // When there is no Content-Length, clen is null and the lifted comparison is false, so
        // only Doc's cap applies.
        if (clen > toiDa)
        {
            throw new System.IO.InvalidDataException(NgonNgu.Translate(Localization.Strings.MG()));
        }
        using var vao = await phanHoi.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var bo = await Doc(vao, toiDa, ct).ConfigureAwait(false);
        // The Date value is null when the server sends no Date header.
        return new System.Collections.Generic.KeyValuePair<byte[], System.DateTimeOffset?>(
            bo, phanHoi.Headers.Date);
    }
}
