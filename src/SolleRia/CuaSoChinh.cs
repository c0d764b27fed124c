/*
 * Handles the launcher window's user interaction and drawing. Public setters take in build,
 * progress, network and event data, store it in fields and call RefreshView or MarkDirty. Server
 * changes go through SelectServer and ResetServerState, which clear per-server state before the queue
 * runs again. Each frame is built by CaptureBitmap or VeKhung. DrawBackground paints the skin
 * background, and DrawRegions sends each visible region to a drawer by its kind and rebuilds
 * hitRegions. KhungBam and CacKhungBam therefore always describe the last drawn frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;
using Api;

namespace SolleRia
{
    public sealed partial class CuaSoChinh : Form
    {
        // ---- tương tác GUI ----

        private void ShowRewardForm()
        {
            // The dialog needs the API address from the current build. With no build, no link set
            // or a blank address, a message is shown and nothing opens.
            string apiAddress = CurrentBuild?.LienKet?.ApiQua;
            if (string.IsNullOrWhiteSpace(apiAddress))
            {
                HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.CA()), UiText.Chu(Strings.Ca()));
                return;
            }
            // A null result from UiText.Ghim also stops here, with a second message built with one
            // format argument.
            ChungChiGhim pins = UiText.Ghim();
            if (pins == null)
            {
                HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.CA()), UiText.Chu(Strings.CB(), new object[] { UiText.MayChu.Ca }));
                return;
            }
            // Either URI may be null. A null background makes the using statement skip disposal,
            // and a null top-up URI passes null instead of a TopUpPage.
            Uri backgroundUri = ServerBackground.TaoDiaChi(BaseUri, CurrentBuild, Strings.bH());
            Uri topUpUri = TopUpPage.BuildTopUpUri(BaseUri, CurrentBuild);
            // All three objects live only while the modal dialog is open. After ShowDialog returns
            // they are disposed in reverse order: the form, then the background, then the gifts.
            using (QuaTang gifts = new QuaTang(apiAddress, pins))
            using (ServerBackground background = backgroundUri == null ? null : new ServerBackground(backgroundUri, pins, GameFolder.DuLieu))
            using (NhanQuaForm form = new NhanQuaForm(UiText, gifts, InstallState, background, topUpUri == null ? null : new TopUpPage(topUpUri), OpenWebFilter))
            {
                form.ShowDialog(this);
            }
        }

        private void ShowLinkMenu()
        {
            // Only links accepted by HasUrlLink are kept. With exactly one link it opens at once
            // and no menu is built.
            List<LienKetGd> links = UiText.LienKet.Where(HasUrlLink).ToList();
            if (links.Count == 1)
            {
                OpenLink(links[0].Url, links[0].Name, false);
                return;
            }
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (LienKetGd link in links)
            {
                // The menu text falls back to the URL when Name is null. Each handler captures its
                // own loop variable, so every item opens its own link, with coMa left at its
                // default of false.
                menu.Items.Add(link.Name ?? link.Url, null, (sender, e) => OpenLink(link.Url, link.Name));
            }
            // Released once it closes, after the click that closed it has been handled.
            menu.Closed += (sender, e) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(Cursor.Position);
        }

        internal void OpenLink(string url, string ten, bool coMa = false)
        {
            // A message appears only when Game.MoWeb returns false and Game.LyDoKhongMo is
            // non-null. That reason becomes the body, and the title falls back to a localized
            // string when ten is null.
            if (!Game.MoWeb(url, ten, coMa) && Game.LyDoKhongMo is { } ly)
                HopThoaiLC.Bao(this, UiText, ten ?? UiText.Chu(Strings.Cb()), ly);
        }

        /// <summary>
        /// True only when a current build exists and its HuongDan link is not blank.
        /// </summary>
        public bool CoHuongDan => !string.IsNullOrWhiteSpace(CurrentBuild?.LienKet?.HuongDan);

        /// <summary>Giao diện (theme + chuỗi) đang áp dụng.</summary>
        public GoiGiaoDien? GiaoDienHienTai => UiText;

        private void PlaySound()
        {
            // A null result from DocTep means no click sound is configured, so the method returns
            // silently.
            byte[] data = UiText.DocTep(UiText.CuaSo.AmThanhBam);
            if (data == null)
                return;
            // SoundPlayer.Play plays asynchronously. Any exception, such as unreadable wave data,
            // is swallowed so a click never fails because of its sound.
            try
            {
                new SoundPlayer(new MemoryStream(data)).Play();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null build means no build is known yet: HasRelease becomes false and ReleaseMissing true.
        /// A null tt is replaced by a fresh TrangThaiMayChu, so serverState is never null after
        /// this call.
        /// </summary>
        public void DatDuLieu(ReleaseManifest bv, TrangThaiMayChu tt, LichSuBanVa ls)
        {
            CurrentBuild = bv;
            // The build's text is switched to the current language before the view is refreshed.
            bv?.ApDungNgonNgu(NgonNgu.Hien);
            serverState = tt ?? new TrangThaiMayChu();
            BuildHistory = ls;
            HasRelease = bv != null;
            ReleaseMissing = bv == null;
            RefreshView();
        }

        /// <summary>
        /// Setting a plan clears any earlier FallbackText, so only the new setup is shown.
        /// </summary>
        public void SetInstallSetup(DayDu dd)
        {
            UpdatePlan = dd;
            FallbackText = null;
            RefreshView();
        }

        /// <summary>
        /// The task string is converted to LocalizedText and stored with the progress value, then
        /// the view is refreshed.
        /// </summary>
        public void DatTienDo(string viec, TienDo td)
        {
            StatusText = viec;
            progress = td;
            RefreshView();
        }

        /// <summary>
        /// NetworkChecked is always reset to false here, while NetworkBlocked follows demHetHan.
        /// </summary>
        public void DatThuMang(KetQuaThuMang kq, bool demHetHan)
        {
            networkResult = kq;
            NetworkChecked = false;
            NetworkBlocked = demHetHan;
            RefreshView();
        }

        /// <summary>
        /// Only stores the channel and does not refresh. ReconnectIfNeeded acts only after a
        /// non-null client has been set here.
        /// </summary>
        public void DatKenhThu(HttpClient http, Uri manifest, Uri api)
        {
            httpClient = http;
            BaseUri = manifest;
            apiUri = api;
        }

        /// <summary>
        /// Passes the current sessionGeneration, which ResetServerState advances on every server change.
        /// </summary>
        public Task DocTinGmThu()
        {
            return LoadNewsAsync(sessionGeneration);
        }

        /// <summary>
        /// Returns null for an index outside the news list instead of throwing.
        /// </summary>
        public string UrlTinBam(int i)
        {
            if (i < 0 || i >= newsItems.Count)
                return null;
            return newsItems[i].Url;
        }

        /// <summary>
        /// SubscriptionCancellation is created lazily on first use and shared by both handlers. Each
        /// argument is optional, and a null one skips its handler.
        /// </summary>
        public void DatSuKien(bool? noi, TinSuKien t)
        {
            if (SubscriptionCancellation == null)
                SubscriptionCancellation = new CancellationTokenSource();
            if (noi.HasValue)
                OnSubscriptionStatus(SubscriptionCancellation, noi.Value);
            if (t != null)
                OnServerEvent(SubscriptionCancellation, t);
        }

        public bool SuKienDangNoi => connected;

        /// <summary>
        /// Returns a copy, so callers cannot change the hit list that DrawRegions rebuilds.
        /// </summary>
        public List<KeyValuePair<Rectangle, string>> CacKhungBam => new List<KeyValuePair<Rectangle, string>>(hitRegions);

        /// <summary>
        /// Returns the first rectangle registered under the key, or null if that key was not drawn
        /// in the last frame.
        /// </summary>
        public Rectangle? KhungBam(string khoa)
        {
            foreach (KeyValuePair<Rectangle, string> entry in hitRegions)
            {
                if (entry.Value == khoa)
                    return entry.Key;
            }
            return null;
        }

        public string ChuTrangThai => MainText?.ToString();

        public string ChuThongTin => DetailText?.ToString();

        public string ChuThongTinDangHien => GetCurrentInfo()?.ToString();

        public List<string> TieuDeTin => BuildMessageItems().Select(NewsTitle).ToList();

        /// <summary>
        /// A null fraction clears checkProgressText and sets fallbackProgress to -1. Otherwise the
        /// percentage is floored: 0.437 becomes "43". Unlike SetFileCheckProgress, no clamping is
        /// done, so 1.2 becomes "120".
        /// </summary>
        public void DatToanVen(double? phan)
        {
            fallbackProgress = phan.GetValueOrDefault(-1d);
            checkProgressText = !phan.HasValue
                ? null
                : LocalizedText.Theo(Strings.CC(), new object[] { ((int)Math.Floor(phan.Value * 100d)).ToString(CultureInfo.InvariantCulture) });
            MarkDirty();
        }

        public KiemTepGame KiemTepDangDung => gameCheck;

        /// <summary>
        /// If the skin has no region with the main button id, a temporary region with that id is
        /// built. GetRegionText then still takes the state-based text.
        /// </summary>
        public string ChuNutChinh
        {
            get
            {
                VungGd region = UiText.Vung1(Strings.Bc());
                if (region == null)
                {
                    region = new VungGd();
                    region.Id = Strings.Bc();
                }
                return GetRegionText(region);
            }
        }

        public bool NutChinhBat => ShowProgress;

        /// <summary>
        /// The pending file-check text wins only while no StatusText is set. Otherwise, and when
        /// nothing is pending, DetailText is returned, else the full-list failure, else the network probe.
        /// </summary>
        private LocalizedText GetCurrentInfo()
        {
            if (checkProgressText == null || StatusText != null)
                return DetailText ?? FallbackText ?? NetworkText();
            return checkProgressText;
        }

        /// <summary>
        /// Lists at most eight mismatch entries under the message. If there are none, only the
        /// message is shown. The method always returns false.
        /// </summary>
        private bool ShowMismatchReport(KiemTepGame check)
        {
            string message = UiText.Chu(Strings.Cc());
            string[] files = check.BaoCaoLech().Select(ReportPath).Take(8).ToArray();
            if (files.Length != 0)
                message = message + Strings.CD() + string.Join(Strings.aX(), files);
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Cd()), message);
            return false;
        }

        /// <summary>
        /// Clamps to the range 0 to 1 before formatting. For example, 1.5 becomes 1 and shows
        /// "100", -0.2 shows "0", and 0.999 floors to "99".
        /// </summary>
        private void SetFileCheckProgress(double value)
        {
            fallbackProgress = Math.Max(0d, Math.Min(1d, value));
            checkProgressText = LocalizedText.Theo(Strings.CC(), new object[] { ((int)Math.Floor(fallbackProgress * 100d)).ToString(CultureInfo.InvariantCulture) });
            MarkDirty();
        }

        /// <summary>
        /// Cancels every operation tied to the current token and clears file-check state. A fresh
        /// source is created unless keepClosed is set, in which case the cancelled source stays and
        /// later users see it as already cancelled.
        /// </summary>
        private void CancelDownloads(bool keepClosed = false)
        {
            loadCancel.Cancel();
            gameCheck = null;
            checkProgressText = null;
            fallbackProgress = -1d;
            if (!keepClosed)
                loadCancel = new CancellationTokenSource();
        }

        private List<ServerEntry> GetServers()
        {
            return UiText.MayChu.CacMay();
        }

        private bool HasMultipleServers()
        {
            return GetServers().Count > 1;
        }

        /// <summary>
        /// Restores the saved server when InstallState names one that IsSelectedMachine finds in
        /// the list. Otherwise the default server is used. The choice is applied to UiText and
        /// InstallState but not saved.
        /// </summary>
        private void PickServer()
        {
            List<ServerEntry> servers = GetServers();
            ServerEntry saved = string.IsNullOrEmpty(InstallState.MayDangChon) ? null : servers.FirstOrDefault(IsSelectedMachine);
            currentServer = saved ?? UiText.MayChu.MayMacDinh();
            UiText.MaDangDung = currentServer.MaHieuLuc;
            InstallState.DungMay(currentServer.MaHieuLuc);
        }

        /// <summary>
        /// Out-of-range indexes and a reselection of the same instance are ignored. The check
        /// compares references, not codes.
        /// </summary>
        private void SelectServer(int index)
        {
            List<ServerEntry> servers = GetServers();
            if (index < 0 || index >= servers.Count || ReferenceEquals(servers[index], currentServer))
                return;
            currentServer = servers[index];
            UiText.MaDangDung = currentServer.MaHieuLuc;
            InstallState.MayDangChon = currentServer.MaHieuLuc;
            InstallState.DungMay(currentServer.MaHieuLuc);
            // A failed save is swallowed. The new selection still applies for this session but may
            // not survive a restart.
            try
            {
                InstallState.Luu();
            }
            catch (Exception)
            {
            }
            // The old subscription is stopped before the reset, and the queue is restarted without
            // awaiting it.
            StopSubscription();
            ResetServerState();
            MarkDirty();
            ProcessQueueAsync();
        }

        /// <summary>
        /// Advances sessionGeneration, stops the refresh timer and cancels downloads. It then clears every
        /// per-server field so nothing from the previous server is shown.
        /// </summary>
        private void ResetServerState()
        {
            sessionGeneration++;
            refreshTimer.Stop();
            CancelDownloads(false);
            CurrentBuild = null;
            serverState = new TrangThaiMayChu();
            BuildHistory = null;
            extraItems = new List<FeedItem>();
            UpdatePlan = null;
            FallbackText = null;
            HasRelease = false;
            ReleaseMissing = false;
            OverrideText = null;
            networkResult = null;
            NetworkChecked = false;
            NetworkBlocked = false;
            // DisposeClientWhenIdle must get the client held before the reset, so it is called before
            // httpClient is set to null.
            DisposeClientWhenIdle(httpClient);
            httpClient = null;
            apiUri = null;
            DownloadUri = null;
            ResetState();
            MainText = LocalizedText.Theo(Strings.Be());
            RefreshView();
        }

        /// <summary>
        /// Does nothing until DatKenhThu has supplied a client, and after ResetServerState has cleared
        /// it.
        /// </summary>
        private void ReconnectIfNeeded()
        {
            if (httpClient == null)
                return;
            RefreshServerStatusAsync();
        }

        /// <summary>
        /// Only sets isDirty. Nothing is drawn by this call itself.
        /// </summary>
        private void MarkDirty()
        {
            isDirty = true;
        }

        public List<FeedItem> GetNews()
        {
            return BuildMessageItems();
        }

        /// <summary>
        /// Renders a full frame and hands it to NativeWindowMethods.UpdateLayeredBitmap. It is
        /// skipped before the handle exists or while minimized, and the bitmap is disposed after
        /// the update.
        /// </summary>
        private void PresentFrame()
        {
            if (!IsHandleCreated || WindowState == FormWindowState.Minimized)
                return;
            using (Bitmap frame = CaptureBitmap())
            {
                NativeWindowMethods.UpdateLayeredBitmap(this, frame);
            }
        }

        /// <summary>
        /// Only a resize into the normal window state asks for a redraw. Minimize and maximize
        /// changes are ignored.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Normal)
                MarkDirty();
        }

        /// <summary>
        /// The frame is at least 1x1 pixels. The scaled background is cached in backBuffer and
        /// rebuilt only when the frame size changes. Regions are redrawn on top under the same
        /// scale every time.
        /// </summary>
        private Bitmap CaptureBitmap()
        {
            Bitmap frame = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(frame))
            {
                if (backBuffer == null || backBuffer.Size != frame.Size)
                {
                    backBuffer?.Dispose();
                    backBuffer = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppArgb);
                    using (Graphics bufferGraphics = Graphics.FromImage(backBuffer))
                    {
                        bufferGraphics.ScaleTransform(scale, scale);
                        DrawBackground(bufferGraphics);
                    }
                }
                g.DrawImageUnscaled(backBuffer, 0, 0);
                g.ScaleTransform(scale, scale);
                DrawRegions(g);
            }
            return frame;
        }

        /// <summary>
        /// Draws an unscaled frame at the skin's own size, with no cache, for callers outside the
        /// window.
        /// </summary>
        public Bitmap VeKhung()
        {
            Size size = UiText.KichThuoc;
            Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(frame))
            {
                DrawBackground(g);
                DrawRegions(g);
            }
            return frame;
        }

        /// <summary>
        /// A skin background image is stretched to the skin size. Without one, a rounded rectangle
        /// with radius 14 is drawn. It is filled with a vertical gradient from a lightened shade to
        /// the base color and outlined with a 1.5 pixel pen.
        /// </summary>
        private void DrawBackground(Graphics g)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Size size = UiText.KichThuoc;
            Bitmap image = UiText.Anh(UiText.CuaSo.Nen);
            if (image != null)
            {
                g.DrawImage(image, 0, 0, size.Width, size.Height);
                return;
            }
            using (GraphicsPath path = CreateRoundedPath(new Rectangle(0, 0, size.Width - 1, size.Height - 1), 14))
            using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, size.Width, size.Height), ShadeColor(UiText.Mau(Strings.CE(), Strings.Bd()), 18), UiText.Mau(Strings.CE(), Strings.Bd()), 90f))
            using (Pen pen = new Pen(UiText.Mau(Strings.Ce(), Strings.Bd()), 1.5f))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// hitRegions is cleared first, so only regions drawn in this pass can be clicked.
        /// currentRegionId is set even for regions that are then skipped. Kinds that match no
        /// branch draw nothing.
        /// </summary>
        private void DrawRegions(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            hitRegions.Clear();
            foreach (VungGd region in EnumerateRegions())
            {
                currentRegionId = region.Id;
                if (!IsRegionVisible(region))
                    continue;
                string kind = region.Loai;
                if (kind == Strings.CF())
                {
                    DrawButton(g, region);
                }
                else if (kind == Strings.Bd())
                {
                    DrawTextRegion(g, region);
                }
                else if (kind == Strings.Cf())
                {
                    DrawProgressBar(g, region);
                }
                else if (kind == Strings.BC())
                {
                    DrawUpdatePanel(g, region);
                }
                else if (kind == Strings.CG())
                {
                    DrawServerPanel(g, region);
                }
                else if (kind == Strings.Cg())
                {
                    // An image region uses its own bounds when Rong is positive. Otherwise it uses
                    // the image's natural size at X and Y.
                    Bitmap image = UiText.Anh(region.Image?.Thuong);
                    if (image != null)
                        g.DrawImage(image, region.Rong > 0 ? region.Khung : new Rectangle(region.X, region.Y, image.Width, image.Height));
                }
            }
        }

        /// <summary>
        /// A region is hidden by its own flag or when its feature is turned off. One id also needs
        /// at least one link accepted by HasUrlLink, and another needs CanPlay.
        /// </summary>
        private bool IsRegionVisible(VungGd region)
        {
            if (region.Hidden || !UiText.Bat(GoiGiaoDien.TinhNangCua(region.Id)))
                return false;
            if (region.Id == Strings.bh() && !UiText.LienKet.Any(HasUrlLink))
                return false;
            if (region.Id == Strings.bg() && !CanPlay())
                return false;
            return true;
        }

        /// <summary>
        /// Returns null when the skin defines its own language region. Otherwise the generated
        /// region is cached per package instance and rebuilt only when UiText refers to a different
        /// package.
        /// </summary>
        private VungGd GetLanguageRegion()
        {
            if (UiText.Vung1(Strings.bI()) != null)
                return null;
            if (ReferenceEquals(languageRegionPackage, UiText))
                return languageRegion;
            languageRegionPackage = UiText;
            languageRegion = UiText.TaoVungNgonNgu();
            return languageRegion;
        }

        /// <summary>
        /// There are three looks: pressed while focused, either pressed or focused, and idle.
        /// Without a sized region the button is 28 pixels high, and its width comes from
        /// UiText.RongNutNgonNgu.
        /// </summary>
        private void DrawLanguageButton(Graphics g, VungGd region)
        {
            string state = pressedKey == Strings.BG() && focusedKey == Strings.BG()
                ? Strings.CI()
                : focusedKey == Strings.BG() || pressedKey == Strings.BG() ? Strings.Ch() : Strings.CH();
            Rectangle bounds = region.Rong > 0 && region.Height > 0
                ? region.Khung
                : new Rectangle(region.X, region.Y, UiText.RongNutNgonNgu(28, GoiGiaoDien.CoChuNutNgonNgu(28), region.Bold), 28);
            Bitmap image = PickButtonImage(region.Image, state);
            Color textColor = UiText.Mau(region.TextColor ?? Strings.Ci(), Strings.Bd());
            if (image != null)
            {
                g.DrawImage(image, bounds);
            }
            else
            {
                // The fallback pill uses alpha 190 when idle and 230 otherwise. It is lightened by
                // 26 when hovered and darkened by 10 when pressed, with a corner radius of half
                // the height.
                Color fill = UiText.Mau(Strings.CJ(), Strings.Bd());
                fill = Color.FromArgb(state == Strings.CH() ? 190 : 230,
                    state == Strings.Ch() ? ShadeColor(fill, 26) : state == Strings.CI() ? ShadeColor(fill, -10) : fill);
                using (GraphicsPath path = CreateRoundedPath(bounds, bounds.Height / 2))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(state == Strings.CH() ? Color.FromArgb(220, UiText.Mau(Strings.Ce(), Strings.Bd())) : textColor, 1.4f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
            }
            // Pressed content moves 1 pixel right and down.
            if (state == Strings.CI())
                bounds.Offset(1, 1);
            // With a height of 28: padding is max(8, 9) = 9, the icon is round(16.8) = 17, and the
            // arrow is max(7, 7) = 7. The icon box then sits at X+9, Y+5.
            int padding = Math.Max(8, bounds.Height / 3);
            int iconSize = (int)Math.Round(bounds.Height * 0.6);
            int arrowSize = Math.Max(7, bounds.Height / 4);
            Rectangle iconBounds = new Rectangle(bounds.X + padding, bounds.Y + (bounds.Height - iconSize) / 2, iconSize, iconSize);
            DrawGlobeIcon(g, iconBounds, textColor);
            // The arrow is a downward triangle as wide as arrowSize and 0.6 times as tall,
            // centered vertically.
            RectangleF arrow = new RectangleF(bounds.Right - padding - arrowSize, bounds.Y + bounds.Height / 2f - arrowSize * 0.3f, arrowSize, arrowSize * 0.6f);
            using (SolidBrush arrowBrush = new SolidBrush(textColor))
            {
                g.FillPolygon(arrowBrush, new[]
                {
                    new PointF(arrow.Left, arrow.Top),
                    new PointF(arrow.Right, arrow.Top),
                    new PointF(arrow.Left + arrow.Width / 2f, arrow.Bottom)
                });
            }
            // The label fills the gap between the icon and the arrow, with 6 pixels on each side,
            // and is never narrower than 1 pixel.
            Rectangle textBounds = new Rectangle(iconBounds.Right + 6, bounds.Y, Math.Max(1, (int)arrow.Left - 6 - (iconBounds.Right + 6)), bounds.Height);
            string label = NgonNgu.ButtonName(NgonNgu.Hien);
            // The region's font size is used when set. Otherwise it is derived from the button
            // height.
            VungGd fontRegion = new VungGd
            {
                FontSize = region.FontSize > 0f ? region.FontSize : GoiGiaoDien.CoChuNutNgonNgu(bounds.Height),
                Bold = region.Bold
            };
            DrawLabel(g, label, FitText(g, fontRegion, label, textBounds, true, out _), textColor, textBounds, Strings.Cj(), region.VienChu, true, Strings.Cj());
            // A sized region registers its own bounds. Otherwise the computed bounds are
            // registered under the language key.
            hitRegions.Add(new KeyValuePair<Rectangle, string>(region.Rong > 0 && region.Height > 0 ? region.Khung : bounds, Strings.BG()));
        }

        /// <summary>
        /// Draws an outer circle and an inner ellipse 46% as wide, starting at 27% of the width,
        /// plus lines at 26%, 50% and 74% of the height. For a 17 pixel icon the pen is max(1.3,
        /// 17/11) ≈ 1.55.
        /// </summary>
        private static void DrawGlobeIcon(Graphics g, Rectangle bounds, Color color)
        {
            using (Pen pen = new Pen(color, Math.Max(1.3f, bounds.Width / 11f)))
            {
                g.DrawEllipse(pen, bounds);
                g.DrawEllipse(pen, bounds.X + bounds.Width * 0.27f, bounds.Y, bounds.Width * 0.46f, bounds.Height);
                float middle = bounds.Y + bounds.Height / 2f;
                float upper = bounds.Y + bounds.Height * 0.26f;
                float lower = bounds.Y + bounds.Height * 0.74f;
                float inset = bounds.Width * 0.07f;
                g.DrawLine(pen, bounds.X, middle, bounds.Right, middle);
                g.DrawLine(pen, bounds.X + inset, upper, bounds.Right - inset, upper);
                g.DrawLine(pen, bounds.X + inset, lower, bounds.Right - inset, lower);
            }
        }

        /// <summary>
        /// The language region shows the current language's button name. Other regions other than
        /// the main button use their Text or their id. The main button's text follows State, and
        /// any slot not listed falls to the default text.
        /// </summary>
        private string GetRegionText(VungGd region)
        {
            if (region.Id == Strings.bI())
                return NgonNgu.ButtonName(NgonNgu.Hien);
            if (region.Id != Strings.Bc())
                return UiText.Chu(region.Text ?? region.Id);
            switch (State)
            {
                case ButtonState.Slot0:
                    return UiText.Chu(Strings.CK());
                case ButtonState.Slot1:
                    return UiText.Chu(Strings.Ck());
                case ButtonState.Slot3:
                    return UiText.Chu(Strings.CL());
                case ButtonState.Slot4:
                    return UiText.Chu(Strings.Cl());
                case ButtonState.Slot5:
                    return UiText.Chu(Strings.CM());
                case ButtonState.Slot6:
                    return UiText.Chu(Strings.Cm());
                default:
                    return UiText.Chu(Strings.Bc());
            }
        }

        /// <summary>
        /// The main button follows ShowProgress. One id needs no status text, a build, an installed
        /// game and a folder that is not the root. Another needs an installed game. Every other id
        /// is always enabled.
        /// </summary>
        private bool IsButtonEnabled(string id)
        {
            if (id == Strings.Bc())
                return ShowProgress;
            if (id == Strings.bK())
                return StatusText == null && CurrentBuild != null && GameFolder.CoGame && !GameFolder.LaThuMucGoc;
            return id != Strings.bk() || GameFolder.CoGame;
        }

        private void DrawButton(Graphics g, VungGd region)
        {
            if (region.Id == Strings.bI())
            {
                DrawLanguageButton(g, region);
                return;
            }
            // The prefix keeps button hit keys apart from plain region ids such as the one
            // DrawTextRegion registers.
            string key = Strings.aZ() + region.Id;
            bool enabled = IsButtonEnabled(region.Id);
            // A disabled button ignores press and hover states.
            string state = !enabled
                ? Strings.Bw()
                : pressedKey == key && focusedKey == key ? Strings.CI() : focusedKey == key || pressedKey == key ? Strings.Ch() : Strings.CH();
            Bitmap image = PickButtonImage(region.Image, state);
            // Bounds come from the region when it has a width, then from the image's size, and
            // finally a default of 80x30.
            Rectangle bounds = region.Rong > 0
                ? region.Khung
                : image != null ? new Rectangle(region.X, region.Y, image.Width, image.Height) : new Rectangle(region.X, region.Y, 80, 30);
            if (image != null)
                g.DrawImage(image, bounds);
            else
                DrawButtonFallback(g, bounds, state, region.Id);
            // Two ids are image-only and get no text when an image exists. Without an image, each
            // of them draws a fixed string instead.
            if (image == null || (region.Id != Strings.bj() && region.Id != Strings.bL()))
            {
                string text = image == null && region.Id == Strings.bL()
                    ? Strings.Cn()
                    : image == null && region.Id == Strings.bj() ? Strings.CN() : GetRegionText(region);
                // A four-value VungChu is a rectangle relative to the button. For example, bounds
                // at (100,50) and {10,4,60,20} give (110,54,60,20). Any other length uses the
                // whole button.
                Rectangle textBounds = region.VungChu != null && region.VungChu.Length == 4
                    ? new Rectangle(bounds.X + region.VungChu[0], bounds.Y + region.VungChu[1], region.VungChu[2], region.VungChu[3])
                    : bounds;
                if (state == Strings.CI())
                    textBounds.Offset(1, 1);
                Color color = enabled ? UiText.Mau(region.TextColor ?? Strings.Ci(), Strings.Bd()) : UiText.Mau(Strings.CO(), Strings.Bd());
                // When FitText had to shrink the font, the last flag passed to DrawLabel is false.
                Font font = FitText(g, region, text, textBounds, false, out bool shrunk);
                DrawLabel(g, text, font, color, textBounds, region.Can ?? Strings.Cj(), region.VienChu, !shrunk, Strings.Cj());
            }
            hitRegions.Add(new KeyValuePair<Rectangle, string>(bounds, key));
        }

        /// <summary>
        /// Disabled picks Tat, pressed picks Bam or else Tro, hover picks Tro, and idle picks
        /// nothing. A missing or unresolved image falls back to Thuong.
        /// </summary>
        private Bitmap PickButtonImage(ButtonImages images, string state)
        {
            if (images == null)
                return null;
            string name;
            if (state == Strings.Bw())
                name = images.Tat;
            else if (state == Strings.CI())
                name = images.Bam ?? images.Tro;
            else
                name = state == Strings.Ch() ? images.Tro : null;
            return UiText.Anh(name) ?? UiText.Anh(images.Thuong);
        }

        /// <summary>
        /// The main button uses its own color and a radius of 12; others use radius 6. Hover
        /// lightens by 22 and press darkens by 18. Disabled pulls each channel toward gray, so 200
        /// becomes (200+128)/3 = 109.
        /// </summary>
        private void DrawButtonFallback(Graphics g, Rectangle bounds, string state, string id)
        {
            bool primary = id == Strings.Bc();
            Color color = primary ? UiText.Mau(Strings.Co(), Strings.Bd()) : UiText.Mau(Strings.CJ(), Strings.Bd());
            if (state == Strings.Ch())
                color = ShadeColor(color, 22);
            if (state == Strings.CI())
                color = ShadeColor(color, -18);
            if (state == Strings.Bw())
                color = Color.FromArgb(color.A, (color.R + 128) / 3, (color.G + 128) / 3, (color.B + 128) / 3);
            using (GraphicsPath path = CreateRoundedPath(bounds, primary ? 12 : 6))
            using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(bounds.X, bounds.Y - 1, bounds.Width, bounds.Height + 2), ShadeColor(color, 26), color, 90f))
            using (Pen pen = new Pen(Color.FromArgb(180, UiText.Mau(Strings.Ce(), Strings.Bd())), 1f))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Chooses the text and color name by region id. Two ids show the live status and info
        /// lines, one shows the installed build or a not-installed text, and one shows the version
        /// with an optional MaNgan suffix. One id shows the window title.
        /// </summary>
        private void DrawTextRegion(Graphics g, VungGd region)
        {
            string text;
            string colorName = region.TextColor ?? Strings.Bd();
            string id = region.Id;
            if (id == Strings.CP())
            {
                text = (OverrideText ?? MainText)?.ToString();
                colorName = MainTextColor;
            }
            else if (id == Strings.Cp())
            {
                text = GetCurrentInfo()?.ToString();
                colorName = region.TextColor ?? Strings.Cr();
            }
            else if (id == Strings.CQ())
            {
                text = !GameFolder.CoGame
                    ? UiText.Chu(Strings.CS())
                    : UiText.Chu(Strings.CQ(), new object[] { BoardNumbering.Cua(GetInstalledBuild(), CurrentBuild, BuildHistory) });
            }
            else if (id == Strings.Cq())
            {
                text = UiText.Chu(Strings.Cq(), new object[] { GetVersionLabel() })
                    + (string.IsNullOrEmpty(InstallState.MaNgan) ? Strings.C() : Strings.bC() + InstallState.MaNgan);
            }
            else if (id == Strings.CR())
            {
                text = Text;
            }
            else if (id == Strings.bg())
            {
                // This id is clickable. Its hit key is registered before drawing and its color
                // changes while that key is focused.
                text = UiText.Chu(Strings.bg());
                if (focusedKey == Strings.Cs())
                    colorName = Strings.Ci();
                hitRegions.Add(new KeyValuePair<Rectangle, string>(region.Khung, Strings.Cs()));
            }
            else
            {
                text = UiText.Chu(region.Text ?? region.Id);
            }

            // Wrapping regions use the region's font size or else the skin's default. The status
            // and info lines are fitted by DrawFittedText, and all other regions are fitted to one
            // line. A null text is replaced by Strings.C().
            if (region.XuongDong)
            {
                Font font = GetFont(region.FontSize > 0f ? region.FontSize : UiText.Phong.Co, region.Bold);
                DrawAlignedText(g, text ?? Strings.C(), font, UiText.Mau(colorName, Strings.Bd()), region.Khung, region.Can ?? Strings.CT(), region.CanDocHieuLuc, region.VienChu);
                return;
            }
            if (region.Id == Strings.CP() || region.Id == Strings.Cp())
            {
                DrawFittedText(g, region, text ?? Strings.C(), UiText.Mau(colorName, Strings.Bd()));
                return;
            }
            DrawLabel(g, text ?? Strings.C(), FitText(g, region, text ?? Strings.C(), region.Khung, true, out _), UiText.Mau(colorName, Strings.Bd()), region.Khung, region.Can ?? Strings.CT(), region.VienChu, true, region.CanDocHieuLuc);
        }
    }
}
