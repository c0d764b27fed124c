/*
 * Probes whether a host accepts a TCP connection within a time limit, and sorts any failure into a
 * LoiMang kind with a localized detail. MayGame picks the host and port to probe. It tries a
 * LicenseGuard.NguonKhoa host first, then a port:host line in the selected game file, then the
 * caller's fallback. IsCacheExpired and DemMoiNhat decide whether the newest key file under the
 * Element folder is older than ExpiryWindow.
 */
using System.IO;
using System.Net.Sockets;

namespace SolleRia;

public static class KiemMang
{
    public const int CongGame = 29000;
    public const int DefaultTimeoutMs = 3000;

    /// <summary>
    /// Connect failures never throw out of this method. Bad input, a timeout or a socket error each
    /// come back with Loai and ChiTiet set, while Ok leaves ChiTiet unset.
    /// </summary>
    public static async Task<KetQuaThuMang> ThuTcp(string host, int cong, int choMs = DefaultTimeoutMs)
    {
        var kq = new KetQuaThuMang { May = host + Localization.Strings.Bl() + cong };
        if (string.IsNullOrWhiteSpace(host) || cong <= 0 || cong > 65535)
        {
            kq.Loai = LoiMang.KhongMang;
            kq.ChiTiet = NgonNgu.Translate(Localization.Strings.li());
            return kq;
        }
        using var cts = new CancellationTokenSource(choMs);
        using var tcp = new TcpClient();
        try
        {
            var task = tcp.ConnectAsync(host, cong, cts.Token).AsTask();
            // The token cancels at choMs, and this race waits 500 ms more as a backstop. With the
            // default 3000, the token fires at 3 s and the backstop at 3.5 s.
            if (await Task.WhenAny(task, Task.Delay(choMs + 500)).ConfigureAwait(false) != task)
            {
                // The abandoned connect keeps running, and reading its Exception in a continuation
                // keeps a later failure from going unobserved.
                _ = task.ContinueWith(t => t.Exception,
                    TaskScheduler.Default);
                throw new TimeoutException();
            }
            await task.ConfigureAwait(false);
            kq.Loai = LoiMang.Ok;
        }
        catch (Exception ex)
        {
            kq.Loai = PhanLoai(ex);
            // Timeouts report whole seconds by integer division, so 3000 gives 3 and 2500 gives 2.
            // Other errors put the socket code, if any, before the message.
            kq.ChiTiet = ex is OperationCanceledException or TimeoutException
                ? NgonNgu.Translate(Localization.Strings.lJ(), choMs / 1000)
                : SoCua(ex) + ex.Message;
        }
        return kq;
    }

    /// <summary>
    /// The whole InnerException chain is searched for a SocketException first, so its code wins
    /// even under an outer cancellation. Only after that does a cancel or timeout anywhere in the
    /// chain mean HetGio, and anything else is KhongMang.
    /// </summary>
    public static LoiMang PhanLoai(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SocketException s)
                return s.SocketErrorCode switch
                {
                    SocketError.AccessDenied => LoiMang.BiChan,
                    SocketError.ConnectionRefused => LoiMang.TuChoi,
                    SocketError.TimedOut => LoiMang.HetGio,
                    _ => LoiMang.KhongMang,
                };
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is OperationCanceledException or TimeoutException)
                return LoiMang.HetGio;
        return LoiMang.KhongMang;
    }

    private static string SoCua(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SocketException s)
                return Localization.Strings.fn() + s.ErrorCode + Localization.Strings.Hh();
        return Localization.Strings.C();
    }

    public static bool DungDemKhi429(string ma)
        => string.Equals(ma, Localization.Strings.HI(), StringComparison.Ordinal);

    /// <summary>
    /// Only BiChan and TuChoi have their own keys, and every other kind, Ok included, falls to the
    /// default.
    /// </summary>
    public static string ErrorKeyFor(LoiMang loai)
        => loai switch
        {
            LoiMang.BiChan => Localization.Strings.Hi(),
            LoiMang.TuChoi => Localization.Strings.HJ(),
            _ => Localization.Strings.Hj(),
        };

    public static readonly TimeSpan ExpiryWindow = TimeSpan.FromDays(5);

    public static System.Collections.Generic.KeyValuePair<string, int> MayGame(
        ThuMucGame g, string hostDuPhong)
    {
        Uri? nguon = LicenseGuard.NguonKhoa(Path.Combine(g.Element, Localization.Strings.H()));
        // A key source wins and is always paired with CongGame, so any port in that Uri is
        // ignored.
        if (nguon != null)
            return new System.Collections.Generic.KeyValuePair<string, int>(nguon.Host, CongGame);
        try
        {
            string kDat = Game.TepDangChon(g);
            if (File.Exists(kDat))
                foreach (var d in System.Text.Encoding.GetEncoding(936).GetString(
                        File.ReadAllBytes(kDat)).Replace(Localization.Strings.aX(), Localization.Strings.bB()).Split('\n'))
                {
                    int bang = d.IndexOf('=');
                    if (bang < 0 || !string.Equals(d[..bang].Trim(), Localization.Strings.GQ(),
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    var p = d[(bang + 1)..].Trim().Split(':');
                    if (p.Length >= 2 && int.TryParse(p[0].Trim(), out int c) && p[1].Trim().Length > 0)
                        return new System.Collections.Generic.KeyValuePair<string, int>(p[1].Trim(), c);
                }
        }
        catch (Exception) { }
        return new System.Collections.Generic.KeyValuePair<string, int>(hostDuPhong, CongGame);
    }

    /// <summary>
    /// Without a key source nothing expires, while with one a missing marker counts as expired. The
    /// test is strict, so a marker exactly 5 days old is still valid. bayGioUtc lets callers fix
    /// the clock.
    /// </summary>
    public static bool IsCacheExpired(ThuMucGame g, DateTime? bayGioUtc = null)
    {
        if (LicenseGuard.NguonKhoa(Path.Combine(g.Element, Localization.Strings.H())) == null) return false;
        DateTime? cuoi = DemMoiNhat(g.Element);
        return cuoi == null || (bayGioUtc ?? DateTime.UtcNow) - cuoi.Value > ExpiryWindow;
    }

    public static DateTime? DemMoiNhat(string thuMucElement)
    {
        try
        {
            if (!Directory.Exists(thuMucElement)) return null;
            // Takes the newest UTC write time among pattern matches that pass IsHexKeyPath, and
            // uses the single older file only when none match. Any I/O error gives null, which
            // IsCacheExpired treats as expired.
            var moi = Directory.EnumerateFiles(thuMucElement, Localization.Strings.HK())
                .Where(b => LicenseGuard.IsHexKeyPath(Localization.Strings.EZ()
                    + Path.GetFileName(b))).Select(File.GetLastWriteTimeUtc).ToList();
            if (moi.Count > 0) return moi.Max();
            string cu = Path.Combine(thuMucElement, Localization.Strings.Hk());
            return File.Exists(cu) ? File.GetLastWriteTimeUtc(cu) : null;
        }
        catch (Exception) { return null; }
    }
}
