/*
 * Runs the launcher's main-window workflows: polling server status, launching the game through a
 * licensing session, watching for an early exit, offering repair and probing the game host. Async
 * results are dropped when sessionGeneration changes during an await, so a stale poll or probe cannot
 * overwrite newer state. Launch checks its preconditions in order and stops at the first that
 * fails, showing a dialog. A validated session is kept in currentSession and reused by the next
 * launch while it still passes its check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Api;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    private async Task RefreshServerStatusAsync()
    {
        // The generation captured here is compared after each await, so if sessionGeneration changes
        // meanwhile the result is discarded.
        var generation = sessionGeneration;
        // The status path is the build's TrangThai when non-empty, else the server's when not
        // blank, else a default string; no build means no request.
        var statusUri = CurrentBuild == null ? null : KenhVa.Noi(BaseUri, !string.IsNullOrEmpty(CurrentBuild.TrangThai) ? CurrentBuild.TrangThai : string.IsNullOrWhiteSpace(currentServer?.TrangThai) ? Localization.Strings.hy() : currentServer.TrangThai);
        if (statusUri != null && httpClient != null)
        {
            try
            {
                // A null body becomes an empty status; any failure is swallowed and the previous
                // serverState stays.
                var trangThai = await KenhVa.DocJson<TrangThaiMayChu>(httpClient, statusUri, CancellationToken.None, 15) ?? new TrangThaiMayChu();
                if (generation == sessionGeneration) serverState = trangThai;
            }
            catch (Exception) { }
        }
        if (generation != sessionGeneration) return;
        // The timer is rescheduled even when no request was made or it failed, so polling
        // continues at a state-dependent interval.
        refreshTimer.Interval = NhipTheoTrangThai(serverState, connected);
        if (!refreshTimer.Enabled) refreshTimer.Start();
        RefreshView();
    }

    private async Task<string?> FetchTokenAsync(Uri serverUri, ChungChiGhim certificate, string appId, bool useCache)
    {
        // Query and fragment are dropped, so the session is keyed by scheme, host and path only.
        var baseUrl = serverUri.GetLeftPart(UriPartial.Path);
        // At most two attempts; only the LoiApi code matched below triggers a retry, and any other
        // exception reaches the caller.
        for (var lan = 0; lan < 2; lan++)
        {
            var vai = GetSession(baseUrl, certificate, useCache, false);
            if (vai == null) return null;
            var headers = await SettingsProvider.GetHeadersAsync();
            try { return await vai.RequestLicenseKey(appId, headers, CancellationToken.None); }
            catch (LoiApi loi) when (loi.Code == Localization.Strings.gn()) { }
        }
        return null;
    }

    private async void StartGame()
    {
        // isBusy blocks a second launch while one is awaiting, since this runs on the UI thread
        // and repeated clicks re-enter; finally always clears it.
        if (isBusy) return;
        isBusy = true;
        try { await CheckForUpdatesAsync(); }
        catch (Exception)
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Localization.Strings.aN()), UiText.Chu(Localization.Strings.aU()));
        }
        finally { isBusy = false; }
    }

    private async Task CheckForUpdatesAsync()
    {
        var context = new ApiRequestContext();
        context.Owner = this;
        var cauTieuDe = UiText.Chu(Localization.Strings.aN());
        if (Game.MoTrangNhungPhien == null) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Game.CoPhienBanWebView ? Localization.Strings.jY() : Localization.Strings.Gz())); return; }
        // A zero tick value means no cooldown; otherwise launch is blocked until
        // Environment.TickCount64 passes it.
        if (cooldownUntilTicks != 0 && Environment.TickCount64 < cooldownUntilTicks) { ShowCooldownDialog(); return; }
        if (rateLimitUntilTicks != 0 && Environment.TickCount64 < rateLimitUntilTicks) { HopThoaiLC.Bao(this, UiText, cauTieuDe, rateLimitMessage ?? UiText.Chu(Localization.Strings.aU())); return; }
        if (!NetworkChecker.IsAvailable()) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.jy())); return; }
        var uriChoPhep = apiUri; var apiBase = BaseUri;
        if (uriChoPhep == null || currentServer == null || apiBase == null || string.IsNullOrEmpty(Game.MayChoPhep)) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.jZ())); return; }
        context.Certificate = PackageVerifier.SelectCertificate(CurrentBuild, apiBase, new GoiGiaoDien[] { UiText, PackageVerifier.LoadBundle(LauncherPath) }, currentServer, PackageVerifier.Disabled(), null, null);
        if (context.Certificate == null) { ReleaseSession(); HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.aU())); return; }
        // When HostReachability.IsRoutedThroughVpnAsync reports true for the API host, launch stops here.
        if (await HostReachability.IsRoutedThroughVpnAsync(apiBase.Host)) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.aT())); return; }
        context.Token = MachineId.GetOrCreateMachineId(InstallState);
        context.Key = InstallState.DongCo.ToString(CultureInfo.InvariantCulture);
        context.Headers = await SettingsProvider.GetHeadersAsync();
        // BodyFactory is invoked on every attempt below, so each POST gets a freshly built body.
        context.BodyFactory = new Func<Dictionary<string, object>>(context.A);
        context.Address = uriChoPhep.GetLeftPart(UriPartial.Path);
        QuaTang? tui = null; JsonElement quaTang = default;
        try
        {
            // Up to two rounds; each either reuses the cached session, returns, or releases it and
            // posts again.
            for (var lan = 0; lan < 2 && tui == null; lan++)
            {
                var vai = GetSession(context.Address, context.Certificate, true, true);
                if (vai == null) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.jz())); return; }
                var taiKhoanPhien = currentSession;
                // The cached session is reused only if it passes its check for this host,
                // certificate and account, with 120 as the allowance.
                if (taiKhoanPhien != null && taiKhoanPhien.CanReuse(apiBase.Host, context.Certificate, 120L, vai.TaiKhoan, true)) { taiKhoanPhien.VpnDetected = false; HandleLaunchResult(taiKhoanPhien, cauTieuDe); return; }
                currentSession = null;
                // A 401 or the matched error code leaves tui null, so the loop retries once; any
                // other LoiApi goes to HandleApiError.
                try { quaTang = await vai.PostAuthorized(context.BodyFactory(), CancellationToken.None); tui = vai; }
                catch (LoiApi loi) when (loi.Code == Localization.Strings.gn() || loi.HttpStatus == 401) { }
            }
        }
        catch (LoiApi loi) { HandleApiError(loi); return; }
        // Reached when both rounds failed with a retryable error.
        if (tui == null) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.jz())); return; }
        var traHoi = new Func<CancellationToken, Task<JsonElement>>(context.A);
        var phien = new GameSession(context.Key, apiBase.Host, traHoi);
        phien.VpnDetected = false;
        phien.Certificate = context.Certificate;
        phien.Identity = GetMachineCode();
        phien.Channel = tui.TaiKhoan;
        // A response that fails validation is not stored, so the next launch posts again instead
        // of reusing it.
        if (!phien.ApplySession(quaTang)) { HopThoaiLC.Bao(this, UiText, cauTieuDe, UiText.Chu(Localization.Strings.aU())); return; }
        currentSession = phien;
        HandleLaunchResult(phien, cauTieuDe);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The base call runs first; notifications load only after the animation timer has started.
        PresentFrame();
        animationTimer.Start();
        await PrepareGameFolderAsync();
    }

    private async void ShowRepairOptions()
    {
        if (CurrentBuild == null || httpClient == null) { HopThoaiLC.Bao(this, UiText, UiText.Chu(Localization.Strings.KA()), UiText.Chu(Localization.Strings.Ka())); return; }
        // Returns silently when StatusText is set, no game is present, or the game folder is the
        // root folder.
        if (StatusText != null || !GameFolder.CoGame || GameFolder.LaThuMucGoc) return;
        // A negative choice means the dialog was dismissed; 0 selects repair and any other index
        // re-download.
        var che = HopThoaiLC.Chon(this, UiText, UiText.Chu(Localization.Strings.KA()), UiText.Chu(Localization.Strings.KB()), UiText.Chu(Localization.Strings.Kb()), UiText.Chu(Localization.Strings.KC())); if (che < 0) return;
        var workflow = new RepairWorkflow();
        workflow.Owner = this;
        workflow.Plan = UpdatePlan ?? await LoadFullManifestAsync();
        // Without a ready plan that lists files, the alternate workflow path runs and no mode is
        // set.
        if (workflow.Plan == null || !workflow.Plan.SanSang || workflow.Plan.Tep == null || workflow.Plan.Tep.Count == 0)
        {
            RunUpdateAsync(LocalizedText.Theo(Localization.Strings.Kc()), workflow.RunUpdate, workflow.UpdateText, false);
            return;
        }
        workflow.Mode = che == 0 ? CheDoTai.SuaKy : CheDoTai.Cai;
        RunUpdateAsync(LocalizedText.Theo(Localization.Strings.KA()), workflow.RunPlan, workflow.PlanText, false);
    }

    private async Task<bool> WatchEarlyExitAsync(Process procGame, int? fallbackCode)
    {
        uint? maThoat;
        // The process is disposed once the wait ends, so only the returned code is used
        // afterwards.
        using (procGame)
        {
            maThoat = await WindowsChanGame.ChoThoatSom(procGame, 15000);
        }
        // No code or a disposed form means nothing is reported and false is returned.
        if (IsDisposed || !maThoat.HasValue) return false;
        // Codes claimed by WindowsChanGame are checked first, so they take precedence over 121 and
        // the high-bit test.
        if (WindowsChanGame.LaMaThoat(maThoat.Value))
        {
            ShowWindowsChanGame(maThoat.Value, fallbackCode, Localization.Strings.KD());
            return true;
        }
        if (maThoat.Value == 121u)
        {
            WindowState = FormWindowState.Normal;
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Localization.Strings.Ke()), UiText.Chu(Localization.Strings.KF()));
            return true;
        }
        // Only codes with the high bit set are reported: 0x80000001 shows a dialog, 1 returns
        // false.
        if ((maThoat.Value & 0x80000000u) == 0u) return false;
        WindowState = FormWindowState.Normal;
        Activate();
        HopThoaiLC.Bao(this, UiText, UiText.Chu(Localization.Strings.Kd()), UiText.Chu(Localization.Strings.KE(), new object[] { string.Concat(Localization.Strings.bw(), maThoat.Value.ToString(Localization.Strings.J())) }));
        return true;
    }

    private async Task CheckNetworkAsync(int generation)
    {
        if (!GameFolder.CoGame) return;
        // NetworkChecked stays true and networkResult null while the TCP probe runs, so the view
        // can show it as pending.
        NetworkChecked = true;
        networkResult = null;
        NetworkBlocked = KiemMang.IsCacheExpired(GameFolder, null);
        RefreshView();
        var mayGame = KiemMang.MayGame(GameFolder, BaseUri?.Host);
        // The host and port come from the key and value of the pair, with 3000 passed to the
        // probe.
        var ketQua = await KiemMang.ThuTcp(mayGame.Key, mayGame.Value, 3000);
        if (generation != sessionGeneration) return;
        networkResult = ketQua;
        NetworkChecked = false;
        LocalizedText? hanDem = null;
        if (NetworkBlocked)
        {
            // With no latest count recorded a fixed message is used; otherwise the message
            // includes ExpiryWindow in days.
            hanDem = !KiemMang.DemMoiNhat(GameFolder.Element).HasValue ? LocalizedText.Theo(Localization.Strings.Kh()) : LocalizedText.Theo(Localization.Strings.KH(), KiemMang.ExpiryWindow.TotalDays);
        }
        var chiTiet = ketQua.Ok ? LocalizedText.Theo(Localization.Strings.Kg(), Timestamp(), ketQua.May) : LocalizedText.Theo(Localization.Strings.KG(), Timestamp(), ketQua.May, ketQua.ChiTiet);
        // Each completed probe appends a new entry; hanDem is null unless the cache was expired.
        LogEntries.Add(MakePair(LocalizedText.Theo(Localization.Strings.Kf()), LocalizedText.FromParts(new object?[] { chiTiet, hanDem })));
        RefreshView();
    }
}
