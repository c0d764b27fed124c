/*
 * Verifies signed release documents and keeps verification state per HttpClient. A caller
 * registers a client with DangKy, may seed the last accepted serial with GanMoc, and then calls
 * Doc. Doc downloads the signed document, checks it through Kiem and ValidateSignature, and
 * rejects older serials or versions. It then records the new state and rewrites mirror hosts to
 * the host in use. DocBoCai runs Doc again, downloads the bundle and accepts it only when its
 * SHA-256 equals the signed hash, and Ky signs a payload with the same RSA PKCS#1 SHA-256 scheme
 * the readers verify.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolleRia;

public static class ChuKyPhatHanh
{
    /// <summary>
    /// Keyed weakly by HttpClient, so each client's state lives exactly as long as the client and
    /// never needs removing; every public reader looks its client up here and throws when DangKy
    /// was not called first.
    /// </summary>
    private static readonly ConditionalWeakTable<HttpClient, ClientSignState> ClientStates = new();

    /// <summary>
    /// Collects the signed addresses: a required primary entry plus an optional array of extras,
    /// returned without duplicates by ordinal comparison.
    /// </summary>
    private static string[] ReadSignedUrls(JsonElement payload)
    {
        List<string> urls = [payload.GetProperty(Localization.Strings.eT()).GetString()!];
        if (payload.TryGetProperty(Localization.Strings.et(), out var extra) && extra.ValueKind == JsonValueKind.Array)
        {
            // An extra entry is kept only if it is an absolute https URI with no user info, query
            // or fragment, and it is reduced to scheme, authority and path so that later ordinal
            // comparisons match.
            foreach (var item in extra.EnumerateArray()) if (item.ValueKind == JsonValueKind.String && Uri.TryCreate(item.GetString(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0) urls.Add(uri.GetLeftPart(UriPartial.Path));
        }
        // The null filter only affects the primary entry, because GetString returns null for a
        // JSON null.
        return [.. urls.Where(x => x != null).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Registering the same client twice throws, because ConditionalWeakTable.Add rejects an
    /// existing key; the key falls back to a built-in value when khoa is null.
    /// </summary>
    public static void DangKy(HttpClient http, ChungChiGhim ca, string? khoa = null)
    {
        ClientStates.Add(http, new ClientSignState
        {
            Key = khoa ?? Localization.Strings.es(),
            Fingerprints = ca.Fingerprints
        });
    }

    /// <summary>
    /// Raises the stored serial but never lowers it: with LastSerial 9, moc 5 leaves 9 and moc 12
    /// gives 12. The callback later receives each newer accepted serial.
    /// </summary>
    public static void GanMoc(HttpClient http, long moc, Action<long> luu)
    {
        var state = ClientStates.GetValue(http, _ => throw new InvalidOperationException(NgonNgu.Translate(Localization.Strings.LJ())))!;
        state.LastSerial = Math.Max(state.LastSerial, moc);
        state.OnUpdate = luu;
    }

    /// <summary>
    /// Replaces only the host, keeping the scheme, port, path and query, and only for an absolute
    /// https URI whose host is in hostKhac. Any other input, including null or blank, is returned
    /// unchanged.
    /// </summary>
    public static string DoiHost(string? url, ICollection<string> hostKhac, Uri? dangDung)
    {
        if (string.IsNullOrWhiteSpace(url) || hostKhac == null || hostKhac.Count == 0 || dangDung == null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !hostKhac.Contains(uri.Host)) return url!;
        return new UriBuilder(uri) { Host = dangDung.Host }.Uri.AbsoluteUri;
    }

    private static void RewriteFileHosts(IEnumerable<MucTai>? files, ICollection<string> hosts, Uri current)
    {
        if (files == null) return;
        // Null entries are skipped and each file's URL is rewritten in place, so the caller's
        // objects change.
        foreach (var file in files) if (file != null) file.Tai = DoiHost(file.Tai, hosts, current);
    }

    /// <summary>
    /// Applies DoiHost to every URL the manifest carries: top-level links, the LienKet group, the
    /// file lists, each language pack, and both launcher component file lists. An empty host set
    /// means nothing is rewritten.
    /// </summary>
    internal static void RewriteAllHosts(ReleaseManifest manifest, ICollection<string> hosts, Uri current)
    {
        if (manifest == null || hosts == null || hosts.Count == 0) return;
        manifest.TrangThai = DoiHost(manifest.TrangThai, hosts, current);
        manifest.LichSu = DoiHost(manifest.LichSu, hosts, current);
        manifest.BoCai = DoiHost(manifest.BoCai, hosts, current);
        manifest.SuKien = DoiHost(manifest.SuKien, hosts, current);
        if (manifest.LienKet != null)
        {
            manifest.LienKet.DangKy = DoiHost(manifest.LienKet.DangKy, hosts, current);
            manifest.LienKet.ThongBao = DoiHost(manifest.LienKet.ThongBao, hosts, current);
            manifest.LienKet.ApiQua = DoiHost(manifest.LienKet.ApiQua, hosts, current);
            manifest.LienKet.HuongDan = DoiHost(manifest.LienKet.HuongDan, hosts, current);
            manifest.LienKet.GhiChuBan = DoiHost(manifest.LienKet.GhiChuBan, hosts, current);
        }
        RewriteFileHosts(manifest.Tep, hosts, current);
        RewriteFileHosts(manifest.TepNen, hosts, current);
        if (manifest.GoiNgonNgu != null) foreach (var pack in manifest.GoiNgonNgu.Values) RewriteFileHosts(pack?.Tep, hosts, current);
        RewriteFileHosts(manifest.Launcher?.DongCo?.Tep, hosts, current);
        RewriteFileHosts(manifest.Launcher?.GiaoDien?.Tep, hosts, current);
    }

    public static bool CaKhop(IEnumerable<string> daKy, IEnumerable<string> cuaGoi)
    {
        // Both sides are trimmed and lowercased, so hex case and spacing do not matter; signed
        // entries that are not 64 characters long are dropped.
        var signed = (daKy ?? []).Select(x => (x ?? Localization.Strings.C()).Trim().ToLowerInvariant()).Where(x => x.Length == 64);
        var known = new HashSet<string>(signed, StringComparer.Ordinal);
        // Returns true when at least one supplied fingerprint appears among the signed ones, and
        // always false when no signed entry survived filtering.
        return known.Count > 0 && (cuaGoi ?? []).Select(x => (x ?? Localization.Strings.C()).Trim().ToLowerInvariant()).Any(known.Contains);
    }

    /// <summary>
    /// Non-throwing variant that checks only the size cap, the RSA signature, the marker field and
    /// that both lists are non-empty. Listed parse and crypto exceptions become false, and both out
    /// arrays stay empty on failure.
    /// </summary>
    internal static bool VerifySignedManifest(byte[]? data, string key, out string[] fingerprints, out string[] urls)
    {
        fingerprints = [];
        urls = [];
        try
        {
            // 16 << 20 is 16 MiB, the same cap the other readers use.
            if (data == null || data.Length > 16 << 20) return false;
            using JsonDocument outer = JsonDocument.Parse(data);
            var root = outer.RootElement;
            var payloadText = root.GetProperty(Localization.Strings.eU()).GetString()!;
            var signatureText = root.GetProperty(Localization.Strings.eu()).GetString()!;
            var payload = Convert.FromBase64String(payloadText);
            var signature = Convert.FromBase64String(signatureText);
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem((key ?? Localization.Strings.es()).AsSpan());
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            }
            using var inner = JsonDocument.Parse(payload);
            var body = inner.RootElement;
            if (body.GetProperty(Localization.Strings.eV()).GetString() != Localization.Strings.ev()) return false;
            fingerprints = [.. body.GetProperty(Localization.Strings.eW()).EnumerateArray().Select(x => (x.GetString() ?? Localization.Strings.C()).Trim().ToLowerInvariant()).Where(x => x.Length == 64)];
            urls = ReadSignedUrls(body);
            return fingerprints.Length != 0 && urls.Length != 0;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    public static DaKy Kiem(byte[] goi, Uri nguon, string[]? ca = null, string? khoa = null)
        => ValidateSignature(goi, nguon, ca, khoa, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>
    /// Checks run in a fixed order: size, outer parse, decoded sizes, RSA signature, then the
    /// payload fields. Nothing inside the payload is read before the signature holds. Each failure
    /// throws InvalidDataException, and now is passed in so the time rule can be tested.
    /// </summary>
    internal static DaKy ValidateSignature(byte[] data, Uri source, string[]? fingerprints, string? key, long now)
    {
        if (data == null || data.Length > 16 << 20) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.ew()));
        using var outer = JsonDocument.Parse(data);
        var root = outer.RootElement;
        var payloadText = root.GetProperty(Localization.Strings.eU()).GetString()!;
        var signatureText = root.GetProperty(Localization.Strings.eu()).GetString()!;
        var payload = Convert.FromBase64String(payloadText);
        var signature = Convert.FromBase64String(signatureText);
        // Caps the decoded payload at 16 MiB and the signature at 1024 bytes before any RSA work
        // is done.
        if (payload.Length > 16 << 20 || signature.Length > 1024) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.eX()));

        using (RSA rsa = RSA.Create())
        {
            rsa.ImportFromPem((key ?? Localization.Strings.es()).AsSpan());
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.ex()));
        }

        using var inner = JsonDocument.Parse(payload);
        var body = inner.RootElement;
        var created = body.GetProperty(Localization.Strings.eY()).GetInt64();
        var expires = body.GetProperty(Localization.Strings.ey()).GetInt64();
        var serial = body.GetProperty(Localization.Strings.eZ()).GetInt64();
        // The marker must match, the serial must be at least 1, and the lifetime must be positive
        // and at most 7776000 seconds (90 days). For example, created 1000 and expires 7777000
        // passes, while expires 7777001 fails.
        if (body.GetProperty(Localization.Strings.eV()).GetString() != Localization.Strings.ev() || serial < 1 || expires <= created || expires - created > 7776000) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.ez()));
        var urls = ReadSignedUrls(body);
        // The URI the data came from, cut to its path, must equal one of the signed addresses
        // exactly; a null source always fails.
        if (source == null || !urls.Contains(source.GetLeftPart(UriPartial.Path), StringComparer.Ordinal)) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.FA()));
        // A null fingerprints argument skips the pin check entirely.
        if (fingerprints != null && !CaKhop(body.GetProperty(Localization.Strings.eW()).EnumerateArray().Select(x => x.GetString()!), fingerprints)) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Fa()));
        // Allows a creation time up to 300 seconds ahead of now to absorb clock skew: with now
        // 1000, created 1300 passes and 1301 fails. The document is expired once expires is at or
        // before now.
        if (created > now + 300 || expires <= now)
        {
            // The window exception is kept as the inner exception so that Doc can find it and
            // attach the server's time.
            var outOfWindow = new SignatureWindowException(created, expires, now);
            throw new InvalidDataException(outOfWindow.Message, outOfWindow);
        }
        var bundleSha = body.GetProperty(Localization.Strings.FB()).GetString();
        // The bundle hash must be exactly 64 hex digits; it is lowercased before being returned.
        if (bundleSha == null || bundleSha.Length != 64 || bundleSha.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Fb()));
        return new DaKy
        {
            NoiDung = body.GetProperty(Localization.Strings.FC()).Clone(),
            So = serial,
            HetHan = expires,
            BoCaiSha = bundleSha.ToLowerInvariant(),
            DiaChi = urls
        };
    }

    public sealed class DaKy
    {
        public JsonElement NoiDung;
        public long So, HetHan;
        public string BoCaiSha = null!;
        public string[] DiaChi = [];
    }

    /// <summary>
    /// Sets the creation time to now and writes d2 only when at least one other address remains
    /// after dropping blanks, duplicates and the primary address. The outer object holds the
    /// payload and its signature, both in base64.
    /// </summary>
    public static byte[] Ky(RSA rsa, JsonElement manifest, Uri diaChi, string[] ca, string boCaiSha, long so, DateTimeOffset hetHan, string[]? diaChiKhac = null)
    {
        var address = diaChi.GetLeftPart(UriPartial.Path);
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expires = hetHan.ToUnixTimeSeconds();
        string[] others = [.. (diaChiKhac ?? []).Where(x => !string.IsNullOrWhiteSpace(x) && x != address).Distinct(StringComparer.Ordinal)];
        byte[] payload = others.Length == 0
            ? JsonSerializer.SerializeToUtf8Bytes(new { v = Localization.Strings.ev(), d = address, n = so, c = created, e = expires, ca, bs = boCaiSha, manifest })
            : JsonSerializer.SerializeToUtf8Bytes(new { v = Localization.Strings.ev(), d = address, d2 = others, n = so, c = created, e = expires, ca, bs = boCaiSha, manifest });
        return JsonSerializer.SerializeToUtf8Bytes(new { p = Convert.ToBase64String(payload), s = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    #region ===== Đọc bản =====
    /// <summary>
    /// Mutable per-client state; Doc writes it only while holding Gate, and only after every check
    /// has passed.
    /// </summary>
    private sealed class ClientSignState {
        public string Key;
        public string[] Fingerprints;
        public long LastSerial;
        public string? LastDigest;
        public Action<long>? OnUpdate;
        public Uri? BaseUri;
        public ReleaseManifest? CurrentManifest;
        public HashSet<string>? AllowedHosts;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    public static async Task<ReleaseManifest> Doc(HttpClient http, Uri u, CancellationToken ct)
    {
        var state = ClientStates.GetValue(http, _ => throw new InvalidOperationException(NgonNgu.Translate(Localization.Strings.Lj())))!;
        // Serialises reads on one client so that the serial, digest and manifest are always
        // updated together.
        await state.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var signedUri = new Uri(u.GetLeftPart(UriPartial.Path) + Localization.Strings.Lk());
            var (signed, serverTime) = await TaiCoGioiHan.TaiKemGio(http, signedUri, 16 << 20, ct).ConfigureAwait(false);
            DaKy verified;
            try
            {
                verified = Kiem(signed, u, state.Fingerprints, state.Key);
            }
            catch (InvalidDataException ex) when (SignatureWindowException.Find(ex) is SignatureWindowException timeError)
            {
                timeError.ServerTime = serverTime;
                throw;
            }
            var digest = Convert.ToHexString(SHA256.HashData(signed));
            // A lower serial is rejected. An equal serial is accepted only if the bytes hash the
            // same as before: with LastSerial 7, an identical refetch passes, while a different
            // document also numbered 7 fails.
            if (verified.So < state.LastSerial || verified.So == state.LastSerial && state.LastDigest != null && state.LastDigest != digest) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.LL()));
            var manifest = JsonSerializer.Deserialize<ReleaseManifest>(verified.NoiDung, KenhVa.JsonOptions) ?? throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Ll()));
            // Rejects a manifest whose main, DongCo or GiaoDien version is lower than the one last
            // accepted; a missing component counts as 0.
            if (state.CurrentManifest != null && (manifest.PhienBan < state.CurrentManifest.PhienBan || (manifest.Launcher?.DongCo?.PhienBan ?? 0) < (state.CurrentManifest.Launcher?.DongCo?.PhienBan ?? 0) || (manifest.Launcher?.GiaoDien?.PhienBan ?? 0) < (state.CurrentManifest.Launcher?.GiaoDien?.PhienBan ?? 0))) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.LM()));
            // The callback fires only for a strictly newer serial, before the state is updated.
            if (verified.So > state.LastSerial) state.OnUpdate?.Invoke(verified.So);
            // The allowed set holds the hosts of the signed addresses except the one in use. For
            // example, if addresses a and b are signed and u is on b, the set is {a}, and URLs on
            // a are rewritten to b.
            state.AllowedHosts = new HashSet<string>(verified.DiaChi.Select(x => Uri.TryCreate(x, UriKind.Absolute, out var parsed) ? parsed.Host : null).Where(x => x != null && !string.Equals(x, u.Host, StringComparison.OrdinalIgnoreCase))!, StringComparer.OrdinalIgnoreCase);
            RewriteAllHosts(manifest, state.AllowedHosts, u);
            state.LastSerial = verified.So;
            state.LastDigest = digest;
            state.BaseUri = u;
            state.CurrentManifest = manifest;
            manifest.SoKy = verified.So;
            manifest.BoCaiSha = verified.BoCaiSha;
            manifest.BangChung = signed;
            if (manifest.Launcher?.DongCo != null) manifest.Launcher.DongCo.BangChung = signed;
            if (manifest.Launcher?.GiaoDien != null) manifest.Launcher.GiaoDien.BangChung = signed;
            return manifest;
        }
        finally
        {
            state.Gate.Release();
        }
    }

    public static async Task<DayDu> DocBoCai(HttpClient http, Uri u, CancellationToken ct)
    {
        var state = ClientStates.GetValue(http, _ => throw new InvalidOperationException(NgonNgu.Translate(Localization.Strings.LK())))!;
        // Goes through Doc, which takes the gate and verifies again, falling back to a URI
        // relative to u before any base is known.
        var manifest = await Doc(http, state.BaseUri ?? new Uri(u, Localization.Strings.Lm()), ct).ConfigureAwait(false);
        var bundleUri = KenhVa.Noi(state.BaseUri, string.IsNullOrWhiteSpace(manifest.BoCai) ? Localization.Strings.jK() : manifest.BoCai);
        if (bundleUri == null) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.LN()));
        var bundle = await TaiCoGioiHan.Tai(http, bundleUri, 16 << 20, ct).ConfigureAwait(false);
        // ToHexString returns uppercase and the stored hash is lowercase, so the comparison
        // ignores case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bundle)), manifest.BoCaiSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.Ln()));
        var full = JsonSerializer.Deserialize<DayDu>(bundle, KenhVa.JsonOptions) ?? throw new InvalidDataException(NgonNgu.Translate(Localization.Strings.LO()));
        // Reuses the host set and base recorded by the Doc call above.
        RewriteFileHosts(full.Tep, state.AllowedHosts!, state.BaseUri!);
        return full;
    }
    #endregion
}
