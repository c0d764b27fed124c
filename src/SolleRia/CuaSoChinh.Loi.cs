/*
 * Core of the main window: the state the other parts read and write, the constructor, the layered
 * style and timers, mouse dispatch over the keys the drawing code records in hitRegions, the
 * language menu and the session queue that runs ReleaseSession for the selected server one at a
 * time, and the small steps of the launch and update paths that the other parts call.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Api;
using Localization;
using Timer = System.Windows.Forms.Timer;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    private GoiGiaoDien UiText, languageRegionPackage;
    private readonly ThuMucGame GameFolder;
    private readonly TrangThaiCai InstallState;
    private readonly ThamSo launchSettings;
    private readonly string LauncherPath;
    private ReleaseManifest CurrentBuild;
    private TrangThaiMayChu serverState = new();
    private LichSuBanVa BuildHistory;
    private DayDu UpdatePlan;
    private ServerEntry currentServer;
    private HttpClient httpClient;
    private Uri BaseUri, apiUri, DownloadUri;
    private LocalizedText StatusText, MainText, DetailText, FallbackText, OverrideText, checkProgressText, launchTask, noticeText;
    private static string currentRegionId;
    private string MainTextColor = Strings.Cu(), focusedKey, pressedKey, errorText, pendingLanguage, rateLimitMessage;
    private readonly List<KeyValuePair<LocalizedText, LocalizedText>> LogEntries = new();
    private List<FeedItem> extraItems = new();
    private readonly List<FeedItem> newsItems = new();
    private readonly List<KeyValuePair<Rectangle, string>> hitRegions = new();
    private readonly Dictionary<string, Font> fontCache = new();
    private TienDo progress;
    private double fallbackProgress = -1d;
    private bool HasRelease, ReleaseMissing, NetworkChecked, NetworkBlocked, IsRetrying, IsLaunching;
    private bool isDirty, isBusy, isFinished, isStartingCheck, cancelRequested, checkScheduled;
    private bool connected, hasPendingUpdate, PendingRefresh;
    private KetQuaThuMang networkResult;
    private CancellationTokenSource Cancellation, SubscriptionCancellation, operationCancel, loadCancel = new();
    private int sessionGeneration, contentHeight, RetryCount, GianTinGmMs = 30000;
    private float scrollOffset, scale = 1f;
    private long cooldownUntilTicks, rateLimitUntilTicks;
    private DateTime LastRefreshUtc;
    private Bitmap backBuffer;
    private VungGd languageRegion;
    private KiemTepGame gameCheck;
    private GameSession currentSession;
    private KeyValuePair<string, QuaTang> loginSession;
    private readonly Timer refreshTimer = new() { Interval = 60000 }, animationTimer = new() { Interval = 40 };
    private Task queue = Task.CompletedTask;
    /// <summary>Told of each text drawn, with its region id (tests and tools hook it).</summary>
    internal static Action<string, string, Font, Rectangle, bool> TextDrawn;

    public CuaSoChinh(ThamSo thamSo, ThuMucGame game, GoiGiaoDien goi, string exePath, List<string> notes)
    {
        launchSettings = thamSo;
        GameFolder = game;
        UiText = goi;
        LauncherPath = exePath;
        InstallState = TrangThaiCai.Doc(game.TepTrangThai);
        foreach (var n in notes ?? new List<string>()) LogEntries.Add(MakePair(null, n));
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Text = goi.Chu(goi.CuaSo?.TieuDe ?? Strings.CR());
        // The skin's icon (DungTuSkinGoc makes one from the button image), else the built-in one.
        Icon = goi.Anh(goi.CuaSo?.BieuTuong) is { } bieuTuong ? Icon.FromHandle(bieuTuong.GetHicon()) : AppIcon.LoadIcon();
        ClientSize = new Size((int)(goi.KichThuoc.Width * scale), (int)(goi.KichThuoc.Height * scale));
        MainText = LocalizedText.Theo(Strings.Be());
        refreshTimer.Tick += (s, e) => RefreshServerStatusAsync();
        animationTimer.Tick += OnAnimationTick;
    }

    /// <summary>The saved language when the skin offers it, else the skin's first language.</summary>
    public static string NgonNguLucMo(TrangThaiCai tt, GoiGiaoDien goi)
    {
        string nn = NgonNgu.ChuanHoa(tt?.NgonNgu);
        return nn != null && goi.CacNgonNgu().Contains(nn) ? nn : goi.NgonNguDau();
    }

    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x80000; return cp; } }

    /// <summary>Closing during an update cancels it; RunUpdateAsync closes the window once the run unwinds.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (Cancellation == null)
            return;
        e.Cancel = true;
        cancelRequested = true;
        Cancellation.Cancel();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        refreshTimer.Stop();
        animationTimer.Stop();
        StopSubscription();
        loadCancel.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>Redraws now on the UI thread; from another thread it only marks the view dirty.</summary>
    private void RefreshView()
    {
        if (InvokeRequired)
        {
            MarkDirty();
            return;
        }
        isDirty = false;
        PresentFrame();
    }

    /// <summary>The hit key at p, the last one recorded winning where regions overlap.</summary>
    private string KeyAt(Point p)
    {
        var q = new Point((int)(p.X / scale), (int)(p.Y / scale));
        for (int i = hitRegions.Count - 1; i >= 0; i--)
            if (hitRegions[i].Key.Contains(q))
                return hitRegions[i].Value;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var k = KeyAt(e.Location);
        if (k == focusedKey)
            return;
        focusedKey = k;
        Cursor = k == null || k == Strings.ay() ? Cursors.Default : Cursors.Hand;
        MarkDirty();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        focusedKey = null;
        MarkDirty();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        pressedKey = KeyAt(e.Location);
        if (pressedKey == null || pressedKey == Strings.ay()) NativeWindowMethods.StartWindowDrag(this); else MarkDirty();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var k = pressedKey;
        pressedKey = null;
        MarkDirty();
        if (k != null && k == KeyAt(e.Location))
        {
            PlaySound();
            Bam(k);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var vung = KhungBam(Strings.ay());
        if (vung == null || !vung.Value.Contains(e.X, e.Y)) return;
        scrollOffset = Math.Max(0, Math.Min(Math.Max(0, contentHeight - vung.Value.Height), scrollOffset - e.Delta / 4f));
        MarkDirty();
    }

    /// <summary>Runs what a click on the region with hit key k does.</summary>
    internal void Bam(string k)
    {
        string nut = k.StartsWith(Strings.aZ(), StringComparison.Ordinal) ? k.Substring(Strings.aZ().Length) : null;
        // A button drawn disabled does nothing.
        if (nut != null && !IsButtonEnabled(nut))
            return;
        if (nut == Strings.Bc()) NutChinh();
        else if (nut == Strings.bj()) WindowState = FormWindowState.Minimized;
        else if (nut == Strings.bL()) Close();
        else if (nut == Strings.bK()) ShowRepairOptions();
        else if (nut == Strings.bk()) { using var f = new CaiDatDoHoaForm(UiText, GameFolder); f.ShowDialog(this); }
        else if (nut == Strings.bh()) ShowLinkMenu();
        else if (nut == Strings.bH()) ShowRewardForm();
        else if (nut != null) { var l = UiText.LienKet.FirstOrDefault(x => x.Name == nut && HasUrlLink(x)); if (l != null) OpenLink(l.Url, l.Name); }
        else if (k == Strings.BG()) ShowLanguageMenu();
        else if (k == Strings.BB()) OpenLink(KenhVa.Noi(BaseUri, CurrentBuild?.LienKet?.ThongBao)?.AbsoluteUri, UiText.Chu(Strings.CZ()));
        else if (k == Strings.Cs()) StartGame();
        else if (k == Strings.Ba()) ReconnectIfNeeded();
        else if (So(k, Strings.Bb()) is int n) OpenLink(UrlTinBam(n), newsItems[n].TieuDe);
        else if (So(k, Strings.BA()) is int i) SelectServer(i);
        else if (So(k, Strings.az()) is int j && CurrentBuild?.MayChu is { } ds) Game.GhiMayChuAsync(GameFolder, ds, ds.DanhSach[j], 3).ContinueWith(_ => MarkDirty());
    }

    private static int? So(string k, string dau) => k.StartsWith(dau, StringComparison.Ordinal) && int.TryParse(k.Substring(dau.Length), out int n) ? n : null;

    /// <summary>Install or update when needed, else start the game.</summary>
    private void NutChinh()
    {
        if (!GameFolder.CoGame || NeedsUpdate()) RunUpdateAsync(LocalizedText.Theo(Strings.Bc()), RunUpdateAsync, BuildResultText, false);
        else LaunchGame();
    }

    private void ShowLanguageMenu()
    {
        var menu = new ContextMenuStrip();
        foreach (var nn in UiText.CacNgonNgu()) menu.Items.Add(NgonNgu.ButtonName(nn), null, (s, e) => DoiNgonNgu(nn)).Enabled = nn != NgonNgu.Hien;
        var r = KhungBam(Strings.BG()) ?? Rectangle.Empty;
        menu.Show(this, new Point((int)(r.Left * scale), (int)(r.Bottom * scale)));
    }

    /// <summary>Switches the language, saves it and redraws every text in it.</summary>
    internal void DoiNgonNgu(string nn)
    {
        NgonNgu.Dat(nn);
        InstallState.NgonNgu = NgonNgu.Hien;
        try { InstallState.Luu(); } catch (Exception) { }
        CurrentBuild?.ApDungNgonNgu(NgonNgu.Hien);
        Text = UiText.Chu(UiText.CuaSo?.TieuDe ?? Strings.CR());
        GhiCfgNgonNgu();
        RefreshView();
    }

    /// <summary>Runs ReleaseSession after any earlier one; a stale run stops at its generation check.</summary>
    private async Task ProcessQueueAsync()
    {
        var truoc = queue;
        var xong = new TaskCompletionSource<bool>();
        queue = xong.Task;
        try
        {
            await truoc;
            await ReleaseSession();
        }
        catch (Exception)
        {
        }
        finally
        {
            xong.SetResult(true);
        }
    }

    private ButtonState State => StatusText != null ? ButtonState.Slot0 : CurrentBuild == null ? ButtonState.Slot1
        : !GameFolder.CoGame ? ButtonState.Slot3 : NeedsUpdate() ? ButtonState.Slot4 : gameCheck != null ? ButtonState.Slot5 : ButtonState.Slot2;
    private bool ShowProgress => StatusText == null && (CurrentBuild != null || GameFolder.CoGame) && !isBusy;
    private int GetInstalledBuild() => InstallState.PhienBanClient;
    private int MandatoryBuild() => Math.Max(InstallState.BanBatBuoc, CurrentBuild?.BanBatBuocMoiNhat ?? 0);
    private bool NeedsUpdate() => CurrentBuild != null && (GetInstalledBuild() < CurrentBuild.PhienBan || BoCapNhat.CanDoiNgonNgu(CurrentBuild, InstallState));
    private bool MustUpdate() => GetInstalledBuild() < MandatoryBuild();
    private bool HasServerIssue() => serverState != null && (serverState.MayChu == Strings.Bw() || serverState.MayChu == Strings.BX());
    private bool CanPlay() => !string.IsNullOrWhiteSpace(CurrentBuild?.LienKet?.DangKy);
    private bool HasUrlLink(LienKetGd l) => !string.IsNullOrWhiteSpace(l?.Url);
    private bool IsSelectedMachine(ServerEntry m) => m.MaHieuLuc == InstallState.MayDangChon;
    private static string NewsTitle(FeedItem f) => f.TieuDe;
    private static string ReportPath(FileReport r) => r.DuongDan;
    private static KeyValuePair<LocalizedText, LocalizedText> MakePair(LocalizedText a, LocalizedText b) => new(a, b);
    private static string Timestamp() => DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    private string NormalizePath(string s) => s?.Replace(GameFolder.Goc, ".");
    /// <summary>The skin's text for a known API error code, naming the account and carrying the server's message.</summary>
    internal static string BuildErrorMessage(GoiGiaoDien gd, LoiApi loi, string ten) => gd.Chu(loi.Code, ten, loi.Message);
    private static string TranslateError(Exception ex) => ErrorCodes.DescribeException(ex);
    private static string JoinProcessNames(IEnumerable<Game.TienTrinhGame> ds) => string.Join(", ", ds);
    private List<Game.TienTrinhGame> ListGameProcesses() => Game.TienTrinh(GameFolder);
    private static int NhipTheoTrangThai(TrangThaiMayChu tt, bool noi) => noi ? 300000 : tt?.MayChu == Strings.Bw() ? 30000 : 120000;
    private Uri GetNoticeUri() => KenhVa.Noi(BaseUri, CurrentBuild?.LienKet?.ThongBao);
    private string GetMachineCode() => MachineId.GetOrCreateMachineId(InstallState);
    private string ReadSavedId() => InstallState.MaMay;
    private LocalizedText DeletedFilesText(KetQuaCapNhat kq) => kq.DaXoa > 0 ? LocalizedText.FromParts(Strings.BK(), kq.DaXoa) : Strings.C();
    private static KetQuaCapNhat DeduplicateErrors(KetQuaCapNhat kq)
    {
        var d = kq.Loi.Distinct().ToList();
        kq.Loi.Clear();
        kq.Loi.AddRange(d);
        return kq;
    }
    private void AddFileEntries(UpdateHelper.ScanResult kq)
    {
        foreach (var l in kq.Errors)
            LogEntries.Add(MakePair(LocalizedText.Theo(Strings.jU()), l));
    }
    private string GhiCfgNgonNgu() { return CfgNgonNgu.WriteElementFile(GameFolder, NgonNgu.Hien) ? NgonNgu.Hien : null; }
    private void ShowStatusDialog() => HopThoaiLC.Bao(this, UiText, Text, noticeText?.ToString());
    private void ShowCooldownDialog() => HopThoaiLC.Bao(this, UiText, Text, UiText.Chu(Strings.aU()));
    /// <summary>The server forbids updates: the notice is kept, so RunUpdateAsync shows it instead of starting one.</summary>
    private void ShowNotice(string ma)
    {
        noticeText = LocalizedText.FromParts(ma);
        ShowStatusDialog();
    }
    /// <summary>A new skin (a self-update's interface) becomes the window's and the one texts are read from.</summary>
    private void ApplyUiPackage(GoiGiaoDien g)
    {
        if (g == null)
            return;
        UiText = g;
        NgonNgu.GoiHien = g;
        backBuffer = null;
        fontCache.Clear();
        RefreshView();
    }
    /// <summary>The network probe for the info line: its title while it runs, then the result it logged.</summary>
    private LocalizedText NetworkText()
    {
        if (NetworkChecked)
            return LocalizedText.Theo(Strings.Kf());
        return networkResult == null ? null : LogEntries.LastOrDefault(e => e.Key?.HasKey(Strings.Kf()) == true).Value;
    }

    private void RefreshIfDue()
    {
        if (!PendingRefresh || StatusText != null || IsDisposed) return;
        PendingRefresh = false;
        LastRefreshUtc = DateTime.UtcNow;
        RefreshServerStatusAsync();
    }

    private void ResetState()
    {
        currentSession = null;
        pendingLanguage = null;
        launchTask = null;
        scrollOffset = 0;
        cooldownUntilTicks = rateLimitUntilTicks = 0;
        rateLimitMessage = null;
    }

    /// <summary>Listens to the release's event feed through the window's channel until StopSubscription cancels it.</summary>
    private void StartSubscription()
    {
        SubscriptionCancellation?.Cancel();
        var cts = SubscriptionCancellation = new CancellationTokenSource();
        var u = KenhVa.Noi(BaseUri, CurrentBuild?.SuKien);
        if (httpClient is { } http && u != null)
            SuKienMayChu.Nghe(huy => SuKienMayChu.Mo(http, u, huy), t => OnServerEvent(cts, t), noi => OnSubscriptionStatus(cts, noi), cts.Token);
    }
    private void StopSubscription()
    {
        SubscriptionCancellation?.Cancel();
        SubscriptionCancellation = null;
        connected = false;
    }
    private void OnSubscriptionStatus(CancellationTokenSource cts, bool noi)
    {
        if (cts.IsCancellationRequested)
            return;
        connected = noi;
        MarkDirty();
    }
    /// <summary>A status document (TinTrangThai, with may_chu) becomes the shown server status; any event reloads the news.</summary>
    private void OnServerEvent(CancellationTokenSource cts, TinSuKien t)
    {
        if (cts.IsCancellationRequested)
            return;
        if (SuKienMayChu.DocTin<TinTrangThai>(t) is { MayChu: { } may } tt)
            serverState = new TrangThaiMayChu { MayChu = may, ThongBao = tt.ThongBao, ThongBaoNn = tt.ThongBaoNn };
        ScheduleThrottledCheck();
        MarkDirty();
    }
    /// <summary>With no game in the folder, the recorded installed build goes back to 0.</summary>
    private void SyncInstalledVersion()
    {
        if (GameFolder.CoGame || InstallState.PhienBanClient == 0)
            return;
        InstallState.PhienBanClient = 0;
        try
        {
            InstallState.Luu();
        }
        catch (Exception)
        {
        }
    }

    // Launch and update path.
    private void TryStartUpdate()
    {
        if (CurrentBuild != null)
            RunUpdateAsync(LocalizedText.Theo(Strings.Bc()), RunUpdateAsync, BuildResultText, false);
    }
    private LocalizedText BuildUpdateNotice(KetQuaCapNhat kq) => BuildResultText(kq);
    private void ShowWindowsChanGame(uint ma, int? sac, string khoa)
    {
        if (HopThoaiLC.Hoi(this, UiText, UiText.Chu(khoa), UiText.Chu(khoa, ma, sac)))
            WindowsChanGame.OpenSettingsPage();
    }
    private void HandleApiError(LoiApi loi) => HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.aN()), ErrorCodes.FormatError(loi.Code, loi.Message));
    /// <summary>Keeps the error for RunUpdateAsync, which shows it once when the run ends cancelled (called off the UI thread).</summary>
    private void ApplyApiResponse(LoiApi loi) => errorText = ErrorCodes.FormatError(loi.Code, loi.Message);
    private void HandleLaunchResult(GameSession phien, string tieuDe) => Game.MoTrangNhungPhien(ServerBackground.GocTrang(BaseUri, CurrentBuild), tieuDe, phien);
    /// <summary>
    /// The signed-in API client at diaChi: the kept one when dung allows, without dung a new client
    /// pinned to ghim that carries the kept sign-in; else with moi a new sign-in (DangNhapForm); else null.
    /// </summary>
    private QuaTang GetSession(string diaChi, ChungChiGhim ghim, bool dung, bool moi)
    {
        bool coPhien = loginSession.Value?.DaDangNhap == true && loginSession.Key == diaChi;
        if (dung && coPhien) return loginSession.Value;
        if (!dung && coPhien)
        {
            var ban = new QuaTang(diaChi, ghim);
            ban.CopySessionFrom(loginSession.Value);
            return ban;
        }
        if (!moi) return null;
        var q = new QuaTang(diaChi, ghim);
        using (var f = new DangNhapForm(UiText, q, InstallState)) f.ShowDialog(this);
        if (!q.DaDangNhap)
        {
            q.Dispose();
            return null;
        }
        loginSession = new(diaChi, q);
        return q;
    }
    /// <summary>The skin's server entry whose manifest has the key source's scheme, host and port; chu is that manifest.</summary>
    private ServerEntry FindOwnerSource(Uri nguon, out Uri chu)
    {
        foreach (var m in UiText.MayChu.CacMay())
            if (Uri.TryCreate(m.Manifest, UriKind.Absolute, out chu) && LicenseGuard.CungNguon(chu, nguon)) return m;
        chu = null;
        return null;
    }
    /// <summary>Opens a link of the gift dialog when its host is an allowed one.</summary>
    private bool OpenWebFilter(string url, string tieuDe) => Uri.TryCreate(url, UriKind.Absolute, out var u) && Game.ChoPhepWeb(u, Game.MayChoPhep) && Game.MoWeb(url, tieuDe, false);

    /// <summary>The release server that the game's chosen-server file names, else the first.</summary>
    private Server PickServer(PhanMayChu ds)
    {
        if (ds?.DanhSach == null || ds.DanhSach.Count == 0) return null;
        var may = KiemMang.MayGame(GameFolder, null);
        return ds.DanhSach.FirstOrDefault(s => s.Ip == may.Key && s.Cong == may.Value) ?? ds.DanhSach.FirstOrDefault(IsCurrentServer) ?? ds.DanhSach[0];
    }
}

/// <summary>One row of the feed; rows with a Url are clickable.</summary>
public sealed class FeedItem
{
    public string TieuDe, NoiDung, Mau, Url;
    public FeedItem(string tieuDe, string noiDung, string mau, string url = null) { TieuDe = tieuDe; NoiDung = noiDung; Mau = mau; Url = url; }
}

/// <summary>A scan of the game folder before launch: Missing the package entries missing, Errors the errors met.</summary>
internal static class UpdateHelper
{
    internal sealed class ScanResult { public readonly List<string> Missing = new(), Errors = new(); }
    internal static ScanResult Scan(ThuMucGame g) { var r = new ScanResult(); try { r.Missing.AddRange(PackageScanner.FindMissingEntries(g)); } catch (Exception e) { r.Errors.Add(e.Message); } return r; }
}
