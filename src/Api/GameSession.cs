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
        /// HMAC-SHA256 keyed by key over data; a null data is hashed as empty input, so the result is
        /// always 32 bytes.
        /// </summary>
        internal static byte[] DeriveKey(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data ?? Array.Empty<byte>());
        }

        /// <summary>
        /// Signs the timestamp, upper-cased method and path-with-query joined by the Strings.bB
        /// separator, returned as lowercase hex. Upper-casing makes a lowercase method sign the
        /// same as its uppercase form.
        /// </summary>
        internal static string ComputeSignature(byte[] key, long timestamp, string method, string pathAndQuery)
        {
            string message = timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.bB() + (method ?? Strings.C()).ToUpperInvariant() + Strings.bB() + pathAndQuery;
            return ToHex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message)));
        }

        /// <summary>
        /// Prefixes the signature with its timestamp so the receiver can rebuild the signed text.
        /// </summary>
        internal static string BuildSignatureHeader(byte[] key, long timestamp, string method, string pathAndQuery)
        {
            return timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.e() + ComputeSignature(key, timestamp, method, pathAndQuery);
        }

        /// <summary>
        /// Convert.FromHexString throws FormatException on odd length or non-hex text, before any
        /// key is derived. Both the raw and derived keys are zeroed even when signing throws.
        /// </summary>
        internal static string SignWithHexKey(string hexKey, byte[] seed, long timestamp, string method, string pathAndQuery)
        {
            byte[] rawKey = Convert.FromHexString(hexKey);
            byte[] key = DeriveKey(rawKey, seed);
            try
            {
                return BuildSignatureHeader(key, timestamp, method, pathAndQuery);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(rawKey);
                CryptographicOperations.ZeroMemory(key);
            }
        }

        /// <summary>
        /// Joins five fields with the Strings.Bl separator. The two int flags become one of two
        /// fixed strings (any nonzero counts as set), and negative counts are clamped, so total = -5 is
        /// written as 0.
        /// </summary>
        internal static string FormatActivity(long timestamp, int flag, long total, int count, int vpn)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            return timestamp.ToString(invariantCulture) + Strings.Bl() + ((flag != 0) ? Strings.gi() : Strings.ej()) + Strings.Bl() + Math.Max(0L, total).ToString(invariantCulture) + Strings.Bl() + Math.Max(0, count).ToString(invariantCulture) + Strings.Bl() + ((vpn != 0) ? Strings.gi() : Strings.ej());
        }

        internal static string SignActivity(byte[] key, long timestamp, int flag, long total, int count, int vpn)
        {
            string activity = FormatActivity(timestamp, flag, total, count, vpn);
            // The HMAC covers the timestamp plus the formatted text, tying the activity header to
            // the same timestamp as the request signature.
            return activity + Strings.e() + ToHex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + Strings.bB() + activity)));
        }

        private static string ToHex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts only absolute HTTPS URIs whose host equals host ignoring case and whose path
        /// exactly matches an entry of UpdatePaths. The path comparison is case-sensitive and the
        /// query is ignored.
        /// </summary>
        internal static bool IsUpdateUri(Uri uri, string host)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(host) || !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return Array.IndexOf(UpdatePaths, uri.AbsolutePath) >= 0;
        }

        /// <summary>
        /// Splits the raw query without URL-decoding. Any value other than Strings.gj under the
        /// Strings.gJ key makes the request Strict, and that wins over everything else. Otherwise
        /// either exemption marker gives None, and a query with neither gives Normal. Example: that
        /// key present twice, once with Strings.gj and once with another value, is Strict.
        /// </summary>
        internal static RateClass Classify(Uri uri)
        {
            bool strict = false;
            bool exemptValue = false;
            bool exemptKey = false;
            string[] pairs = (uri?.Query ?? Strings.C()).TrimStart('?').Split('&', StringSplitOptions.None);
            foreach (string pair in pairs)
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                // A parameter without '=' is treated as a key with the Strings.C value.
                int equals = pair.IndexOf('=');
                string key = ((equals >= 0) ? pair.Substring(0, equals) : pair);
                string value = ((equals >= 0) ? pair.Substring(equals + 1) : Strings.C());
                if (key == Strings.gJ())
                {
                    if (value == Strings.gj())
                    {
                        exemptValue = true;
                    }
                    else
                    {
                        strict = true;
                    }
                }
                else if (key == Strings.Cg() || key == Strings.gK())
                {
                    exemptKey = true;
                }
            }
            if (!strict)
            {
                if (!exemptValue && !exemptKey)
                {
                    return RateClass.Normal;
                }
                return RateClass.None;
            }
            return RateClass.Strict;
        }

        internal static bool IsEmptyOrNone(string value)
        {
            // Trims and lower-cases before comparing, so the two marker values match in any case
            // and with surrounding spaces.
            string normalized = (value ?? Strings.C()).Trim().ToLowerInvariant();
            return normalized.Length == 0 || normalized == Strings.gk() || normalized == Strings.gL();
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
        internal bool IsAllowedOrigin(Uri uri)
        {
            string origin = AllowedOrigin;
            return origin == null || (uri != null && string.Equals(uri.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase));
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
        internal GameSession(string buildId, string host, Func<CancellationToken, Task<JsonElement>> openSession)
        {
            BuildId = buildId ?? Strings.C();
            Host = host;
            this.openSession = openSession;
            VpnCheck = CheckVpnAsync;
        }

        internal bool HasSession => session != null;

        /// <summary>
        /// Refresh point is 300 seconds before expiry, clamped to 30–1500. Examples: 1800 gives
        /// 1500, 600 gives 300, 120 gives 30.
        /// </summary>
        internal static long RefreshAfterSeconds(int lifetimeSeconds)
        {
            return Math.Max(MinRefreshAfterSeconds, Math.Min(MaxRefreshAfterSeconds, lifetimeSeconds - 300));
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
        /// Reuse needs no blocking error or invalidation, at least minSeconds left, the same host
        /// ignoring case, and a matching certificate fingerprint. When matchChannel is set, the trimmed
        /// channels must also match ignoring case.
        /// </summary>
        internal bool CanReuse(string host, ChungChiGhim certificate, long minSeconds = 120L, string channel = null, bool matchChannel = false)
        {
            LoiApi loiApi = LastError;
            // Blocking errors are 401, 426 and 429 responses plus the listed codes; the same codes
            // trigger the long backoff in RefreshCoreAsync.
            bool blocked = Invalidated || (loiApi != null && (loiApi.Code == Strings.gn() || loiApi.HttpStatus == 401 || loiApi.HttpStatus == 426 || loiApi.HttpStatus == 429 || loiApi.Code == Strings.aq() || loiApi.Code == Strings.aR() || loiApi.Code == Strings.an() || loiApi.Code == Strings.aQ()));
            if (matchChannel && !string.Equals((channel ?? Strings.C()).Trim(), (Channel ?? Strings.C()).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!blocked && RemainingSeconds() >= minSeconds && string.Equals(host, Host, StringComparison.OrdinalIgnoreCase))
            {
                return PackageVerifier.FingerprintsEqual(certificate, Certificate);
            }
            return false;
        }

        /// <summary>
        /// Returns false without touching the current session when any required field is invalid,
        /// so a bad response leaves the old key in place.
        /// </summary>
        internal bool ApplySession(JsonElement response)
        {
            if (response.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            string token = QuaTang.GetStringProperty(response, Strings.gO());
            string hex = QuaTang.GetStringProperty(response, Strings.go());
            // The key must be exactly 64 hex characters, giving a 32-byte value.
            if (!IsValidToken(token) || hex == null || hex.Length != 64)
            {
                return false;
            }
            byte[] serverKey;
            try
            {
                serverKey = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return false;
            }
            int lifetime = DefaultLifetimeSeconds;
            if (response.TryGetProperty(Strings.gP(), out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result))
            {
                // A supplied lifetime is clamped to 120–86400 seconds; e.g. 30 becomes 120.
                lifetime = Math.Max(120, Math.Min(86400, result));
            }
            long clockOffset = 0L;
            if (response.TryGetProperty(Strings.gp(), out value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result2) && result2 > 0)
            {
                // Only a positive server timestamp sets the offset; otherwise signatures use local
                // time unchanged.
                clockOffset = result2 - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            // The stored key is the server key mixed with the embedded seed, and the raw server
            // bytes are zeroed straight away.
            byte[] key = DeriveKey(serverKey, KeySeed);
            CryptographicOperations.ZeroMemory(serverKey);
            SessionKey current = new SessionKey();
            current.Token = token;
            current.Key = key;
            current.ClockOffset = clockOffset;
            current.ObtainedAt = Clock();
            current.LifetimeSeconds = lifetime;
            // Publishing the finished object in one assignment means signers never see a
            // half-filled session.
            session = current;
            string updateUrl = QuaTang.GetStringProperty(response, Strings.gQ());
            if (!string.IsNullOrWhiteSpace(updateUrl))
            {
                UpdateUrl = updateUrl.Trim();
            }
            // Clearing LastError lets CanReuse accept the session again after an earlier failure.
            LastError = null;
            return true;
        }

        /// <summary>
        /// Accepts 1 to 4096 printable ASCII characters, '!' to '~', so a token cannot carry spaces
        /// or control characters into a header.
        /// </summary>
        private static bool IsValidToken(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length > 4096)
            {
                return false;
            }
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if (c < '!' || c > '~')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The server-supplied UpdateUrl is used only if it parses as absolute and passes
        /// IsUpdateUri for host; otherwise the caller's defaultUrl is returned.
        /// </summary>
        internal string ResolveUpdateUrl(string defaultUrl, string host)
        {
            if (!string.IsNullOrWhiteSpace(UpdateUrl) && Uri.TryCreate(UpdateUrl, UriKind.Absolute, out var result) && IsUpdateUri(result, host))
            {
                return result.AbsoluteUri;
            }
            return defaultUrl;
        }

        /// <summary>
        /// None, including any value not listed, completes at once without waiting.
        /// </summary>
        internal Task ThrottleAsync(Uri uri, CancellationToken cancellationToken)
        {
            switch (Classify(uri))
            {
                case RateClass.Strict:
                    return strictLimiter.WaitTurnAsync(cancellationToken);
                case RateClass.Normal:
                    return normalLimiter.WaitTurnAsync(cancellationToken);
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
            bool longBackoff = loiApi.HttpStatus == 429 || loiApi.Code == Strings.aq() || loiApi.Code == Strings.aR() || loiApi.Code == Strings.an() || loiApi.Code == Strings.aQ() || loiApi.Code == Strings.ao() || loiApi.HttpStatus == 426;
            lock (sync)
            {
                failedAt = Clock();
                // 0 is reserved for "no failure", so a clock reading of 0 is stored as 1.
                if (failedAt == 0L)
                {
                    failedAt = 1L;
                }
                retryDelay = longBackoff ? LongRetryDelayMs : RetryDelayMs;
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
