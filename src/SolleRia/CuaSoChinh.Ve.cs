/*
 * Renders parts of the launcher window with GDI+. Text is shrunk in half-point steps until it fits
 * its box. The progress bar is drawn either by cropping a fill image or as a rounded gradient. The
 * feed of messages and release notes is clipped, scrollable and clickable, and the server list is
 * drawn in one of two ways. The drawing methods record clickable rectangles in hitRegions under
 * string keys, and feed keys carry an index into newsItems, which the update panel clears and
 * refills on every draw. All text passes through GetFont's cache and ends in DrawTextWithFormat,
 * which draws either an outlined path or a string with a one-pixel shadow. The same partial class
 * also starts an update run and composes its result messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Api;
using Localization;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    /// <summary>
    /// Tries sizes from the region's size down to the floor in 0.5 steps. At each size it first
    /// tries the box with unwrapped lines, then the widened box with wrapping. If nothing fits, it
    /// uses the floor size: the widened box if every word fits there, else the original box
    /// unwrapped with ellipsis trimming.
    /// </summary>
    private void DrawFittedText(Graphics goc, VungGd vung, string chu, Color mau)
    {
        float coChu = vung.FontSize > 0 ? vung.FontSize : UiText.Phong.Co;
        Rectangle khung = vung.Khung;
        Rectangle khungRong = khung;
        // A neighbouring region is borrowed only for the region whose Id equals Strings.CP(), and
        // only while GetCurrentInfo() yields null or empty text.
        VungGd vungKe = vung.Id == Strings.CP() && string.IsNullOrEmpty(GetCurrentInfo()?.ToString())
            ? UiText.Vung1(Strings.Cp()) : null;
        // Union happens only if the neighbour is shown, starts at or below this box's vertical
        // middle, begins no more than one box height below its bottom, and has a left edge within
        // three heights. Example: Top 100, Height 20 means the neighbour's Top must be 110 to 140
        // and its Left within 60 px.
        if (vungKe != null && IsRegionVisible(vungKe)
            && vungKe.Khung.Top >= khung.Top + khung.Height / 2
            && vungKe.Khung.Top - khung.Bottom <= khung.Height
            && Math.Abs(vungKe.Khung.Left - khung.Left) <= khung.Height * 3)
            khungRong = Rectangle.Union(khung, vungKe.Khung);
        string canNgang = vung.Can ?? Strings.CT();
        // The floor is 75% of the size but never under 9. Example: size 16 gives floor 12, so 16,
        // 15.5 … 12 are tried, nine sizes.
        float nhoNhat = Math.Max(9f, coChu * 0.75f);
        // The 0.01 slack lets repeated float subtraction still reach the floor size itself.
        for (float co = coChu; co >= nhoNhat - 0.01f; co -= 0.5f)
        {
            Font font = GetFont(co, vung.Bold);
            // The unwrapped test pairs with catDong true in DrawLabel, which draws with NoWrap, so
            // measuring and drawing agree.
            if (TextFits(goc, chu, font, khung, true))
            {
                DrawLabel(goc, chu, font, mau, khung, canNgang, vung.VienChu, true, Strings.Cj());
                return;
            }
            if (khungRong != khung && TextFits(goc, chu, font, khungRong, false))
            {
                DrawLabel(goc, chu, font, mau, khungRong, canNgang, vung.VienChu, false, Strings.Cj());
                return;
            }
        }
        Font fontNho = GetFont(nhoNhat, vung.Bold);
        if (khungRong != khung && TextFits(goc, chu, fontNho, khungRong, false))
        {
            DrawLabel(goc, chu, fontNho, mau, khungRong, canNgang, vung.VienChu, false, Strings.Cj());
            return;
        }
        DrawLabel(goc, chu, fontNho, mau, khung, canNgang, vung.VienChu, true, Strings.Cj());
    }

    /// <summary>
    /// With coGo true, only per-line widths are checked and height is ignored. Otherwise every
    /// non-Thai word must fit alone, and then the whole text wrapped to the box width must fit in
    /// both width and height.
    /// </summary>
    internal static bool TextFits(Graphics goc, string chu, Font font, Rectangle khung, bool coGo)
    {
        // Empty or null text always counts as fitting.
        if (string.IsNullOrEmpty(chu))
            return true;
        using (StringFormat daKiem = new(StringFormat.GenericTypographic)
               { FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces })
        {
            if (coGo)
                return chu.Split('\n').All(dong => !dong.Any(char.IsLetterOrDigit)
                    || goc.MeasureString(dong, font, 100000, daKiem).Width <= khung.Width - 0.5f);
            foreach (string tu in chu.Split(new[] { ' ', '\n', '\r', '\t' },
                     StringSplitOptions.RemoveEmptyEntries))
            {
                // Words containing Thai are not width-checked, because this split only breaks on
                // whitespace and a Thai run can be one long token.
                if (ContainsThaiChars(tu))
                    continue;
                if (goc.MeasureString(tu, font, 100000, daKiem).Width > khung.Width - 0.5f)
                    return false;
            }
        }
        using StringFormat giuDau = new(StringFormat.GenericTypographic)
            { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };
        // Wrapping is measured at the box width, and the result is allowed 0.5 px extra width and
        // 1 px extra height.
        SizeF kich = goc.MeasureString(chu, font, khung.Width, giuDau);
        return kich.Width <= khung.Width + 0.5f && kich.Height <= khung.Height + 1;
    }

    internal static bool ContainsThaiChars(string chu)
    {
        // A null input is replaced so the loop never dereferences null.
        string noi = chu ?? Strings.C();
        for (int i = 0; i < noi.Length; i++)
        {
            char kyTu = noi[i];
            // U+0E00 to U+0E7F is the Thai Unicode block, so one such character makes the result
            // true.
            if (kyTu >= '\u0E00' && kyTu <= '\u0E7F')
                return true;
        }
        return false;
    }

    private string GetVersionLabel()
    {
        // ToString(3) gives major.minor.build. The DongCo counter is appended only when it is
        // positive.
        return typeof(CuaSoChinh).Assembly.GetName().Version.ToString(3)
            + (InstallState.DongCo > 0 ? Strings.Ct() + InstallState.DongCo.ToString() : Strings.C());
    }

    /// <summary>
    /// Picks a fraction from 0 to 1, then draws it either by cropping the fill image or as a
    /// rounded gradient over a rounded track.
    /// </summary>
    private void DrawProgressBar(Graphics goc, VungGd vung)
    {
        double tramChay;
        // With live progress, the region whose Id is Strings.CU() shows PhanTramPhu and every
        // other bar shows PhanTram.
        if (progress != null)
            tramChay = vung.Id == Strings.CU() ? progress.PhanTramPhu : progress.PhanTram;
        else if (StatusText == null && fallbackProgress >= 0 && vung.Id == Strings.CU())
            tramChay = fallbackProgress;
        else
            tramChay = StatusText == null && HasRelease && GameFolder.CoGame && !NeedsUpdate() ? 1.0 : 0.0;
        // Clamping keeps out-of-range progress from drawing past the box or with negative widths.
        tramChay = Math.Max(0, Math.Min(1, tramChay));
        Rectangle khung = vung.Khung;
        Bitmap anhNen = UiText.Anh(vung.Image?.Nen);
        Bitmap anhDay = UiText.Anh(vung.Image?.Day);
        if (anhNen != null)
            goc.DrawImage(anhNen, khung);
        // The left part of the fill image is scaled onto the left part of the box. Example: box
        // 300 wide, image 200, fraction 0.25 draws source width 50 into destination width 75.
        if (anhDay != null)
        {
            // A box with no size takes the fill image's own size.
            if (khung.Width <= 0 || khung.Height <= 0)
                khung = new Rectangle(khung.X, khung.Y, anhDay.Width, anhDay.Height);
            int beRong = (int)Math.Round(khung.Width * tramChay);
            int nguonRong = (int)Math.Round(anhDay.Width * tramChay);
            if (beRong > 0 && nguonRong > 0)
                goc.DrawImage(anhDay, new Rectangle(khung.X, khung.Y, beRong, khung.Height),
                    new Rectangle(0, 0, nguonRong, anhDay.Height), GraphicsUnit.Pixel);
            // When a fill image exists, the vector track and gradient are never drawn.
            return;
        }
        // The translucent pill track is drawn only when there is no background image, with a
        // radius of half the height.
        if (anhNen == null)
        {
            using GraphicsPath duong = CreateRoundedPath(khung, khung.Height / 2);
            using SolidBrush but = new(Color.FromArgb(200, UiText.Mau(Strings.CJ(), Strings.Bd())));
            goc.FillPath(but, duong);
        }
        int doRong = (int)Math.Round(khung.Width * tramChay);
        // Below 2 px the rounded path would be degenerate, so nothing is filled.
        if (doRong < 2)
            return;
        using GraphicsPath duongCay = CreateRoundedPath(new Rectangle(khung.X, khung.Y, doRong, khung.Height), khung.Height / 2);
        using LinearGradientBrush co = new(new Rectangle(khung.X, khung.Y - 1, khung.Width, khung.Height + 2),
            ShadeColor(UiText.Mau(Strings.Co(), Strings.Bd()), 40), UiText.Mau(Strings.Co(), Strings.Bd()), 90);
        goc.FillPath(co, duongCay);
    }

    /// <summary>
    /// Order of the feed: server issue, LogEntries in reverse order, extraItems, notes of the
    /// pending build, then history. If the list would be empty, a single placeholder is added.
    /// </summary>
    private List<FeedItem> BuildMessageItems()
    {
        List<FeedItem> ds = new();
        if (HasServerIssue())
            ds.Add(new FeedItem(UiText.Chu(serverState.MayChu == Strings.Bw() ? Strings.Bw() : Strings.BX()),
                serverState.ThongBaoHien, Strings.Br()));
        foreach (KeyValuePair<LocalizedText, LocalizedText> dong in Enumerable.Reverse(LogEntries))
            ds.Add(new FeedItem(dong.Key?.ToString(), dong.Value?.ToString(), Strings.Cu()));
        ds.AddRange(extraItems);
        // Notes of the pending build appear only when an update is needed and the notes are not
        // blank.
        if (NeedsUpdate() && !string.IsNullOrWhiteSpace(CurrentBuild.GhiChuHien))
            ds.Add(new FeedItem(UiText.Chu(Strings.CV(), new object[] { BoardNumbering.Cua(CurrentBuild.PhienBan, CurrentBuild, BuildHistory) })
                + NgayGio(CurrentBuild.PhatHanhLuc), CurrentBuild.GhiChuHien, Strings.Co()));
        if (BuildHistory?.Ban != null)
        {
            // Only the 30 highest versions are considered, newest first.
            foreach (BanTrongLichSu ban in BuildHistory.Ban.OrderByDescending(b => b.PhienBan).Take(30))
            {
                // The pending build is skipped here because it was already added above.
                if (NeedsUpdate() && ban.PhienBan == CurrentBuild.PhienBan)
                    continue;
                if (string.IsNullOrWhiteSpace(ban.GhiChuHien))
                    continue;
                // Builds at or below the installed build get the installed marker and a different
                // colour key.
                bool daCai = ban.PhienBan <= GetInstalledBuild();
                ds.Add(new FeedItem(Strings.Cv() + BoardNumbering.Hien(ban.TenBan, ban.PhienBan) + NgayGio(ban.Luc)
                    + (daCai ? UiText.Chu(Strings.CW()) : Strings.C()),
                    ban.GhiChuHien, daCai ? Strings.Cr() : Strings.Co()));
            }
        }
        // The placeholder text depends on ReleaseMissing, so the panel is never empty.
        if (ds.Count == 0)
            ds.Add(new FeedItem(UiText.Chu(ReleaseMissing ? Strings.CX() : Strings.Cw()), Strings.C(), Strings.Cx()));
        return ds;
    }

    /// <summary>
    /// Returns Strings.C() for empty or unparseable input. Otherwise it returns Strings.bC()
    /// followed by the time formatted invariantly with Strings.CY().
    /// </summary>
    public static string NgayGio(string s)
    {
        if (string.IsNullOrEmpty(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset luc))
            return Strings.C();
        return Strings.bC() + luc.ToString(Strings.CY(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Layout: a 24 px title at +6, a separator at +32, and the feed from +38. At the bottom it
    /// keeps 26 px for the link row, or 8 px without it.
    /// </summary>
    private void DrawUpdatePanel(Graphics goc, VungGd vung)
    {
        Rectangle khung = vung.Khung;
        using (GraphicsPath duong = CreateRoundedPath(khung, 8))
        using (SolidBrush nen = new(UiText.Mau(Strings.Cy(), Strings.Bd())))
            goc.FillPath(nen, duong);
        float coChu = vung.FontSize > 0 ? vung.FontSize : UiText.Phong.Co;
        DrawLabel(goc, UiText.Chu(Strings.BC()), GetFont(coChu + 1.5f, true),
            UiText.Mau(Strings.Ci(), Strings.Bd()), new Rectangle(khung.X + 12, khung.Y + 6, khung.Width - 24, 24),
            Strings.CT(), null, true, Strings.Cj());
        using (Pen but = new(Color.FromArgb(110, UiText.Mau(Strings.Ce(), Strings.Bd()))))
            goc.DrawLine(but, khung.X + 12, khung.Y + 32, khung.Right - 12, khung.Y + 32);
        bool coLienKetTin = !string.IsNullOrWhiteSpace(CurrentBuild?.LienKet?.ThongBao);
        Rectangle vungTin = new(khung.X + 12, khung.Y + 38, khung.Width - 26,
            khung.Height - 38 - (coLienKetTin ? 26 : 8));
        // The whole feed area is registered before the per-item rectangles, under its own key.
        hitRegions.Add(new KeyValuePair<Rectangle, string>(vungTin, Strings.ay()));
        GraphicsState luu = goc.Save();
        // Clipping keeps scrolled items from drawing over the title or the link row.
        goc.SetClip(vungTin);
        Font fontTieu = GetFont(coChu, true);
        Font fontNoi = GetFont(coChu - 0.5f, false);
        // Items start above the area by scrollOffset, so scrolling shifts all the layout by the
        // same amount.
        float yHienTai = vungTin.Y - scrollOffset;
        newsItems.Clear();
        foreach (FeedItem muc in BuildMessageItems())
        {
            // Only items with a Url get a key. The index is taken before Add, so key
            // Strings.Bb()+n refers to newsItems[n].
            string dich = muc.Url == null ? null : Strings.Bb() + newsItems.Count;
            if (dich != null)
                newsItems.Add(muc);
            float yBatDau = yHienTai;
            SizeF kichTieu = goc.MeasureString(muc.TieuDe, fontTieu, vungTin.Width);
            // A focused linked item draws its title in the Strings.Ci() colour instead of its own.
            using (SolidBrush cot = new(UiText.Mau(dich != null && focusedKey == dich ? Strings.Ci() : muc.Mau, Strings.Bd())))
                goc.DrawString(muc.TieuDe, fontTieu, cot, new RectangleF(vungTin.X, yHienTai,
                    vungTin.Width, kichTieu.Height + 2));
            yHienTai += kichTieu.Height + 1;
            if (!string.IsNullOrWhiteSpace(muc.NoiDung))
            {
                string noi = muc.NoiDung.Replace(Strings.aX(), Strings.bB()).Trim();
                kichTieu = goc.MeasureString(noi, fontNoi, vungTin.Width);
                using (SolidBrush cot = new(UiText.Mau(Strings.Bd(), Strings.Bd())))
                    goc.DrawString(noi, fontNoi, cot, new RectangleF(vungTin.X, yHienTai,
                        vungTin.Width, kichTieu.Height + 2));
                yHienTai += kichTieu.Height;
            }
            if (dich != null)
            {
                // The hit rectangle is cut to the visible area. Items scrolled fully out get zero
                // height and are not registered.
                Rectangle doVung = Rectangle.Intersect(vungTin,
                    Rectangle.FromLTRB(vungTin.X, (int)yBatDau, vungTin.Right,
                    (int)Math.Ceiling(yHienTai)));
                if (doVung.Height > 0)
                    hitRegions.Add(new KeyValuePair<Rectangle, string>(doVung, dich));
            }
            // An 8 px gap separates items and is included in the content height.
            yHienTai += 8;
        }
        // Adding scrollOffset back makes contentHeight the full height whatever the scroll.
        // Example: Y 40, scroll 100, final y 500 gives 560.
        contentHeight = (int)(yHienTai + scrollOffset - vungTin.Y);
        goc.Restore(luu);
        if (contentHeight > vungTin.Height)
        {
            // The thumb length is proportional to the visible share, at least 16. Example: view
            // 200, content 800 gives 50.
            float chieuCao = Math.Max(16, vungTin.Height * (float)vungTin.Height / contentHeight);
            // Position is proportional to the scroll. Example: view 200, thumb 50, scroll 300 of a
            // maximum 600 puts it 75 px down. It is drawn after Restore, 6 px right of the clipped
            // area.
            float y = vungTin.Y + (vungTin.Height - chieuCao) * scrollOffset / Math.Max(1, contentHeight - vungTin.Height);
            using GraphicsPath duongCuon = CreateRoundedPath(new Rectangle(vungTin.Right + 6, (int)y, 4, (int)chieuCao), 2);
            using SolidBrush cot = new(Color.FromArgb(140, UiText.Mau(Strings.Ce(), Strings.Bd())));
            goc.FillPath(cot, duongCuon);
        }
        // The link row shows only when the current build has a non-blank news link. It turns bold
        // and recoloured while focused.
        if (coLienKetTin)
        {
            Rectangle noiLink = new(khung.X + 12, khung.Bottom - 26, khung.Width - 24, 22);
            DrawLabel(goc, UiText.Chu(Strings.CZ()), GetFont(coChu - 0.5f, focusedKey == Strings.BB()),
                UiText.Mau(focusedKey == Strings.BB() ? Strings.Ci() : Strings.Cr(), Strings.Bd()), noiLink,
                Strings.Cz(), null, true, Strings.Cj());
            hitRegions.Add(new KeyValuePair<Rectangle, string>(noiLink, Strings.BB()));
        }
    }

    /// <summary>
    /// The title and the status label share one rectangle with different horizontal alignment
    /// values.
    /// </summary>
    private void DrawServerPanel(Graphics goc, VungGd vung)
    {
        Rectangle khung = vung.Khung;
        using (GraphicsPath duong = CreateRoundedPath(khung, 8))
        using (SolidBrush nen = new(UiText.Mau(Strings.Cy(), Strings.Bd())))
            goc.FillPath(nen, duong);
        float coChu = vung.FontSize > 0 ? vung.FontSize : UiText.Phong.Co;
        Rectangle vungDauDong = new(khung.X + 4, khung.Y + 2, khung.Width - 8, 28);
        DrawLabel(goc, UiText.Chu(Strings.CG()), GetFont(coChu + 1.5f, true),
            UiText.Mau(Strings.Ci(), Strings.Bd()), new Rectangle(khung.X + 12, khung.Y + 6, khung.Width - 24, 24),
            Strings.CT(), null, true, Strings.Cj());
        string mauMay = serverState?.MayChu;
        // With the release missing or no current build, a fixed key is used. Otherwise MayChu chooses
        // among three keys, with Strings.BW() for any other value.
        string mauDen = ReleaseMissing || CurrentBuild == null
            ? Strings.Cx() : mauMay == Strings.Bw()
            ? Strings.Cu() : mauMay == Strings.BX()
            ? Strings.Br() : Strings.BW();
        string chu = ReleaseMissing || CurrentBuild == null
            ? Strings.cb() : UiText.Chu(mauMay == Strings.Bw()
            ? Strings.cB() : mauMay == Strings.BX()
            ? Strings.ca() : Strings.cA());
        DrawLabel(goc, chu, GetFont(coChu - 1, false),
            UiText.Mau(mauDen, Strings.Bd()), new Rectangle(khung.X + 12, khung.Y + 6, khung.Width - 24, 24),
            Strings.Cz(), null, true, Strings.Cj());
        // The header strip, inset 4 px and 28 px tall, is clickable as a whole.
        hitRegions.Add(new KeyValuePair<Rectangle, string>(vungDauDong, Strings.Ba()));
        using (Pen but = new(Color.FromArgb(110, UiText.Mau(Strings.Ce(), Strings.Bd()))))
            goc.DrawLine(but, khung.X + 12, khung.Y + 32, khung.Right - 12, khung.Y + 32);
        // HasMultipleServers chooses between GetServers' list and the release's own server list.
        if (HasMultipleServers())
            DrawServerList(goc, khung, coChu);
        else
            DrawReleaseServers(goc, khung, coChu, mauDen);
    }

    private void DrawServerList(Graphics goc, Rectangle khung, float coChu)
    {
        List<ServerEntry> may = GetServers();
        // Row height is at least 24 px, or 2.1 times the size. Example: size 14 gives 29.
        int cao = (int)Math.Max(24, coChu * 2.1f);
        // Rows stop once the next would pass 4 px above the bottom. Servers past that get neither
        // drawing nor a hit region.
        for (int y = khung.Y + 38, i = 0; i < may.Count && y + cao <= khung.Bottom - 4; i++, y += cao)
        {
            Rectangle noi = new(khung.X + 8, y, khung.Width - 16, cao - 3);
            // Selection is by reference, so an equal but distinct entry is not highlighted.
            bool dangChon = ReferenceEquals(may[i], currentServer);
            if (dangChon || focusedKey == Strings.BA() + i)
            {
                using GraphicsPath duong = CreateRoundedPath(noi, 5);
                using SolidBrush nenDong = new(dangChon ? Color.FromArgb(95, UiText.Mau(Strings.Co(), Strings.Bd()))
                    : Color.FromArgb(28, 255, 255, 255));
                goc.FillPath(nenDong, duong);
            }
            // Only the selected row shows live status colours; the other rows always use
            // Strings.Cx().
            string mauServer = !dangChon ? Strings.Cx()
                : ReleaseMissing || CurrentBuild == null ? Strings.Cx()
                : serverState?.MayChu == Strings.Bw() ? Strings.Cu()
                : serverState?.MayChu == Strings.BX() ? Strings.Br()
                : Strings.BW();
            using (SolidBrush hop = new(UiText.Mau(mauServer, Strings.Bd())))
                goc.FillEllipse(hop, noi.X + 8, noi.Y + noi.Height / 2 - 4, 8, 8);
            DrawLabel(goc, NgonNgu.MachineName(may[i].ToString()), GetFont(coChu, dangChon),
                UiText.Mau(dangChon ? Strings.Ci() : Strings.Bd(), Strings.Bd()),
                new Rectangle(noi.X + 22, noi.Y, noi.Width - 26, noi.Height),
                Strings.CT(), null, true, Strings.Cj());
            // The row key is Strings.BA() plus the index in GetServers' list.
            hitRegions.Add(new KeyValuePair<Rectangle, string>(noi, Strings.BA() + i));
        }
    }

    private void DrawReleaseServers(Graphics goc, Rectangle khung, float coChu, string mauDen)
    {
        List<Server> may = CurrentBuild?.MayChu?.DanhSach;
        // A missing or empty list shows one message row, chosen by whether a current build exists,
        // and registers no hit regions.
        if (may == null || may.Count == 0)
        {
            DrawLabel(goc, UiText.Chu(CurrentBuild == null ? Strings.cc() : Strings.cC()),
                GetFont(coChu - 0.5f, false), UiText.Mau(Strings.Cx(), Strings.Bd()),
                new Rectangle(khung.X + 12, khung.Y + 38, khung.Width - 24, 24), Strings.CT(), null, true, Strings.Cj());
            return;
        }
        // Selection comes from PickServer and is compared by reference in each row.
        Server mayChon = PickServer(CurrentBuild.MayChu);
        int cao = (int)Math.Max(24, coChu * 2.1f);
        for (int y = khung.Y + 38, i = 0; i < may.Count && y + cao <= khung.Bottom - 4; i++, y += cao)
        {
            Rectangle noi = new(khung.X + 8, y, khung.Width - 16, cao - 3);
            bool dangChon = ReferenceEquals(may[i], mayChon);
            if (dangChon || focusedKey == Strings.az() + i)
            {
                using GraphicsPath duong = CreateRoundedPath(noi, 5);
                using SolidBrush nenDong = new(dangChon ? Color.FromArgb(95, UiText.Mau(Strings.Co(), Strings.Bd()))
                    : Color.FromArgb(28, 255, 255, 255));
                goc.FillPath(nenDong, duong);
            }
            // Every row's dot uses the panel's status colour key passed in as mauDen.
            using (SolidBrush hop = new(UiText.Mau(mauDen, Strings.Bd())))
                goc.FillEllipse(hop, noi.X + 8, noi.Y + noi.Height / 2 - 4, 8, 8);
            DrawLabel(goc, NgonNgu.MachineName(may[i].Ten), GetFont(coChu, dangChon),
                UiText.Mau(dangChon ? Strings.Ci() : Strings.Bd(), Strings.Bd()),
                new Rectangle(noi.X + 22, noi.Y, noi.Width - 26, noi.Height),
                Strings.CT(), null, true, Strings.Cj());
            hitRegions.Add(new KeyValuePair<Rectangle, string>(noi, Strings.az() + i));
        }
    }

    private Font GetRegionFont(VungGd vung)
    {
        return GetFont(vung.FontSize > 0 ? vung.FontSize : UiText.Phong.Co, vung.Bold);
    }

    /// <summary>
    /// Same halving search as DrawFittedText but with a floor of half the size, at least 9.
    /// Example: 24 gives floor 12. The out flag is false only when even the floor fails; the floor
    /// font is still returned.
    /// </summary>
    private Font FitText(Graphics goc, VungGd vung, string chu, Rectangle khung,
        bool coGo, out bool khopChieuCao)
    {
        float coChu = vung.FontSize > 0 ? vung.FontSize : UiText.Phong.Co;
        float nhoNhat = Math.Max(9, coChu * 0.5f);
        Font font = GetFont(coChu, vung.Bold);
        khopChieuCao = true;
        if (string.IsNullOrEmpty(chu) || TextFits(goc, chu, font, khung, coGo))
            return font;
        for (float co = coChu - 0.5f; co >= nhoNhat - 0.01f; co -= 0.5f)
        {
            font = GetFont(co, vung.Bold);
            if (TextFits(goc, chu, font, khung, coGo))
                return font;
        }
        khopChieuCao = false;
        return font;
    }

    private Font GetFont(float coChu, bool dam)
    {
        // The key combines NgonNgu.Hien, the formatted size and a bold marker, so each language
        // gets its own fonts.
        string khoa = NgonNgu.Hien + coChu.ToString(Strings.cD(), CultureInfo.InvariantCulture)
            + (dam ? Strings.cd() : Strings.C());
        // Cached fonts are shared and nothing here disposes or evicts them, so callers must not
        // dispose them.
        if (fontCache.TryGetValue(khoa, out Font font))
            return font;
        font = NgonNgu.TaoPhong(UiText.Phong.Ten, coChu, dam ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        fontCache[khoa] = font;
        return font;
    }

    /// <summary>
    /// TextDrawn is called with currentRegionId before drawing. Alignment values map as follows:
    /// Strings.Cz() is Far, Strings.CT() is Near, anything else is Center.
    /// </summary>
    private static void DrawLabel(Graphics goc, string chu, Font font, Color mau, Rectangle khung,
        string canNgang, string mauVien, bool catDong, string canDoc = "giua")
    {
        if (string.IsNullOrEmpty(chu))
            return;
        TextDrawn?.Invoke(currentRegionId, chu, font, khung, catDong);
        using StringFormat phong = new(StringFormat.GenericTypographic);
        phong.Alignment = canNgang == Strings.Cz() ? StringAlignment.Far
            : canNgang == Strings.CT() ? StringAlignment.Near : StringAlignment.Center;
        phong.LineAlignment = canDoc == Strings.cE() ? StringAlignment.Near
            : canDoc == Strings.ce() ? StringAlignment.Far : StringAlignment.Center;
        phong.Trimming = StringTrimming.EllipsisCharacter;
        // NoWrap applies only when catDong is true. Trimming then ends an overlong line with an
        // ellipsis.
        phong.FormatFlags = (catDong ? StringFormatFlags.NoWrap : 0) | StringFormatFlags.MeasureTrailingSpaces;
        DrawTextWithFormat(goc, chu, font, mau, khung, mauVien, phong);
    }

    /// <summary>
    /// Unlike DrawLabel, this always wraps: LineLimit shows only whole lines, trimming happens at
    /// word boundaries, and there is no clipping.
    /// </summary>
    internal static void DrawAlignedText(Graphics goc, string chu, Font font, Color mau, Rectangle khung,
        string canNgang, string canDoc, string mauVien)
    {
        if (string.IsNullOrEmpty(chu))
            return;
        TextDrawn?.Invoke(currentRegionId, chu, font, khung, false);
        using StringFormat phong = new(StringFormat.GenericTypographic);
        phong.Alignment = canNgang == Strings.Cz() ? StringAlignment.Far
            : canNgang == Strings.CT() ? StringAlignment.Near : StringAlignment.Center;
        phong.LineAlignment = canDoc == Strings.cE() ? StringAlignment.Near
            : canDoc == Strings.ce() ? StringAlignment.Far : StringAlignment.Center;
        phong.Trimming = StringTrimming.EllipsisWord;
        phong.FormatFlags = StringFormatFlags.LineLimit | StringFormatFlags.NoClip;
        DrawTextWithFormat(goc, chu, font, mau, khung, mauVien, phong);
    }

    private static void DrawTextWithFormat(Graphics goc, string chu, Font font, Color mau, Rectangle khung,
        string mauVien, StringFormat phong)
    {
        // The outline is used only when mauVien parses as a colour; otherwise the shadowed drawing
        // follows.
        if (!string.IsNullOrEmpty(mauVien) && GoiGiaoDien.DocMa(mauVien, out Color mauChuVien))
        {
            using GraphicsPath duong = new();
            using Pen but = new Pen(mauChuVien, Math.Max(2f, font.Size / 5f)) { LineJoin = LineJoin.Round };
            using SolidBrush co = new(mau);
            duong.AddString(chu, font.FontFamily, (int)font.Style, font.Size, khung, phong);
            // The stroke is drawn before the fill, so the fill covers the inner half of the
            // outline.
            goc.DrawPath(but, duong);
            goc.FillPath(co, duong);
            return;
        }
        using SolidBrush bong = new(Color.FromArgb(Math.Min(200, (int)mau.A), 0, 0, 0));
        using SolidBrush chinh = new(mau);
        RectangleF noiGhi = new(khung.X + 1, khung.Y + 1, khung.Width, khung.Height);
        goc.DrawString(chu, font, bong, noiGhi, phong);
        goc.DrawString(chu, font, chinh, khung, phong);
    }

    private static GraphicsPath CreateRoundedPath(Rectangle khung, int goc)
    {
        GraphicsPath duong = new();
        // The diameter is twice the radius, limited to the box's shorter side and at least 1.
        // Example: 100×20 with radius 10 gives a diameter of 20, a full pill.
        int duongKinh = Math.Max(1, Math.Min(goc * 2, Math.Min(khung.Width, khung.Height)));
        duong.AddArc(khung.X, khung.Y, duongKinh, duongKinh, 180, 90);
        duong.AddArc(khung.Right - duongKinh, khung.Y, duongKinh, duongKinh, 270, 90);
        duong.AddArc(khung.Right - duongKinh, khung.Bottom - duongKinh, duongKinh, duongKinh, 0, 90);
        duong.AddArc(khung.X, khung.Bottom - duongKinh, duongKinh, duongKinh, 90, 90);
        duong.CloseFigure();
        return duong;
    }

    /// <summary>
    /// Shifts R, G and B by the same amount, clamped to 0 to 255, and keeps alpha. Example:
    /// (230,200,10) with +40 gives (255,240,50).
    /// </summary>
    private static Color ShadeColor(Color mau, int howMuch)
    {
        static int Doi(int value, int amount) => Math.Max(0, Math.Min(255, value + amount));
        return Color.FromArgb(mau.A, Doi(mau.R, howMuch), Doi(mau.G, howMuch), Doi(mau.B, howMuch));
    }

    private GoiGiaoDien GetDisplay()
    {
        return UiText;
    }

    private void OnAnimationTick(object s, EventArgs e)
    {
        // The flag is cleared before PresentFrame, so one refresh triggers at most one
        // frame.
        if (isDirty)
        {
            isDirty = false;
            PresentFrame();
        }
    }

    private Task<KetQuaCapNhat> RunUpdateAsync(Action<TienDo> baoTienDo, CancellationToken huy)
    {
        // A new updater is built on each run. Chunk requests go through DownloadChunkAsync, and
        // progress is forwarded to the caller's callback.
        BoCapNhat boCapNhat = new(GameFolder, httpClient, BaseUri) { XinKhoa = DownloadChunkAsync };
        boCapNhat.TienDo += baoTienDo;
        return boCapNhat.CapNhatLen(CurrentBuild, InstallState, huy);
    }

    private LocalizedText BuildResultText(KetQuaCapNhat ketQua)
    {
        // Parts in order: the build line, the separator, a size line if any bytes were downloaded,
        // the deleted-files text, and the trailing part.
        return LocalizedText.FromParts(new object[]
        {
            LocalizedText.Theo(Strings.cF(), new object[] { BoardNumbering.Cua(CurrentBuild.PhienBan, CurrentBuild, BuildHistory) }),
            Strings.BK(),
            ketQua.ByteTai > 0L
                ? LocalizedText.Theo(Strings.cG(), new object[] { BoCapNhat.KichChu(ketQua.ByteTai), ketQua.DaAp, ketQua.DungSan })
                : LocalizedText.Theo(Strings.cf(), new object[] { ketQua.DaAp, ketQua.DungSan }),
            DeletedFilesText(ketQua),
            Strings.e()
        });
    }

    private LocalizedText BuildFailureText(KetQuaCapNhat ketQua)
    {
        return LocalizedText.Theo(Strings.cg(), new object[] { ketQua.DaAp });
    }

    private UpdateHelper.ScanResult ScanBeforeLaunch()
    {
        return UpdateHelper.Scan(GameFolder);
    }

    private UpdateHelper.ScanResult ScanAtStart()
    {
        return UpdateHelper.Scan(GameFolder);
    }

    private bool IsCurrentServer(Server may)
    {
        // The match is exact and case-sensitive against the installed server name.
        return string.Equals(may.Ten, InstallState.MayChu, StringComparison.Ordinal);
    }
}
