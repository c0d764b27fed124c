/*
 * Keeps a per-machine licence key as a 64-character hex file inside a given folder, and recognises
 * paths that belong to that key. WriteKeyFile validates the key and skips the write when the
 * stored text already matches. Otherwise it writes a temp file with write-through and swaps it in,
 * wrapping every expected failure in KeyWriteException. LaTrangThaiMay, IsHexKeyPath and
 * HasLockFiles normalise paths the same way, so relative paths and folder scans are judged alike.
 * NguonKhoa reads the key server address from a config file, CungNguon and IsFromSource compare an
 * API address against it, and DocKhoa turns a server reply into 32 key bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Localization;

namespace SolleRia;

public static class LicenseGuard
{
    /// <summary>
    /// WriteKeyFile throws this for every expected failure; the original exception is kept as
    /// InnerException.
    /// </summary>
    public sealed class KeyWriteException:IOException
    {
        internal KeyWriteException(Exception inner):base(Strings.Mr(),inner)
        {
        }
    }

    /// <summary>
    /// Fixed relative paths that LaTrangThaiMay accepts besides hex key paths, compared
    /// case-insensitively.
    /// </summary>
    static readonly string[] HeThongKy=[Strings.iS(),Strings.@is()];

    // Ghi ve vao thu muc element qua file tam, roi thay the file cu.
    public static void WriteKeyFile(string element,string ve)
    {
        string tamThoi=null;
        try
        {
            // Requires exactly 64 hex digits of either case, which is 32 bytes; anything else
            // becomes KeyWriteException through the outer catch.
            if(ve==null||ve.Length!=64||!ve.All(Uri.IsHexDigit))
                throw new InvalidDataException(Strings.iq());
            Directory.CreateDirectory(element);
            string ho=Path.Combine(element,Strings.bv());
            // Trimmed content is compared ordinally, so a stored key that differs only in letter
            // case is still rewritten.
            if(File.Exists(ho)&&string.Equals(File.ReadAllText(ho).Trim(),ve,StringComparison.Ordinal))
                return; // Khong ghi file neu token hop le van dang dung.
            tamThoi=Path.Combine(element,Strings.iR()+Guid.NewGuid().ToString(Strings.EK())+Strings.ir());
            byte[] bytes=Encoding.ASCII.GetBytes(ve);
            // CreateNew with a fresh GUID name never overwrites an existing file, and WriteThrough
            // with Flush(true) pushes the bytes to disk before the swap.
            using(var fs=new FileStream(tamThoi,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
            {
                fs.Write(bytes,0,bytes.Length);
                fs.Flush(true);
            }
            // Makes at most four attempts: a matching IOException on attempts 0 to 2 sleeps 25 ms
            // and loops, and the fourth failure propagates.
            for(int thu=0;;thu++)
            {
                try
                {
                    if(File.Exists(ho))File.Replace(tamThoi,ho,null);
                    else File.Move(tamThoi,ho);
                    // Clearing tamThoi tells the finally block that the temp file is now the key
                    // file and must be kept.
                    tamThoi=null;
                    return;
                }
                catch(IOException x) when(thu<3&&new[]{2,0x20,0x21,0x50,183}.Contains(x.HResult&0xffff))
                {
                    // File dang bi khoa tam thoi; doi mot chut roi thu lai.
                    Thread.Sleep(25);
                }
            }
        }
        catch(Exception x) when(x is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            throw new KeyWriteException(x);
        }
        finally
        {
            // Deletes the temp file left by any failure; errors here are swallowed so the original
            // exception survives.
            if(tamThoi!=null)
                try{File.Delete(tamThoi);}catch{}
        }
    }

    public static bool LaTrangThaiMay(string path)
    {
        string p=(path??Strings.C()).Replace('\\','/').TrimStart('/');
        return HeThongKy.Contains(p,StringComparer.OrdinalIgnoreCase)||IsHexKeyPath(p)||
            (p.EndsWith(Strings.iT(),StringComparison.OrdinalIgnoreCase)&&
             IsHexKeyPath(p[..^Strings.iT().Length]));
    }

    public static bool IsHexKeyPath(string path)
    {
        string p=(path??Strings.C()).Replace('\\','/').TrimStart('/').ToLowerInvariant();
        if(!p.StartsWith(Strings.it(),StringComparison.Ordinal)||
           !p.EndsWith(Strings.iU(),StringComparison.Ordinal))
            return false;
        // Takes the text between the prefix and the last four characters; after lowercasing it
        // must be non-empty and contain only 0-9 or a-f.
        string so=p[Strings.it().Length..^4];
        return so.Length>0&&so.All(b=>b is>='0'and<='9'or>='a'and<='f');
    }

    public static bool HasLockFiles(string thuMucElement)
    {
        try
        {
            // Bare file names are given the Strings.EZ() prefix so they pass through the same
            // check as relative paths.
            return File.Exists(Path.Combine(thuMucElement,Strings.Hk()))||
                Directory.EnumerateFiles(thuMucElement,Strings.HK()).Any(f=>IsHexKeyPath(Strings.EZ()+Path.GetFileName(f)));
        }
        catch(Exception)
        {
            // Any failure, such as a missing folder, counts as no lock files.
            return false;
        }
    }

    public static Uri NguonKhoa(string cfg)
    {
        if(!File.Exists(cfg))
            return null;
        // Only the first trimmed line carrying the prefix counts, and the text after its first
        // eight characters is read as the address.
        string dong=File.ReadLines(cfg)
            .Select(b=>b.Trim())
            .FirstOrDefault(b=>b.StartsWith(Strings.KI(),StringComparison.Ordinal));
        if(dong==null)
            return null;
        // Accepts only an absolute https address with no user info, query or fragment and a path
        // equal to Strings.Bp(); anything else yields null.
        if(!Uri.TryCreate(dong[8..].Trim(),UriKind.Absolute,out var uri)||
           uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length>0||
           uri.AbsolutePath!=Strings.Bp()||uri.Query.Length>0||uri.Fragment.Length>0)
            return null;
        return uri;
    }

    public static bool CungNguon(Uri a,Uri b)
    {
        return a!=null&&b!=null&&a.Scheme==b.Scheme&&
            a.Port==b.Port&&string.Equals(a.IdnHost,b.IdnHost,StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFromSource(string cfg,Uri api)
    {
        return CungNguon(NguonKhoa(cfg),api);
    }

    // Doc khoa tu phan hoi API. Tra null neu khong co hoac sai dinh dang.
    public static byte[] DocKhoa(JsonElement traLoi)
    {
        if(traLoi.ValueKind!=JsonValueKind.Object||
           !traLoi.TryGetProperty(Strings.hB(),out var khoa)||khoa.ValueKind!=JsonValueKind.String)
            return null;
        string hex=khoa.GetString();
        // 64 hex characters give 32 bytes; a wrong length or a non-hex character returns null
        // instead of throwing.
        if(hex==null||hex.Length!=64)
            return null;
        try{return Convert.FromHexString(hex);}
        catch(FormatException){return null;}
    }
}
