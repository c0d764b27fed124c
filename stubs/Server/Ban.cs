// Stand-in for the game's servers (development and tests only): reads the published folder into
// release lists and keeps one gzip per SHA-256 in a cache folder.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>One loose file (Pck null) or one entry of a PCK archive, with its gzip's size.</summary>
sealed record Tep(string Khoa, string DuongDan, string? Pck, string? Muc, string Sha, long Kich, long KichNen);

/// <summary>A snapshot of the published folder; rebuilt when any file's size or time changes.</summary>
sealed class Ban
{
    public string DauVet = "";
    public int PhienBan;
    public DateTimeOffset Luc;
    public List<Tep> CaTep = [];          // newest version, every file whole (the full list)
    public JsonArray TepVa = [], Xoa = []; // patch lists: loose files and PCK entries with tu_ban
    public byte[] DayDu = [];
    public string DayDuSha = "";
    public List<(int Ban, DateTimeOffset Luc, int SoMuc, long Byte, long Nen)> LichSu = [];
    public JsonObject? DongCo, GiaoDien;
}

static class Kho
{
    static readonly object khoa = new();
    static readonly Dictionary<string, List<Tep>> daDoc = new();
    static Ban? hienTai;
    static string cache = "";
    static readonly Encoding gbk;
    static readonly JsonSerializerOptions gon = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static Kho() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); gbk = Encoding.GetEncoding(936); }

    public static string Gz(string sha) => Path.Combine(cache, sha + ".gz");

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    static IEnumerable<(string Rel, FileInfo F)> CacTep(string goc) => !Directory.Exists(goc) ? [] :
        new DirectoryInfo(goc).EnumerateFiles("*", SearchOption.AllDirectories)
            .Select(f => (Path.GetRelativePath(goc, f.FullName).Replace('\\', '/'), f)).OrderBy(x => x.Item1, StringComparer.Ordinal);

    /// <summary>The current snapshot; versions are numbered subfolders of the published folder, or the folder itself as version Ban.</summary>
    public static Ban Lay(IConfiguration c)
    {
        var goc = Path.GetFullPath(c["Publish"] ?? throw new InvalidOperationException("--publish <dir> is required"));
        var bans = Directory.GetDirectories(goc).Select(d => (So: int.TryParse(Path.GetFileName(d), out var n) ? n : 0, Dir: d))
            .Where(x => x.So > 0).OrderBy(x => x.So).ToList();
        if (bans.Count == 0) bans = [(c.GetValue("Ban", 1), goc)];
        string? dc = c["DongCo:ThuMuc"], gd = c["GiaoDien:ThuMuc"];
        var dauVet = string.Join('\n', bans.Select(b => b.Dir).Append(dc).Append(gd).Where(d => d != null)
            .SelectMany(d => CacTep(d!).Select(x => $"{d}|{x.Rel}|{x.F.Length}|{x.F.LastWriteTimeUtc.Ticks}")))
            + $"|{c["DongCo:PhienBan"]}|{c["GiaoDien:PhienBan"]}";
        lock (khoa)
        {
            if (hienTai?.DauVet == dauVet) return hienTai;
            cache = Path.GetFullPath(c["Cache"] ?? Path.Combine(Path.GetTempPath(), "standin-gz"));
            Directory.CreateDirectory(cache);
            var moiBan = bans.Select(b => (b.So, Luc: new DateTimeOffset(Directory.GetLastWriteTimeUtc(b.Dir)),
                Tep: CacTep(b.Dir).SelectMany(x => Doc(x.F, x.Rel)).ToDictionary(t => t.Khoa, StringComparer.OrdinalIgnoreCase))).ToList();
            var ban = new Ban { DauVet = dauVet, PhienBan = bans[^1].So, Luc = moiBan[^1].Luc };
            var moi = moiBan[^1].Tep;
            // tu_ban: the oldest version from which this exact content stayed unchanged up to the newest.
            int TuBan(string k, string sha)
            {
                var i = moiBan.Count - 1;
                while (i > 0 && moiBan[i - 1].Tep.TryGetValue(k, out var t) && t.Sha == sha) i--;
                return moiBan[i].So;
            }
            var laPck = moi.Values.Where(t => t.Pck != null).Select(t => t.Pck!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // loai: the names the launcher's Strings.eE() (loose file) and Strings.Ep() (PCK entry) give in this
            // project ("game", the type BoTaiGame's full list also uses).
            foreach (var t in moi.Values)
            {
                if (t.Pck == null && laPck.Contains(t.DuongDan)) continue; // archives are patched entry by entry
                ban.TepVa.Add(Muc(t, t.Pck == null ? "game" : "Ep", TuBan(t.Khoa, t.Sha)));
            }
            // xoa: loose files gone from the newest version, from the version after the last one that had them.
            var daXoa = new Dictionary<string, (string Rel, int TuBan)>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < moiBan.Count - 1; i++)
                foreach (var t in moiBan[i].Tep.Values.Where(t => t.Pck == null && !moi.ContainsKey(t.Khoa)))
                    daXoa[t.Khoa] = (t.DuongDan, moiBan[i + 1].So);
            foreach (var (rel, tu) in daXoa.Values) ban.Xoa.Add(new JsonObject { ["duong_dan"] = rel, ["tu_ban"] = tu });
            for (var i = 0; i < moiBan.Count; i++)
            {
                var doi = moiBan[i].Tep.Values.Where(t => i == 0 || !moiBan[i - 1].Tep.TryGetValue(t.Khoa, out var cu) || cu.Sha != t.Sha).ToList();
                ban.LichSu.Add((moiBan[i].So, moiBan[i].Luc, doi.Count, doi.Sum(t => t.Kich), doi.Sum(t => t.KichNen)));
            }
            ban.CaTep = moi.Values.Where(t => t.Pck == null).ToList();
            var tep = new JsonArray(ban.CaTep.Select(t => (JsonNode)Muc(t, "game", TuBan(t.Khoa, t.Sha))).ToArray());
            ban.DayDu = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
            {
                ["phien_ban_dinh_dang"] = 1, ["san_sang"] = ban.CaTep.Count > 0, ["phien_ban"] = ban.PhienBan,
                ["dung_luc"] = ban.Luc.ToString("o"), ["so_tep"] = ban.CaTep.Count, ["tong_byte"] = ban.CaTep.Sum(t => t.Kich),
                ["tong_tai"] = ban.CaTep.Sum(t => t.KichNen), ["tep_nen_lon_nhat"] = ban.CaTep.Select(t => t.KichNen).DefaultIfEmpty().Max(),
                ["tep"] = tep, ["xoa"] = ban.Xoa.DeepClone(),
            }, gon);
            ban.DayDuSha = Hex(SHA256.HashData(ban.DayDu));
            ban.DongCo = NhomLauncher(c, "DongCo");
            ban.GiaoDien = NhomLauncher(c, "GiaoDien");
            return hienTai = ban;
        }
    }

    static JsonObject Muc(Tep t, string? loai, int tuBan)
    {
        var o = new JsonObject();
        if (loai != null) o["loai"] = loai;
        if (t.Pck == null) o["duong_dan"] = t.DuongDan; else { o["pck"] = t.Pck; o["muc"] = t.Muc; }
        o["sha256"] = t.Sha; o["kich_thuoc"] = t.Kich; o["kich_thuoc_nen"] = t.KichNen;
        o["tai"] = "/tep/" + t.Sha; o["nen"] = "gzip";
        if (tuBan > 0) o["tu_ban"] = tuBan;
        return o;
    }

    /// <summary>A launcher self-update group (dong_co / giao_dien) from a folder and a version in settings.</summary>
    static JsonObject? NhomLauncher(IConfiguration c, string ten)
    {
        var dir = c[ten + ":ThuMuc"];
        if (dir == null || !Directory.Exists(dir)) return null;
        var tep = CacTep(dir).SelectMany(x => Doc(x.F, x.Rel, pck: false)).Select(t => (JsonNode)Muc(t, null, 0)).ToArray();
        return new JsonObject { ["phien_ban"] = c.GetValue(ten + ":PhienBan", 1), ["tep"] = new JsonArray(tep), ["xoa"] = new JsonArray() };
    }

    /// <summary>A file's entries (the file itself, plus each entry when it is a PCK archive), cached by size and time.</summary>
    static List<Tep> Doc(FileInfo f, string rel, bool pck = true)
    {
        var k = $"{f.FullName}|{f.Length}|{f.LastWriteTimeUtc.Ticks}|{pck}";
        if (daDoc.TryGetValue(k, out var ds)) return ds;
        var b = File.ReadAllBytes(f.FullName);
        ds = [Them(rel, rel, null, null, b)];
        if (pck && MoPck(b) is { } muc)
            foreach (var (ten, du) in muc)
                ds.Add(Them(rel + "|" + ten.Replace('\\', '/').TrimStart('/').ToLowerInvariant(), rel, rel, ten, du));
        return daDoc[k] = ds;
    }

    static Tep Them(string khoa, string rel, string? pck, string? muc, byte[] du)
    {
        var sha = Hex(SHA256.HashData(du));
        var gz = Gz(sha);
        if (!File.Exists(gz))
        {
            var tam = gz + "." + Guid.NewGuid().ToString("N");
            using (var z = new GZipStream(File.Create(tam), CompressionLevel.Optimal)) z.Write(du);
            File.Move(tam, gz, true);
        }
        return new Tep(khoa, rel, pck, muc, sha, du.Length, new FileInfo(gz).Length);
    }

    /// <summary>Entries of a single-file PCK archive (marker, 280-byte footer, XOR-coded index, zlib); null when it is not one.</summary>
    static List<(string, byte[])>? MoPck(byte[] b)
    {
        try
        {
            if (b.Length < 292 || BitConverter.ToUInt32(b, 0) != 1305093103u) return null;
            var f = b.Length - 280;
            if (BitConverter.ToUInt32(b, f + 276) != 131074u || BitConverter.ToUInt32(b, f) != 4261281518u
                || BitConverter.ToUInt32(b, f + 268) != 4027432687u) return null;
            int n = BitConverter.ToInt32(b, f + 272), p = (int)(BitConverter.ToUInt32(b, f + 8) ^ 2828235874u);
            var ds = new List<(string, byte[])>();
            for (var i = 0; i < n; i++)
            {
                var size = (int)BitConverter.ToUInt32(b, p) ^ -1466731422;
                p += 8;
                var h = size < 276 ? Inflate(b.AsSpan(p, size).ToArray(), 276) : b.AsSpan(p, 276).ToArray();
                p += size;
                var cuoi = Array.IndexOf(h, (byte)0, 0, 260);
                int off = (int)BitConverter.ToUInt32(h, 260), kich = BitConverter.ToInt32(h, 264), nen = BitConverter.ToInt32(h, 268);
                var du = b.AsSpan(off, nen).ToArray();
                ds.Add((gbk.GetString(h, 0, cuoi < 0 ? 260 : cuoi), nen < kich ? Inflate(du, kich) : du));
            }
            return ds;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException) { return null; }
    }

    static byte[] Inflate(byte[] du, int toiDa)
    {
        using var z = new ZLibStream(new MemoryStream(du), CompressionMode.Decompress);
        var ra = new byte[toiDa];
        int da = 0, n;
        while (da < toiDa && (n = z.Read(ra, da, toiDa - da)) > 0) da += n;
        return ra[..da];
    }
}
