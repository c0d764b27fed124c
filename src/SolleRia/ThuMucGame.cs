/*
 * Locates the game's root folder and derives every install path from it. Tim picks the root from
 * an argument or from the launcher's own location, and LaGoc accepts a folder only if
 * Element\CrossFire.exe exists in it. The instance properties build the Element, Data and Cache
 * paths under the normalized Goc. TaiVaoDuoc checks that a folder holds only expected install
 * entries, and DuongAnToan turns a relative path into a full path that cannot leave the root.
 */
using System;
using System.IO;
using System.Linq;

namespace SolleRia
{
    public sealed class ThuMucGame
    {
        public readonly string Goc;

        public const string TepDanhDauGoc = ".lc-thu-muc-goc";

        private bool? laGocDaDoc;

        public ThuMucGame(string goc)
        {
            // Goc is kept as a full path with no trailing separator, which the case-insensitive
            // comparison in LaThuMucGoc and the per-root lock names rely on.
            Goc = Path.GetFullPath(goc).TrimEnd('\\', '/');
        }

        public string Element => Path.Combine(Goc, "Element");
        public string ExeGame => Path.Combine(Element, "CrossFire.exe");
        public string DuLieu => Path.Combine(Goc, "Data", "Cache");
        public string ThuMucTai => Path.Combine(DuLieu, "Patches");
        public string TepTrangThai => Path.Combine(DuLieu, "launcher.json");
        public string ThuMucLauncher => Path.Combine(Goc, "Data");
        public string TepCaiDo => Path.Combine(DuLieu, "may-dang-cho");

        public bool CoGame => LaGoc(Goc);
        public static bool LaGoc(string d) => !string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "Element", "CrossFire.exe"));

        // Đúng khi tệp đánh dấu ghi chính đường dẫn của thư mục này; kết quả được nhớ sau lần đọc đầu.
        public bool LaThuMucGoc
        {
            get
            {
                // The marker file is read at most once per instance. Any read or path error counts
                // as false and is cached too.
                if (laGocDaDoc == null)
                {
                    bool la = false;
                    try
                    {
                        string tep = Path.Combine(Goc, "Data", "Cache", TepDanhDauGoc);
                        if (File.Exists(tep))
                        {
                            string noi = File.ReadAllText(tep).Trim();
                            // An empty marker never matches, and the stored path is normalized the
                            // same way as Goc before the comparison.
                            la = noi.Length > 0 && string.Equals(Path.GetFullPath(noi).TrimEnd('\\', '/'), Goc, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch (Exception) { }
                    laGocDaDoc = la;
                }
                return laGocDaDoc.Value;
            }
        }

        public static string Tim(string thamSo, string thuMucExe)
        {
            if (LaGoc(thamSo)) return thamSo;

            // Thử thư mục của exe rồi thư mục cha của nó.
            string d = (thuMucExe ?? "").TrimEnd('\\');
            // Checks the exe's folder, then its parent, and stops early at a drive root. For
            // C:\CF\Data it tries C:\CF\Data, then C:\CF.
            for (int i = 0; i < 2 && !string.IsNullOrEmpty(d); i++, d = Path.GetDirectoryName(d))
                if (LaGoc(d)) return d;
            return null;
        }

        static readonly string[] TaiMacDinh = { "Element", "Launcher", "Data", "EULA", "System" };
        public static bool TaiVaoDuoc(string d, string exe)
        {
            if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) return false;
            // Returns true only if every entry is allowed. An allowed entry is a name in
            // TaiMacDinh, a name ending in ~backup that contains Data, or a name ending in .old,
            // .conflict or .lcbackup. The launcher exe itself is skipped by full path. An empty
            // folder gives true and a missing one false.
            foreach (string x in Directory.EnumerateFileSystemEntries(d))
            {
                string ten = Path.GetFileName(x);
                if (exe != null && string.Equals(Path.GetFullPath(x), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) continue;
                if (!TaiMacDinh.Any(t => string.Equals(t, ten, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!ten.EndsWith("~backup", StringComparison.OrdinalIgnoreCase) || ten.IndexOf("Data", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        if (!ten.EndsWith(".old", StringComparison.OrdinalIgnoreCase) && !ten.EndsWith(".conflict", StringComparison.OrdinalIgnoreCase) && !ten.EndsWith(".lcbackup", StringComparison.OrdinalIgnoreCase)) return false;
                    }
                }
            }
            return true;
        }

        public string DuongTep(string rel)
        {
            return DuongAnToan(Goc, rel);
        }

        // Chặn đường dẫn tuyệt đối, có ổ đĩa, có phần "." / ".." hoặc tên Windows không hợp lệ,
        // và mọi đường dẫn ra ngoài thư mục gốc.
        public static string DuongAnToan(string goc, string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return null;
            string chuan = rel.Replace('/', '\\');
            if (chuan.StartsWith("\\") || chuan.Contains(":") || Path.IsPathRooted(chuan)) return null;
            string[] doan = chuan.Split('\\');
            char[] cam = Path.GetInvalidFileNameChars();
            // Rejects empty segments (from a//b or a trailing slash), . and .., invalid file-name
            // characters, and segments ending in a space or dot.
            if (doan.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny(cam) >= 0 || p.EndsWith(" ") || p.EndsWith("."))) return null;
            string thuMucGoc = Path.GetFullPath(goc).TrimEnd('\\', '/');
            string duong = Path.GetFullPath(Path.Combine(thuMucGoc, chuan));
            // The separator in the prefix keeps the result strictly inside the root, so for root
            // C:\Game a path resolving to C:\GameX is refused.
            if (!duong.StartsWith(thuMucGoc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return duong;
        }
    }
}
