/*
 * Keeps a short-lived HMAC session key obtained through the openSession delegate and uses it to
 * sign outgoing HTTP requests. ApplySession checks a server response, mixes the returned key with
 * a seed unmasked once from embedded material, and publishes a new SessionKey object that readers
 * copy into a local before use. GetSessionAsync uses the key's age to choose between signing at
 * once, starting a background refresh, or waiting for one. BeginRefresh runs at most one refresh
 * at a time and enforces the backoff that RefreshCoreAsync records after a failure, including a
 * VPN hit. Static helpers classify request URLs for throttling, validate update addresses and
 * format the signed activity header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolleRia;
using Strings = Localization.Strings;

namespace Api
{
    internal sealed class GameSession
    {
        /// <summary>
        /// Result of Classify. Strict and Normal each map to their own limiter, and None skips
        /// throttling.
        /// </summary>
        internal enum RateClass
        {
            None,
            Strict,
            Normal
        }

        /// <summary>
        /// Each refresh builds a new instance and swaps it in, so a reader holding a reference sees
        /// one consistent token, key and timing set.
        /// </summary>
        private sealed class SessionKey
        {
            internal string Token;

            internal byte[] Key;

            /// <summary>
            /// Server Unix time minus local Unix time in seconds at the moment the session was
            /// applied. It is added to local time when stamping signatures.
            /// </summary>
            internal long ClockOffset;

            /// <summary>
            /// Value of Clock in milliseconds, not wall time, so age computations divide the
            /// difference by 1000.
            /// </summary>
            internal long ObtainedAt;

            internal int LifetimeSeconds;
        }

        internal const string SessionTicketKey = "cn-ve";

        internal const string MachineIdKey = "ma_may";

        internal const string EngineIdKey = "ma_dong_co";

        internal const string LauncherVersionKey = "phien_ban_launcher";

        internal const string LanguageKey = "nn";

        internal const string MachineFingerprintKey = "dau_may";

        internal const string SessionHeader = "X-LC-CN";

        internal const string SignatureHeader = "X-LC-CN-Ky";

        internal const string BuildHeader = "X-LC-Ban";

        internal const string ActivityHeader = "X-LC-CN-Hd";

        internal const string ErrorHeader = "X-LC-CN-Loi";

        internal const string HeaderPrefix = "X-LC-";

        internal const string ExpiredCode = "het_han";

        internal const string RejectedCode = "tu_choi";

        internal const string OutdatedCode = "cu";

        internal const string LockedCode = "khoa";

        internal const string VpnCode = "vpn";

        /// <summary>
        /// Lifetime used when the response carries no usable lifetime.
        /// </summary>
        internal const int DefaultLifetimeSeconds = 1800;

        internal const int MaxRefreshAfterSeconds = 1500;

        internal const int RefreshMarginSeconds = 60;

        internal const int MinRefreshAfterSeconds = 30;

        internal const int GraceSeconds = 60;

        internal const int RetryDelayMs = 60000;

        internal const int LongRetryDelayMs = 300000;

        /// <summary>
        /// Guards refreshTask, failedAt and retryDelay, which BeginRefresh and RefreshCoreAsync
        /// touch from different threads.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Built with a smaller first argument than normalLimiter for the same 60000 value.
        /// </summary>
        private readonly RateLimiter strictLimiter = new RateLimiter(30, 60000L, null);

        private readonly RateLimiter normalLimiter = new RateLimiter(60, 60000L, null);

        /// <summary>
        /// Volatile so a session published by the refresh thread is seen by signing threads without
        /// taking the lock.
        /// </summary>
        private volatile SessionKey session;

        private readonly Func<CancellationToken, Task<JsonElement>> openSession;

        private Task<bool> refreshTask;

        internal Func<Task<bool>> VpnCheck;

        /// <summary>
        /// Clock reading of the last failed refresh; 0 means no failure is pending, which is why
        /// RefreshCoreAsync never stores 0 here.
        /// </summary>
        private long failedAt;

        private long retryDelay;

        /// <summary>
        /// Injectable millisecond clock. Every age, backoff and remaining-time check reads it, so
        /// replacing it moves all of them together.
        /// </summary>
        internal Func<long> Clock = () => Environment.TickCount64;

        internal static readonly string[] UpdatePaths = new string[2]
        {
            Strings.gq(),
            Strings.gR()
        };

        private static readonly string keySalt = Strings.gr();

        /// <summary>
        /// ExecutionAndPublication makes CreateKey run at most once even when several threads read
        /// KeyId or KeySeed first.
        /// </summary>
        private static readonly Lazy<KeyValuePair<string, byte[]>> embeddedKey = new Lazy<KeyValuePair<string, byte[]>>(CreateKey, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Fills the key id and the 32 packed bytes that CreateKey unmasks. The order of the four
        /// words passed to PackKey decides which eight-byte slice each fills.
        /// </summary>
        private static void GetEmbeddedKey(ref string keyId, ref byte[] key)
        {
            keyId = Strings.gI();
            ulong o = 0x0000000000000000uL;
            ulong p = 0x0000000000000000uL;
            ulong q = 0x0000000000000000uL;
            ulong r = 0x0000000000000000uL;
            key = PackKey(p, r, o, q);
        }

        internal static string KeyId => embeddedKey.Value.Key;

        private static byte[] KeySeed => embeddedKey.Value.Value;

        /// <summary>
        /// Unmasks the packed key by XOR with SHA-256 of keySalt followed by the key id. Any id/key
        /// problem yields a null seed, and DeriveKey then uses an empty input in its place.
        /// </summary>
        private static KeyValuePair<string, byte[]> CreateKey()
        {
            string m = null;
            byte[] n = null;
            GetEmbeddedKey(ref m, ref n);
            if (string.IsNullOrEmpty(m) || n == null || n.Length != 32)
            {
                return new KeyValuePair<string, byte[]>(Strings.C(), null);
            }
            byte[] array = SHA256.HashData(Encoding.UTF8.GetBytes(keySalt + m));
            byte[] array2 = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                array2[i] = (byte)(n[i] ^ array[i]);
            }
            // Zeroes the packed copy and the mask so only the unmasked result stays in memory.
            CryptographicOperations.ZeroMemory(n);
            CryptographicOperations.ZeroMemory(array);
            return new KeyValuePair<string, byte[]>(m, array2);
        }

        /// <summary>
        /// Writes each word little-endian in argument order. Example: m = 0x0102 gives array[0] =
        /// 0x02, array[1] = 0x01, and bytes 2 to 7 are zero.
        /// </summary>
        private static byte[] PackKey(ulong m, ulong n, ulong o, ulong p)
        {
            byte[] array = new byte[32];
            ulong[] array2 = new ulong[4] { m, n, o, p };
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    array[i * 8 + j] = (byte)(array2[i] >> 8 * j);
                }
            }
            return array;
        }

        /// <summary>
        /// HMAC-SHA256 keyed by m over n; a null n is hashed as empty input, so the result is
        /// always 32 bytes.
        /// </summary>
        internal static byte[] DeriveKey(byte[] m, byte[] n)
        {
            return HMACSHA256.HashData(m, n ?? Array.Empty<byte>());
        }

        /// <summary>
        /// Signs the timestamp, upper-cased method and path-with-query joined by the Strings.bB
        /// separator, returned as lowercase hex. Upper-casing makes a lowercase method sign the
        /// same as its uppercase form.
        /// </summary>
        internal static string ComputeSignature(byte[] m, long n, string o, string p)
        {
            string text = n.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.bB() + (o ?? Strings.C()).ToUpperInvariant() + Strings.bB() + p;
            return ToHex(HMACSHA256.HashData(m, Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Prefixes the signature with its timestamp so the receiver can rebuild the signed text.
        /// </summary>
        internal static string BuildSignatureHeader(byte[] m, long n, string o, string p)
        {
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.e() + ComputeSignature(m, n, o, p);
        }

        /// <summary>
        /// Convert.FromHexString throws FormatException on odd length or non-hex text, before any
        /// key is derived. Both the raw and derived keys are zeroed even when signing throws.
        /// </summary>
        internal static string SignWithHexKey(string m, byte[] n, long o, string p, string q)
        {
            byte[] array = Convert.FromHexString(m);
            byte[] array2 = DeriveKey(array, n);
            try
            {
                return BuildSignatureHeader(array2, o, p, q);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(array);
                CryptographicOperations.ZeroMemory(array2);
            }
        }

        /// <summary>
        /// Joins five fields with the Strings.Bl separator. The two int flags become one of two
        /// fixed strings (any nonzero counts as set), and negative counts are clamped, so o = -5 is
        /// written as 0.
        /// </summary>
        internal static string FormatActivity(long m, int n, long o, int p, int q)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            return m.ToString(invariantCulture) + Strings.Bl() + ((n != 0) ? Strings.gi() : Strings.ej()) + Strings.Bl() + Math.Max(0L, o).ToString(invariantCulture) + Strings.Bl() + Math.Max(0, p).ToString(invariantCulture) + Strings.Bl() + ((q != 0) ? Strings.gi() : Strings.ej());
        }

        internal static string SignActivity(byte[] m, long n, int o, long p, int q, int r)
        {
            string text = FormatActivity(n, o, p, q, r);
            // The HMAC covers the timestamp plus the formatted text, tying the activity header to
            // the same timestamp as the request signature.
            return text + Strings.e() + ToHex(HMACSHA256.HashData(m, Encoding.UTF8.GetBytes(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.bB() + text)));
        }

        private static string ToHex(byte[] m)
        {
            return Convert.ToHexString(m).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts only absolute HTTPS URIs whose host equals n ignoring case and whose path
        /// exactly matches an entry of UpdatePaths. The path comparison is case-sensitive and the
        /// query is ignored.
        /// </summary>
        internal static bool IsUpdateUri(Uri m, string n)
        {
            if (m == null || !m.IsAbsoluteUri || m.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(n) || !m.Host.Equals(n, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return Array.IndexOf(UpdatePaths, m.AbsolutePath) >= 0;
        }

        /// <summary>
        /// Splits the raw query without URL-decoding. Any value other than Strings.gj under the
        /// Strings.gJ key makes the request Strict, and that wins over everything else. Otherwise
        /// either exemption marker gives None, and a query with neither gives Normal. Example: that
        /// key present twice, once with Strings.gj and once with another value, is Strict.
        /// </summary>
        internal static RateClass Classify(Uri m)
        {
            bool num = false;
            bool flag = false;
            bool flag2 = false;
            string[] array = (m?.Query ?? Strings.C()).TrimStart('?').Split('&', StringSplitOptions.None);
            foreach (string text in array)
            {
                if (text.Length == 0)
                {
                    continue;
                }
                // A parameter without '=' is treated as a key with the Strings.C value.
                int num2 = text.IndexOf('=');
                string text2 = ((num2 >= 0) ? text.Substring(0, num2) : text);
                string text3 = ((num2 >= 0) ? text.Substring(num2 + 1) : Strings.C());
                if (text2 == Strings.gJ())
                {
                    if (text3 == Strings.gj())
                    {
                        flag = true;
                    }
                    else
                    {
                        num = true;
                    }
                }
                else if (text2 == Strings.Cg() || text2 == Strings.gK())
                {
                    flag2 = true;
                }
            }
            if (!num)
            {
                if (!flag && !flag2)
                {
                    return RateClass.Normal;
                }
                return RateClass.None;
            }
            return RateClass.Strict;
        }

        internal static bool IsEmptyOrNone(string m)
        {
            // Trims and lower-cases before comparing, so the two marker values match in any case
            // and with surrounding spaces.
            string text = (m ?? Strings.C()).Trim().ToLowerInvariant();
            return text.Length == 0 || text == Strings.gk() || text == Strings.gL();
        }

        /// <summary>
        /// Always includes KeyId. A null n or o is replaced by a fixed string, and p is copied, so
        /// later changes to the caller's map do not reach the payload. An empty or null p adds no
        /// entry.
        /// </summary>
        internal static Dictionary<string, object> BuildPayload(string m, string n, string o, IDictionary<string, string> p)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                {
                    Strings.gl(),
                    m
                },
                {
                    Strings.gM(),
                    KeyId
                },
                {
                    Strings.Cq(),
                    n ?? Strings.C()
                },
                {
                    Strings.gm(),
                    o ?? Strings.BF()
                }
            };
            if (p != null && p.Count > 0)
            {
                dictionary[Strings.gN()] = new Dictionary<string, string>(p);
            }
            return dictionary;
        }

        internal string BuildId { get; }

        internal string Host { get; }

        internal string UpdateUrl { get; private set; }

        internal ChungChiGhim Certificate { get; set; }

        internal string Identity { get; set; }

        internal string AllowedOrigin { get; set; }

        /// <summary>
        /// With no AllowedOrigin every URI passes, including null. Otherwise scheme, host and any
        /// non-default port must match ignoring case.
        /// </summary>
        internal bool IsAllowedOrigin(Uri m)
        {
            string text = AllowedOrigin;
            return text == null || (m != null && string.Equals(m.GetLeftPart(UriPartial.Authority), text, StringComparison.OrdinalIgnoreCase));
        }

        internal string Channel { get; set; }

        internal bool Invalidated { get; private set; }

        /// <summary>
        /// One-way: nothing in this class sets Invalidated back to false, so CanReuse refuses from
        /// then on.
        /// </summary>
        internal void Invalidate()
        {
            Invalidated = true;
        }

        internal ActivitySource ActivitySource { get; set; }

        internal bool VpnDetected { get; set; }

        /// <summary>The web window this session gates, while it is open.</summary>
        internal WindowHandle Window { get; set; }

        internal LoiApi LastError { get; private set; }

        /// <summary>
        /// Installs CheckVpnAsync as the default VPN check. Tests or callers may replace VpnCheck
        /// before the first refresh.
        /// </summary>
        internal GameSession(string m, string n, Func<CancellationToken, Task<JsonElement>> o)
        {
            BuildId = m ?? Strings.C();
            Host = n;
            openSession = o;
            VpnCheck = CheckVpnAsync;
        }

        internal bool HasSession => session != null;

        /// <summary>
        /// Refresh point is 300 seconds before expiry, clamped to 30–1500. Examples: 1800 gives
        /// 1500, 600 gives 300, 120 gives 30.
        /// </summary>
        internal static long RefreshAfterSeconds(int m)
        {
            return Math.Max(30, Math.Min(1500, m - 300));
        }

        internal long RemainingSeconds()
        {
            // Snapshot the reference once so a concurrent ClearSession cannot null it between the
            // check and the use.
            SessionKey current = session;
            if (current != null)
            {
                // Integer division truncates elapsed milliseconds to whole seconds. Example:
                // lifetime 1800, 900500 ms elapsed, gives 1800 - 900 = 900.
                return Math.Max(0L, current.LifetimeSeconds - (Clock() - current.ObtainedAt) / 1000);
            }
            return 0L;
        }

        /// <summary>
        /// Reuse needs no blocking error or invalidation, at least o seconds left, the same host
        /// ignoring case, and a matching certificate fingerprint. When q is set, the trimmed
        /// channels must also match ignoring case.
        /// </summary>
        internal bool CanReuse(string m, ChungChiGhim n, long o = 120L, string p = null, bool q = false)
        {
            LoiApi loiApi = LastError;
            // Blocking errors are 401, 426 and 429 responses plus the listed codes; the same codes
            // trigger the long backoff in RefreshCoreAsync.
            bool flag = Invalidated || (loiApi != null && (loiApi.Code == Strings.gn() || loiApi.HttpStatus == 401 || loiApi.HttpStatus == 426 || loiApi.HttpStatus == 429 || loiApi.Code == Strings.aq() || loiApi.Code == Strings.aR() || loiApi.Code == Strings.an() || loiApi.Code == Strings.aQ()));
            if (q && !string.Equals((p ?? Strings.C()).Trim(), (Channel ?? Strings.C()).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!flag && RemainingSeconds() >= o && string.Equals(m, Host, StringComparison.OrdinalIgnoreCase))
            {
                return PackageVerifier.FingerprintsEqual(n, Certificate);
            }
            return false;
        }

        /// <summary>
        /// Returns false without touching the current session when any required field is invalid,
        /// so a bad response leaves the old key in place.
        /// </summary>
        internal bool ApplySession(JsonElement m)
        {
            if (m.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            string text = QuaTang.GetStringProperty(m, Strings.gO());
            string hex = QuaTang.GetStringProperty(m, Strings.go());
            // The key must be exactly 64 hex characters, giving a 32-byte value.
            if (!IsValidToken(text) || hex == null || hex.Length != 64)
            {
                return false;
            }
            byte[] m2;
            try
            {
                m2 = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return false;
            }
            int num = 1800;
            if (m.TryGetProperty(Strings.gP(), out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result))
            {
                // A supplied lifetime is clamped to 120–86400 seconds; e.g. 30 becomes 120.
                num = Math.Max(120, Math.Min(86400, result));
            }
            long num2 = 0L;
            if (m.TryGetProperty(Strings.gp(), out value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result2) && result2 > 0)
            {
                // Only a positive server timestamp sets the offset; otherwise signatures use local
                // time unchanged.
                num2 = result2 - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            // The stored key is the server key mixed with the embedded seed, and the raw server
            // bytes are zeroed straight away.
            byte[] array = DeriveKey(m2, KeySeed);
            CryptographicOperations.ZeroMemory(m2);
            SessionKey current = new SessionKey();
            current.Token = text;
            current.Key = array;
            current.ClockOffset = num2;
            current.ObtainedAt = Clock();
            current.LifetimeSeconds = num;
            // Publishing the finished object in one assignment means signers never see a
            // half-filled session.
            session = current;
            string text2 = QuaTang.GetStringProperty(m, Strings.gQ());
            if (!string.IsNullOrWhiteSpace(text2))
            {
                UpdateUrl = text2.Trim();
            }
            // Clearing LastError lets CanReuse accept the session again after an earlier failure.
            LastError = null;
            return true;
        }

        /// <summary>
        /// Accepts 1 to 4096 printable ASCII characters, '!' to '~', so a token cannot carry spaces
        /// or control characters into a header.
        /// </summary>
        private static bool IsValidToken(string m)
        {
            if (string.IsNullOrEmpty(m) || m.Length > 4096)
            {
                return false;
            }
            string text = m;
            for (int i = 0; i < text.Length; i++)
            {
                char c2 = text[i];
                if (c2 < '!' || c2 > '~')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The server-supplied UpdateUrl is used only if it parses as absolute and passes
        /// IsUpdateUri for host n; otherwise the caller's default m is returned.
        /// </summary>
        internal string ResolveUpdateUrl(string m, string n)
        {
            if (!string.IsNullOrWhiteSpace(UpdateUrl) && Uri.TryCreate(UpdateUrl, UriKind.Absolute, out var result) && IsUpdateUri(result, n))
            {
                return result.AbsoluteUri;
            }
            return m;
        }

        /// <summary>
        /// None, including any value not listed, completes at once without waiting.
        /// </summary>
        internal Task ThrottleAsync(Uri m, CancellationToken n)
        {
            switch (Classify(m))
            {
                case RateClass.Strict:
                    return strictLimiter.WaitTurnAsync(n);
                case RateClass.Normal:
                    return normalLimiter.WaitTurnAsync(n);
                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Without a session the request goes out unsigned. RequestUri must be set, since its path
        /// and query are signed.
        /// </summary>
        internal async Task SignRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            SessionKey current = await GetSessionAsync(cancellationToken).ConfigureAwait(false);
            if (current == null)
            {
                return;
            }
            // Server-adjusted time, so signatures stay valid when the local clock is off.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + current.ClockOffset;
            request.Headers.TryAddWithoutValidation(Strings.Lq(), current.Token);
            request.Headers.TryAddWithoutValidation(Strings.LR(), BuildSignatureHeader(current.Key, timestamp, request.Method.Method, request.RequestUri.PathAndQuery));
            request.Headers.TryAddWithoutValidation(Strings.Lr(), BuildId);
            // The same timestamp and key sign both the request and the activity header.
            ActivitySource.Reading activity = ActivitySource?.Read() ?? ActivitySource.Empty();
            request.Headers.TryAddWithoutValidation(Strings.LS(), SignActivity(current.Key, timestamp, activity.Flag, activity.Total, activity.Count, VpnDetected ? 1 : 0));
        }

        /// <summary>
        /// Example with lifetime 1800: below 1500 s the key is used as is; from 1500 to 1739 s a
        /// background refresh starts and the old key is still used; from 1740 s the caller waits
        /// for the refresh.
        /// </summary>
        private async Task<SessionKey> GetSessionAsync(CancellationToken cancellationToken)
        {
            SessionKey current = session;
            if (current == null)
            {
                return null;
            }
            long age = (Clock() - current.ObtainedAt) / 1000;
            if (age < RefreshAfterSeconds(current.LifetimeSeconds))
            {
                return current;
            }
            if (age < current.LifetimeSeconds - 60)
            {
                _ = BeginRefresh();
                return current;
            }
            try
            {
                // Cancellation ends only this wait; the refresh itself keeps running because it
                // was started without the token.
                await BeginRefresh().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }
            // After a failed refresh this may still return the old, near-expiry key, or null if it
            // was cleared meanwhile.
            return session;
        }

        /// <summary>
        /// Returns the running refresh if there is one, so concurrent callers share a single call
        /// to openSession. During backoff it returns false at once without contacting the server.
        /// </summary>
        internal Task<bool> BeginRefresh()
        {
            lock (sync)
            {
                if (refreshTask != null && !refreshTask.IsCompleted)
                {
                    return refreshTask;
                }
                if (failedAt != 0L && Clock() - failedAt < retryDelay)
                {
                    return Task.FromResult(result: false);
                }
                return refreshTask = Task.Run(RefreshCoreAsync);
            }
        }

        private async Task<bool> RefreshCoreAsync()
        {
            if (openSession == null)
            {
                return false;
            }
            LoiApi loiApi;
            try
            {
                bool vpn;
                try
                {
                    // A VPN check that throws counts as no VPN, so the check alone cannot block a
                    // refresh.
                    vpn = VpnCheck != null && await VpnCheck().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    vpn = false;
                }
                VpnDetected = vpn;
                if (vpn)
                {
                    // With a VPN detected the server is not contacted and the failure gets a
                    // blocking code with HTTP status 0.
                    loiApi = new LoiApi(Strings.aq(), 0, NgonNgu.Translate(Strings.aT()));
                }
                else
                {
                    // Passes CancellationToken.None because the refresh outlives any single
                    // caller's cancellation.
                    JsonElement response = await openSession(CancellationToken.None).ConfigureAwait(false);
                    if (ApplySession(response))
                    {
                        lock (sync)
                        {
                            failedAt = 0L;
                        }
                        return true;
                    }
                    // A response that ApplySession rejects is recorded with status 200 so it is
                    // told apart from transport errors.
                    loiApi = new LoiApi(Strings.Ls(), 200, NgonNgu.Translate(Strings.aU()));
                }
            }
            catch (LoiApi ex)
            {
                loiApi = ex;
            }
            catch (Exception)
            {
                loiApi = new LoiApi(Strings.LT(), 0, NgonNgu.Translate(Strings.aU()));
            }
            LastError = loiApi;
            // Rate limiting, version rejection, VPN and the other listed codes back off 300000 ms;
            // any other failure retries after 60000 ms.
            bool flag3 = loiApi.HttpStatus == 429 || loiApi.Code == Strings.aq() || loiApi.Code == Strings.aR() || loiApi.Code == Strings.an() || loiApi.Code == Strings.aQ() || loiApi.Code == Strings.ao() || loiApi.HttpStatus == 426;
            lock (sync)
            {
                failedAt = Clock();
                // 0 is reserved for "no failure", so a clock reading of 0 is stored as 1.
                if (failedAt == 0L)
                {
                    failedAt = 1L;
                }
                retryDelay = flag3 ? 300000 : 60000;
            }
            return false;
        }

        /// <summary>
        /// Default VpnCheck; its result becomes VpnDetected at every refresh.
        /// </summary>
        private Task<bool> CheckVpnAsync()
        {
            return HostReachability.IsRoutedThroughVpnAsync(Host);
        }

        /// <summary>
        /// Detaches the session before zeroing its key so new callers see no session rather than a
        /// zeroed key.
        /// </summary>
        internal void ClearSession()
        {
            SessionKey current = session;
            session = null;
            if (current != null)
            {
                CryptographicOperations.ZeroMemory(current.Key);
            }
        }
    }
}
