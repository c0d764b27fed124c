/*
 * Fetches the launcher background image over HTTP, validates it and keeps it in a per-server cache
 * file, next to a metadata file that holds the last ETag and the next time to ask. Callers first
 * show DocBanLuu's cached bitmap, then await Hoi. Hoi returns early while the cache is still
 * fresh; otherwise it sends a conditional GET and turns 304, 404, errors or a new image into a
 * BackgroundResult. New bytes must pass a content-type check, a 4 MiB cap and a decode that
 * accepts only JPEG or PNG up to 4096 pixels per side before they are written.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace SolleRia
{
    /// <summary>
    /// Tải ảnh nền của launcher từ máy chủ web.
    ///
    /// Bộ nhớ đệm: nhớ ETag của lần trước trong tệp đi kèm <see cref="TepLuu"/>. Cùng ảnh thì máy
    /// chủ trả 304 rồi dùng lại bản đã lưu; chỉ tải lại khi đổi.
    /// </summary>
    public sealed class ServerBackground : IDisposable
    {
        public const string Duong = "/launcher-ui/anh-nen.php";
        public const string NhanQua = "nhan_qua";

        /// <summary>
        /// Kích thước tối đa của ảnh tải về.
        /// </summary>
        public const int ToiDaByte = 4 * 1024 * 1024;

        /// <summary>
        /// Largest width or height, in pixels, that GiaiMaAnh accepts; a side of 0 or above 4096
        /// rejects the image.
        /// </summary>
        public const int ToiDaCanh = 4096;

        /// <summary>
        /// Thời gian hỏi lại khi máy chủ không gửi max-age.
        /// </summary>
        public static readonly TimeSpan HoiLaiMacDinh = TimeSpan.FromMinutes(5);

        public readonly Uri DiaChi;
        private readonly string tepLuu;
        private readonly HttpClient http;
        /// <summary>
        /// True when the caller keeps ownership of http, so Dispose leaves it open; the
        /// ChungChiGhim constructor passes false because it builds the client itself through
        /// KenhVa.TaoHttp.
        /// </summary>
        private readonly bool giuHttp;

        public ServerBackground(Uri diaChi, ChungChiGhim ghim, string thuMucDuLieu)
            : this(diaChi, KenhVa.TaoHttp(ghim, null), thuMucDuLieu, giuHttp: false) { }

        public ServerBackground(Uri diaChi, HttpClient http, string thuMucDuLieu, bool giuHttp)
        {
            DiaChi = diaChi ?? throw new ArgumentNullException(nameof(diaChi));
            this.http = http;
            this.giuHttp = giuHttp;
            string phienBan = "";
            // Scans the query for a v= parameter, and if several appear the last one wins; without
            // one the version part stays empty, and LamSach turns that into its fallback name.
            foreach (string thamSo in (diaChi.Query ?? "").TrimStart('?').Split('&'))
                if (thamSo.StartsWith("v=", StringComparison.Ordinal))
                    phienBan = Uri.UnescapeDataString(thamSo.Substring(2));
            // Cache path is data folder\cache\host_port_version.png, with each part sanitised;
            // e.g. host a-b.c, port 443 and v=3 give a-b.c_443_3.png, so a new version value
            // starts a separate cache.
            tepLuu = Path.Combine(thuMucDuLieu, "cache", LamSach(diaChi.Host) + "_" + diaChi.Port.ToString(CultureInfo.InvariantCulture) + "_" + LamSach(phienBan) + ".png");
        }

        /// <summary>
        /// Nối đường dẫn ảnh nền vào gốc trang (xem <see cref="GocTrang"/>).
        /// </summary>
        public static Uri TaoDiaChi(Uri manifest, ReleaseManifest bv, string loai)
            => KenhVa.Noi(GocTrang(manifest, bv), Duong + "?" + NhanQua + "=" + Uri.EscapeDataString(loai ?? ""));

        /// <summary>
        /// Gốc trang: LienKet.DangKy nối vào dẫn manifest; không có thì dùng dẫn manifest.
        /// </summary>
        public static Uri GocTrang(Uri manifest, ReleaseManifest bv)
            => KenhVa.Noi(manifest, bv?.LienKet?.DangKy) ?? manifest;

        public string TepLuu => tepLuu;

        /// <summary>
        /// Đọc bản đã lưu — để form hiện ảnh trước khi mạng kịp trả lời, tránh thoáng
        /// màu trơn ở mỗi lần mở launcher.
        /// </summary>
        public Bitmap DocBanLuu()
        {
            try
            {
                if (!File.Exists(tepLuu)) return null;
                Bitmap anh = GiaiMaAnh(File.ReadAllBytes(tepLuu));
                if (anh == null) XoaBanLuu(); // bỏ file hỏng sẽ hỏng lại mãi
                return anh;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Hỏi máy chủ có ảnh mới không. Bên gọi nhớ hiện <see cref="DocBanLuu"/> trước.
        ///
        /// Chạy nền, không chặn mở form.
        /// </summary>
        public async Task<BackgroundResult> Hoi(CancellationToken huy)
        {
            string etag = null;
            DateTime hanHoi = DateTime.MinValue;
            // DocMeta returns true even when the metadata cannot be read, leaving etag null and
            // hanHoi at MinValue, so an image without usable metadata counts as cached but already
            // expired.
            bool coBanLuu = File.Exists(tepLuu) && DocMeta(out etag, out hanHoi);
            if (coBanLuu && DateTime.UtcNow < hanHoi)
                return new BackgroundResult { TrangThai = TrangThai.GiuNguyen, LyDo = "cache còn hạn" };
            using var yeuCau = new HttpRequestMessage(HttpMethod.Get, DiaChi);
            // The stored ETag is sent only when the image file exists, so a 304 answer always has
            // a local copy to refer to.
            if (coBanLuu && !string.IsNullOrEmpty(etag)) yeuCau.Headers.TryAddWithoutValidation(Strings.kY(), etag);
            using var huyGop = CancellationTokenSource.CreateLinkedTokenSource(huy);
            // The linked source adds a 15 second limit on top of the caller's token; the catches
            // turn only this timeout into an error result, while a cancellation by the caller
            // propagates as an exception.
            huyGop.CancelAfter(TimeSpan.FromSeconds(15));
            HttpResponseMessage phanHoi;
            try { phanHoi = await http.SendAsync(yeuCau, HttpCompletionOption.ResponseHeadersRead, huyGop.Token).ConfigureAwait(false); }
            catch (HttpRequestException e) { return TaoLoi(Strings.ky() + e.Message); }
            catch (OperationCanceledException) when (!huy.IsCancellationRequested)
            { return TaoLoi(Strings.kZ()); }
            using (phanHoi)
            {
                TimeSpan hanMoi = phanHoi.Headers.CacheControl?.MaxAge ?? HoiLaiMacDinh;
                // Cache lifetime is max-age capped at one day, or five minutes when the response
                // has none; e.g. max-age 172800 s becomes 1 day, while max-age 60 stays 60 s.
                if (hanMoi > TimeSpan.FromDays(1)) hanMoi = TimeSpan.FromDays(1);
                if (phanHoi.StatusCode == HttpStatusCode.NotModified)
                {
                    // A 304 with no local copy cannot be served, so it is reported as an error
                    // rather than as unchanged.
                    if (!coBanLuu) return TaoLoi(Strings.kz());
                    // Keeps the old ETag and only moves the next-ask time forward.
                    GhiMeta(etag, DateTime.UtcNow + hanMoi);
                    return new BackgroundResult { TrangThai = TrangThai.GiuNguyen, LyDo = "304" };
                }
                if (phanHoi.StatusCode == HttpStatusCode.NotFound)
                {
                    // Admin gỡ ảnh đã chọn — bỏ bản cũ kẻo mãi vẫn là ảnh cũ.
                    XoaBanLuu();
                    return new BackgroundResult { TrangThai = TrangThai.KhongCo, LyDo = "404" };
                }
                if (!phanHoi.IsSuccessStatusCode) return TaoLoi(Strings.LB() + (int)phanHoi.StatusCode);
                string loaiNoiDung = phanHoi.Content.Headers.ContentType?.MediaType;
                // Only the two media types named by Strings.IN() and Strings.Im() pass; a response
                // without a Content-Type gives null and fails.
                if (loaiNoiDung != Strings.IN() && loaiNoiDung != Strings.Im())
                    return TaoLoi(Strings.Lb() + loaiNoiDung);
                // The declared length is checked early but may be missing; the read loop enforces
                // the same cap on the bytes actually received.
                if (phanHoi.Content.Headers.ContentLength > ToiDaByte)
                    return TaoLoi(Strings.LC() + ToiDaByte + Strings.Lc());
                byte[] duLieu;
                try
                {
            using (Stream nguon = await phanHoi.Content.ReadAsStreamAsync(huyGop.Token).ConfigureAwait(false))
            using (MemoryStream dich = new MemoryStream())
            {
                byte[] boDem = new byte[81920];
                int soByte;
                while ((soByte = await nguon.ReadAsync(boDem, 0, boDem.Length, huyGop.Token).ConfigureAwait(false)) > 0)
                {
                    dich.Write(boDem, 0, soByte);
                    // Stops as soon as the total exceeds 4,194,304 bytes, so exactly 4 MiB is
                    // accepted and at most one more 81,920-byte read is held past the cap.
                    if (dich.Length > ToiDaByte) return TaoLoi(Strings.LC() + ToiDaByte + Strings.Lc());
                }
                duLieu = dich.ToArray();
            }
                }
                catch (Exception e) when (e is IOException || e is HttpRequestException)
                { return TaoLoi(Strings.LD() + e.Message); }
                catch (OperationCanceledException) when (!huy.IsCancellationRequested)
                { return TaoLoi(Strings.kZ()); }
                // The decode is the real format check: bytes that are not JPEG or PNG, or that
                // exceed 4096 pixels per side, are rejected whatever the header claimed.
                Bitmap anh = GiaiMaAnh(duLieu);
                if (anh == null)
                    return TaoLoi(Strings.Ld() + ToiDaCanh + Strings.LE());
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tepLuu));
                    File.WriteAllBytes(tepLuu + Strings.Hm(), duLieu);
                    // Bytes go to a sibling file first and are then moved over the cache file, so
                    // DocBanLuu never reads a half-written image; metadata is written only after
                    // the move succeeds.
                    File.Move(tepLuu + Strings.Hm(), tepLuu, true);
                    GhiMeta(phanHoi.Headers.ETag?.ToString(), DateTime.UtcNow + hanMoi);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                return new BackgroundResult { TrangThai = TrangThai.Moi, Anh = anh, LyDo = "mới" };
            }
        }

        /// <summary>
        /// Anh is set only for Moi; LyDo carries a short reason or error text in every state.
        /// </summary>
        public sealed class BackgroundResult
        {
            public TrangThai TrangThai;
            public Bitmap Anh;
            public string LyDo;
        }

        public enum TrangThai { GiuNguyen, Moi, KhongCo, Loi }

        private static BackgroundResult TaoLoi(string lyDo) => new BackgroundResult { TrangThai = TrangThai.Loi, LyDo = lyDo };

        private static Bitmap GiaiMaAnh(byte[] duLieu)
        {
            // Undecodable data surfaces from GDI+ as one of the caught exception types, and all of
            // them map to null.
            try
            {
                using (MemoryStream luong = new MemoryStream(duLieu))
                using (Image goc = Image.FromStream(luong, false, true))
                {
                    // The format comes from the decoded data, not from the file name or the
                    // Content-Type.
                    if (!goc.RawFormat.Equals(ImageFormat.Jpeg) && !goc.RawFormat.Equals(ImageFormat.Png)) return null;
                    if (goc.Width <= 0 || goc.Height <= 0 || goc.Width > ToiDaCanh || goc.Height > ToiDaCanh) return null;
                    Bitmap ketQua = new Bitmap(goc); // Bitmap độc lập khỏi stream nguồn
                    // Resolution is forced to 96 dpi whatever the file declares.
                    ketQua.SetResolution(96f, 96f);
                    return ketQua;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is OutOfMemoryException || e is ExternalException)
            {
                return null;
            }
        }

        private bool DocMeta(out string etag, out DateTime hanHoi)
        {
            etag = null; hanHoi = DateTime.MinValue;
            try
            {
                // The metadata file sits next to the image with the suffix Strings.Eo(): line one
                // is the ETag (empty for none), line two the next-ask time in UTC ticks.
                string[] dong = File.ReadAllLines(tepLuu + Strings.Eo());
                if (dong.Length < 2) return true;
                etag = dong[0].Length == 0 ? null : dong[0];
                // An unparsable, non-positive or out-of-range tick value leaves hanHoi at
                // MinValue, which reads as expired.
                if (long.TryParse(dong[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
                    && ticks > 0 && ticks < DateTime.MaxValue.Ticks) hanHoi = new DateTime(ticks, DateTimeKind.Utc);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return true; }
        }

        private void GhiMeta(string etag, DateTime hanHoi)
        {
            try
            {
                // Line breaks are stripped from the ETag so it cannot spill into the ticks line.
                File.WriteAllLines(tepLuu + Strings.Eo(), new[] { (etag ?? "").Replace("\r", "").Replace("\n", ""), hanHoi.Ticks.ToString(CultureInfo.InvariantCulture) });
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private void XoaBanLuu()
        {
            // Image and metadata are deleted separately, so a failure on one still lets the other
            // go.
            foreach (string tep in new[] { tepLuu, tepLuu + Strings.Eo() })
                try { if (File.Exists(tep)) File.Delete(tep); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private static string LamSach(string chuoi)
        {
            StringBuilder ketQua = new StringBuilder();
            // Keeps ASCII letters and digits plus '.', '_' and '-', and replaces everything else,
            // including non-ASCII letters, with '_'; an empty result uses Strings.EP() instead.
            foreach (char kyTu in chuoi ?? "") ketQua.Append(char.IsLetterOrDigit(kyTu) && kyTu < 128 || kyTu == '.' || kyTu == '_' || kyTu == '-' ? kyTu : '_');
            return ketQua.Length == 0 ? Strings.EP() : ketQua.ToString();
        }

        public void Dispose() { if (!giuHttp) http.Dispose(); }
    }
}
