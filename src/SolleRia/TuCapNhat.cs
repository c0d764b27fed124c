/*
 * Keeps the launcher's engine files and web-interface folder in step with an update manifest, and
 * removes what earlier updates left behind. Every download goes through TaiVe, which checks
 * SHA-256 and size before it writes anything. CapNhatDongCo stages engine files as ".moi-lc"
 * siblings and then swaps them in one at a time. CapNhatGiaoDien builds a complete ".moi-lc"
 * folder and swaps the whole folder through DoiThuMuc. Old copies that cannot be deleted at once
 * are renamed with ".cu-lc", and a later run of DonBanCu, DonBanSaoCu or DonDongCoNhieuTep removes
 * them. Moves that may hit locks are retried through ThuLai, using the shared SoLanThuTep and
 * ChoThuTepMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

/// <summary>
/// Tự cập nhật. Nhóm <c>dong_co</c> gồm EXE game và các tệp đi kèm, nhóm
/// giao diện gồm thư mục giao diện web. Mỗi tệp được tải về, kiểm tra
/// SHA-256 và kích thước rồi mới thay vào chỗ tệp cũ.
/// </summary>
public static class TuCapNhat
{
    /// <summary>
    /// Phần mở rộng của tệp hoặc thư mục cũ được đổi tên tại chỗ khi
    /// không xóa được ngay.
    /// </summary>
    public const string DuoiCu = ".cu-lc";

    /// <summary>Phần mở rộng của bản đang viết dở.</summary>
    private const string DuoiMoi = ".moi-lc";

    /// <summary>
    /// Dọn các bản cũ đã đổi tên (<c>*.cu-lc</c>) còn sót từ lần cập nhật
    /// trước: chỉ tầng trên cùng của <paramref name="thuMucExe"/>, toàn bộ
    /// cây tệp của <paramref name="thuMucLauncher"/>.
    /// </summary>
    /// <remarks>
    /// Bỏ qua thư mục rỗng tên hoặc không tồn tại. Tệp, thư mục nào không
    /// xóa được thì để lần sau.
    /// </remarks>
    public static void DonBanCu(string thuMucExe, string? thuMucLauncher = null)
    {
        // One helper serves both folders and only the depth of the file search differs. The search
        // for "*.cu-lc" directories always covers the top level only, which is where DoiThuMuc
        // leaves a renamed interface folder.
        Action<string?, SearchOption> don = (dir, cach) =>
        {
            // A null launcher folder (the default) or a missing one makes that call do nothing, so
            // callers need no checks of their own.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return;
            }

            // A file that fails to delete is skipped and keeps its name, so the next run tries it
            // again.
            foreach (var tep in Directory.GetFiles(dir, "*.cu-lc", cach))
            {
                try
                {
                    File.Delete(tep);
                }
                catch (Exception)
                {
                }
            }

            // Thư mục cũ đã đổi tên cũng xóa.
            foreach (var thuMuc in Directory.GetDirectories(dir, "*.cu-lc"))
            {
                try
                {
                    Directory.Delete(thuMuc, recursive: true);
                }
                catch (Exception)
                {
                }
            }
        };

        don(thuMucExe, SearchOption.TopDirectoryOnly);
        don(thuMucLauncher, SearchOption.AllDirectories);
    }

    /// <summary>
    /// Dọn các bản sao EXE cũ hơn nằm cạnh EXE đang chạy, có cùng tên sản
    /// phẩm nhưng nội dung khác nó. Bản nào không xóa được thì đổi tên
    /// sang <c>.cu-lc</c>.
    /// </summary>
    /// <param name="exeDangChay">Đường dẫn EXE đang chạy.</param>
    /// <returns>Số tệp đã xóa hoặc đổi tên.</returns>
    public static int DonBanSaoCu(string? exeDangChay)
    {
        // Returns 0 without touching the disk when the path is null, empty or names no file.
        if (string.IsNullOrEmpty(exeDangChay) || !File.Exists(exeDangChay))
        {
            return 0;
        }

        // The running EXE's ProductName decides which neighbouring EXEs count as copies. Without
        // one there is nothing to compare, so nothing is removed.
        var sanPham = FileVersionInfo.GetVersionInfo(exeDangChay).ProductName;
        if (string.IsNullOrEmpty(sanPham))
        {
            return 0;
        }

        // Only files last written strictly before the running EXE are candidates, so a copy that
        // is newer or has the same timestamp is never touched.
        var moc = File.GetLastWriteTimeUtc(exeDangChay);
        string? vanTay = null;
        var dem = 0;
        foreach (var tep in Directory.GetFiles(Path.GetDirectoryName(exeDangChay)!, "*.exe", SearchOption.TopDirectoryOnly))
        {
            // The running EXE is skipped by comparing full paths case-insensitively, so a
            // differently written path to the same file still matches.
            if (string.Equals(Path.GetFullPath(tep), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // If reading version info, hashing or even the fallback rename throws, the outer catch
            // leaves that file as it is and does not count it.
            try
            {
                // Chỉ xét bản có cùng tên sản phẩm với EXE đang chạy.
                var sanPhamTep = FileVersionInfo.GetVersionInfo(tep).ProductName;
                // As the one exception to an exact match, a running "SolleRia" also treats
                // "SolleRia.tach" as the same product.
                if (sanPhamTep != sanPham && !(sanPham == "SolleRia" && sanPhamTep == "SolleRia.tach"))
                {
                    continue;
                }

                if (File.GetLastWriteTimeUtc(tep) >= moc)
                {
                    continue;
                }

                // Bản trùng nội dung với EXE đang chạy thì giữ lại.
                vanTay ??= ShaTep(exeDangChay);
                // The running EXE is hashed once, on the first candidate that gets this far. Both
                // hashes come from ShaTep in lowercase, so plain equality is exact, and a
                // byte-identical copy is kept.
                if (ShaTep(tep) == vanTay)
                {
                    continue;
                }

                // Deletion is tried first. If it throws, the copy is renamed to "<name>.cu-lc",
                // overwriting an earlier one, so DonBanCu can remove it later. Either outcome adds
                // one to the count.
                try
                {
                    File.Delete(tep);
                    dem++;
                }
                catch (Exception)
                {
                    File.Move(tep, tep + DuoiCu, overwrite: true);
                    dem++;
                }
            }
            catch (Exception)
            {
                // Bỏ qua tệp không đọc hoặc không xử lý được.
            }
        }

        return dem;
    }

    /// <summary>
    /// Launcher chạy từ EXE đơn tệp.
    /// </summary>
    public static bool LaMotExe => string.IsNullOrEmpty(typeof(TuCapNhat).Assembly.Location);

    /// <summary>
    /// Khi chạy từ EXE đơn tệp, xóa các tệp rời của bản nhiều tệp trước đây
    /// và thư mục <c>updates</c> nếu trong đó chỉ còn tệp đánh dấu.
    /// </summary>
    /// <returns>Số mục đã xóa.</returns>
    public static int DonDongCoNhieuTep(string thuMucExe)
    {
        // Does nothing unless LaMotExe is true, which it is when Assembly.Location is empty, as
        // .NET reports for assemblies bundled into a single-file app.
        if (!LaMotExe || string.IsNullOrEmpty(thuMucExe))
        {
            return 0;
        }

        var dem = 0;
        // Only the listed names are removed, and only directly in the EXE folder. A file that
        // fails to delete is not counted.
        foreach (var ten in TepDongCoNhieuTep)
        {
            var duongDan = Path.Combine(thuMucExe, ten);
            if (File.Exists(duongDan))
            {
                try
                {
                    File.Delete(duongDan);
                    dem++;
                }
                catch (Exception)
                {
                    // Bỏ qua.
                }
            }
        }

        var thuMuc = Path.Combine(thuMucExe, "updates");
        // The folder goes only when every file under it, at any depth, has the name given by
        // Localization.Strings.Mn(). Because All is true for an empty sequence, an empty folder,
        // or one with only empty subfolders, is deleted too.
        if (Directory.Exists(thuMuc)
            && Directory.GetFiles(thuMuc, "*", SearchOption.AllDirectories)
                .All(t => string.Equals(Path.GetFileName(t), Localization.Strings.Mn(), StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                Directory.Delete(thuMuc, recursive: true);
                dem++;
            }
            catch (Exception)
            {
                // Bỏ qua.
            }
        }

        return dem;
    }

    /// <summary>
    /// Mục trong manifest không cần khi chạy từ EXE đơn tệp: các tệp giao
    /// diện và các tệp rời của bản nhiều tệp.
    /// </summary>
    /// <returns><see langword="true"/> khi bỏ qua được mục này.</returns>
    public static bool ThuaKhiMotExe(string? duongDan)
    {
        // A null path becomes "" and is never skippable. Backslashes become slashes first, so
        // "giao_dien\x.js" and "giao_dien/x.js" both match the prefix.
        var chuan = (duongDan ?? "").Replace('\\', '/');
        // The whole relative path is compared with the bare names in TepDongCoNhieuTep, so
        // "libEGL.dll" matches but "sub/libEGL.dll" does not.
        return chuan.StartsWith("giao_dien/", StringComparison.OrdinalIgnoreCase)
            || TepDongCoNhieuTep.Any(t => string.Equals(t, chuan, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Đường dẫn đích trên đĩa của một mục trong nhóm <c>dong_co</c>.
    /// </summary>
    /// <param name="exeDangChay">Đường dẫn EXE đang chạy.</param>
    /// <param name="duongDan">Đường dẫn tương đối trong manifest.</param>
    /// <remarks>
    /// Mục <c>dong_co.exe</c> trỏ tới chính <paramref name="exeDangChay"/>;
    /// các mục khác nằm trong thư mục của nó. Trả về <see langword="null"/>
    /// khi đường dẫn không an toàn.
    /// </remarks>
    public static string? DichDongCo(string exeDangChay, string? duongDan)
    {
        // "dong_co.exe" always maps to the running EXE, whatever that file is called on disk. This
        // is how the engine group replaces the launcher itself.
        if (string.Equals((duongDan ?? "").Replace('\\', '/'), "dong_co.exe", StringComparison.OrdinalIgnoreCase))
        {
            return exeDangChay;
        }

        // Every other entry is resolved against the EXE's folder by ThuMucGame.DuongAnToan. A null
        // result passes through, and callers treat null as a rejected entry.
        return ThuMucGame.DuongAnToan(Path.GetDirectoryName(exeDangChay)!, duongDan);
    }

    /// <summary>
    /// Nhóm có phiên bản mới hơn bản đang chạy và có tệp để cập nhật.
    /// </summary>
    public static bool CanCapNhat(NhomLauncher? n, int dangChay) =>
        n != null && n.PhienBan > 0 && n.Tep is { Count: > 0 } && n.PhienBan > dangChay;

    /// <summary>
    /// Cập nhật nhóm <c>dong_co</c>: tải các tệp đã đổi về bản tạm, rồi thay
    /// từng tệp, giữ bản cũ dưới đuôi <c>.cu-lc</c>. Lỗi khi thay thì trả lại
    /// bản cũ và xóa bản tạm.
    /// </summary>
    /// <returns>Số tệp đã thay.</returns>
    public static async Task<int> CapNhatDongCo(
        HttpClient http, Uri manifest, NhomLauncher dc, string exeDangChay, CancellationToken huy)
    {
        // Pairs each target with its ".moi-lc" staging path. An entry is added only after its
        // download finishes, so the list never names a partial file.
        var cacTep = new List<KeyValuePair<string, string>>();
        // Holds full target paths, so a second entry that resolves to the same file, even with a
        // different case or separator, is skipped.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var m in dc.Tep)
            {
                if (LaMotExe && ThuaKhiMotExe(m.DuongDan))
                {
                    continue;
                }

                var duongDan = DichDongCo(exeDangChay, m.DuongDan)
                    ?? throw new InvalidDataException(NgonNgu.Translate("Update.EntryPath", new object[] { m.DuongDan }));
                var relative = (m.DuongDan ?? "").Replace('\\', '/');
                // Because && binds tighter than ||, an entry is skipped in three cases: it
                // resolves to the running EXE without being named "dong_co.exe", its target was
                // already seen, or the file on disk already has the expected hash.
                if (string.Equals(Path.GetFullPath(duongDan), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(relative, "dong_co.exe", StringComparison.OrdinalIgnoreCase)
                    || !paths.Add(Path.GetFullPath(duongDan))
                    || File.Exists(duongDan)
                        && string.Equals(ShaTep(duongDan), m.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Every file is downloaded before any is replaced, so a network or hash failure
                // leaves the installed files untouched.
                await TaiVe(http, manifest, m, duongDan + DuoiMoi, huy).ConfigureAwait(false);
                cacTep.Add(new KeyValuePair<string, string>(duongDan, duongDan + DuoiMoi));
            }
        }
        catch
        {
            // Tải lỗi: xóa các bản tạm đã tải.
            foreach (var tep in cacTep)
            {
                // Any failure, cancellation included, removes the staging files finished so far
                // and rethrows the original exception.
                XoaTepIm(tep.Value);
            }

            throw;
        }

        // Thay từng tệp, giữ bản cũ để trả lại khi lỗi.
        var daChuyen = new List<KeyValuePair<string, string?>>();
        try
        {
            foreach (var tep in cacTep)
            {
                string? luu = null;
                // The current file is renamed to ".cu-lc", after any older backup of that name is
                // cleared, so it can be restored. When the running EXE is replaced, its old copy
                // stays under that name for DonBanCu.
                if (File.Exists(tep.Key))
                {
                    luu = tep.Key + DuoiCu;
                    XoaTepIm(luu);
                    File.Move(tep.Key, luu);
                }

                // The pair is recorded before the new file moves in, so a failure in the very next
                // move still restores this backup. A null backup marks a target that did not exist
                // before.
                daChuyen.Add(new KeyValuePair<string, string?>(tep.Key, luu));
                Directory.CreateDirectory(Path.GetDirectoryName(tep.Key)!);
                File.Move(tep.Value, tep.Key);
            }
        }
        catch
        {
            // Trả lại bản cũ theo thứ tự ngược.
            foreach (var tep in Enumerable.Reverse(daChuyen))
            {
                try
                {
                    // Rollback walks the moves newest first and restores only targets that had a
                    // backup. Each restore failure is ignored so the remaining ones still run.
                    if (tep.Value != null && File.Exists(tep.Value))
                    {
                        XoaTepIm(tep.Key);
                        File.Move(tep.Value, tep.Key);
                    }
                }
                catch (Exception)
                {
                    // Bỏ qua.
                }
            }

            // Staging files already moved into place no longer exist under their ".moi-lc" name,
            // so XoaTepIm skips them.
            foreach (var tep in cacTep)
            {
                XoaTepIm(tep.Value);
            }

            throw;
        }

        // Xóa các tệp mà manifest yêu cầu bỏ.
        BoTepDongCo(dc.Xoa, exeDangChay);
        // The manifest's Xoa list is processed only after every replacement has succeeded. The
        // count covers replaced files only, and is 0 when everything was already current.
        return cacTep.Count;
    }

    /// <summary>
    /// Xóa các tệp trong danh sách; tệp đang bị khóa thì đổi tên sang
    /// <c>.cu-lc</c> để dọn lần sau. Không bao giờ đụng tới EXE đang chạy.
    /// </summary>
    /// <returns>Số tệp đã xóa hoặc đổi tên.</returns>
    public static int BoTepDongCo(IEnumerable<MucXoa> ds, string exeDangChay)
    {
        // A null list is treated as empty, and null items are skipped.
        var dem = 0;
        foreach (var muc in ds ?? Enumerable.Empty<MucXoa>())
        {
            var dich = muc == null ? null : DichDongCo(exeDangChay, muc.DuongDan);
            // Paths resolve as for downloads, so "dong_co.exe" means the running EXE, and the
            // full-path check then skips it.
            if (dich == null
                || string.Equals(Path.GetFullPath(dich), Path.GetFullPath(exeDangChay), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(dich))
            {
                continue;
            }

            // Only IO and access errors fall back to renaming the file. Any other exception leaves
            // the method, and a failed rename is neither counted nor reported.
            try
            {
                File.Delete(dich);
                dem++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Đang bị khóa: đổi tên để dọn lần sau.
                try
                {
                    XoaTepIm(dich + DuoiCu);
                    File.Move(dich, dich + DuoiCu);
                    dem++;
                }
                catch (Exception)
                {
                    // Bỏ qua.
                }
            }
        }

        return dem;
    }

    /// <summary>
    /// Cập nhật nhóm giao diện: dựng đủ thư mục mới bên cạnh (tệp không đổi
    /// thì chép từ bản hiện tại, còn lại tải về), kiểm tra rồi đổi chỗ với
    /// thư mục đang dùng.
    /// </summary>
    /// <returns><see langword="true"/> khi nội dung giao diện có thay đổi.</returns>
    public static async Task<bool> CapNhatGiaoDien(
        HttpClient http, Uri manifest, NhomLauncher gd, string thuMucGiaoDien, CancellationToken huy)
    {
        // A leftover folder from an interrupted run is removed, because File.Copy below does not
        // overwrite.
        var thuMucMoi = thuMucGiaoDien + DuoiMoi;
        if (Directory.Exists(thuMucMoi))
        {
            Directory.Delete(thuMucMoi, recursive: true);
        }

        Directory.CreateDirectory(thuMucMoi);
        // Starts true when there is no current folder, or when its file count at any depth differs
        // from the manifest's. For example, 12 files on disk against 10 entries report a change
        // even if all 10 are copied unchanged.
        var doiChieu = !Directory.Exists(thuMucGiaoDien)
            || Directory.GetFiles(thuMucGiaoDien, "*", SearchOption.AllDirectories).Length != gd.Tep.Count;
        try
        {
            foreach (var m in gd.Tep)
            {
                var duongDan = ThuMucGame.DuongAnToan(thuMucMoi, m.DuongDan)
                    ?? throw new InvalidDataException(NgonNgu.Translate("Update.EntryPath", new object[] { m.DuongDan }));
                Directory.CreateDirectory(Path.GetDirectoryName(duongDan)!);
                var current = ThuMucGame.DuongAnToan(thuMucGiaoDien, m.DuongDan);
                // Unchanged files are copied locally, so the new folder is always complete and can
                // replace the live one as a whole.
                if (current != null && File.Exists(current)
                    && string.Equals(ShaTep(current), m.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(current, duongDan);
                    continue;
                }

                await TaiVe(http, manifest, m, duongDan, huy).ConfigureAwait(false);
                doiChieu = true;
            }

            // Runs on the finished folder before the swap. An exception here, like a failed
            // download, deletes the new folder, rethrows and leaves the live interface in place.
            GoiGiaoDien.DocThuMuc(thuMucMoi);
        }
        catch
        {
            try
            {
                Directory.Delete(thuMucMoi, recursive: true);
            }
            catch (Exception)
            {
                // Bỏ qua.
            }

            throw;
        }

        // The blocking swap, including its retry sleeps, runs on a pool thread. The token only
        // keeps it from starting.
        await Task.Run(() => DoiThuMuc(thuMucGiaoDien, thuMucMoi), huy).ConfigureAwait(false);
        return doiChieu;
    }

    /// <summary>
    /// Đổi chỗ thư mục mới với thư mục giao diện đang dùng. Nếu đổi tên
    /// không được thì chép đè nội dung mới lên thư mục đang dùng.
    /// </summary>
    private static void DoiThuMuc(string thuMucGiaoDien, string thuMucMoi)
    {
        // The stale backup is deleted, then the live folder is renamed to ".cu-lc" and the new
        // folder is moved into place, each rename with retries.
        var thuMucCu = thuMucGiaoDien + DuoiCu;
        try
        {
            if (Directory.Exists(thuMucCu))
            {
                Directory.Delete(thuMucCu, recursive: true);
            }

            if (Directory.Exists(thuMucGiaoDien))
            {
                ThuLai(() => Directory.Move(thuMucGiaoDien, thuMucCu));
            }

            ThuLai(() => Directory.Move(thuMucMoi, thuMucGiaoDien));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the live folder was already moved aside when the failure came, it is put back
            // first, so the copy below overwrites the old files.
            if (!Directory.Exists(thuMucGiaoDien) && Directory.Exists(thuMucCu))
            {
                Directory.Move(thuMucCu, thuMucGiaoDien);
            }

            // Không đổi tên được: chép đè từng tệp.
            try
            {
                // This fallback is taken when the folders cannot be renamed. An IO or access
                // failure here is rethrown as an IOException with a translated message and the
                // original exception as the inner one.
                ChepDe(thuMucMoi, thuMucGiaoDien);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                throw new IOException(NgonNgu.Translate("Update.AccessDenied", new object[] { ex2.Message }), ex2);
            }

            try
            {
                // A failed delete is ignored, and ApGiaoDienCho or the next CapNhatGiaoDien
                // removes the folder.
                Directory.Delete(thuMucMoi, recursive: true);
            }
            catch (Exception)
            {
                /* Bỏ qua. */
            }
        }

        // Both paths end here. A locked old folder stays as ".cu-lc" for DonBanCu.
        try
        {
            if (Directory.Exists(thuMucCu))
            {
                Directory.Delete(thuMucCu, recursive: true);
            }
        }
        catch (Exception)
        {
            /* Bỏ qua. */
        }
    }

    /// <summary>
    /// Chạy thao tác tệp, thử lại khi gặp lỗi truy cập, chờ lâu dần sau
    /// mỗi lần.
    /// </summary>
    private static void ThuLai(Action action)
    {
        // Attempts are counted from 1, and only IO and access errors are retried, while lan is
        // below SoLanThuTep. With 5 and 300, the waits are 300, 600, 900 and 1200 ms, and a fifth
        // failure propagates.
        var lan = 1;
        while (true)
        {
            try
            {
                action();
                break;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && lan < SoLanThuTep)
            {
                Thread.Sleep(ChoThuTepMs * lan);
                lan++;
            }
        }
    }

    /// <summary>
    /// Chép nội dung <paramref name="nguon"/> đè lên <paramref name="dich"/>:
    /// chỉ thay tệp khác nội dung, rồi xóa tệp thừa trong đích (trừ bản
    /// <c>.cu-lc</c>).
    /// </summary>
    private static void ChepDe(string nguon, string dich)
    {
        Directory.CreateDirectory(dich);
        var gocNguon = Path.GetFullPath(nguon).TrimEnd('\\');
        var cacTen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tep in Directory.GetFiles(gocNguon, "*", SearchOption.AllDirectories))
        {
            var ten = tep.Substring(gocNguon.Length + 1);
            cacTen.Add(ten);
            var dichTep = Path.Combine(dich, ten);
            // Hashing happens only when the lengths match. Both hashes come from ShaTep in
            // lowercase, so the ordinal comparison is exact.
            if (File.Exists(dichTep)
                && new FileInfo(dichTep).Length == new FileInfo(tep).Length
                && string.Equals(ShaTep(dichTep), ShaTep(tep), StringComparison.Ordinal))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dichTep)!);
            // Each file is copied beside its target and then moved over it with retries, so the
            // target only ever receives whole content. If the move fails, the temporary copy is
            // deleted and the error is rethrown.
            var tam = dichTep + DuoiMoi;
            File.Copy(tep, tam, true);
            try
            {
                ThuLai(() => File.Move(tam, dichTep, true));
            }
            catch
            {
                XoaTepIm(tam);
                throw;
            }
        }

        var gocDich = Path.GetFullPath(dich).TrimEnd('\\');
        foreach (var tep in Directory.GetFiles(gocDich, "*", SearchOption.AllDirectories))
        {
            // Files the source lacks are deleted, with failures ignored, except ".cu-lc"
            // leftovers, which are left for DonBanCu.
            if (!cacTen.Contains(tep.Substring(gocDich.Length + 1))
                && !tep.EndsWith(DuoiCu, StringComparison.OrdinalIgnoreCase))
            {
                XoaTepIm(tep);
            }
        }
    }

    /// <summary>
    /// Xóa thư mục giao diện mới còn dở từ lần chạy trước.
    /// </summary>
    /// <returns>Luôn <see langword="false"/>.</returns>
    public static bool ApGiaoDienCho(string thuMucGiaoDien)
    {
        // Only the half-built folder is touched. The result is false on every path, even when the
        // delete fails.
        var thuMucMoi = thuMucGiaoDien + DuoiMoi;
        if (!Directory.Exists(thuMucMoi))
        {
            return false;
        }

        try
        {
            Directory.Delete(thuMucMoi, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return false;
    }

    /// <summary>
    /// Tải một mục của manifest về <paramref name="dich"/>: giới hạn kích
    /// thước và thời gian, giải nén gzip nếu có, kiểm tra SHA-256 và kích
    /// thước trước khi ghi.
    /// </summary>
    public static async Task TaiVe(HttpClient http, Uri manifest, MucTai m, string dich, CancellationToken huy)
    {
        // KenhVa.Noi builds the address from the manifest URI and the entry's Tai value. A null
        // address or an empty expected hash rejects the entry before any network access.
        Uri? uri = KenhVa.Noi(manifest, m.Tai);
        if (uri == null || string.IsNullOrEmpty(m.Sha256))
        {
            throw new InvalidDataException(NgonNgu.Translate("Update.EntryUrl", new object[] { m.DuongDan }));
        }

        // The linked source keeps the caller's cancellation and adds a 10-minute limit.
        using var lk = CancellationTokenSource.CreateLinkedTokenSource(huy);
        lk.CancelAfter(TimeSpan.FromMinutes(10));

        // The size must lie between 0 and 268435456 bytes (256 MiB). A size of 0 is allowed and
        // turns off the length check below.
        if (m.KichThuoc < 0 || m.KichThuoc > TaiCoGioiHan.DongCoToiDa)
        {
            throw new InvalidDataException(NgonNgu.Translate("Update.EntrySize"));
        }

        var du = await TaiCoGioiHan.Tai(http, uri, TaiCoGioiHan.DongCoToiDa, lk.Token).ConfigureAwait(false);
        // Only "gzip" or an empty value is accepted, and this check runs after the download.
        var coGzip = string.Equals(m.Nen, "gzip", StringComparison.OrdinalIgnoreCase);
        if (!coGzip && !string.IsNullOrEmpty(m.Nen))
        {
            throw new InvalidDataException(NgonNgu.Translate("Update.EntryCompression", new object[] { m.DuongDan, m.Nen }));
        }

        if (coGzip)
        {
            using var rut = new GZipStream(new MemoryStream(du), CompressionMode.Decompress);
            using var ra = new MemoryStream();
            // Decompression is bounded by the declared size, or 256 MiB when none is given, and
            // uses the caller's token without the 10-minute limit.
            await TaiCoGioiHan.Chep(rut, ra, m.KichThuoc > 0 ? m.KichThuoc : TaiCoGioiHan.DongCoToiDa, huy)
                .ConfigureAwait(false);
            du = ra.ToArray();
        }

        // Convert.ToHexString yields uppercase, so the case-insensitive comparison accepts either
        // case in the manifest.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(du)), m.Sha256, StringComparison.OrdinalIgnoreCase)
            || m.KichThuoc > 0 && du.Length != m.KichThuoc)
        {
            throw new InvalidDataException(NgonNgu.Translate("Update.EntryHash", new object[] { m.DuongDan }));
        }

        // Nothing is written until both checks pass, so the destination never holds unverified
        // bytes.
        Directory.CreateDirectory(Path.GetDirectoryName(dich)!);
        File.WriteAllBytes(dich, du);
    }

    /* ---------- SHA-256 ---------- */

    /// <summary>
    /// SHA-256 của tệp dưới dạng hex chữ thường. Mở tệp cho phép tiến trình
    /// khác vẫn đọc, ghi hoặc xóa.
    /// </summary>
    public static string ShaTep(string tep)
    {
        // The share flags let the file be hashed while other handles have it open for writing or
        // deleting.
        using var luong = new FileStream(tep, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The lowercase output matters because DonBanSaoCu and ChepDe compare two results of this
        // method exactly.
        return Convert.ToHexString(SHA256.HashData(luong)).ToLowerInvariant();
    }

    /// <summary>
    /// Xóa tệp nếu có, bỏ qua mọi lỗi.
    /// </summary>
    private static void XoaTepIm(string tep)
    {
        try
        {
            if (File.Exists(tep))
            {
                File.Delete(tep);
            }
        }
        catch (Exception)
        {
            // Bỏ qua.
        }
    }

    /// <summary>
    /// Các tệp rời của bản nhiều tệp, không còn cần khi chạy từ EXE đơn tệp.
    /// </summary>
    public static readonly string[] TepDongCoNhieuTep =
    {
        "libEGL.dll",
        "libEGL.so.1.0.0",
        "libEGL.so.1.0.0.63",
        "libEGL.so.1.1.0",
        "libEGL.so.1.1.0.67",
        "libEGL.so.1.2.0",
        "libEGL.so.1.2.0.76",
        "libEGL.so.1.3.0",
        "libEGL.so.1.3.0.27",
        "libEGL.so.1.4.0.27",
    };

    /// <summary>Số lần thử thao tác tệp.</summary>
    public static int SoLanThuTep = 5;

    /// <summary>Thời gian chờ giữa các lần thử (ms), nhân với số lần đã thử.</summary>
    public static int ChoThuTepMs = 300;
}
