/*
 * Runs the window's long background work and keeps its shared state consistent. An update runs on
 * a worker thread under a fresh cancellation source, reports progress through a callback, and
 * loops back while the game is still open. Once it ends, the window resets, then either closes or
 * reloads news. The manifest, server-note and news loads compare sessionGeneration before and after
 * awaiting, so a stale response never overwrites newer state. StatusText doubles as the busy flag:
 * while it is non-null an update is running, and the idle disposer keeps waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Api;
using Strings = Localization.Strings;

namespace SolleRia;

public sealed partial class CuaSoChinh : Form
{
    /// <summary>
    /// Waits at least one two-minute step, then keeps waiting while an update runs and the form is
    /// alive. It disposes the client only if it is no longer the current httpClient. Errors are
    /// swallowed because nothing can await this async void method.
    /// </summary>
    private async void DisposeClientWhenIdle(HttpClient client)
    {
        if (client == null)
        {
            return;
        }

        try
        {
            do
            {
                await Task.Delay(TimeSpan.FromMinutes(2L));
            }
            while (StatusText != null && !IsDisposed);

            if (!ReferenceEquals(client, httpClient))
            {
                client.Dispose();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Lazy: the language region is fetched only after every region in UiText.Vung has been
    /// yielded, and it comes last only when it is non-null.
    /// </summary>
    private IEnumerable<VungGd> EnumerateRegions()
    {
        foreach (VungGd region in UiText.Vung)
        {
            yield return region;
        }

        VungGd languageRegion = GetLanguageRegion();
        if (languageRegion != null)
        {
            yield return languageRegion;
        }
    }

    private async Task RunUpdateAsync(LocalizedText title, Func<Action<TienDo>, CancellationToken, Task<KetQuaCapNhat>> updater, Func<KetQuaCapNhat, LocalizedText> onSuccess, bool retrying)
    {
        // Only one update at a time. A second call while StatusText is set, or a call with no
        // client, returns without doing anything.
        if (StatusText != null || httpClient == null)
        {
            return;
        }

        if (noticeText != null)
        {
            ShowStatusDialog();
            return;
        }

        StatusText = title;
        IsRetrying = retrying;
        Cancellation = new CancellationTokenSource();
        progress = null;
        operationCancel?.Cancel();
        // Runs on the worker thread, so it only stores the latest value and marks the view dirty
        // instead of touching controls.
        Action<TienDo> report = value =>
        {
            progress = value;
            MarkDirty();
        };
        RefreshView();

        try
        {
            while (true)
            {
                try
                {
                    CancellationToken token = Cancellation.Token;
                    KetQuaCapNhat result = await Task.Run(() => updater(report, token));
                    result = DeduplicateErrors(result);
                    if (result.Xong)
                    {
                        await LoadItemsAsync(result.DaDung);
                        LogEntries.RemoveAll((KeyValuePair<LocalizedText, LocalizedText> entry) => entry.Key?.HasKey(Strings.JZ()) == true);
                        MainText = LocalizedText.Theo(Strings.Be());
                        StatusText = null;
                        RefreshView();
                        DetailText = onSuccess(result);
                    }
                    else
                    {
                        // The errors are copied once, so the delegate text and the dialog format
                        // the same snapshot every time they are evaluated.
                        List<string> errors = result.Loi.ToList();
                        LogEntries.Add(MakePair(LocalizedText.Theo(Strings.JZ()), LocalizedText.FromDelegate(() => ErrorCodes.FormatError(Strings.jc(), Strings.jD(), null) + ErrorCodes.FormatErrors(errors))));
                        StatusText = null;
                        RefreshView();
                        MainText = LocalizedText.Theo(Strings.HT(), LocalizedText.Theo(Strings.jI(), title), Strings.jD());
                        MainTextColor = Strings.Cu();
                        HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.jI(), title), UiText.Chu(Strings.ji(), ErrorCodes.FormatError(Strings.jc(), Strings.jD(), null) + ErrorCodes.FormatErrors(errors)));
                    }

                    break;
                }
                catch (GameDangMoException ex)
                {
                    // The updater runs again whenever ConfirmGameListAsync returns zero or more. A
                    // negative result clears the status and leaves the loop.
                    if (await ConfirmGameListAsync(ex.Message) < 0)
                    {
                        StatusText = null;
                        RefreshView();
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = null;
            RefreshView();
            MainText = LocalizedText.Theo(Strings.jJ(), LocalizedText.FromDelegate(() => ErrorCodes.FormatError(Strings.jc(), Strings.jD(), null)));
            MainTextColor = Strings.Br();
            // A stored errorText replaces the generic cancelled message. It is cleared first, so
            // it is shown only once, in a dialog.
            string error = errorText;
            if (error != null)
            {
                errorText = null;
                MainText = LocalizedText.FromLiteral(error);
                MainTextColor = Strings.Cu();
                HopThoaiLC.Bao(this, UiText, UiText.Chu(Strings.aY()), error);
            }
        }
        catch (Exception ex)
        {
            StatusText = null;
            RefreshView();
            MainText = LocalizedText.Theo(Strings.jj(), title, LocalizedText.FromDelegate(() => ErrorCodes.FormatError(Strings.jc(), Strings.jD(), null) + ErrorCodes.FormatErrors(BoTaiGame.LayToanBoLoi(ex))));
            MainTextColor = Strings.Cu();
        }
        finally
        {
            // Every path after the update starts ends here. StatusText is cleared, IsRetrying is
            // reset and the cancellation source is disposed. A requested cancel closes the form
            // through BeginInvoke after this method unwinds; otherwise news and any due refresh
            // run.
            StatusText = null;
            IsRetrying = false;
            progress = null;
            Cancellation.Dispose();
            Cancellation = null;
            GhiCfgNgonNgu();
            MarkDirty();
            if (cancelRequested)
            {
                BeginInvoke(new Action(Close));
            }
            else
            {
                RunStartupAsync();
                RefreshIfDue();
            }
        }
    }

    /// <summary>
    /// Polls every 120 ms, or sooner when the check finishes, and passes a never-decreasing value
    /// to SetFileCheckProgress. For example, readings of 40, 35 and 50 pass 40, 40 and 50. Any
    /// failure returns false, and the finally block resets checkProgressText and fallbackProgress either
    /// way.
    /// </summary>
    private async Task<bool> RunQuickCheckAsync(KiemTepGame checker)
    {
        Task check = checker.KiemNhanh(loadCancel.Token);
        double shown = 0.0;
        try
        {
            while (!check.IsCompleted)
            {
                shown = Math.Max(shown, checker.PhanTram);
                SetFileCheckProgress(shown);
                await Task.WhenAny(check, Task.Delay(120));
            }

            await check;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            checkProgressText = null;
            fallbackProgress = -1.0;
            MarkDirty();
        }
    }

    private async Task ScanGameFolderAsync()
    {
        // Skips when there is no game or GameFolder.LaThuMucGoc is set. A failed scan is ignored
        // and leaves the entries as they were.
        if (!GameFolder.CoGame || GameFolder.LaThuMucGoc)
        {
            return;
        }

        try
        {
            UpdateHelper.ScanResult result = await Task.Run<UpdateHelper.ScanResult>(ScanAtStart);
            AddFileEntries(result);
        }
        catch (Exception)
        {
        }
    }

    private async Task<DayDu> LoadFullManifestAsync()
    {
        // Taken before awaiting. If sessionGeneration has moved by the time the download ends, null is
        // returned and neither UpdatePlan nor FallbackText changes.
        int generation = sessionGeneration;
        DownloadUri = KenhVa.Noi(BaseUri, string.IsNullOrWhiteSpace(CurrentBuild?.BoCai) ? Strings.jK() : CurrentBuild.BoCai);
        if (DownloadUri == null)
        {
            FallbackText = LocalizedText.Theo(Strings.jk());
            return null;
        }

        try
        {
            DayDu result = await BoTaiGame.DocDayDu(httpClient, DownloadUri, CancellationToken.None);
            if (generation != sessionGeneration)
            {
                return null;
            }

            UpdatePlan = result;
            FallbackText = null;
        }
        catch (Exception ex)
        {
            if (generation != sessionGeneration)
            {
                return null;
            }

            // On failure the previous UpdatePlan is still returned below, with FallbackText
            // describing the error.
            FallbackText = LocalizedText.Theo(Strings.jL(), TranslateError(ex));
        }

        RefreshView();
        return UpdatePlan;
    }

    private async Task LoadServerNotesAsync(int generation)
    {
        // Client, build and language are captured before the await, so the request and the
        // staleness checks below use one consistent snapshot.
        HttpClient client = httpClient;
        var build = CurrentBuild;
        string language = NgonNgu.Hien;
        Uri uri = GhiChuMayChu.DiaChi(BaseUri, build, GetInstalledBuild(), language, 30);
        if (uri == null || client == null)
        {
            return;
        }

        TraGhiChu result = await GhiChuMayChu.Doc(client, uri, CancellationToken.None);
        // The result is dropped if the generation moved, CurrentBuild was replaced, or the form
        // was disposed while waiting.
        if (result == null || generation != sessionGeneration || !ReferenceEquals(build, CurrentBuild) || IsDisposed)
        {
            return;
        }

        // History built from the notes is used only when LoadHistoryAsync has not already set
        // BuildHistory.
        if (BuildHistory == null)
        {
            BuildHistory = GhiChuMayChu.LichSuTu(result);
        }

        // The view is repainted only when Gan reports at least one change.
        if (GhiChuMayChu.Gan(result, language, CurrentBuild, BuildHistory) > 0)
        {
            MarkDirty();
        }
    }

    private async Task LoadHistoryAsync()
    {
        // Falls back to the Strings.jl() path when the build names no history. A failed read
        // leaves BuildHistory unchanged.
        Uri uri = (CurrentBuild == null) ? null : KenhVa.Noi(BaseUri, string.IsNullOrEmpty(CurrentBuild.LichSu) ? Strings.jl() : CurrentBuild.LichSu);
        if (uri == null || httpClient == null)
        {
            return;
        }

        try
        {
            BuildHistory = await KenhVa.DocJson<LichSuBanVa>(httpClient, uri, CancellationToken.None, 15);
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadNewsAsync(int generation)
    {
        HttpClient client = httpClient;
        string language = NgonNgu.Hien;
        Uri uri = TinGm.DiaChi(apiUri, language, 10);
        if (uri == null || client == null)
        {
            return;
        }

        TraTinGm result = await TinGm.Doc(client, uri, CancellationToken.None);
        // Besides the generation and disposal checks, the news is discarded if the language
        // changed while the request was in flight.
        if (result == null || generation != sessionGeneration || IsDisposed || language != NgonNgu.Hien)
        {
            return;
        }

        extraItems = TinGm.ThanhMuc(result, GetNoticeUri(), 10);
        MarkDirty();
    }
}
