/*
 * Small network helpers that GameSession, AuthSession and the main window call: a sliding-window
 * rate limiter, the activity source for the signed activity header, the settings header map, the
 * VPN check, pin comparison and the network-available check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SolleRia;

namespace Api
{
    /// <summary>At most <c>count</c> turns in any <c>windowMs</c>; a late caller waits for the oldest turn to age out.</summary>
    internal sealed class RateLimiter(int count, long windowMs, Func<long> clock)
    {
        private readonly Queue<long> turns = new();
        private readonly Func<long> now = clock ?? (() => Environment.TickCount64);

        internal async Task WaitTurnAsync(CancellationToken ct)
        {
            while (true)
            {
                long wait;
                lock (turns)
                {
                    long t = now();
                    while (turns.Count > 0 && t - turns.Peek() >= windowMs) turns.Dequeue();
                    if (turns.Count < count) { turns.Enqueue(t); return; }
                    wait = turns.Peek() + windowMs - t;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(wait), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Activity source for the signed activity header; without one the empty reading Empty() is signed.</summary>
    internal class ActivitySource
    {
        internal struct Reading { internal int Flag; internal long Total; internal int Count; }
        internal virtual Reading Read() => Empty();
        internal static Reading Empty() => default;
    }

    /// <summary>Header values that go with the ticket header; none are configured, so the map is empty.</summary>
    internal static class SettingsProvider
    {
        internal static Task<Dictionary<string, string>> GetHeadersAsync() => Task.FromResult(new Dictionary<string, string>());
    }

    internal static class HostReachability
    {
        /// <summary>True when the route to <paramref name="host"/> leaves through a PPP or tunnel interface (a VPN). A UDP connect only picks the route; nothing is sent.</summary>
        internal static async Task<bool> IsRoutedThroughVpnAsync(string host)
        {
            try
            {
                var ip = (await Dns.GetHostAddressesAsync(host).ConfigureAwait(false))[0];
                using var s = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                s.Connect(ip, 443);
                var local = ((IPEndPoint)s.LocalEndPoint).Address;
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                    && n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
            }
            catch (Exception) { return false; }
        }
    }

    internal static class PackageVerifier
    {
        /// <summary>Both pins present and holding the same certificates.</summary>
        internal static bool FingerprintsEqual(ChungChiGhim a, ChungChiGhim b)
            => a != null && b != null && new HashSet<string>(a.Fingerprints).SetEquals(b.Fingerprints);

        /// <summary>
        /// The server's pin from the first package that has one: the running skin, then (unless
        /// checking the carried package is off) the package carried with the exe.
        /// </summary>
        internal static ChungChiGhim SelectCertificate(ReleaseManifest build, Uri api, GoiGiaoDien[] goi, ServerEntry may, bool disabled, object a, object b)
            => goi.Take(disabled ? 1 : goi.Length).Where(g => g != null).Select(g => g.GhimCua(may, out _)).FirstOrDefault(c => c != null);

        /// <summary>The skin package carried at the end of the exe; null when there is none or it is broken.</summary>
        internal static GoiGiaoDien LoadBundle(string exe) { try { return GoiGiaoDien.GoiCuaExe(exe); } catch (Exception) { return null; } }

        /// <summary>Checking the carried package is off only when no exe carries one to compare.</summary>
        internal static bool Disabled() => false;
    }

    internal static class NetworkChecker
    {
        /// <summary>Some network connection is up.</summary>
        internal static bool IsAvailable() => NetworkInterface.GetIsNetworkAvailable();

        private static volatile bool coMang = true;

        /// <summary>Starts following the network state for the embedded browser windows.</summary>
        internal static void Start() { coMang = IsAvailable(); NetworkChange.NetworkAvailabilityChanged += (s, e) => coMang = e.IsAvailable; }

        internal static bool IsReady() => coMang;

        /// <summary>Waits up to 5 s for the browser process to be up; ready when it is and the network is.</summary>
        internal static async Task<bool> WaitForBrowserAsync(uint id)
        {
            for (int i = 0; i < 50; i++)
            {
                try { if (!Process.GetProcessById((int)id).HasExited) return IsReady(); } catch (ArgumentException) { }
                await Task.Delay(100).ConfigureAwait(false);
            }
            return false;
        }
    }
}
