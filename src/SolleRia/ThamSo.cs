/*
 * Reads launcher command-line arguments into a ThamSo and turns the recognized ones back into one
 * restart command line. Doc copies each matched name/value pair into GiuLai. DongKhoiDongLai
 * quotes each of those with BaoThamSo and appends the Strings.hv() token, which Doc checks to set
 * SauTuCapNhat.
 */
using System.Collections.Generic;
using System.Text;
using Localization;

namespace SolleRia
{
    public sealed class ThamSo
    {
        public string Goc;
        public string GiaoDien;
        public string Manifest;
        public bool SauTuCapNhat;

        // Các cặp tham số đã nhận, giữ lại để ghép dòng lệnh khi khởi động lại.
        public readonly List<string> GiuLai = new List<string>();

        public static ThamSo Doc(string[] args)
        {
            ThamSo ts = new ThamSo();
            for (int i = 0; i < args.Length; i++)
            {
                // Names match case-insensitively, and the value is the next argument. A known name
                // in last position has no value, so it falls through and is dropped.
                string ten = args[i].ToLowerInvariant();
                string giaTri = i + 1 < args.Length ? args[i + 1] : null;
                if (ten == Strings.hU() && giaTri != null) ts.Goc = giaTri;
                else if (ten == Strings.hu() && giaTri != null) ts.GiaoDien = giaTri;
                else if (ten == Strings.hV() && giaTri != null) ts.Manifest = giaTri;
                else
                {
                    if (ten == Strings.hv()) ts.SauTuCapNhat = true;
                    continue;
                }
                // The pair keeps the name's original casing, and i++ skips the value so it is not
                // read as a name.
                ts.GiuLai.Add(args[i]);
                ts.GiuLai.Add(giaTri);
                i++;
            }
            return ts;
        }

        public string DongKhoiDongLai()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string t in GiuLai) sb.Append(BaoThamSo(t)).Append(' ');
            return sb.Append(Strings.hv()).ToString();
        }

        // Bọc một tham số theo quy tắc dòng lệnh Windows (gạch chéo ngược trước dấu nháy được nhân đôi).
        public static string BaoThamSo(string s)
        {
            StringBuilder sb = new StringBuilder(Strings.gG());
            int soGach = 0;
            foreach (char ch in s ?? "")
            {
                // A run of backslashes is counted and written only once the next character decides
                // how. Before a quote the run is doubled plus one escaping backslash, so a\"b
                // becomes a\\\"b. Before anything else it is kept as is.
                if (ch == '\\') soGach++;
                else if (ch == '"') { sb.Append('\\', soGach * 2 + 1).Append('"'); soGach = 0; }
                else { sb.Append('\\', soGach).Append(ch); soGach = 0; }
            }
            // Trailing backslashes are doubled so the final quote still closes the argument.
            return sb.Append('\\', soGach * 2).Append('"').ToString();
        }
    }
}
