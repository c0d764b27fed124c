/*
 * Hosts a web game in a modal WebView2 window that loads only addresses passing the site checks,
 * and answers intercepted requests itself by sending them through KenhWebGhim. Open builds the
 * form, and its Load handler sets up the browser. That setup denies or checks every navigation,
 * pop-up, download, permission and certificate event, then navigates to the first page. When a
 * GameSession gate is given, https traffic must stay on the first page's scheme, host and port.
 * Signal keys returned with proxied responses then drive session refresh, invalidation and
 * reloads. Any failure replaces the browser with one centred label, and every rejection adds to
 * the blocked counters.
 */
using Api;
using Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;

namespace SolleRia;

internal sealed class WebNhung : Form
{
    internal static string BuildPageStyle(GoiGiaoDien settings)
    {
        return TrangThongBao.CssTrang(settings, true);
    }

    /// <summary>
    /// Serializes the text to a JSON string literal so quotes, backslashes and line breaks stay
    /// escaped inside the script that sits between the start and end fragments.
    /// </summary>
    static string JsString(string s)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(s);
        return Strings.WriteDocumentScriptStart() + json + Strings.WriteDocumentScriptEnd();
    }

    internal static string GetBrowserArguments(string baseAddress)
    {
        return Strings.BrowserArguments();
    }

    static string DataFolder(string root, string gameName)
    {
        var safe = new string(gameName.Select(c => Char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
        return Path.Combine(root, Strings.WebAppsFolder(), safe + Strings.WebDataFolderSuffix());
    }

    /// <summary>
    /// Holds one environment-creation task per base address, compared case-insensitively, so all
    /// windows for the same address share one data folder and one browser environment.
    /// </summary>
    static readonly Dictionary<string, Task<CoreWebView2Environment>> environments =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores the task rather than its result, so a window opened while creation is still running
    /// awaits the same creation. NetworkChecker.Start runs only on the first request for an
    /// address.
    /// </summary>
    static Task<CoreWebView2Environment> LoadEnvironment(string baseAddress, string dataRoot)
    {
        if (!environments.TryGetValue(baseAddress, out var task))
        {
            NetworkChecker.Start();
            environments[baseAddress] = task =
                CoreWebView2Environment.CreateAsync(null, DataFolder(dataRoot, baseAddress),
                    new CoreWebView2EnvironmentOptions(GetBrowserArguments(baseAddress), null, null, false, null));
        }
        return task;
    }

    /// <summary>
    /// A target passes only if it is absolute, not of the blocked scheme, and accepted by
    /// Game.ChoPhepWeb. Once a gate exists, an https target must also be on the allowed site, while
    /// non-https targets skip that last test.
    /// </summary>
    bool AllowedAddress(string target)
    {
        return Uri.TryCreate(target, UriKind.Absolute, out var uri)
               && uri.Scheme != Strings.BlockedScheme()
               && Game.ChoPhepWeb(uri, baseAddress)
               && (gate is null || uri.Scheme != Uri.UriSchemeHttps || Inside(uri));
    }

    bool Inside(Uri uri)
    {
        return allowedSite != null && uri != null
               && String.Equals(uri.GetLeftPart(UriPartial.Authority), allowedSite, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty or blank source counts as inside, so requests made before any page has loaded pass.
    /// A failure while reading the source counts as outside.
    /// </summary>
    bool CurrentPageInside()
    {
        string current = null;
        try { current = webView?.CoreWebView2?.Source; } catch { return false; }
        if (string.IsNullOrEmpty(current) || current == Strings.BlankPage())
            return true;
        return Uri.TryCreate(current, UriKind.Absolute, out var uri) && Inside(uri);
    }

    /// <summary>
    /// Adds two schemes that are refused when a gate exists. The parse here only sees absolute
    /// targets, because AllowedAddress has already rejected the rest.
    /// </summary>
    bool Allowed(string target)
    {
        if (!AllowedAddress(target))
            return false;
        if (gate is null)
            return true;
        return !Uri.TryCreate(target, UriKind.Absolute, out var uri)
               || uri.Scheme != Strings.GatedDeniedScheme() && uri.Scheme != Strings.GatedDeniedSchemeAlt();
    }

    /// <summary>
    /// Counts each rejection both for this window and across all windows in the process.
    /// </summary>
    void Fail()
    {
        blockedCount++;
        totalBlocked++;
    }

    readonly CancellationTokenSource closing = new();
    readonly Uri firstPage;
    readonly string baseAddress;
    readonly string dataRoot;
    readonly GoiGiaoDien settings;
    readonly ChungChiGhim pinnedCertificates;
    readonly WebView2 webView;
    int blockedCount;
    CoreWebView2Environment environment;
    KenhWebGhim channel;
    internal static int totalBlocked;
    /// <summary>
    /// gated only widens the window and skips the injected page style. gate carries the session
    /// that turns on site pinning, signal handling and the browser readiness checks.
    /// </summary>
    bool gated;
    GameSession gate;
    WindowHandle window;
    string allowedSite;
    /// <summary>
    /// Starts far in the past so the first signal is never throttled: now minus this is well above
    /// 60000 and does not overflow.
    /// </summary>
    long lastPasswordAttemptMs = -4611686018427387904L;
    long lastConnectionRetryMs = -4611686018427387904L;
    /// <summary>
    /// Set once the error label is shown, so only the first reason ever appears.
    /// </summary>
    bool blockedPage;

    WebNhung(GoiGiaoDien settings, Uri firstPage, string title, string baseAddress, string dataRoot)
    {
        this.settings = settings;
        pinnedCertificates = settings.Ghim();
        this.firstPage = firstPage;
        this.baseAddress = baseAddress;
        this.dataRoot = dataRoot;
        Text = String.IsNullOrWhiteSpace(title) ? Strings.DefaultWebTitle() : title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        WebGd box = settings.Web ?? new WebGd();
        BackColor = settings.Mau(box.FallbackBackColor, Strings.WebBackColor());
        ForeColor = settings.Mau(box.FallbackTextColor, Strings.WebTextColor());
        Font = HopThoaiLC.TaoPhong(settings, 12f, false);
        // 1040 by 720 logical units, scaled to the display's DPI.
        Size = new Size(LogicalToDeviceUnits(1040), LogicalToDeviceUnits(720));
        webView = new()
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor
        };
        Controls.Add(webView);
        Load += OnLoad;
    }

    public static bool Open(IWin32Window owner, GoiGiaoDien settings, Uri firstPage,
        string title, string dataRoot, bool gated = false, GameSession gate = null)
    {
        var form = new WebNhung(settings ?? GoiGiaoDien.MacDinh(), firstPage, title,
            Game.MayChoPhep, dataRoot);
        form.gated = gated;
        form.gate = gate;
        // Disposes the form once the modal dialog closes.
        using var browser = form;
        if (gated)
        {
            // Gated windows grow to 1200 by 820 but stay 40 pixels smaller than the working area
            // of the owner's screen, or of the primary screen when there is no owner.
            var area = (owner == null ? Screen.PrimaryScreen : Screen.FromHandle(owner.Handle)).WorkingArea;
            browser.Size = new Size(Math.Min(browser.LogicalToDeviceUnits(1200), area.Width - 40),
                Math.Min(browser.LogicalToDeviceUnits(820), area.Height - 40));
        }
        browser.ShowDialog(owner);
        return true;
    }

    /// <summary>
    /// Declared async void so Load can await setup. InitializeBrowserAsync catches its own failures
    /// and turns them into the error label.
    /// </summary>
    async void OnLoad(object sender, EventArgs e)
    {
        await InitializeBrowserAsync();
    }

    async Task InitializeBrowserAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(baseAddress) || !Game.ChoPhepWeb(firstPage, baseAddress))
                throw new InvalidOperationException(NgonNgu.Translate(Strings.WebGameNotAllowed()));

            if (gate is not null)
            {
                // The site is fixed from the first page before anything loads, and all later https
                // checks compare against it.
                allowedSite = firstPage.GetLeftPart(UriPartial.Authority);

                // The gate must carry pinned certificates and belong to this same base address.
                // Otherwise the window shows the unavailable message and never creates a browser,
                // and the gate is not told to trust the site.
                if (gate.Certificate is null || !string.Equals(baseAddress, gate.Host, StringComparison.OrdinalIgnoreCase))
                {
                    Answer(settings.Chu(Strings.WebAccessUnavailable()));
                    return;
                }
                gate.AllowedOrigin = allowedSite;

                if (!NetworkChecker.IsReady())
                {
                    Answer(settings.Chu(Strings.WebWindowNotReady()));
                    return;
                }
            }
            else
            {
                if (pinnedCertificates is null)
                    throw new InvalidOperationException(NgonNgu.Translate(Strings.AccountCheckNeeded()));
            }

            // When a gate is present, its pinned certificates are used instead of the settings'
            // ones.
            channel = new KenhWebGhim(gate is not null ? gate.Certificate : pinnedCertificates, baseAddress) { Session = AuthSession.GetCurrent() };
            environment = await LoadEnvironment(baseAddress, dataRoot);
            // The form may have closed during the await, so every await is followed by a disposal
            // check before the browser is touched.
            if (IsDisposed) return;
            await webView.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;

            var core = webView.CoreWebView2;
            if (gate is not null)
            {
                // Waits on the actual browser process id. If it is not ready, the page is stopped
                // and blanked before the message replaces it.
                var ready = await NetworkChecker.WaitForBrowserAsync(core.BrowserProcessId);
                if (!ready)
                {
                    Stop();
                    Answer(settings.Chu(Strings.WebWindowNotReady()));
                    return;
                }
                if (IsDisposed) return;
                window = new WindowHandle(Handle, true);
                gate.Window = window;
                // The gate becomes the channel's checker only after the browser is confirmed
                // ready. Stop detaches it again.
                channel.Checker = gate;
                webView.AllowExternalDrop = false;
            }

            var kit = core.Settings;
            kit.AreDevToolsEnabled = false;
            kit.AreDefaultContextMenusEnabled = false;
            kit.AreBrowserAcceleratorKeysEnabled = false;
            kit.IsStatusBarEnabled = false;
            kit.IsPasswordAutosaveEnabled = false;
            kit.IsGeneralAutofillEnabled = false;
            kit.AreHostObjectsAllowed = false;
            kit.IsWebMessageEnabled = false;
            kit.IsSwipeNavigationEnabled = false;
            kit.IsReputationCheckingRequired = false;

            // Sends every request, from every context and source, to OnResourceRequested, which decides
            // which ones to proxy.
            core.AddWebResourceRequestedFilter(Strings.ResourceFilter(), CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += OnResourceRequested;
            core.NavigationStarting += OnTopPage;
            core.FrameNavigationStarting += OnEmbeddedPage;
            // Pop-ups never open a new window. An allowed address loads in this view instead,
            // where OnTopPage still applies the stricter Allowed check.
            core.NewWindowRequested += (object _, CoreWebView2NewWindowRequestedEventArgs e) =>
                {
                e.Handled = true;
                if (AllowedAddress(e.Uri))
                core.Navigate(e.Uri);
                else
                Fail();
                };
            core.DownloadStarting += OnDownload;
            core.ServerCertificateErrorDetected += OnCertificate;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DocumentTitleChanged += (object _, object _) =>
                {
                if (!String.IsNullOrWhiteSpace(core.DocumentTitle))
                Text = core.DocumentTitle;
                };
            if (!gated)
            {
                // Injected before the first navigation so the style applies from the first
                // document on.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(JsString(BuildPageStyle(settings)));
                if (IsDisposed) return;
            }

            // Subscribed only after setup succeeds; OnFormClosed removes it.
            NgonNgu.Changed += TranslationChanged;
            core.Navigate(firstPage.AbsoluteUri);
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            Answer(NgonNgu.Translate(Strings.WebView2Missing()));
        }
        catch (Exception ex)
        {
            Answer(gate is not null ? settings.Chu(Strings.WebAccessUnavailable())
               : NgonNgu.Translate(Strings.WebGameOpenFailed(), new object[] { Strings.OpenFailedDetail() }) + ErrorCodes.DescribeException(ex));
        }
    }

    /// <summary>
    /// An allowed request that is not of the intercepted scheme returns without a response, so the
    /// browser fetches it itself. Every other request is answered here.
    /// </summary>
    async void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (AllowedAddress(e.Request.Uri) && Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var requested) &&
            requested.Scheme != Strings.InterceptedScheme())
            return;

        using var deferral = e.GetDeferral();
        try
        {
            if (!AllowedAddress(e.Request.Uri))
                throw new InvalidDataException(Strings.AddressNotAllowed());

            var headers = new List<KeyValuePair<string, string>>();
            foreach (var header in e.Request.Headers)
                headers.Add(header);

            // Only document requests count as top level. They get the language parameter and may
            // stop or reload the whole page in ApplySignal.
            bool top = e.ResourceContext == CoreWebView2WebResourceContext.Document;
            // Without a gate every request is trusted. With one, a request is trusted only while
            // the current page is on the allowed site or still blank.
            bool trusted = gate is null || CurrentPageInside();
            var answer = await channel.Send(AddLanguageParam(new Uri(e.Request.Uri), top),
                e.Request.Method, headers, e.Request.Content, closing.Token, trusted, top);
            if (!IsDisposed)
                e.Response = environment.CreateWebResourceResponse(new MemoryStream(answer.Than, false),
                    answer.StatusCode, answer.ReasonPhrase, answer.TieuDe);
            if (answer.FileName != null && !IsDisposed)
                ApplySignal(answer.FileName, top);
        }
        catch (Exception)
        {
            // Any failure, a disallowed address included, gets a 502 plain-text answer instead of
            // leaving the request pending.
            Fail();
            if (!IsDisposed)
                e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(Strings.BlockedResponseBody())),
                    502, Strings.BlockedReasonPhrase(), Strings.PlainTextContentType());
        }
    }

    internal static Uri AddLanguageParam(Uri uri, bool isTop)
    {
        if (!isTop) return uri;
        return NgonNgu.ThemNn(uri, null);
    }

    /// <summary>
    /// Treats the response's FileName as a signal key and acts only when a gate exists. The reauth
    /// signal is honoured at most once per 60000 ms. For example, signals at 10000 ms and 50000 ms
    /// are 40000 apart, so the second stops a top-level page with the unavailable message and is
    /// ignored in a frame.
    /// </summary>
    void ApplySignal(string key, bool isTop)
    {
        if (gate is null) return;
        var now = Environment.TickCount64;
        if (key == Strings.ReauthSignal())
        {
            if (now - lastPasswordAttemptMs < 60000)
            {
                if (isTop) { Stop(); Answer(settings.Chu(Strings.WebAccessUnavailable())); }
                return;
            }
            lastPasswordAttemptMs = now;
            // A top-level signal refreshes access and then reloads; a frame signal only refreshes.
            if (isTop) _ = RetryAfterCheck(); else _ = gate.BeginRefresh();
            return;
        }
        if (key == Strings.InvalidateSignal()) { gate.Invalidate(); return; }
        if (key == Strings.DisplayedErrorCode1()) return;
        if (key == Strings.SessionEndedSignal())
        {
            gate.Invalidate();
            if (isTop) { Stop(); Answer(settings.Chu(Strings.SessionEndedMessage())); }
            return;
        }
        // Any other key counts as a connection retry with its own 60000 ms window. Retries inside
        // that window are dropped silently.
        if (now - lastConnectionRetryMs >= 60000)
        {
            lastConnectionRetryMs = now;
            if (isTop) _ = RetryAfterCheck(); else _ = gate.BeginRefresh();
        }
    }

    /// <summary>
    /// A granted refresh reloads the page. Otherwise the page is stopped and the last error chooses
    /// the message.
    /// </summary>
    async Task RetryAfterCheck()
    {
        bool granted = await gate.BeginRefresh();
        if (IsDisposed) return;
        if (granted)
        {
            try { webView?.CoreWebView2?.Reload(); }
            catch (Exception) { }
            return;
        }

        LoiApi error = gate.LastError;
        Stop();
        bool known = error != null && (error.Code == Strings.DisplayedErrorCode1() || error.Code == Strings.DisplayedErrorCode2()
            || error.Code == Strings.DisplayedErrorCode3() || error.Code == Strings.DisplayedErrorCode4()
            || error.Code == Strings.DisplayedErrorCode5() || error.HttpStatus == 426 || error.HttpStatus == 429);
        // The order of checks matters. No error gives the generic text, and the unauthorized code
        // or HTTP 401 gives the unauthorized text before known codes are tried. Known codes or
        // HTTP 426 and 429 give a full message naming the game, and anything else falls back to
        // the generic text.
        Answer(error == null ? settings.Chu(Strings.WebAccessUnavailable())
            : error.Code == Strings.UnauthorizedCode() || error.HttpStatus == 401 ? settings.Chu(Strings.UnauthorizedMessage())
            : known ? CuaSoChinh.BuildErrorMessage(settings, error, gate.Channel)
            : settings.Chu(Strings.WebAccessUnavailable()));
    }

    /// <summary>
    /// Top-level and frame navigations use the same Allowed check, and a cancelled one counts as
    /// blocked.
    /// </summary>
    void OnTopPage(object _, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Allowed(e.Uri))
        {
            e.Cancel = true;
            Fail();
        }
    }

    void OnEmbeddedPage(object _, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Allowed(e.Uri))
        {
            e.Cancel = true;
            Fail();
        }
    }

    void OnDownload(object _, CoreWebView2DownloadStartingEventArgs e)
    {
        e.Cancel = true;
        Fail();
    }

    /// <summary>
    /// Certificate errors are never overridden; the request is cancelled and counted.
    /// </summary>
    void OnCertificate(object _, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        Fail();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the handler re-enters itself there through
    /// BeginInvoke and ignores InvalidOperationException once the handle is gone. The reload makes
    /// new top-level requests carry the new language parameter.
    /// </summary>
    void TranslationChanged(object sender, EventArgs e)
    {
        if (IsDisposed)
            return;
        if (!InvokeRequired)
        {
            try { webView?.CoreWebView2?.Reload(); }
            catch (Exception) { }
            return;
        }
        try { BeginInvoke(new Action(() => TranslationChanged(sender, e))); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Unsubscribes the static language event so the closed form is not called again, and cancels
    /// sends still in flight. It clears gate.Window only if no other window has replaced it.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        NgonNgu.Changed -= TranslationChanged;
        closing.Cancel();
        channel?.Dispose();
        if (gate is not null && ReferenceEquals(gate.Window, window))
            gate.Window = null;
        window?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Each step has its own try block, so one failing call does not skip the others.
    /// </summary>
    void Stop()
    {
        try { if (channel != null) channel.Checker = null; } catch (Exception) { }
        try { webView?.CoreWebView2?.Stop(); } catch (Exception) { }
        try { webView?.CoreWebView2?.Navigate(Strings.BlankPage()); } catch (Exception) { }
        if (webView is not null && !webView.IsDisposed)
            webView.Visible = false;
    }

    /// <summary>
    /// Hides the browser and shows the reason in a centred label; calls after the first do nothing.
    /// </summary>
    void Answer(string reason)
    {
        if (IsDisposed || blockedPage)
            return;

        blockedPage = true;
        webView.Visible = false;
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = reason,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = settings.Mau(Strings.BlockedTextColorKey(), Strings.BlockedTextColor()),
            Padding = new Padding(24)
        });
    }
}
