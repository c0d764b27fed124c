/*
 * Keeps the update server and the local game state in step from the main window. LoadItemsAsync
 * passes the item list to the current gameCheck object, or, when there is none, to a PlayRecorder
 * that runs off the UI thread. SendFileReportsAsync posts file reports in small batches.
 * RefreshMachineInfoAsync sends the machine id and installed build, then applies the reply.
 * ScheduleRefresh and ScheduleThrottledCheck wait a random time and use a flag each to keep only
 * one call pending, while newsIndex works as a generation counter so that stale results are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleRia
{
    public sealed partial class CuaSoChinh : Form
    {
        private async Task LoadItemsAsync(List<MucTai> items)
        {
            PlayRecorder recorder = new PlayRecorder();
            recorder.Owner = this;
            recorder.Items = items;
            // Nothing is recorded when the list is null or empty, when GameFolder.CoGame is false,
            // or when GameFolder.LaThuMucGoc is true.
            if (recorder.Items == null || recorder.Items.Count == 0 || !GameFolder.CoGame || GameFolder.LaThuMucGoc)
                return;

            // Only IO, access and cryptography failures are swallowed here; any other exception
            // reaches the caller.
            try
            {
                // Copying the field into a local means the null test and the call use the same
                // object even if the field changes during the await.
                KiemTepGame check = gameCheck;
                if (check != null)
                {
                    await check.GhiNhan(recorder.Items);
                }
                else
                {
                    // The machine code is set only on this path, just before Record runs on a pool
                    // thread.
                    recorder.MachineCode = MachineId.GetOrCreateMachineId(InstallState);
                    await Task.Run(recorder.Record);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
            }
        }

        private async Task SendFileReportsAsync(List<FileReport> reports, KiemTepGame checker)
        {
            if (httpClient == null || apiUri == null)
                return;

            try
            {
                // At most the first 32 reports are sent, in posts of up to four: 10 reports give
                // chunks of 4, 4 and 2, and 40 reports still make only eight posts. A failing post
                // ends the loop, so the later chunks are skipped.
                foreach (FileReport[] chunk in reports.Take(32).Chunk(4))
                {
                    Tuple<string, string, long, int, FileReport[]> payload =
                        new Tuple<string, string, long, int, FileReport[]>(
                            MachineId.GetOrCreateMachineId(InstallState),
                            checker.Phien, checker.Serial, checker.PhienBan, chunk);
                    await QuaTang.GoiApi(httpClient, HttpMethod.Post,
                        new Uri(apiUri, Localization.Strings.jM()).AbsoluteUri, payload, null, CancellationToken.None);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task RefreshMachineInfoAsync(string? password, uint? flags, int? code, string? detail)
        {
            if (httpClient == null || apiUri == null)
                return;
            // The server and generation are captured before the await so that the reply can be
            // checked against them afterwards.
            Uri serverUri = apiUri;
            int sessionId = newsIndex;

            try
            {
                // The build sent is 0 unless a game folder exists and it is not the root folder.
                ThongTinMay? info = await MachineId.SendMachineInfo(httpClient, serverUri,
                    MachineId.GetOrCreateMachineId(InstallState),
                    password, InstallState.DongCo,
                    (GameFolder.CoGame && !GameFolder.LaThuMucGoc) ? GetInstalledBuild() : 0,
                    CancellationToken.None,
                    flags, code, detail);
                // If newsIndex changed or apiUri was replaced while the request was in flight, the
                // reply is treated as stale and nothing is applied.
                if (sessionId != newsIndex || !ReferenceEquals(serverUri, apiUri))
                    return;
                // Only a non-blank value that differs from the stored one is kept, trimmed. A
                // failed save is ignored, and MarkDirty still runs.
                if (info != null && !string.IsNullOrWhiteSpace(info.MaNgan) && info.MaNgan != InstallState.MaNgan)
                {
                    InstallState.MaNgan = info.MaNgan.Trim();
                    try
                    {
                        InstallState.Luu();
                    }
                    catch (Exception)
                    {
                    }

                    MarkDirty();
                }

                // The ticket is written only when the server the request went to passes
                // LicenseGuard.IsFromSource.
                if (info != null && !string.IsNullOrWhiteSpace(info.Ticket) && LicenseGuard.IsFromSource(Path.Combine(GameFolder.Element, Localization.Strings.H()), serverUri))
                    LicenseGuard.WriteKeyFile(GameFolder.Element, info.Ticket.Trim());
                if (info != null && info.CamCapNhat)
                    ShowNotice(info.ThongBaoCam);
            }
            catch (Exception)
            {
            }
        }

        private async void ScheduleRefresh()
        {
            // PendingRefresh is never cleared in this method, so repeat calls do nothing until
            // something else resets it.
            if (PendingRefresh)
                return;
            PendingRefresh = true;
            // The delay waits out what is left of a 30-second gap since LastRefreshUtc, plus 0 to
            // 9.999 s of jitter. For example, 12 s after the last refresh the delay is 18,000 ms
            // plus the random part; after 30 s or more it is the random part only.
            double remaining = 30.0 - (DateTime.UtcNow - LastRefreshUtc).TotalSeconds;
            await Task.Delay(RandomNumberGenerator.GetInt32(0, 10000) +
                ((remaining > 0.0) ? ((int) (remaining * 1000.0)) : 0));
            RefreshIfDue();
        }

        private async void ScheduleThrottledCheck()
        {
            if (checkScheduled)
                return;
            checkScheduled = true;
            int generation = newsIndex;

            try
            {
                // The delay is random and below GianTinGmMs milliseconds, and there is none when
                // that value is zero or negative.
                if (GianTinGmMs > 0)
                    await Task.Delay(RandomNumberGenerator.GetInt32(0, GianTinGmMs));
            }
            finally
            {
                // Clearing the flag in finally keeps a faulted delay from blocking later calls.
                checkScheduled = false;
            }

            // A newer generation or a closed window discards this check.
            if (generation != newsIndex || IsDisposed)
                return;
            await LoadNewsAsync(generation);
        }

        /// <summary>
        /// Returns 0 to continue, 1 once every listed process has closed, and -1 to cancel.
        /// </summary>
        private async Task<int> ConfirmGameListAsync(string prefix)
        {
            while (true)
            {
                ChunkContext context = new ChunkContext();
                context.Owner = this;
                context.Processes = await Task.Run(ListGameProcesses);
                string title = UiText.Chu(Localization.Strings.jm());
                string message = UiText.Chu(Localization.Strings.jN(), prefix);
                // When no processes are running, a yes/no question decides the result: yes gives 0
                // and no gives -1.
                if (context.Processes.Count == 0)
                {
                    return HopThoaiLC.Hoi(this, UiText, title,
                        message + Localization.Strings.CD() + UiText.Chu(Localization.Strings.jn())) ? 0 : -1;
                }

                string names = JoinProcessNames(context.Processes);
                int choice = HopThoaiLC.Chon3(this, UiText, title,
                    message + Localization.Strings.CD() + UiText.Chu(Localization.Strings.jO(), names),
                    UiText.Chu(Localization.Strings.du()), UiText.Chu(Localization.Strings.dV()),
                    UiText.Chu(Localization.Strings.jo()));
                if (choice == 0)
                    return 0;

                // Any choice other than 0 or 2, such as dismissing the dialog, cancels.
                if (choice != 2)
                    return -1;

                // Declining the close confirmation restarts the loop, which lists the processes
                // again.
                if (!HopThoaiLC.Hoi(this, UiText, UiText.Chu(Localization.Strings.jP()),
                        UiText.Chu(Localization.Strings.jp(), names)))
                    continue;
                // Processes that survive are reported, and the loop then asks again with a fresh
                // list.
                List<Game.TienTrinhGame> remaining = await Task.Run(context.CloseProcesses);
                if (remaining.Count == 0)
                    return 1;

                HopThoaiLC.Bao(this, UiText, UiText.Chu(Localization.Strings.jP()),
                    UiText.Chu(Localization.Strings.jQ(), JoinProcessNames(remaining)));
            }
        }
    }
}
