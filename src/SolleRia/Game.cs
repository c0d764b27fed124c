/*
 * Static hub shared by the window, the dialogs and the update code: how web pages are shown
 * (MoTrangNhung/MoTrangNhungPhien, set by Bootstrap.Main), which host web links may reach (MayChoPhep), and the
 * game folder's own files (machine id, chosen server, notices, ini keys) and processes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Api;

namespace SolleRia;

public static class Game
{
    public sealed class TienTrinhGame { public int Id; public string Ten; public override string ToString() => Ten + "(" + Id + ")"; }

    public static Func<Uri, string, bool, bool> MoTrangNhung;
    public static bool CoPhienBanWebView;
    internal static Func<Uri, string, GameSession, bool> MoTrangNhungPhien;
    /// <summary>Host of the manifest that answered; null until a session has one.</summary>
    public static string MayChoPhep;
    /// <summary>Why the last MoWeb call opened nothing, or null.</summary>
    public static string LyDoKhongMo;

    /// <summary>An https link to the allowed host or one of its subdomains.</summary>
    public static bool ChoPhepWeb(Uri u, string may) => u != null && u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(may)
        && (u.Host.Equals(may, StringComparison.OrdinalIgnoreCase) || u.Host.EndsWith("." + may, StringComparison.OrdinalIgnoreCase));

    public static bool MoWeb(string url, string ten, bool coMa)
    {
        LyDoKhongMo = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || MoTrangNhung == null) { LyDoKhongMo = NgonNgu.Chu(Localization.Strings.Cb()); return false; }
        return MoTrangNhung(u, ten, coMa);
    }

    /// <summary>Writes through a temp file beside the target, then moves it over.</summary>
    public static void GhiTam(string tep, byte[] du)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(tep)!);
        var tam = tep + ".tmp";
        File.WriteAllBytes(tam, du);
        if (File.Exists(tep)) File.Delete(tep);
        File.Move(tam, tep);
    }

    /// <summary>Sets each key under [muc] of ini text, adding the section or key when absent.</summary>
    public static string DatKhoaIni(string chu, string muc, IEnumerable<KeyValuePair<string, string>> khoa)
    {
        var dong = (chu ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        if (dong.Count > 0 && dong[dong.Count - 1].Length == 0) dong.RemoveAt(dong.Count - 1);
        int dau = dong.FindIndex(d => d.Trim().Equals(Localization.Strings.fn() + muc + Localization.Strings.fO(), StringComparison.OrdinalIgnoreCase));
        if (dau < 0) { dong.Add(Localization.Strings.fn() + muc + Localization.Strings.fO()); dau = dong.Count - 1; }
        foreach (var kv in khoa)
        {
            int cuoi = dau + 1;
            while (cuoi < dong.Count && !dong[cuoi].TrimStart().StartsWith(Localization.Strings.fn())) cuoi++;
            int i = dong.FindIndex(dau + 1, cuoi - dau - 1, d => d.Split('=')[0].Trim().Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) dong[i] = kv.Key + "=" + kv.Value; else dong.Insert(cuoi, kv.Key + "=" + kv.Value);
        }
        return string.Join("\r\n", dong) + "\r\n";
    }

    const string TepMid = "mid.dat", TepMayChu = "serverlist.txt", TepChon = "server.ini";
    /// <summary>The machine-id file the launcher writes into the game; updates leave it alone.</summary>
    public static bool LaTepMid(string duongDan) => string.Equals(Path.GetFileName(duongDan ?? ""), TepMid, StringComparison.OrdinalIgnoreCase);
    public static void GhiMid(ThuMucGame g, string mid) => GhiTam(Path.Combine(g.Element, TepMid), Encoding.ASCII.GetBytes(mid ?? ""));
    /// <summary>The file that names the chosen server (read by KiemMang.MayGame).</summary>
    public static string TepDangChon(ThuMucGame g) => Path.Combine(g.Element, TepChon);

    public static List<TienTrinhGame> TienTrinh(ThuMucGame g)
    {
        var ds = new List<TienTrinhGame>();
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(g.ExeGame)))
            using (p) ds.Add(new TienTrinhGame { Id = p.Id, Ten = p.ProcessName });
        return ds;
    }

    public static bool DangChay(ThuMucGame g) => TienTrinh(g).Count > 0;

    /// <summary>Writes the server list and the chosen entry, retrying a locked file up to lan times.</summary>
    public static async Task GhiMayChuAsync(ThuMucGame g, PhanMayChu ds, Server chon, int lan)
    {
        var enc = Encoding.GetEncoding(936);
        for (int i = 1; ; i++)
            try
            {
                GhiTam(Path.Combine(g.Element, TepMayChu), enc.GetBytes(string.Join("\r\n", ds.DanhSach.Select(s => s.DongServerlist))));
                if (chon != null) GhiTam(TepDangChon(g), enc.GetBytes(Localization.Strings.GQ() + "=" + chon.Cong + ":" + chon.Ip + "\r\n"));
                return;
            }
            catch (IOException) when (i < lan) { await Task.Delay(250); }
    }

    /// <summary>Downloads the notice page into the game's notice file; failures keep the old file.</summary>
    public static async Task TaiThongBao(HttpClient http, string url, ThuMucGame g, string tep, int giay)
    {
        if (http == null || string.IsNullOrEmpty(tep) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(giay));
            using var r = await http.GetAsync(u, cts.Token);
            if (r.IsSuccessStatusCode) GhiTam(ThuMucGame.DuongAnToan(g.Element, tep), await r.Content.ReadAsByteArrayAsync());
        }
        catch (Exception) { }
    }

    /// <summary>Starts the game's exe in its own folder with the skin's arguments, without Windows error boxes.</summary>
    public static Process VaoGame(ThuMucGame g, string thamSo) =>
        WindowsChanGame.StartProcessQuietly(new ProcessStartInfo(g.ExeGame, thamSo ?? "") { WorkingDirectory = g.Element });
}
