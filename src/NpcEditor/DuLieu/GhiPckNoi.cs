/*
 * Patches a multi-part packed archive in place by appending zlib-compressed entry data, a rebuilt
 * framed directory and a footer to the last part, then updating the total-size field in the first
 * part's 12-byte prefix. Before any part is changed, Write saves a checksummed journal beside the
 * archive holding the last part's old length and the old prefix. KhoiPhuc uses that journal to cut
 * off the appended tail and restore the prefix, and Write runs it both before it starts and after
 * any failure. After writing, KiemSauGhi reopens the archive and compares every entry with what
 * was requested, so a mismatch also triggers rollback.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NpcEditor.DuLieu
{
    //==================================================================
    //  KẾT QUẢ GHI
    //==================================================================
    public sealed class KetQuaGhiNoi
    {
        /// <summary>
        /// Path is the full archive path; PhanGhi is the part that received the appended bytes and
        /// is set only when something was written.
        /// </summary>
        public string Path; public string PhanGhi;
        /// <summary>
        /// Total archive size across all parts before and after the write; the two stay equal when
        /// nothing changed.
        /// </summary>
        public long KichCu, KichMoi;
        public bool DaKhoiPhuc;                      // có biên lai treo từ trước
        public readonly List<string> DaThay = new List<string>();
        public readonly List<string> DaThem = new List<string>();
        public readonly List<string> GiongSan = new List<string>();  // byte-identical => bỏ qua
        /// <summary>
        /// Keys that matched no entry while adding new entries was turned off.
        /// </summary>
        public readonly List<string> KhongCo = new List<string>();
        /// <summary>
        /// Only replacements and additions count, so byte-identical or unmatched keys never cause a
        /// write.
        /// </summary>
        public bool HasChanges { get { return DaThay.Count > 0 || DaThem.Count > 0; } }
    }

    //==================================================================
    //  GHI GÓI TẠI CHỖ – CHỐNG GHI DỞ BẰNG NHẬT KÝ KHÔI PHỤC ĐƯỢC
    //==================================================================
    public static class GhiPckNoi
    {
        public const long TranPhan = 2147483392L;
        public const string DuoiNhatKy = ".ghi-do";
        // Biên lai = gói + ĐUÔI tên, nằm ngay cạnh gói (bảng hiện thư mục nên thấy).
        public static string NhatKy(string tepPck) { return tepPck + DuoiNhatKy; }
        public static bool HasJournal(string tepPck){ return File.Exists(NhatKy(tepPck)); }

        // Trả về true nếu đã khôi phục. Hạ kích thước phần tới đúng bytes đã ghi
        // (xóa đuôi dở dang) rồi ghi đè đầu gói từ bản lưu; hỏng lịch thì xóa lịch.
        public static bool KhoiPhuc(string tepPck)
        {
            string lich = NhatKy(tepPck);
            if (!File.Exists(lich)) return false;
            string tenPhan; long moiLen; byte[] muc;
            // A journal that is too short, lacks the marker, fails its SHA-256 check or names an
            // invalid part is deleted without touching the archive. The journal is flushed with
            // write-through before any archive byte changes, so an incomplete journal means the
            // data write never began.
            if (!DocLich(lich, out tenPhan, out moiLen, out muc))
            { File.Delete(lich); return true; }  // lịch dở dang: coi như không đổi
            string thuMuc = Path.GetDirectoryName(Path.GetFullPath(tepPck));
            string phan = Path.Combine(thuMuc, tenPhan);
            using (var fs = new FileStream(phan, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // Writing only appends and never shortens the part, so a part smaller than the
                // saved length cannot be repaired by truncating. The journal is left in place and
                // the caller gets the message.
                if (fs.Length < moiLen)
                    throw new InvalidDataException(tenPhan + " sửa hụt (" + fs.Length + " < " + moiLen + "); biên lai " + Path.GetFileName(lich) + " nằm ngay cạnh gói — khôi phục bằng tay, KHÔNG xóa phần, KHÔNG ghi lại mục lục.");
                // New bytes were only appended after the saved length, so cutting back to it
                // restores the old data and the old directory exactly. Flushing to disk here keeps
                // this step ahead of the prefix rewrite.
                if (fs.Length > moiLen) fs.SetLength(moiLen);  // trả về bytes đã ghi
                fs.Flush(true);
            }
            using (var fs = new FileStream(tepPck, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The 12 saved prefix bytes overwrite the start of the archive file, which
                // restores the old total-size field.
                fs.Write(muc, 0, muc.Length);
                fs.Flush(true);
            }
            // The journal is removed only after both files are restored and flushed. A crash
            // before this line just repeats the same recovery next time, because truncating to the
            // same length and rewriting the same prefix change nothing further.
            File.Delete(lich);
            PckArchive.ClearCache(tepPck); return true;
        }

        /// <summary>
        /// Replaces entries by path and, when themMoi is true, adds missing paths as new entries. A
        /// null dictionary is treated as empty.
        /// </summary>
        public static KetQuaGhiNoi Write(string tepPck, System.Collections.Generic.IDictionary<string,byte[]> thay, bool themMoi = true)
        { return Write(tepPck, thay, themMoi, null); }
        /// <summary>
        /// Replaces entries by their position in the directory and never adds new ones.
        /// </summary>
        public static KetQuaGhiNoi GhiTheoChiSo(string tepPck, System.Collections.Generic.IDictionary<int,byte[]> theoChiSo)
        { return Write(tepPck, null, false, theoChiSo); }
        static KetQuaGhiNoi Write(string tepPck, System.Collections.Generic.IDictionary<string,byte[]> thay, bool themMoi, System.Collections.Generic.IDictionary<int,byte[]> theoChiSo)
        {
            tepPck = Path.GetFullPath(tepPck);
            // Any journal left by an interrupted write is rolled back before the archive is read,
            // so the offsets and sizes used below come from a consistent state.
            var kq = new KetQuaGhiNoi { Path = tepPck, DaKhoiPhuc = KhoiPhuc(tepPck) };
            var goi = PckArchive.Open(tepPck);
            kq.KichMoi = kq.KichCu = goi.TotalSize();
            // muc maps each entry to its new raw bytes. khớp rejects two keys that reach the same
            // entry, and thêm does the same for new names after PckArchive.Chuan, so two spellings
            // of one new path are refused.
            var muc = new Dictionary<PackEntry, byte[]>();
            var them = new List<KeyValuePair<string, byte[]>>();
            var khớp = new HashSet<PackEntry>();
            var thêm = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in thay ?? new System.Collections.Generic.Dictionary<string,byte[]>())
            {
                if (e.Value == null) throw new ArgumentNullException("thay", "dữ liệu của '" + e.Key + "' là null");
                var m = goi.Find(e.Key);
                // A missing path is rooted under the archive name and checked for GBK encoding and
                // length before anything is written, so a bad name fails with no file touched.
                if (m == null) { if (!themMoi) { kq.KhongCo.Add(e.Key); continue; } string tenv = ResolveEntryName(goi.Name, e.Key); EncodeName(tenv); if (!thêm.Add(PckArchive.Chuan(tenv)))throw new ArgumentException("hai khóa cùng trỏ một mục: " + tenv); them.Add(new KeyValuePair<string,byte[]>(tenv, e.Value)); kq.DaThem.Add(tenv); continue; }
                if (!khớp.Add(m)) throw new ArgumentException("hai khóa cùng trỏ một mục: " + m.DuongDan);
                bool giong = false;
                // Content is compared only when the sizes match. An entry that fails to read is
                // treated as different and gets replaced.
                if (m.Kich == e.Value.Length) { try{giong = goi.DocKiem(m).AsSpan().SequenceEqual(e.Value);}catch(InvalidDataException){/*đọc hỏng: coi là khác*/} }
                if (giong) kq.GiongSan.Add(m.DuongDan);
                else { muc[m] = e.Value; kq.DaThay.Add(m.DuongDan); }
            }
            foreach (var e in theoChiSo ?? new System.Collections.Generic.Dictionary<int,byte[]>())
            {
                // An index outside 0..Entries.Count-1, or null data, is refused. An entry targeted
                // both by path and by index hits khớp and throws.
                if (e.Key < 0 || e.Key >= goi.Entries.Count || e.Value == null) throw new ArgumentException("thay theo chỉ số: vị trí " + e.Key + " không có", "theoChiSo");
                var m = goi.Entries[e.Key]; if (!khớp.Add(m)) throw new ArgumentException("hai khóa cùng trỏ một mục: " + m.DuongDan);
                bool giong = false;
                if (m.Kich == e.Value.Length) { try{giong = goi.DocKiem(m).AsSpan().SequenceEqual(e.Value);}catch(InvalidDataException){/*đọc hỏng: coi là khác*/} }
                if (giong) kq.GiongSan.Add(m.DuongDan);
                else { muc[m] = e.Value; kq.DaThay.Add(m.DuongDan); }
            }
            if (!kq.HasChanges) return kq;
            // — MỤC TIÊU: phần cuối, dữ liệu mới ghi nối vào sau.
            int cuoi = goi.Phan.Count - 1;
            string mucTieu = goi.Phan[cuoi];
            long lenMuc = new FileInfo(mucTieu).Length;
            long kichTruoc = goi.TotalSize() - lenMuc;  // bytes từ đầu gói đến hết phần trước phần sửa
            var datChổ = new List<byte[]>();   // mọi bytes ghi bắt đầu tại lenMuc
            var lechByDich = new Dictionary<PackEntry, long>(); // mục -> offset mới
            var moiByDich = new Dictionary<PackEntry, byte[]>();
            // Global offsets are assigned in directory order and then to new entries in key order,
            // which is the same order datChổ is written.
            long tru = goi.TotalSize();
            foreach (var m in goi.Entries)
            {
                byte[] b; if (!muc.TryGetValue(m, out b)) continue;
                byte[] r = Compress(b);
                moiByDich[m] = r; lechByDich[m] = tru; datChổ.Add(r); tru += r.Length;
            }
            var lechThem = new System.Collections.Generic.List<long>();
            var moiByDiem = new System.Collections.Generic.List<byte[]>();
            foreach (var e in them)
            {
                byte[] r = Compress(e.Value); moiByDiem.Add(r); lechThem.Add(tru); datChổ.Add(r); tru += r.Length;
            }
            // viTriMucLuc is where the new directory starts, right after the last appended block.
            long viTriMucLuc = tru;
            byte[] mucLuc;
            using (var ms = new MemoryStream())
            {
                foreach (var m in goi.Entries)
                {
                    // An untouched entry keeps its existing framed record byte for byte. Its old
                    // data offset stays valid because nothing before lenMuc moves.
                    byte[] r; if (!moiByDich.TryGetValue(m, out r)) { ms.Write(m.RawData, 0, m.RawData.Length); continue; }
                    // In the cloned 276-byte record, offset 260 holds the data offset, 264 the
                    // uncompressed size and 268 the stored size. Only these three fields change.
                    var a = (byte[])m.Header.Clone(); WriteUInt32(a, 260, (uint)lechByDich[m]); WriteUInt32(a, 264, (uint)muc[m].Length); WriteUInt32(a, 268, (uint)r.Length);
                    var khung = Frame(a); ms.Write(khung, 0, khung.Length);
                }
                // A new record starts zeroed and takes the GBK name from byte 0. The name is
                // always under 260 bytes, so at least one zero byte follows it. The record then
                // gets the same three fields.
                for (int i=0;i<them.Count;i++){var ban=new byte[PckArchive.EntryHeaderSize];var ten=EncodeName(them[i].Key);Buffer.BlockCopy(ten,0,ban,0,ten.Length);WriteUInt32(ban,260,(uint)lechThem[i]);WriteUInt32(ban,264,(uint)them[i].Value.Length);WriteUInt32(ban,268,(uint)moiByDiem[i].Length);var khung=Frame(ban);ms.Write(khung, 0, khung.Length);}
                mucLuc = ms.ToArray();
            }
            // The 280-byte footer is cloned from the old one. Only two fields change: the
            // directory offset at byte 8, stored XOR a fixed constant, and the entry count at byte
            // 272.
            var duoi = (byte[])goi.Footer.Clone();
            // kichMoi is the new total size: the appended data, the directory and the footer, all
            // after the old end.
            long kichMoi = viTriMucLuc + mucLuc.Length + PckArchive.FooterSize;
            // Offsets and the prefix size field are 32-bit, so the whole archive must stay within
            // uint.MaxValue.
            if (kichMoi > uint.MaxValue) throw new NotSupportedException(Path.GetFileName(tepPck) + " đạt cận 4 GB của mục lục: kết thúc dải thư mục trước khi ghi thêm.");
            // kichMoi - kichTruoc is the new length of the last part. It is checked against the part
            // limit before any file is opened.
            if (kichMoi - kichTruoc > TranPhanHienTai) throw new NotSupportedException(Path.GetFileName(mucTieu) + " vượt mức tối đa của phần (" + (kichMoi - kichTruoc).ToString("N0") + " byte). Gói này không thể nhận thêm: kết thúc dải thư mục trước khi ghi thêm.");
            WriteUInt32(duoi, 8, (uint)viTriMucLuc ^ PckArchive.OffsetKey);
            WriteUInt32(duoi, 272, (uint)(goi.Entries.Count + them.Count));
            FileStream ph = null, ph0 = null;
            // Both files are opened exclusively before the journal exists, so a lock held by
            // another program fails here with nothing changed. When there is only one part, the
            // prefix is written through the same stream.
            try { ph = MoPhan(mucTieu); if (cuoi > 0) ph0 = MoPhan(goi.Phan[0]); }
            catch(Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { if(ph!=null)ph.Dispose(); throw new IOException(Path.GetFileName(tepPck)+" đang bị chương trình khác giữ: biên lai chưa được treo nên chưa có gì thay đổi. Thử lại sau; nếu vẫn vậy hãy đóng mọi chương trình/trình duyệt/máy ảo đọc ROM. "+ex.Message,ex); }
            string nhatky = NhatKy(tepPck);
            bool daChạm = false;
            try
            {
                try
                {
                    // The journal records the last part's current length and the archive's current
                    // 12-byte prefix. daChạm is set only after the journal is fully flushed, so
                    // rollback runs only when a valid journal exists.
                    GhiLich(nhatky, Path.GetFileName(mucTieu), lenMuc, goi.Prefix);
                    daChạm = true; MaDungTuDong(1);
                    ph.Seek(lenMuc, SeekOrigin.Begin);
                    for (int i = 0; i < datChổ.Count; i++)
                    {
                        ph.Write(datChổ[i], 0, datChổ[i].Length);
                        // Once the first block is flushed, the part on disk is already longer;
                        // checkpoint 2 lets tests stop in exactly this state.
                        if (i == 0) { ph.Flush(true); MaDungTuDong(2); }
                    }
                    ph.Write(mucLuc, 0, mucLuc.Length); ph.Write(duoi, 0, duoi.Length); ph.Flush(true);
                    MaDungTuDong(3);
                    // The new total size is written last, into bytes 4..7 of goi.Phan[0] (or the
                    // target part when there is one part). Until then, the prefix still shows the
                    // old size.
                    var ui = ph0 ?? ph; var s = new byte[4]; WriteUInt32(s, 0, (uint)kichMoi);
                    ui.Seek(4, SeekOrigin.Begin); ui.Write(s, 0, 4); ui.Flush(true);
                    MaDungTuDong(4);
                }
                finally { ph.Dispose(); if (ph0 != null) ph0.Dispose(); }
                // Verification runs after the streams close. Any InvalidDataException it throws
                // falls into the handler below and triggers rollback.
                KiemSauGhi(tepPck, goi, muc, them, kichMoi);
                // Deleting the journal is the commit point: once it is gone, KhoiPhuc no longer
                // undoes this write.
                File.Delete(nhatky);
            }
            catch (Exception ex) when (!(ex is InjectedFault))
            {
                // Faults raised through FaultHook skip this handler and leave the half-written
                // files and the journal for a later KhoiPhuc to repair. Other failures roll back
                // at once, provided the journal was written.
                if (daChạm)
                {
                    try { KhoiPhuc(tepPck); }
                    catch (Exception ex2) { throw new IOException("ghi " + Path.GetFileName(tepPck) + " thất bại (" + ex.Message + ") và khôi phục cũng thất bại (" + ex2.Message + "); biên lai " + Path.GetFileName(nhatky) + " nằm ngay cạnh gói — khôi phục bằng tay.", ex); }
                }
                throw;
            }
            PckArchive.ClearCache(tepPck);
            kq.PhanGhi = mucTieu; kq.KichMoi = kichMoi; return kq;
        }

        // Điểm dừng thử nghiệm theo thứ tự ghi: 1 = đã có biên lai; 2 = khối dữ liệu
        // đầu tiên đã flush; 3 = mục lục và đuôi đã flush; 4 = đã sửa kích thước ở đầu gói.
        static void MaDungTuDong(int buoc) { var h = FaultHook; if (h != null && h(buoc)) throw new InjectedFault(buoc); }
        /// <summary>
        /// FileShare.None keeps other programs out of the part for the whole write.
        /// </summary>
        static FileStream MoPhan(string duong) { return new FileStream(duong, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        static void KiemSauGhi(string tepGoi, PckArchive goiCu, Dictionary<PackEntry,byte[]> muc, System.Collections.Generic.List<KeyValuePair<string,byte[]>> them, long len)
        {
            var goiMoi = PckArchive.Open(tepGoi);
            // The new size must match both the parsed TotalSize() and the prefix field, and prefix
            // bytes 0..3 and 8..11 must be unchanged.
            if (goiMoi.TotalSize() != len || BitConverter.ToUInt32(goiMoi.Prefix, 4) != (uint)len)
                throw new InvalidDataException("gói đã ghi " + goiMoi.TotalSize() + " nhưng yêu cầu " + len + "; phục hồi từ biên lai .ghi-do");
            if (!goiMoi.Prefix.AsSpan(0, 4).SequenceEqual(goiCu.Prefix.AsSpan(0, 4)) || !goiMoi.Prefix.AsSpan(8).SequenceEqual(goiCu.Prefix.AsSpan(8)))
                throw new InvalidDataException("cờ byte và chỉ số đổi trong lần ghi; phục hồi từ biên lai .ghi-do");
            if (goiMoi.Entries.Count != goiCu.Entries.Count + them.Count)
                throw new InvalidDataException("gói đã ghi có " + goiMoi.Entries.Count + " mục nhưng yêu cầu " + (goiCu.Entries.Count + them.Count) + "; phục hồi từ biên lai .ghi-do");
            // Old entries must keep their names and order. Replaced entries must read back equal
            // to the new bytes, and every other record must be byte-identical to its old form.
            for (int i = 0; i < goiCu.Entries.Count; i++)
            {
                var m = goiCu.Entries[i]; var n = goiMoi.Entries[i];
                if (!string.Equals(m.DuongDan, n.DuongDan, StringComparison.Ordinal))
                    throw new InvalidDataException("gói đã ghi đổi mục " + i + " thành " + n.DuongDan + "; phục hồi từ biên lai .ghi-do");
                byte[] b;
                if (muc.TryGetValue(m, out b)) { if (n.Kich != b.Length || !goiMoi.DocKiem(n).AsSpan().SequenceEqual(b)) throw new InvalidDataException("gói đã ghi không giống dữ liệu mới của " + n.DuongDan + "; phục hồi từ biên lai .ghi-do"); }
                else if (!n.Header.AsSpan().SequenceEqual(m.Header)) throw new InvalidDataException("gói đã ghi đổi mục lục của " + n.DuongDan + "; phục hồi từ biên lai .ghi-do");
            }
            // New entries must follow the old ones in key order, with the requested names, sizes
            // and contents.
            for (int i=0;i<them.Count;i++){var n=goiMoi.Entries[goiCu.Entries.Count+i];if(!string.Equals(n.DuongDan,them[i].Key,StringComparison.Ordinal)||n.Kich!=them[i].Value.Length||!goiMoi.DocKiem(n).AsSpan().SequenceEqual(them[i].Value))throw new InvalidDataException("gói đã ghi không giống tệp mới "+them[i].Key+"; phục hồi từ biên lai .ghi-do");}
        }
        //==================================================================
        //  BIÊN LAI: dấu QGD1, tên phần, độ dài cũ của phần, 12 byte đầu
        //  gói, rồi SHA-256 của toàn bộ thân.
        //==================================================================
        static void GhiLich(string duong, string phan, long moiLen, byte[] muc)
        {
            // The body holds the four marker bytes, a UInt16 name length, the UTF-8 part name, the
            // part's old length as Int64 and the 12 prefix bytes. The SHA-256 of the body follows
            // it.
            byte[] data;
            using (var buoc = new MemoryStream())
            using (var bw = new BinaryWriter(buoc))
            {
                var ten = Encoding.UTF8.GetBytes(phan);
                bw.Write(DauLich); bw.Write((ushort)ten.Length); bw.Write(ten); bw.Write(moiLen); bw.Write(muc, 0, 12); bw.Flush();
                data = buoc.ToArray();
            }
            // The hash lets DocLich tell a fully written journal from one cut short. Write-through
            // plus Flush(true) puts the journal on disk before any archive byte changes.
            byte[] thẻ = SHA256.HashData(data);
            using (var fs = new FileStream(duong, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { fs.Write(data,0,data.Length); fs.Write(thẻ,0,thẻ.Length); fs.Flush(true); }
        }
        static bool DocLich(string duong, out string phan, out long moiLen, out byte[] muc)
        {
            phan = null; moiLen = 0; muc = null;
            var data = File.ReadAllBytes(duong);
            // Worked size: a 9-byte name gives a body of 6+9+8+12 = 35 bytes and a file of exactly
            // 67 bytes; any other length fails.
            if (data.Length < 4 + 2 + 8 + 12 + 32 || !data.AsSpan(0, 4).SequenceEqual(DauLich)) return false;
            int n = BitConverter.ToUInt16(data, 4);
            int thân = 6 + n + 8 + 12;
            if (data.Length != thân + 32 || !SHA256.HashData(data.AsSpan(0, thân)).AsSpan().SequenceEqual(data.AsSpan(thân,32))) return false;
            phan = Encoding.UTF8.GetString(data, 6, n);
            // Empty names and names with invalid file-name characters are refused, and so is a
            // non-positive length below.
            if (phan.Length==0 || phan.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            moiLen = BitConverter.ToInt64(data, 6 + n);
            muc = data.AsSpan(6 + n + 8, 12).ToArray();
            return moiLen > 0;
        }
        // Gắn tên gói vào trước đường dẫn mục nếu đường dẫn chưa bắt đầu bằng nó.
        internal static string ResolveEntryName(string tên, string duong)
        {
            // Example with archive name gfx: '/models/a.ski' becomes 'models\a.ski' and then
            // 'gfx\models\a.ski'. 'GFX\models\a.ski' is kept as is, because the prefix test
            // ignores case.
            string th = (duong ?? string.Empty).Replace('/', '\\').Trim().TrimStart('\\');
            string t = tên + "\\";
            if (!th.StartsWith(t, StringComparison.OrdinalIgnoreCase)) return t + th;
            return th;
        }
        internal static byte[] EncodeName(string ten)
        {
            // Code page 936 with exception fallbacks makes any character without a GBK mapping
            // throw instead of turning into a substitute byte.
            var enc = Encoding.GetEncoding(936, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
            byte[] b; try { b = enc.GetBytes(ten); } catch (EncoderFallbackException) { throw new ArgumentException("tên không chuyển sang GBK được: " + ten); }
            // The name must fit the 260-byte name field with room left over, so only 1 to 259
            // bytes are allowed.
            if (b.Length == 0 || b.Length >= 260) throw new ArgumentException("tên dài " + b.Length + " byte: " + ten);
            return b;
        }
        internal static byte[] Compress(byte[] duLieu)
        {
            using (var ms = new MemoryStream())
            {
                // The zlib stream is closed before ms is read so its final block is written;
                // leaveOpen keeps ms usable afterwards.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(duLieu, 0, duLieu.Length);
                // When zlib does not shrink the data, a copy of the raw bytes is returned instead,
                // so the stored length then equals the original length.
                if (ms.Length >= duLieu.Length) return (byte[])duLieu.Clone();
                var ảnh = ms.ToArray();
                // Each compressed result is decompressed and compared before use, so a bad round
                // trip fails before any file is touched.
                if (!PckArchive.DecompressAll(ảnh, duLieu.Length).AsSpan().SequenceEqual(duLieu)) throw new InvalidDataException("nén rồi giải không khớp");
                return ảnh;
            }
        }
        internal static byte[] Frame(byte[] dat)
        {
            var z = Compress(dat);
            // 2 lần độ dài nén XOR hai khóa khác nhau, rồi thân nén.
            var khung = new byte[8 + z.Length];
            // The compressed length is stored twice, each copy XOR a different fixed key, followed
            // by the body. For example, a 100-byte body gives a 108-byte frame.
            WriteUInt32(khung, 0, (uint)(z.Length ^ -1466731422)); WriteUInt32(khung, 4, (uint)(z.Length ^ -240896429));
            Buffer.BlockCopy(z,0,khung,8,z.Length);
            return khung;
        }
        /// <summary>
        /// Writes the value little-endian, lowest byte first.
        /// </summary>
        internal static void WriteUInt32(byte[] b, int vi, uint s)
        { b[vi] = (byte)s; b[vi + 1] = (byte)(s >> 8); b[vi + 2] = (byte)(s >> 16); b[vi + 3] = (byte)(s >> 24); }
        static readonly byte[] DauLich = new byte[]{0x51,0x47,0x44,0x31};
        static long TranPhanHienTai = TranPhan;
        /// <summary>
        /// Tests set FaultHook to pick the checkpoints where Write throws InjectedFault; null
        /// disables it.
        /// </summary>
        internal static Func<int, bool> FaultHook = null;
        sealed class InjectedFault : Exception { public InjectedFault(int buoc) : base("ghidonoi_inject " + buoc) { } }
    }
}
