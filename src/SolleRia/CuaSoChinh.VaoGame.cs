/*
 * Runs the main window's launch path. A launch request runs one guarded preparation step, which
 * shows a dialog and stops if the game folder, server state, required build, file scan or key
 * check is unsuitable. Otherwise it repairs missing package entries, writes the language config,
 * validates the key with its owning server, and then writes the machine id, server list and
 * notices before starting the game. Both key helpers turn the key source into a server entry and a
 * GhimCua handler before calling the shared download API. They report back through launchTask,
 * pendingLanguage and hasPendingUpdate, which the launch path reads afterwards. A separate
 * launcher self-update restarts the process when engine files change, and a restart counter stops
 * it from looping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Api;
using Localization;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    private enum ButtonState
    {
        Slot0,
        Slot1,
        Slot2,
        Slot3,
        Slot4,
        Slot5,
        Slot6
    }

    /// <summary>
    /// Returns true when the launch may continue. A missing key file, an unreadable one, or one
    /// without an endpoint line all pass with no network check. A key whose source, owning entry or
    /// handler cannot be resolved fails. On failure, launchTask holds the message the caller shows,
    /// or stays null for a default text.
    /// </summary>
    private async Task<bool> ValidateInstallAsync()
    {
        ChainDownloadTask chainTask = new ChainDownloadTask
        {
            abj = this
        };
        // Cleared first so that a value left from an earlier launch cannot match the current
        // server after a skipped or failed check.
        pendingLanguage = null;
        string keyFile = Path.Combine(GameFolder.Element, Strings.H());
        if (!File.Exists(keyFile))
        {
            return true;
        }
        string endpoint = null;
        int version = 1;
        try
        {
            // Later matching lines overwrite earlier ones, so the last endpoint line and the last
            // version line win.
            foreach (string rawLine in File.ReadAllLines(keyFile))
            {
                string line = rawLine.Trim();
                if (line.StartsWith(Strings.KI(), StringComparison.Ordinal))
                {
                    // Drops the first eight characters, then trims whitespace and any trailing
                    // slashes, so an endpoint written with a trailing slash gives the same value.
                    endpoint = line.Substring(8).Trim().TrimEnd('/');
                }
                else if (line.StartsWith(Strings.eN(), StringComparison.Ordinal))
                {
                    // When parsing fails, TryParse sets version to 0, not back to its default of
                    // 1.
                    int.TryParse(line.Substring(8).Trim(), out version);
                }
            }
        }
        catch (Exception)
        {
            // A read error is treated like an absent key and lets the launch go on.
            return true;
        }
        if (string.IsNullOrEmpty(endpoint))
        {
            return true;
        }
        Uri source = LicenseGuard.NguonKhoa(keyFile);
        if (source == null)
        {
            return false;
        }
        ServerEntry entry = FindOwnerSource(source, out Uri ownerUri);
        if (entry == null)
        {
            return false;
        }
        chainTask.abk = UiText.GhimCua(entry, out _);
        if (chainTask.abk == null)
        {
            return false;
        }
        // Read before the request so the failure branches can allow an offline launch when lock
        // files already exist.
        bool hasLockFiles = LicenseGuard.HasLockFiles(GameFolder.Element);
        byte[] keyData = null;
        // Reset here because only the catch blocks below set it; a successful download leaves it
        // null.
        launchTask = null;
        try
        {
            using (HttpClient client = KenhVa.TaoHttp(chainTask.abk, null))
            {
                chainTask.abl = MachineId.DiaChiApi(ownerUri, null, entry.Api);
                chainTask.abm = MachineId.GetOrCreateMachineId(InstallState);
                keyData = await ApiHelpers.DownloadUpdateAsync(client, chainTask.abl, source, chainTask.abm, version, Strings.Bc(), InstallState.DongCo, GetInstalledBuild(), ReadSavedId(), chainTask.A, LicenseGuard.WriteKeyFile, CancellationToken.None, false, true, entry.DuongKhoa);
            }
            // Set only on success. PrepareGameAsync compares it with the current server's
            // MaHieuLuc to decide whether to call RefreshMachineInfoAsync again.
            pendingLanguage = entry.MaHieuLuc;
            return true;
        }
        catch (LicenseGuard.KeyWriteException)
        {
            launchTask = LocalizedText.Theo(Strings.bp(), Strings.Ki());
            return false;
        }
        catch (LoiApi error) when (error.HttpStatus == 429)
        {
            // A 429 still lets the game start when KiemMang.DungDemKhi429 accepts the error code,
            // lock files exist and the cache has not expired. Otherwise the rate-limit text is
            // shown.
            if (KiemMang.DungDemKhi429(error.Code) && hasLockFiles && !KiemMang.IsCacheExpired(GameFolder, null))
            {
                return true;
            }
            launchTask = LocalizedText.Theo(Strings.KJ());
            return false;
        }
        catch (LoiApi error) when (error.HttpStatus != 0)
        {
            // Only errors with a nonzero HTTP status reach this branch; status 0 falls through to
            // the general catch. Some codes show the server's own message, and one code sets
            // hasPendingUpdate so the caller starts an update after its dialog. Any other code
            // leaves launchTask null.
            if (error.Code == Strings.iu() || ApiHelpers.IsRetryable(error) || ApiHelpers.IsUnauthorized(error))
            {
                launchTask = (LocalizedText)error.Message;
            }
            else if (error.Code == Strings.ao())
            {
                launchTask = LocalizedText.Theo(Strings.Kj());
                hasPendingUpdate = true;
            }
            return false;
        }
        catch (Exception)
        {
            // Other failures allow an offline launch under the same lock-file and cache conditions
            // as the 429 case.
            if (hasLockFiles && !KiemMang.IsCacheExpired(GameFolder, null))
            {
                return true;
            }
            launchTask = LocalizedText.Theo(Strings.BT());
            return false;
        }
        finally
        {
            if (keyData != null)
            {
                // Wipes the key bytes on every exit path, including the returns from inside the
                // catch blocks.
                CryptographicOperations.ZeroMemory(keyData);
            }
        }
    }

    /// <summary>
    /// Returns true only when a changed engine was installed and a new launcher process was
    /// started, after which this window closes. Every other outcome returns false, so the caller
    /// carries on.
    /// </summary>
    private async Task<bool> UpdateLauncherAsync()
    {
        PhanLauncher launcher = CurrentBuild.Launcher;
        if (launcher == null)
        {
            return false;
        }
        if (TuCapNhat.CanCapNhat(launcher.DongCo, InstallState.DongCo))
        {
            // DongCoThu counts restarts made for the version in DongCoThuBan. For example, if two
            // restarts for version 5 have already happened and the target is still 5, the update
            // is skipped, a log entry is added and both fields are cleared so a later start can
            // try again.
            if (InstallState.DongCoThuBan == launcher.DongCo.PhienBan && InstallState.DongCoThu >= 2)
            {
                LogEntries.Add(MakePair(LocalizedText.Theo(Strings.aP()), LocalizedText.Theo(Strings.KK())));
                InstallState.DongCoThu = 0;
                InstallState.DongCoThuBan = 0;
                try
                {
                    // A save failure is ignored; the counters are already reset in memory.
                    InstallState.Luu();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                StatusText = LocalizedText.Theo(Strings.aP());
                RefreshView();
                try
                {
                    int oldVersion = InstallState.DongCoThuBan;
                    int previousAttempts = InstallState.DongCoThu;
                    GoiGiaoDien.ChepGoiDuoiExeRaThuMuc(LauncherPath, GameFolder.ThuMucLauncher);
                    int changed = await TuCapNhat.CapNhatDongCo(httpClient, BaseUri, launcher.DongCo, LauncherPath, CancellationToken.None);
                    // Stored even when nothing changed, so the next start does not see the same
                    // version as pending.
                    InstallState.DongCo = launcher.DongCo.PhienBan;
                    if (changed > 0)
                    {
                        // If the stored version is 5 with count 1 and the target is still 5, the
                        // count becomes 2. A different stored version starts the count again at 1.
                        InstallState.DongCoThu = ((oldVersion == launcher.DongCo.PhienBan) ? previousAttempts : 0) + 1;
                        InstallState.DongCoThuBan = launcher.DongCo.PhienBan;
                        InstallState.Luu();
                        // State is saved before the new process starts, so that process reads the
                        // updated counter; it gets restart arguments from launchSettings and the
                        // launcher's own folder as its working directory.
                        Process.Start(new ProcessStartInfo(LauncherPath, launchSettings.DongKhoiDongLai())
                        {
                            UseShellExecute = false,
                            WorkingDirectory = Path.GetDirectoryName(LauncherPath)
                        });
                        StatusText = null;
                        Close();
                        return true;
                    }
                    InstallState.Luu();
                }
                catch (Exception ex)
                {
                    LogEntries.Add(MakePair(LocalizedText.Theo(Strings.Kk()), LocalizedText.Theo(Strings.KL(), Strings.Kl() + ErrorCodes.DescribeException(ex))));
                }
                finally
                {
                    StatusText = null;
                }
            }
        }
        // Reached when the engine was current, the update was skipped, finished without changes,
        // or threw. Any pending restart count is cleared here.
        if (InstallState.DongCoThu != 0)
        {
            InstallState.DongCoThu = 0;
            InstallState.DongCoThuBan = 0;
            try
            {
                InstallState.Luu();
            }
            catch (Exception)
            {
            }
        }
        // The interface package is updated only when launchSettings names no interface and
        // TuCapNhat.CanCapNhat reports that an update is needed.
        if (!string.IsNullOrEmpty(launchSettings.GiaoDien) || !TuCapNhat.CanCapNhat(launcher.GiaoDien, InstallState.GiaoDien))
        {
            return false;
        }
        StatusText = LocalizedText.Theo(Strings.KM());
        RefreshView();
        try
        {
            string uiFolder = Path.Combine(GameFolder.ThuMucLauncher, Strings.df());
            bool updated = await TuCapNhat.CapNhatGiaoDien(httpClient, BaseUri, launcher.GiaoDien, uiFolder, CancellationToken.None);
            // The version is stored even if no file changed. The package is reapplied to the
            // window only when files were updated.
            InstallState.GiaoDien = launcher.GiaoDien.PhienBan;
            InstallState.Luu();
            if (updated)
            {
                ApplyUiPackage(GoiGiaoDien.DocThuMuc(uiFolder));
            }
        }
        catch (Exception ex)
        {
            LogEntries.Add(MakePair(LocalizedText.Theo(Strings.Km()), LocalizedText.Theo(Strings.KN(), Strings.dH() + ErrorCodes.DescribeException(ex))));
        }
        finally
        {
            StatusText = null;
        }
        return false;
    }

    /// <summary>
    /// IsLaunching serves as a reentrancy flag, so a second request while preparation runs is
    /// ignored. The finally block clears it even if preparation throws.
    /// </summary>
    private async void LaunchGame()
    {
        if (IsLaunching)
        {
            return;
        }
        IsLaunching = true;
        try
        {
            await PrepareGameAsync();
        }
        finally
        {
            IsLaunching = false;
            RefreshIfDue();
        }
    }

    /// <summary>
    /// Each failed check shows a dialog and returns without launching. The key is validated only
    /// after files are complete and the language config has been written.
    /// </summary>
    private async Task PrepareGameAsync()
    {
        if (!GameFolder.CoGame || GameFolder.LaThuMucGoc)
        {
            return;
        }
        if (HasServerIssue())
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Ke()), MainText?.ToString());
            return;
        }
        if (MustUpdate())
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Kn()), (CurrentBuild != null) ? UiText.Chu(Strings.Bu(), BoardNumbering.Cua(CurrentBuild.PhienBan, CurrentBuild, BuildHistory)) : UiText.Chu(Strings.BS(), BoardNumbering.Cua(MandatoryBuild(), CurrentBuild, BuildHistory)));
            return;
        }
        // Read once and reused for the warning dialog, the blocked-launch dialog and the final
        // call to WatchEarlyExitAsync.
        int? policyState = WindowsChanGame.DocSac();
        if (WindowsChanGame.CanBaoTruoc(policyState))
        {
            RefreshMachineInfoAsync(Strings.bW(), null, policyState, Strings.KO());
            using (WindowsChanGameForm warningForm = new WindowsChanGameForm(UiText, true, null))
            {
                // Any result other than OK cancels the launch.
                if (warningForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
        }
        if (!GameFolder.LaThuMucGoc && !await FinishGameCheckAsync())
        {
            return;
        }
        // Repair runs only when there is a release, an HTTP client, no status text in progress and
        // a non-root folder. Otherwise missing entries are left to the scan below.
        if (CurrentBuild != null && httpClient != null && StatusText == null && !GameFolder.LaThuMucGoc)
        {
            List<string> missing = PackageScanner.FindMissingEntries(GameFolder);
            if (missing.Count > 0)
            {
                ClientUpdater updater = new ClientUpdater
                {
                    Owner = this,
                    Release = CurrentBuild,
                    InstallState = InstallState,
                    Files = missing
                };
                RetryCount = missing.Count;
                // At most twelve names are logged.
                LogEntries.Add(MakePair(LocalizedText.Theo(Strings.jU()), LocalizedText.Theo(Strings.Ko(), Timestamp(), string.Join(Strings.bV(), missing.Take(12)))));
                await RunUpdateAsync(LocalizedText.Theo(Strings.KP()), updater.Restore, BuildFailureText, true);
                List<string> stillMissing = PackageScanner.FindMissingEntries(GameFolder);
                if (stillMissing.Count > 0)
                {
                    // Lists up to eight names. For example, with 11 still missing, eight are
                    // shown, followed by the Strings.jx() text and 3.
                    HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Kp()), UiText.Chu(Strings.KQ(), string.Join(Strings.jX(), stillMissing.Take(8)) + ((stillMissing.Count > 8) ? Strings.jx() + (stillMissing.Count - 8).ToString() : Strings.C())));
                    return;
                }
            }
        }
        // ScanBeforeLaunch runs on a thread-pool thread so the UI stays responsive. Its results are
        // logged before scan.Missing is checked for failures.
        UpdateHelper.ScanResult scan = await Task.Run(() => ScanBeforeLaunch());
        AddFileEntries(scan);
        if (scan.Missing.Count > 0)
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Kq()), UiText.Chu(Strings.KR(), string.Join(Strings.bV(), scan.Missing), Strings.Kr() + ErrorCodes.FormatErrors(scan.Errors)));
            return;
        }
        if (GhiCfgNgonNgu() == null)
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Ke()), UiText.Chu(Strings.KS()));
            return;
        }
        if (!await ValidateInstallAsync())
        {
            // Falls back to a generic text when validation failed without setting launchTask.
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Ke()), (launchTask?.ToString()) ?? UiText.Chu(Strings.KF()));
            if (hasPendingUpdate)
            {
                // Cleared before TryStartUpdate so a later launch does not repeat the update.
                hasPendingUpdate = false;
                TryStartUpdate();
            }
            return;
        }
        Process process = null;
        try
        {
            // Runs when validation gave no language value or it differs from the current server's
            // value.
            if (pendingLanguage == null || !string.Equals(pendingLanguage, currentServer?.MaHieuLuc, StringComparison.Ordinal))
            {
                RefreshMachineInfoAsync(Strings.Bc(), null, null, null);
            }
            try
            {
                // File-system errors while writing the machine id are ignored so they cannot stop
                // the launch.
                Game.GhiMid(GameFolder, MachineId.GetOrCreateMachineId(InstallState));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            // The current server's list takes precedence over the release's. A missing or empty
            // list writes nothing.
            PhanMayChu serverList = currentServer?.PhanServerlist() ?? CurrentBuild?.MayChu;
            if (serverList?.DanhSach != null && serverList.DanhSach.Count > 0)
            {
                await Game.GhiMayChuAsync(GameFolder, serverList, PickServer(serverList), 8);
            }
            if (CurrentBuild != null && httpClient != null)
            {
                await Game.TaiThongBao(httpClient, GetNoticeUri()?.AbsoluteUri, GameFolder, UiText.MayChu.ThongBaoTep, 3);
            }
            process = Game.VaoGame(GameFolder, UiText.MayChu.ThamSoGame);
            // Reached only when starting the process did not throw.
            StopSubscription();
        }
        catch (Exception ex) when (WindowsChanGame.IsBlockedByPolicy(ex))
        {
            // Passes the exception's native error code and the policy state read before launch to
            // the blocked-launch dialog.
            ShowWindowsChanGame((uint)((Win32Exception)ex).NativeErrorCode, policyState, Strings.Ks());
            return;
        }
        catch (Exception ex)
        {
            HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.Kd()), ErrorCodes.FormatError(Strings.KT(), Strings.Kt(), ex));
            return;
        }
        // The window is minimised before awaiting WatchEarlyExitAsync. If it returns true, the
        // window stays open and minimised. Otherwise it closes when the interface settings ask for
        // that and it has not been disposed in the meantime.
        WindowState = FormWindowState.Minimized;
        if (await WatchEarlyExitAsync(process, policyState))
        {
            return;
        }
        if (UiText.CuaSo.DongKhiVaoGame && !IsDisposed)
        {
            Close();
        }
    }

    /// <summary>
    /// Returns the downloaded bytes, or null on any failure other than caller cancellation or the
    /// errors handled below. A 15-second limit is linked to the caller's token.
    /// </summary>
    private async Task<byte[]> DownloadChunkAsync(int attemptLimit, CancellationToken cancelToken)
    {
        ChainDownloadFallback fallback = new ChainDownloadFallback
        {
            abo = this
        };
        try
        {
            Uri source = LicenseGuard.NguonKhoa(Path.Combine(GameFolder.Element, Strings.H()));
            ServerEntry entry = FindOwnerSource(source, out Uri ownerUri);
            fallback.abp = ((entry != null) ? UiText.GhimCua(entry, out _) : null);
            if (fallback.abp == null)
            {
                return null;
            }
            using (HttpClient client = KenhVa.TaoHttp(fallback.abp, null))
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken))
            {
                linkedCts.CancelAfter(TimeSpan.FromSeconds(15.0));
                fallback.abq = MachineId.DiaChiApi(ownerUri, null, entry.Api);
                fallback.abr = MachineId.GetOrCreateMachineId(InstallState);
                return await ApiHelpers.DownloadUpdateAsync(client, fallback.abq, source, fallback.abr, attemptLimit, Strings.ER(), InstallState.DongCo, GetInstalledBuild(), ReadSavedId(), fallback.A, LicenseGuard.WriteKeyFile, linkedCts.Token, true, false, entry.DuongKhoa);
            }
        }
        catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
        {
            throw;
        }
        catch (LoiApi error) when (error.Code == Strings.KU() || ApiHelpers.IsUnauthorized(error))
        {
            // The error is first applied to the window state, then raised as cancellation on the
            // caller's token.
            ApplyApiResponse(error);
            Cancellation?.Cancel();
            throw new OperationCanceledException(cancelToken);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
