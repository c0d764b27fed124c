/*
 * Drives the launcher's session for the selected server. ReleaseSession resolves the manifest
 * addresses, builds a pinned HTTP client, reads the release manifest, then sets up authentication,
 * the API address, install state and news. After each await it compares the captured sessionGeneration
 * with its current value, so a newer session start makes an older run stop without touching shared
 * state. PrepareGameFolderAsync restores leftover packages and tidies the game folder before the
 * session starts. RunStartupAsync starts a background file check only when the installed build
 * matches the manifest, and FinishGameCheckAsync later ends that check, reports and repairs
 * mismatches, and lists the files that still differ.
 */
using System.Net.Http;
using System.Text.Json;
using Api;
using Localization;
using Timer = System.Windows.Forms.Timer;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    private async Task ReleaseSession()
    {
        // The generation captured here is compared after every await; a different value means a
        // newer session has started, and this run must stop.
        var generation = sessionGeneration;
        var server = currentServer;
        // With a single server and a configured manifest, only that address is used, and only if
        // it is https. An address DiaChiManifest refuses leaves the list empty, so BaseUri becomes
        // null and the problem branch runs.
        var manifestUris = !HasMultipleServers() && !string.IsNullOrWhiteSpace(launchSettings.Manifest)
            ? new[] { KenhVa.DiaChiManifest(launchSettings.Manifest) }.Where(uri => uri?.Scheme == Uri.UriSchemeHttps).ToList()
            : server.CacManifest();
        BaseUri = manifestUris.FirstOrDefault();
        // The allowed host and the auth session are cleared first, so nothing from the previous
        // server stays usable while the new manifest loads.
        Game.MayChoPhep = null;
        AuthSession.Clear();
        var pinning = UiText.GhimCua(server, out var pinName);
        var serverText = HasMultipleServers() ? LocalizedText.Theo(Strings.jR(), NgonNgu.MachineName(server.ToString())) : LocalizedText.Theo(Strings.jq());
        var hintText = LocalizedText.Theo(Strings.HT(), LocalizedText.Theo(Strings.jr()), Strings.jS());
        // A problem exists when there is no manifest address or no pin. With several servers, the
        // message puts the server text before the hint.
        var problem = BaseUri == null || pinning == null ? HasMultipleServers() ? LocalizedText.FromParts(serverText, hintText) : hintText : null;
        if (problem is not null)
        {
            ReleaseMissing = true;
            var entry = MakePair(LocalizedText.Theo(Strings.BE()), LocalizedText.Theo(GameFolder.CoGame ? Strings.jT() : Strings.js(), problem));
            // An equal entry is not added again, so repeated restarts with the same problem leave
            // a single log line.
            if (!LogEntries.Contains(entry))
            {
                LogEntries.Add(entry);
            }
            RefreshView();
            await CheckNetworkAsync(generation);
        }
        else
        {
            var client = KenhVa.TaoHttp(pinning, null);
            DisposeClientWhenIdle(httpClient);
            httpClient = client;
            var validityCode = server.MaHieuLuc;
            var isDefault = string.Equals(validityCode, UiText.MayChu.MayMacDinh().MaHieuLuc, StringComparison.Ordinal);
            // manifestUris[0] exists here because a non-null BaseUri came from the first element
            // of this list.
            InstallState.GanMocKy(client, validityCode, manifestUris[0], isDefault);
            List<KeyValuePair<LocalizedText, LocalizedText>> manifestErrors = [];
            try
            {
                // Each source that fails adds an error line to the local list. Those lines reach
                // LogEntries only if this generation is still current.
                var (manifestUri, manifest) = await KenhVa.DocManifest(client, manifestUris,
                    (source, error, next) => manifestErrors.Add(MakePair(LocalizedText.Theo(Strings.jU()), LocalizedText.Theo(Strings.ju(), Timestamp(), NormalizePath(error.Message)))),
                    CancellationToken.None);
                if (generation != sessionGeneration)
                {
                    return;
                }
                LogEntries.AddRange(manifestErrors);

                BaseUri = manifestUri;
                CurrentBuild = manifest;
            }
            catch (Exception error)
            {
                if (generation != sessionGeneration)
                {
                    return;
                }
                LogEntries.AddRange(manifestErrors);
                ReleaseMissing = true;
                var signatureError = SignatureWindowException.Find(error);
                // If a signature error appears in the exception, its text is built on demand in
                // the current UI language; otherwise any earlier override is cleared.
                OverrideText = signatureError != null ? LocalizedText.FromDelegate(() => signatureError.CauNguoiChoi(InstallState.MayChu)) : null;
                RefreshView();
                await CheckNetworkAsync(generation);
                return;
            }

            if (generation != sessionGeneration)
            {
                return;
            }

            CurrentBuild.ApDungNgonNgu(NgonNgu.Hien);
            GhiCfgNgonNgu();
            // A missing engine or UI version counts as 0.
            var engineVersion = CurrentBuild.Launcher?.DongCo?.PhienBan ?? 0;
            var uiVersion = CurrentBuild.Launcher?.GiaoDien?.PhienBan ?? 0;
            var changed = false;
            // Stored versions are only ever lowered, never raised. For example, a stored engine
            // version of 5 and a manifest value of 3 give 3, which is saved; a manifest value of 7
            // leaves 5 in place.
            if (engineVersion < InstallState.DongCo)
            {
                InstallState.DongCo = engineVersion;
                changed = true;
            }

            if (uiVersion < InstallState.GiaoDien)
            {
                InstallState.GiaoDien = uiVersion;
                changed = true;
            }

            if (changed)
            {
                try
                {
                    InstallState.Luu();
                }
                catch (Exception)
                {
                }
            }

            // Only the host of the manifest address that actually answered becomes the allowed
            // host.
            Game.MayChoPhep = BaseUri.Host;
            AuthSession.Initialize(KenhVa.Noi(BaseUri, CurrentBuild.LienKet?.DangKy), MachineId.GetOrCreateMachineId(InstallState));
            HasRelease = true;
            // The mandatory version is copied into the install state whenever it differs, whether
            // it went up or down.
            if (CurrentBuild.BanBatBuocMoiNhat != InstallState.BanBatBuoc)
            {
                InstallState.BanBatBuoc = CurrentBuild.BanBatBuocMoiNhat;
                try
                {
                    InstallState.Luu();
                }
                catch (Exception)
                {
                }
            }

            // The API address is derived from the answering manifest address, the build and the
            // server's own Api value.
            apiUri = MachineId.DiaChiApi(BaseUri, CurrentBuild, currentServer?.Api);
            RefreshMachineInfoAsync(Strings.ER(), null, null, null);

            // Outside the root folder, a confirmed action ends session setup here.
            if (!GameFolder.LaThuMucGoc && await UpdateLauncherAsync())
            {
                return;
            }

            if (generation != sessionGeneration)
            {
                return;
            }

            // With no game installed, the full plan is fetched; with the game present, notices are
            // loaded instead.
            if (!GameFolder.CoGame)
            {
                await LoadFullManifestAsync();
            }
            else
            {
                Game.TaiThongBao(httpClient, GetNoticeUri()?.AbsoluteUri, GameFolder, UiText.MayChu.ThongBaoTep, 8);
            }

            if (generation != sessionGeneration)
            {
                return;
            }

            // The refresh and the server check run at the same time, and both must finish before
            // the generation is checked again.
            await Task.WhenAll(RefreshServerStatusAsync(), LoadHistoryAsync());

            if (generation != sessionGeneration)
            {
                return;
            }

            LoadServerNotesAsync(generation);
            LoadNewsAsync(generation);
            StartSubscription();
            SyncInstalledVersion();
            if (!GameFolder.LaThuMucGoc)
            {
                await RunStartupAsync();
            }

            if (generation != sessionGeneration)
            {
                return;
            }

            RefreshView();
        }
    }

    private async Task PrepareGameFolderAsync()
    {
        // Each message returned by package restoration becomes a log entry.
        if (GameFolder.CoGame && !GameFolder.LaThuMucGoc)
        {
            foreach (var item in new BoCapNhat(GameFolder, null, null).KhoiPhucGoiDo())
            {
                LogEntries.Add(MakePair(LocalizedText.Theo(Strings.jt()), item));
            }
        }

        if (GameFolder.CoGame && !GameFolder.LaThuMucGoc)
        {
            BoCapNhat.XoaBanClientCu(GameFolder);
        }

        GhiCfgNgonNgu();
        await ScanGameFolderAsync();
        PickServer();
        await ProcessQueueAsync();
    }

    private async Task RunStartupAsync()
    {
        // A check starts only when no other check or startup is running, a client exists, the
        // build has a positive SoKy, the game is present, the installed build equals the manifest
        // build, no status is shown, loading is not cancelled and no language change is pending.
        if (isStartingCheck || gameCheck != null || httpClient == null || CurrentBuild == null || CurrentBuild.SoKy <= 0 || !GameFolder.CoGame ||
            GetInstalledBuild() != CurrentBuild.PhienBan || StatusText != null || loadCancel.IsCancellationRequested ||
            BoCapNhat.CanDoiNgonNgu(CurrentBuild, InstallState))
        {
            return;
        }

        // isStartingCheck blocks re-entry while the plan is awaited, and the finally block always clears
        // it.
        isStartingCheck = true;
        try
        {
            var plan = UpdatePlan ?? await LoadFullManifestAsync();
            // The conditions are tested again because they may have changed during the await.
            if (plan == null || plan.PhienBan != CurrentBuild.PhienBan || loadCancel.IsCancellationRequested || StatusText != null
                || gameCheck != null)
            {
                return;
            }

            var check = new KiemTepGame(GameFolder, CurrentBuild, plan, MachineId.GetOrCreateMachineId(InstallState));

            // gameCheck is set before the check starts so FinishGameCheckAsync can find it.
            gameCheck = check;
            isFinished = false;
            RunGameCheckAsync(check);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogEntries.Add(MakePair(LocalizedText.Theo(Strings.jU()), LocalizedText.Theo(Strings.ju(), Timestamp(), NormalizePath(e.Message))));
        }
        finally
        {
            isStartingCheck = false;
        }
    }

    private async Task RunGameCheckAsync(KiemTepGame dong)
    {
        var token = loadCancel.Token;
        try
        {
            await dong.KiemNhanh(token);
            // isFinished is set by FinishGameCheckAsync; once it is set, the full recheck is
            // skipped.
            if (isFinished)
            {
                return;
            }

            // The linked source lets FinishGameCheckAsync cancel only the recheck through
            // operationCancel, while loadCancel still cancels both phases.
            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            operationCancel = linkedSource;
            await dong.SoatLai(1 << 28, linkedSource.Token);
        }
        catch (Exception)
        {
        }
    }

    private async Task<bool> FinishGameCheckAsync()
    {
        var dong = gameCheck;
        // With no check running there is nothing to verify, so the result is success.
        if (dong == null)
        {
            return true;
        }

        isFinished = true;
        // The flag is set and the recheck cancelled before waiting, so the wait ends sooner.
        operationCancel?.Cancel();
        if (!await RunQuickCheckAsync(dong))
        {
            return ShowMismatchReport(dong);
        }

        var reports = dong.BaoCaoLech();
        var mismatched = dong.MucLech();
        // Report sending starts now and runs alongside the repair.
        var reportTask = reports.Count > 0 ? SendFileReportsAsync(reports, dong) : Task.CompletedTask;

        try
        {
            if (reports.Count > 0)
            {
                // Up to 12 file paths are listed, plus a suffix when there are more.
                LogEntries.Add(MakePair(LocalizedText.Theo(Strings.jU()),
                                          LocalizedText.Theo(Strings.jV(),
                                                   Timestamp(), reports.Count,
                                                   string.Join(Strings.bV(),
                                                        reports.Take(12).Select(report => report.DuongDan)) +
                                                   (reports.Count > 12 ? Strings.jv() : Strings.C()))));
            }

            if (mismatched.Count == 0)
            {
                // With no mismatched items, success still depends on AllMatched; otherwise the
                // failure is shown.
                return dong.AllMatched || ShowMismatchReport(dong);
            }

            if (httpClient == null || CurrentBuild == null)
            {
                return ShowMismatchReport(dong);
            }

            KetQuaCapNhat result = null;
            var build = CurrentBuild;
            var state = InstallState;
            RetryCount = mismatched.Count;
            await RunUpdateAsync(LocalizedText.Theo(Strings.jW()), async (progress, token) =>
            {
                var updater = new BoCapNhat(GameFolder, httpClient, BaseUri) { XinKhoa = DownloadChunkAsync };
                updater.TienDo += progress;
                // The lambda stores its result in this outer variable, which is checked after
                // RunUpdateAsync returns.
                result = await updater.SuaTep(build, state, mismatched, token);
                return result;
            }, BuildUpdateNotice, true);

            if (result == null || !result.Xong)
            {
                return false;
            }

            // After the repair, the check is awaited again so the remaining mismatches reflect the
            // repaired files.
            if (!await RunQuickCheckAsync(dong))
            {
                return ShowMismatchReport(dong);
            }

            var remaining = dong.MucLech();
            if (remaining.Count == 0)
            {
                return dong.AllMatched || ShowMismatchReport(dong);
            }

            // At most 8 items are named. For example, 11 remaining gives 8 names, then the suffix
            // and 3.
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Cd()),
                           UiText.Chu(Strings.jw(),
                                      string.Join(Strings.jX(),
                                           remaining.Take(8).Select(item => item.DuongDan)) +
                                      (remaining.Count > 8 ? Strings.jx() + (remaining.Count - 8) : Strings.C())));
            return false;
        }
        finally
        {
            // Returning waits up to 5000 ms for the reports, then goes on whether or not they
            // finished.
            await Task.WhenAny(reportTask, Task.Delay(5000));
        }
    }
}
