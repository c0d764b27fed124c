/*
 * Builds a launcher theme package from a game client's skin archive and writes it to an output
 * folder. Dung drives the whole process. It reads every archive entry into memory with DocZip and
 * loads a colour palette with DocMauXml. DoKhung then finds each palette colour's bounding box on
 * the map image, matching colours through the optimal assignment in GanToiUu. VeLaiLongNut
 * repaints the round-button images before they are saved. Each placement uses the frame found on
 * the image, or a fixed rectangle when LayKhung finds no usable frame. Finally the JSON
 * description is written and the folder is read back.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Localization;

namespace SolleRia;

// Dựng gói giao diện từ skin gốc của game: số đo các khung dò từ điểm ảnh của ảnh nền
// (so với bảng màu lấy từ mainuni.xml), nút tròn được vẽ lại, rồi ghi ảnh, âm thanh và tệp mô tả.
public static class DungTuSkinGoc
{
    public const string ZipSkin = "patcher\\skin\\2016LUNCHER输出.zip";
    public const string XmlSkin = "patcher\\skin\\mainuni.xml";
    public const string AmThanh = "patcher\\skin\\sounds\\click.wav";

    // Thư mục chứa tệp skin gốc: chính thư mục Client, hoặc thư mục con / thư mục anh em của nó.
    public static string TimGocSkin(string client)
    {
        // Returns the first candidate folder that contains the archive file Strings.cI(), or null.
        // The candidates are checked in this order: the client folder itself, its Strings.ch()
        // subfolder, then the Strings.ch() folder beside it.
        if (string.IsNullOrEmpty(client)) return null;
        // The trailing backslash is trimmed first, so GetDirectoryName yields the parent folder
        // and not the folder itself.
        var cha = Path.GetDirectoryName(Path.GetFullPath(client).TrimEnd('\\'));
        foreach (var dir in new[] { client, Path.Combine(client, Strings.ch()), cha == null ? null : Path.Combine(cha, Strings.ch()) })
            if (dir != null && File.Exists(Path.Combine(dir, Strings.cI()))) return dir;
        return null;
    }

    // Bảng màu dự phòng của các khung trên ảnh nền; mainuni.xml ghi đè nếu đọc được.
    static readonly Dictionary<string, Color> MauMainuniLamDuPhong = new()
    {
        { Strings.Dk(), Color.FromArgb(22, 22, 22) }, { Strings.DL(), Color.FromArgb(209, 207, 58) },
        { Strings.DK(), Color.FromArgb(33, 33, 33) }, { Strings.Dj(), Color.FromArgb(44, 44, 44) },
        { Strings.cW(), Color.FromArgb(128, 0, 0) }, { Strings.Db(), Color.FromArgb(192, 192, 192) },
        { Strings.DC(), Color.FromArgb(128, 128, 128) }, { Strings.Dc(), Color.FromArgb(128, 0, 128) },
        { Strings.DD(), Color.FromArgb(0, 0, 255) }, { Strings.cz(), Color.FromArgb(128, 0, 255) },
        { Strings.Da(), Color.FromArgb(0, 64, 128) }, { Strings.DA(), Color.FromArgb(0, 128, 255) },
        { Strings.DB(), Color.FromArgb(128, 128, 255) }, { Strings.Df(), Color.FromArgb(20, 20, 20) },
        { Strings.DG(), Color.FromArgb(0, 0, 0) }, { Strings.Do(), Color.FromArgb(255, 0, 0) },
        { Strings.DN(), Color.FromArgb(128, 128, 64) }, { Strings.DM(), Color.FromArgb(0, 128, 0) },
    };

    // Id của dãy 8 nút.
    static readonly string[] IdDayNut =
        [Strings.bi(),
        Strings.bH(),
        Strings.ap(),
        Strings.bJ(),
        Strings.Bx(),
        Strings.bK(),
        Strings.bk(),
        Strings.bh()];

    /// <summary>
    /// Everything is written under ra. Images go to the Strings.Cg() subfolder and sound to the
    /// Strings.Dp() subfolder, and the description is written last. The return value is the package
    /// read back from ra, not the object built here. A missing archive image stops the whole build
    /// with FileNotFoundException.
    /// </summary>
    public static GoiGiaoDien Dung(string client, string ra, string manifest, string tepCa)
    {
        // Ảnh gốc đọc từ tệp nén trong thư mục Client và giải mã trong bộ nhớ.
        var goi = DocZip(Path.Combine(client, Strings.cI()));
        // Decodes an archive entry into a fresh Bitmap that the caller must dispose. Entry lookup
        // ignores case because of how DocZip keys the dictionary.
        Bitmap docAnh(string n) => goi.TryGetValue(n, out var b) ? GoiGiaoDien.AnhDiemAnh(b) : throw new FileNotFoundException(Strings.kA() + n);
        // Copies an entry's raw bytes unchanged into the output image folder and returns the
        // reference stored in the description. An unknown name throws KeyNotFoundException here
        // rather than the FileNotFoundException that docAnh throws.
        string anh(string n)
        {
            File.WriteAllBytes(Path.Combine(ra, Strings.Cg(), n), goi[n]);
            return Strings.ka() + n;
        }

        // This must run before the first call to anh or to map.Save, since both write into this
        // folder.
        Directory.CreateDirectory(Path.Combine(ra, Strings.Cg()));

        // Số đo các khung lấy từ ảnh nền của game.
        Dictionary<string, Rectangle> khung;
        // Frames are measured on the Strings.ci() image. The palette comes from the client's XML,
        // or the built-in colours when that XML cannot be read.
        using (var map = docAnh(Strings.ci()))
            khung = DoKhung(map, DocMauXml(Path.Combine(client, Strings.cJ())));

        Size kt;
        // The window takes its size from the Strings.cj() background image, and that same image
        // becomes the window background.
        using (var nen = docAnh(Strings.cj()))
            kt = nen.Size;
        var ctl = new GoiGiaoDien
        {
            PhienBan = 1,
            Ten = Strings.cK(),
            MayChu = new MayChuGd { Manifest = manifest ?? Strings.C(), Ca = Strings.ck() },
            CuaSo = new CuaSoGd
            {
                TieuDe = Strings.cL(),
                Rong = kt.Width,
                Cao = kt.Height,
                Nen = anh(Strings.cj()),
                DongKhiVaoGame = true,
            },
            Phong = new PhongGd { Ten = Strings.cl(), Co = 13 },
        };

        ctl.BangMau[Strings.Bd()] = Strings.cM();
        ctl.BangMau[Strings.Cr()] = Strings.cm();
        ctl.BangMau[Strings.Ci()] = Strings.cN();
        ctl.BangMau[Strings.Co()] = Strings.cn();
        ctl.BangMau[Strings.Cy()] = Strings.cO();
        ctl.LienKet.Add(new LienKetGd { Name = Strings.co(), Url = Strings.C() });
        ctl.BangChu[Strings.Bc()] = Strings.cP();
        ctl.BangChu[Strings.Ck()] = Strings.cp();
        ctl.BangChu[Strings.CK()] = Strings.cQ();

        // Ảnh các trạng thái của nút tròn: vẽ lại lòng nút rồi ghi ra PNG; ảnh đầu tiên
        // còn làm biểu tượng cửa sổ 64x64.
        string[][] trangThaiNut =
        [
            [Strings.cq(), Strings.cR()],
            [Strings.cr(), Strings.cS()],
            [Strings.cs(), Strings.cT()],
            [Strings.ct(), Strings.cU()],
        ];
        // longNut comes from the first state image only. coNut ends up as the size of the last state image
        // processed, so all four states are assumed to share one size and one inner circle.
        var longNut = Rectangle.Empty;   // lòng nút tròn, nơi đặt chữ
        var coNut = Size.Empty;      // kích thước ảnh nút tròn
        foreach (var q in trangThaiNut)
            using (var map = docAnh(q[0] + Strings.cu()))
            {
                // The bitmap is repainted in place, so the PNG saved below is the repainted
                // version.
                var b = VeLaiLongNut(map);
                if (longNut.IsEmpty) longNut = b;
                coNut = map.Size;
                map.Save(Path.Combine(ra, Strings.Cg(), q[1] + Strings.cu()), System.Drawing.Imaging.ImageFormat.Png);
                if (q[1] == Strings.cR())
                    using (var icGoc = new Bitmap(64, 64))
                    {
                        using (var g2 = Graphics.FromImage(icGoc))
                        {
                            g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // The icon source is the inner text square grown by 6 px on each side.
                            // For a 62x62 square that gives a 74x74 crop, which is scaled down to
                            // 64x64.
                            g2.DrawImage(map, new Rectangle(0, 0, 64, 64), Rectangle.Inflate(b, 6, 6), GraphicsUnit.Pixel);
                            icGoc.Save(Path.Combine(ra, Strings.Cg(), Strings.cV()), System.Drawing.Imaging.ImageFormat.Png);
                            ctl.CuaSo.BieuTuong = Strings.cv();
                        }
                    }
            }

        // Nút tròn đặt giữa ô của nó trên ảnh nền.
        var oNutTron = LayKhung(khung, Strings.cW(), new Rectangle(993, 568, 172, 195));
        // This centres the button image in the frame, and integer division rounds toward zero. For
        // example, a 150x150 image in the fallback 172x195 frame lands at (993+11, 568+22), which
        // is (1004, 590).
        var nutTron = new Rectangle(oNutTron.X + (oNutTron.Width - coNut.Width) / 2, oNutTron.Y + (oNutTron.Height - coNut.Height) / 2, coNut.Width, coNut.Height);
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.Bc(), Loai = Strings.CF(), X = nutTron.X, Y = nutTron.Y, Rong = nutTron.Width, Height = nutTron.Height,
            Image = new ButtonImages { Thuong = Strings.cw(), Tro = Strings.cX(), Bam = Strings.cx(), Tat = Strings.cY() },
            FontSize = 21, Bold = true,
            TextColor = Strings.cy(),
            VienChu = Strings.cZ(),
            VungChu = [longNut.X, longNut.Y, longNut.Width, longNut.Height],   // chữ nằm trong lòng nút
        });
        // dòng chữ nhỏ neo ngay dưới đáy nút tròn
        ctl.Vung.Add(new VungGd { Id = Strings.bg(), Loai = Strings.Bd(), X = nutTron.X - 20, Y = nutTron.Bottom - 2, Rong = nutTron.Width + 40, Height = 20, Can = Strings.Cj(), FontSize = 12.5f, TextColor = Strings.Cr() });
        string[] mauDayNut =
        [
            Strings.cz(),
            Strings.DA(),
            Strings.Da(),
            Strings.DB(),
            Strings.Db(),
            Strings.DC(),
            Strings.Dc(),
            Strings.DD(),
        ];
        // Ô của dãy nút dò từ chính ảnh nền, xếp từ trái sang phải
        var oDayNut = mauDayNut.Where(khung.ContainsKey).Select(n => khung[n]).OrderBy(r => r.X).ToList();
        // Only a full match of all eight frames is used. If even one frame is missing, all eight
        // switch to the fixed grid, for example i=3 gives X=302+3*89=569. Either way the list has
        // eight entries, which matches IdDayNut.Length in the loop below.
        if (oDayNut.Count != mauDayNut.Length)   // không dò đủ 8 ô → dùng tọa độ cố định
            oDayNut = Enumerable.Range(0, 8).Select(i => new Rectangle(302 + i * 89, 374, 89, 37)).ToList();
        // All eight buttons share one image set, so each state image is written to the output only
        // once.
        var anhDayNut = new ButtonImages { Thuong = anh(Strings.Dd()), Tro = anh(Strings.DE()), Bam = anh(Strings.De()), Tat = anh(Strings.DF()) };
        for (var i = 0; i < IdDayNut.Length; i++)
        {
            // Button i takes the i-th frame counted from the left. An 88x39 button in an 89x37
            // cell gets offsets (1/2=0, -2/2=-1), so it sits one pixel above the cell's top edge.
            var r = oDayNut[i];
            ctl.Vung.Add(new VungGd
            {
                Id = IdDayNut[i],
                Loai = Strings.CF(),
                X = r.X + (r.Width - 88) / 2,
                Y = r.Y + (r.Height - 39) / 2,
                Rong = 88,
                Height = 39,
                Image = anhDayNut,
                FontSize = 13.5f,
                Bold = true,
                TextColor = Strings.Ci()
            });
        }
        // Both small buttons are a fixed 44x43. With the fallback khungNutTrai of 39x44, X becomes
        // 1037+(-5/2)=1037-2=1035 and Y becomes 322+(1/2)=322.
        var khungNutTrai = LayKhung(khung, Strings.Df(), new Rectangle(1037, 322, 39, 44));
        var khungNutPhai = LayKhung(khung, Strings.DG(), new Rectangle(1076, 303, 42, 48));
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.bj(),
            Loai = Strings.CF(),
            X = khungNutTrai.X + (khungNutTrai.Width - 44) / 2,
            Y = khungNutTrai.Y + (khungNutTrai.Height - 43) / 2,
            Rong = 44,
            Height = 43,
            Image = new ButtonImages { Thuong = anh(Strings.Dg()), Tro = anh(Strings.DH()), Bam = anh(Strings.Dh()) },
        });
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.bL(),
            Loai = Strings.CF(),
            X = khungNutPhai.X + (khungNutPhai.Width - 44) / 2,
            Y = khungNutPhai.Y + (khungNutPhai.Height - 43) / 2,
            Rong = 44,
            Height = 43,
            Image = new ButtonImages { Thuong = anh(Strings.DI()), Tro = anh(Strings.Di()), Bam = anh(Strings.DJ()) },
        });

        var khungTrenTrai = LayKhung(khung, Strings.Dj(), new Rectangle(353, 617, 450, 19));
        var khungDuoiTrai = LayKhung(khung, Strings.DK(), new Rectangle(353, 636, 450, 18));
        var khungTrenPhai = LayKhung(khung, Strings.Dk(), new Rectangle(803, 617, 130, 19));
        var khungDuoiPhai = LayKhung(khung, Strings.DL(), new Rectangle(803, 636, 130, 18));
        // The two left text lines extend 40 px to the left of their frames. The upper one also
        // starts one pixel higher, so both gain 2 px of height.
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.CP(),
            Loai = Strings.Bd(),
            X = khungTrenTrai.X - 40,
            Y = khungTrenTrai.Y - 1,
            Rong = khungTrenTrai.Width + 40,
            Height = khungTrenTrai.Height + 2,
            Can = Strings.CT(),
            FontSize = 13.5f,
            Bold = true
        });
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.Cp(),
            Loai = Strings.Bd(),
            X = khungDuoiTrai.X - 40,
            Y = khungDuoiTrai.Y,
            Rong = khungDuoiTrai.Width + 40,
            Height = khungDuoiTrai.Height + 2,
            Can = Strings.CT(),
            FontSize = 12.5f,
            TextColor = Strings.Cr()
        });
        // The two right text lines keep their frames' left edge and extend 20 px to the right.
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.CQ(),
            Loai = Strings.Bd(),
            X = khungTrenPhai.X,
            Y = khungTrenPhai.Y - 1,
            Rong = khungTrenPhai.Width + 20,
            Height = khungTrenPhai.Height + 2,
            Can = Strings.Cz(),
            FontSize = 12.5f,
            TextColor = Strings.Cr()
        });
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.Cq(),
            Loai = Strings.Bd(),
            X = khungDuoiPhai.X,
            Y = khungDuoiPhai.Y,
            Rong = khungDuoiPhai.Width + 20,
            Height = khungDuoiPhai.Height + 2,
            Can = Strings.Cz(),
            FontSize = 12f,
            TextColor = Strings.Dl()
        });

        // hai ảnh dải chữ, đặt giữa khung của chúng
        foreach (var h in new[] { new[] { Strings.DM(), Strings.CU(), Strings.Dm() }, new[] { Strings.DN(), Strings.Dn(), Strings.DO() } })
        {
            // h holds the frame key, the area id and the image name. The fallback rectangle is
            // chosen by the frame key, so only the first key uses the first rectangle.
            var r = LayKhung(khung, h[0], h[0] == Strings.DM() ? new Rectangle(312, 664, 649, 35) : new Rectangle(297, 703, 683, 32));
            Size d;
            // The image is decoded only to read its size. Its raw bytes are written separately by
            // anh below.
            using (var p = docAnh(h[2]))
                d = p.Size;
            ctl.Vung.Add(new VungGd
            {
                Id = h[1],
                Loai = Strings.Cf(),
                X = r.X + (r.Width - d.Width) / 2,
                Y = r.Y + (r.Height - d.Height) / 2,
                Rong = d.Width,
                Height = d.Height,
                Image = new ButtonImages { Day = anh(h[2]) }
            });
        }

        // tin tức: ô chữ bên trái, cột rộng RN bên phải
        var khungTin = LayKhung(khung, Strings.Do(), new Rectangle(328, 428, 665, 185));
        // The text box gets the frame width minus the column width minus 8, and the column is
        // aligned to the frame's right edge. With the fallback 665 px width, the text box is 461
        // px wide (328 to 789) and the column is 196 px wide (797 to 993), leaving an 8 px gap.
        const int RN = 196;
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.BC(),
            Loai = Strings.BC(),
            X = khungTin.X,
            Y = khungTin.Y,
            Rong = khungTin.Width - RN - 8,
            Height = khungTin.Height,
            FontSize = 13
        });
        ctl.Vung.Add(new VungGd
        {
            Id = Strings.CG(),
            Loai = Strings.CG(),
            X = khungTin.Right - RN,
            Y = khungTin.Y,
            Rong = RN,
            Height = khungTin.Height,
            FontSize = 13
        });

        // âm thanh khi bấm, nếu skin gốc có
        var amThanhGoc = Path.Combine(client, Strings.DP());
        // The sound reference is set only when the file was copied, so the description never
        // points to a sound that is absent.
        if (File.Exists(amThanhGoc))
        {
            Directory.CreateDirectory(Path.Combine(ra, Strings.Dp()));
            File.Copy(amThanhGoc, Path.Combine(ra, Strings.Dp(), Strings.DQ()), true);
            ctl.CuaSo.AmThanhBam = Strings.Dq();
        }

        // The file is copied under the name Strings.ck(), the same name the server section refers
        // to through Ca. Existing files are overwritten.
        if (!string.IsNullOrEmpty(tepCa) && File.Exists(tepCa)) File.Copy(tepCa, Path.Combine(ra, Strings.ck()), true);
        // The description is written last, after every image and file it refers to is already in
        // ra.
        File.WriteAllBytes(Path.Combine(ra, Strings.DR()), ctl.Json());
        return GoiGiaoDien.DocThuMuc(ra);
    }

    /// <summary>
    /// The detected frame is used only if it exists and is wider and taller than 2 px. Otherwise
    /// the given fallback rectangle duPhong is returned.
    /// </summary>
    static Rectangle LayKhung(Dictionary<string, Rectangle> khung, string ten, Rectangle duPhong) =>
        khung.TryGetValue(ten, out var r) && r.Width > 2 && r.Height > 2 ? r : duPhong;

    // Đọc toàn bộ entry khác rỗng của tệp nén vào bộ nhớ, khóa theo tên (không phân biệt hoa thường).
    static Dictionary<string, byte[]> DocZip(string tep)
    {
        // Entries are keyed by file name alone, without their folder path. When two entries share
        // a name, the later entry overwrites the earlier one.
        var bo = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using var ar = ZipFile.OpenRead(tep);
        foreach (var muc in ar.Entries)
        {
            // Zero-length entries are skipped, and folder entries have zero length, so they are
            // skipped too.
            if (muc.Length == 0) continue;
            using var luong = muc.Open();
            using MemoryStream ms = new();
            luong.CopyTo(ms);
            bo[muc.Name] = ms.ToArray();
        }
        return bo;
    }

    public static Dictionary<string, Color> DocMauXml(string xml)
    {
        // The built-in palette is copied first, so keys the XML does not mention keep their
        // fallback colour.
        var bang = new Dictionary<string, Color>(MauMainuniLamDuPhong);
        try
        {
            // Only the first element named Strings.Dr() under the root whose Strings.DS()
            // attribute equals Strings.Kz() is used. If there is none, the fallback palette is
            // returned unchanged.
            var el = XDocument.Load(xml).Root?.Elements(Strings.Dr()).FirstOrDefault(x => (string?)x.Attribute(Strings.DS()) == Strings.Kz());
            if (el is null) return bang;
            foreach (var x in el.Descendants())
            {
                var ten = (string?)x.Attribute(Strings.DS());
                var giaTri = (string?)x.Attribute(Strings.Ds());
                if (ten is null || giaTri is null) continue;
                // A non-numeric part throws, and so does a number outside 0–255 in FromArgb.
                // Either ends the loop through the catch below, keeping the colours read before
                // that point. Keys not in the fallback palette are added and become extra rows in
                // DoKhung.
                var rgb = giaTri.Split(',').Select(v => int.Parse(v.Trim())).ToArray();
                // Only values with exactly three parts are accepted. Any other count skips that
                // element without stopping the loop.
                if (rgb.Length == 3) bang[ten] = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            }
        } catch { }
        return bang;
    }

    public static Dictionary<string, Rectangle> DoKhung(Bitmap map, Dictionary<string, Color> mau)
    {
        // Với mỗi màu RGB trên ảnh: số điểm ảnh và khung bao (trái, trên, phải, dưới).
        var theoMau = new Dictionary<int, int[]>();
        // Format32bppArgb stores each pixel in memory as B, G, R, A, which is why the byte offsets
        // below are +2 for red and +0 for blue.
        var duLieu = map.LockBits(new Rectangle(0, 0, map.Width, map.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var dong = new byte[duLieu.Stride];
            for (var y = 0; y < map.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(duLieu.Scan0 + y * duLieu.Stride, dong, 0, duLieu.Stride);
                for (var x = 0; x < map.Width; x++)
                {
                    // The key packs R<<16 | G<<8 | B and ignores alpha, so pixels that differ only
                    // in transparency count as the same colour.
                    var ma = dong[x * 4 + 2] << 16 | dong[x * 4 + 1] << 8 | dong[x * 4];
                    // The value is [count, minX, minY, maxX, maxY] over every pixel of that colour
                    // anywhere in the image. A stray pixel far away therefore stretches the box.
                    if (!theoMau.TryGetValue(ma, out var v)) theoMau[ma] = v = [0, x, y, x, y];
                    v[0]++;
                    if (x < v[1]) v[1] = x;
                    if (y < v[2]) v[2] = y;
                    if (x > v[3]) v[3] = x;
                    if (y > v[4]) v[4] = y;
                }
            }
        } finally { map.UnlockBits(duLieu); }

        // Ghép mỗi màu của bảng với một màu trên ảnh (lệch mỗi kênh tối đa 12) bằng phép gán
        // tối ưu; các cột thêm cho phép một màu không có khung.
        var mauAnh = theoMau.Where(kv => kv.Value[0] >= 20).ToList();
        // There is one row per palette key. The columns are the image colours with at least 20
        // pixels, followed by n dummy columns, so z ≥ n as GanToiUu requires.
        var khoa = mau.Keys.ToList();
        var n = khoa.Count;
        var z = mauAnh.Count + n;
        var chiPhi = new int[n, z];
        for (var i = 0; i < n; i++)
            for (var j = 0; j < z; j++)
            {
                // A dummy column costs 10000, so every row can always be assigned somewhere
                // without claiming a real colour.
                if (j >= mauAnh.Count) { chiPhi[i, j] = 10000; continue; }
                var ma = mauAnh[j].Key;
                var lech = Math.Abs((ma >> 16 & 0xff) - mau[khoa[i]].R)
                        + Math.Abs((ma >> 8 & 0xff) - mau[khoa[i]].G)
                        + Math.Abs((ma & 0xff) - mau[khoa[i]].B);
                // Colours more than 12 apart on any single channel cost 100000, which is worse
                // than a dummy. A close match costs at most 36, so it always beats a dummy. For
                // example, palette (128,0,0) against (120,5,0) costs 13, while against (141,0,0)
                // it is rejected.
                chiPhi[i, j] = Math.Abs((ma >> 16 & 0xff) - mau[khoa[i]].R) > 12 || Math.Abs((ma >> 8 & 0xff) - mau[khoa[i]].G) > 12 || Math.Abs((ma & 0xff) - mau[khoa[i]].B) > 12
                    ? 100000 : lech;
            }
        // Because the matching is one-to-one, two palette entries can never claim the same image
        // colour, even if both are within tolerance.
        var gan = GanToiUu(chiPhi, n, z);
        var ketQua = new Dictionary<string, Rectangle>();
        for (var i = 0; i < n; i++)
        {
            var j = gan[i];
            // Rows left on a dummy column, or on a rejected colour, get no frame at all. LayKhung
            // then falls back to its default rectangle.
            if (j < 0 || chiPhi[i, j] >= 10000) continue;
            var v = mauAnh[j].Value;
            // Adding 1 makes right and bottom exclusive, so pixels spanning x 10–19 give a width
            // of 10.
            ketQua[khoa[i]] = Rectangle.FromLTRB(v[1], v[2], v[3] + 1, v[4] + 1);
        }
        return ketQua;
    }

    // Phép gán chi phí nhỏ nhất (thuật toán Hungary) cho ma trận c hàng x d cột, c <= d;
    // trả về cột được gán cho từng hàng.
    static int[] GanToiUu(int[,] b, int c, int d)
    {
        // e and f are the row and column potentials. g maps each column to its assigned row
        // (1-based, 0 meaning free), with g[0] holding the row being inserted. h records the
        // previous column on the shortest path.
        var e = new int[c + 1];
        var f = new int[d + 1];
        var g = new int[d + 1];
        var h = new int[d + 1];
        for (var i = 1; i <= c; i++)
        {
            // Each outer pass adds row i by searching for an augmenting path that starts at
            // virtual column 0.
            g[0] = i;
            var j = 0;
            // go holds the smallest reduced cost found so far to reach each column. int.MaxValue/4
            // leaves headroom so that adding or subtracting potentials cannot overflow.
            var go = Enumerable.Repeat(int.MaxValue / 4, d + 1).ToArray();
            var k = new bool[d + 1];
            do
            {
                k[j] = true;
                var l = g[j];
                var m = int.MaxValue / 4;
                var p = 0;
                for (var q = 1; q <= d; q++)
                {
                    if (k[q]) continue;
                    // This is the reduced cost of the edge from row l to column q under the
                    // current potentials. The matrix is indexed from 0, while the potentials are
                    // indexed from 1.
                    var r = b[l - 1, q - 1] - e[l] - f[q];
                    if (r < go[q]) { go[q] = r; h[q] = j; }
                    if (go[q] < m) { m = go[q]; p = q; }
                }
                // Shifting the potentials by the minimum m keeps every reduced cost non-negative
                // and makes column p tight. The search stops once it reaches a free column.
                for (var s = 0; s <= d; s++)
                    if (k[s]) { e[g[s]] += m; f[s] -= m; }
                    else go[s] -= m;
                j = p;
            } while (g[j] != 0);
            // Walks back along h from the free column, moving each row one step along the path,
            // which grows the matching by one row.
            do { var t = h[j]; g[j] = g[t]; j = t; } while (j != 0);
        }
        var gt = Enumerable.Repeat(-1, c).ToArray();
        // The matching is converted to a 0-based column for each row. A row left unmatched keeps
        // -1, which DoKhung skips.
        for (var q = 1; q <= d; q++) if (g[q] > 0) gt[g[q] - 1] = q - 1;
        return gt;
    }

    // Vẽ lại lòng nút tròn trên ảnh; trả về ô vuông bên trong lòng nút để đặt chữ.
    public static Rectangle VeLaiLongNut(Bitmap b)
    {
        // The search for the opaque disc starts at the image centre. If the centre pixel is not
        // opaque, both spans stay at zero and the whole-image rectangle is returned.
        var giuaY = b.Height / 2;
        var giuaX = b.Width / 2;
        bool duc(int x, int y) => b.GetPixel(x, y).A >= 250;   // điểm ảnh gần như đục

        // Dò bề ngang và bề dọc của phần đục quanh tâm ảnh
        var trai = giuaX;
        while (trai > 0 && duc(trai - 1, giuaY)) trai--;
        var phai = giuaX;
        while (phai < b.Width - 1 && duc(phai + 1, giuaY)) phai++;
        // cx is the middle of the opaque run along the centre row. The vertical run is then
        // measured along that column, so an off-centre disc is still found.
        var cx = (trai + phai) / 2;

        var tren = giuaY;
        while (tren > 0 && duc(cx, tren - 1)) tren--;
        var duoi = giuaY;
        while (duoi < b.Height - 1 && duc(cx, duoi + 1)) duoi++;
        var cy = (tren + duoi) / 2;

        // The radius is half the shorter span. Spans of 79 and 79 give r=39.5, p2=36.5, and a
        // returned square of 2*31=62 px.
        var r = Math.Min(phai - trai, duoi - tren) / 2f;
        // In this case the bitmap is returned untouched, and the caller uses the whole image both
        // as the text area and as the icon source.
        if (r < 10) return new Rectangle(0, 0, b.Width, b.Height);   // không thấy nút tròn: dùng cả ảnh

        // Màu lòng nút: trung bình các điểm đủ sáng trên vòng tròn sát mép trong
        var mauLay = new List<Color>();
        // Takes 72 samples, one every 5 degrees, on a circle 6 px inside the rim.
        for (var k = 0; k < 72; k++)
        {
            var goc = k * Math.PI / 36;
            var diem = b.GetPixel((int)(cx + (r - 6) * Math.Cos(goc)), (int)(cy + (r - 6) * Math.Sin(goc)));
            // Only samples with weighted brightness above 95 are kept, so dark rim or shadow
            // pixels do not darken the fill colour.
            if (0.3 * diem.R + 0.59 * diem.G + 0.11 * diem.B > 95) mauLay.Add(diem);
        }
        if (mauLay.Count == 0) mauLay.Add(Color.FromArgb(120, 200, 210));
        var mau = Color.FromArgb((int)mauLay.Average(p => p.R), (int)mauLay.Average(p => p.G), (int)mauLay.Average(p => p.B));
        // Blends each channel toward 255 by the given fraction. For example, R=100 at 0.62 gives
        // 100+155*0.62, which is 196.
        static Color lamSang(Color c, double ti) => Color.FromArgb((int)(c.R + (255 - c.R) * ti), (int)(c.G + (255 - c.G) * ti), (int)(c.B + (255 - c.B) * ti));
        var p2 = r - 3;
        using var g = Graphics.FromImage(b);
        using var vong = new System.Drawing.Drawing2D.GraphicsPath();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        vong.AddEllipse(cx - p2, cy - p2, p2 * 2, p2 * 2);
        // The disc is redrawn 3 px inside the measured radius, so the original outer rim stays
        // visible.
        using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(vong))             // tô chuyển sắc, tâm sáng lệch lên trái
        {
            brush.CenterColor = lamSang(mau, 0.62);
            brush.SurroundColors = new[] { mau };
            // The bright centre is shifted up and left by 20% and 25% of the radius.
            brush.CenterPoint = new PointF(cx - p2 * 0.2f, cy - p2 * 0.25f);
            g.FillPath(brush, vong);
        }
        using (var vet = new System.Drawing.Drawing2D.GraphicsPath())       // vệt sáng phía trên
        {
            // The highlight covers the upper part of the disc. It fades from alpha 120 white at
            // the top to fully transparent, following the 90-degree gradient.
            var khungVet = new RectangleF(cx - p2 * 0.62f, cy - p2 * 0.9f, p2 * 1.24f, p2 * 0.78f);
            vet.AddEllipse(khungVet);
            using var butVet = new System.Drawing.Drawing2D.LinearGradientBrush(khungVet,
                Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            g.FillPath(butVet, vet);
        }
        // The outline uses the fill colour darkened to 45% at alpha 150, drawn on the same circle
        // as the fill.
        using (var pen = new Pen(Color.FromArgb(150, (int)(mau.R * 0.45), (int)(mau.G * 0.45), (int)(mau.B * 0.45)), 1.6f))
            g.DrawEllipse(pen, cx - p2, cy - p2, p2 * 2, p2 * 2);

        // The text square's half-side is 0.86 of the redrawn radius, truncated to whole pixels and
        // centred on (cx, cy).
        var rr = (int)(p2 * 0.86f);
        return new Rectangle(cx - rr, cy - rr, rr * 2, rr * 2);
    }
}
