/*
 * Builds a GraphicsSettings by layering a built-in preset, then pairs from the TepVideoCfg file,
 * then one section of the TepGame ini file, clamping each value to its Bang entry's range. Save
 * turns the settings back into ini pairs. Bang is the table both directions walk, and its order
 * decides which BoMau position feeds which level. Files are decoded as code page 936, which .NET
 * provides only after the code-pages encoding provider is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Localization;

namespace SolleRia;

public static class GraphicsConfig
{
    /// <summary>
    /// For an entry with Dao set, the ini holds Max minus the level, so Max 2 with level 0 is
    /// written as 2. Max is also the upper clamp for every loaded value.
    /// </summary>
    public static readonly GraphicsLevel[] Bang = new[]
    {
        new GraphicsLevel { Khoa = Strings.fo(), KhoaGame = Strings.fP(), Ten = Strings.fp(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 2, Dao = true },
        new GraphicsLevel { Khoa = Strings.fR(), KhoaGame = Strings.fr(), Ten = Strings.fS(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 4 },
        new GraphicsLevel { Khoa = Strings.fs(), KhoaGame = Strings.fT(), Ten = Strings.ft(), Thap = Strings.fU(), Cao = Strings.fu(), Max = 4 },
        new GraphicsLevel { Khoa = Strings.fV(), KhoaGame = Strings.fv(), Ten = Strings.fW(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 2 },
        new GraphicsLevel { Khoa = Strings.fw(), KhoaGame = Strings.fX(), Ten = Strings.fx(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 4 },
        new GraphicsLevel { Khoa = Strings.fY(), KhoaGame = Strings.fy(), Ten = Strings.fZ(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 4 },
        new GraphicsLevel { Khoa = Strings.fz(), KhoaGame = Strings.GA(), Ten = Strings.Ga(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 2, Dao = true },
        new GraphicsLevel { Khoa = Strings.GB(), KhoaGame = Strings.Gb(), Ten = Strings.GC(), Thap = Strings.fQ(), Cao = Strings.fq(), Max = 1, Dao = true },
        new GraphicsLevel { Khoa = Strings.fl(), KhoaGame = Strings.Gc(), Ten = Strings.GD(), Max = 1, Dao = true },
        new GraphicsLevel { Khoa = Strings.Gd(), KhoaGame = Strings.GE(), Ten = Strings.Ge(), Max = 1 },
        new GraphicsLevel { Khoa = Strings.GF(), KhoaGame = Strings.Gf(), Ten = Strings.GG(), Max = 1 },
        new GraphicsLevel { Khoa = Strings.Gg(), KhoaGame = Strings.GH(), Ten = Strings.Gh(), Max = 1 },
        new GraphicsLevel { Khoa = Strings.GI(), KhoaGame = Strings.Gi(), Ten = Strings.GJ(), Max = 1 },
        new GraphicsLevel { Khoa = Strings.Gj(), KhoaGame = Strings.GK(), Ten = Strings.Gk(), Max = 1 },
    };

    // Bộ mức mẫu
    private static readonly Dictionary<string, int[]> BoMau = new()
    {
        { Strings.fK(),     new[] { 0, 0, 0, 0, 0, 0, 2, 0, 0, 1, 0, 0, 1 } },
        { Strings.fk(), new[] { 1, 2, 1, 0, 2, 2, 2, 1, 1, 1, 0, 0, 1 } },
        { Strings.fL(), new[] { 2, 4, 4, 2, 4, 4, 2, 1, 1, 1, 1, 1, 0 } },
    };

    /// <summary>Tệp đồ-hoạ của game.</summary>
    public static string TepGame(ThuMucGame g) => Path.Combine(g.Element, Strings.fI(), Strings.fi());

    /// <summary>Tệp đồ-hoạ gốc.</summary>
    public static string TepVideoCfg(ThuMucGame g) => Path.Combine(g.Goc, Strings.fJ(), Strings.Ex(), Strings.fj());

    public static void ApplyPreset(GraphicsSettings c, string ten)
    {
        // An unknown preset name throws KeyNotFoundException.
        int[] mau = BoMau[ten];
        int i = 0;
        // The entry keyed Strings.fl() is skipped, leaving 13 levels for the 13 numbers of each
        // preset. That level keeps its previous value.
        foreach (var m in Bang.Where(b => b.Khoa != Strings.fl())) c.Values[m.Khoa] = mau[i++];
    }

    /// <summary>Mẫu phù hợp với bộ nhớ khả dụng.</summary>
    public static string DeXuat()
    {
        // Memory available to the GC is the measure: below 3 GiB gives fK, below 6 GiB gives fk,
        // otherwise fL. For example, 4 GiB lands in fk.
        long ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (ram < 6L << 30) return ram < 3L << 30 ? Strings.fK() : Strings.fk();
        return Strings.fL();
    }

    /// <summary>Đọc tệp gốc rồi tệp game (ghi đè).</summary>
    public static GraphicsSettings Doc(ThuMucGame g)
    {
        var c = new GraphicsSettings();
        ApplyPreset(c, Strings.fk());
        // The preset skips this level, so it is set here, which gives every Bang key a value even
        // when both files are missing.
        c.Values[Strings.fl()] = 1;

        var vid = DocCfg(TepVideoCfg(g));
        foreach (var m in Bang)
        {
            // Absent or non-numeric entries keep the default. A value of 7 for a level with Max 4
            // becomes 4.
            if (vid.TryGetValue(m.Khoa, out var chu) && int.TryParse(chu, out int s))
                c.Values[m.Khoa] = Math.Max(0, Math.Min(m.Max, s));
        }

        var ini = DocMucIni(TepGame(g), Strings.fM());
        foreach (var m in Bang)
        {
            // Ini values override the cfg ones and are un-inverted for Dao entries. With Max 2, a
            // stored 0 gives level 2, and a stored -1 gives 3, which clamps to 2.
            if (ini.TryGetValue(m.KhoaGame, out var chu) && int.TryParse(chu.Trim(), out int s))
                c.Values[m.Khoa] = Math.Max(0, Math.Min(m.Max, m.Dao ? m.Max - s : s));
        }
        // Resolution is taken only when both keys parse; otherwise Rong and Height stay 0.
        if (ini.ContainsKey(Strings.fm()) && int.TryParse(ini[Strings.fm()], out int r)
            && ini.ContainsKey(Strings.fN()) && int.TryParse(ini[Strings.fN()], out int cao))
        { c.Rong = r; c.Height = cao; }
        return c;
    }

    /// <summary>Lưu vào tệp game; độ phân giải 0×0 thì bỏ đi.</summary>
    public static void Save(ThuMucGame g, GraphicsSettings c)
    {
        // Every Bang entry is written, including the one presets skip.
        var muc = Bang.Select(m => new KeyValuePair<string, string>(m.KhoaGame,
                (m.Dao ? m.Max - c.GetValue(m) : c.GetValue(m)).ToString())).ToList();
        if (c.Rong > 0 && c.Height > 0)
        { muc.Add(new KeyValuePair<string, string>(Strings.fm(), c.Rong.ToString()));
          muc.Add(new KeyValuePair<string, string>(Strings.fN(), c.Height.ToString())); }
        var tep = TepGame(g);
        var enc = Encoding.GetEncoding(936);
        var chu = File.Exists(tep) ? enc.GetString(File.ReadAllBytes(tep)) : Strings.C();
        Game.GhiTam(tep, enc.GetBytes(Game.DatKhoaIni(chu, Strings.fM(), muc)));
    }

    static Dictionary<string, string> DocCfg(string tep)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(tep)) return d;
        byte[] raw = File.ReadAllBytes(tep);
        // A leading FF FE byte-order mark means UTF-16 little-endian, decoded after those two
        // bytes.
        var chu = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE
            ? Encoding.Unicode.GetString(raw, 2, raw.Length - 2)
            : Encoding.GetEncoding(936).GetString(raw);
        foreach (var dong in chu.Split('\n'))
        {
            // Each line splits at its first run of spaces or tabs. Lines without a value are
            // dropped, and a repeated key keeps its last value.
            var a = dong.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 2) d[a[0]] = a[1].Trim();
        }
        return d;
    }

    public static Dictionary<string, string> DocMucIni(string tep, string muc)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(tep)) return d;
        var enc = Encoding.GetEncoding(936);
        bool trong = false;
        foreach (var dong in enc.GetString(File.ReadAllBytes(tep)).Split('\n'))
        {
            var t = dong.Trim();
            // Only a header equal to fn + muc + fO, ignoring case, switches collection on. Any
            // other header switches it off, and lines before the first header are ignored.
            if (t.StartsWith(Strings.fn()))
            {
                trong = string.Equals(t, Strings.fn() + muc + Strings.fO(), StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int i = t.IndexOf('=');
            // Splitting at the first '=' lets values contain '='. The check i > 0 rejects empty
            // keys.
            if (trong && i > 0) d[t[..i].Trim()] = t[(i + 1)..].Trim();
        }
        return d;
    }
}

public sealed class GraphicsSettings
{
    /// <summary>
    /// Zero in either dimension means no resolution is known, and Save leaves it out.
    /// </summary>
    public int Rong, Height;
    public readonly Dictionary<string, int> Values = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Levels missing from Values read as 0.
    /// </summary>
    public int GetValue(GraphicsLevel m) => Values.TryGetValue(m.Khoa, out var v) ? v : 0;
}

/// <summary>One row of GraphicsConfig.Bang: Khoa in the settings, KhoaGame in the game's ini, Ten and the Thap/Cao ends as the dialog shows them.</summary>
public sealed class GraphicsLevel { public string Khoa, KhoaGame, Ten, Thap, Cao; public int Max; public bool Dao; public bool LaOTich => Thap == null; }
