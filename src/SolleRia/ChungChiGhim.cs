/*
 * Keeps a fixed set of trusted certificates and accepts a TLS server only when its chain builds to
 * one of them. Certificates come from PEM text or a single DER blob through Doc. DocDeXem uses the
 * same parsing but only lists each certificate's name, SHA-256 fingerprint and CA flag. KiemTra
 * has the shape of a certificate validation callback: it rejects a missing certificate or a name
 * mismatch, then passes the presented chain to XauChuoi as intermediates. Fingerprints are
 * lowercase hex SHA-256 of the raw certificate bytes, the same form the two filters match against,
 * so a filtered set always holds a subset of the original certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolleRia
{
    /// <summary>
    /// Ghim chứng chỉ TLS của máy chủ (certificate pinning). Lưu các chứng chỉ được tin cậy; chấp nhận kết nối
    /// khi chuỗi xác thực của máy chủ kết thúc ở đúng một chứng chỉ đã ghim và tên máy chủ khớp.
    /// </summary>
    public sealed class ChungChiGhim
    {
        /// <summary>
        /// Never empty, because the constructor throws otherwise; the factories and filters return
        /// null instead of building an empty set.
        /// </summary>
        private readonly X509Certificate2[] chungChi;

        /// <summary>Tạo bộ ghim từ danh sách chứng chỉ được tin cậy (có thể gồm cả CA gốc và máy chủ).</summary>
        public ChungChiGhim(IEnumerable<X509Certificate2> ca)
        {
            // Null input counts as empty and null entries are dropped, so a list holding only
            // nulls also throws below.
            chungChi = (ca ?? Enumerable.Empty<X509Certificate2>()).Where(b => b != null).ToArray();
            if (chungChi.Length == 0) throw new ArgumentException(NgonNgu.Translate(Localization.Strings.Fc()));
        }

        /// <summary>Danh sách vân tay SHA-256 (chữ thường, hex) của các chứng chỉ đã ghim.</summary>
        public string[] Fingerprints => chungChi.Select(b => Convert.ToHexString(SHA256.HashData(b.RawData)).ToLowerInvariant()).ToArray();

        /// <summary>Số chứng chỉ đã ghim.</summary>
        public int Count => chungChi.Length;

        /// <summary>Giữ lại các chứng chỉ có vân tay nằm trong tập cho trước (không phân biệt hoa thường); không còn chứng chỉ nào thì trả null.</summary>
        internal ChungChiGhim FilterByFingerprints(IEnumerable<string> vanTay)
        {
            // Null entries become Localization.Strings.C() before trimming, and the set is
            // lowercased and ordinal, so " AB12 " and "ab12" both match the fingerprint "ab12".
            var tap = new HashSet<string>((vanTay ?? Enumerable.Empty<string>()).Select(t => (t ?? Localization.Strings.C()).Trim().ToLowerInvariant()), StringComparer.Ordinal);
            return FilterByPredicate(tap.Contains);
        }

        /// <summary>Giữ lại các chứng chỉ có vân tay thỏa điều kiện; không còn chứng chỉ nào thì trả null.</summary>
        internal ChungChiGhim FilterByPredicate(Func<string, bool> dieuKien)
        {
            // Hashes the same way as Fingerprints, so the predicate always receives lowercase hex.
            string VanTayHex(X509Certificate2 c) => Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant();
            var giu = chungChi.Where(d => dieuKien(VanTayHex(d))).ToArray();
            // Builds a new instance over the same certificate objects and leaves this one
            // unchanged.
            return giu.Length > 0 ? new ChungChiGhim(giu) : null;
        }

        /// <summary>Đọc tập ghim từ tệp/byte PEM (nhiều CERTIFICATE) hoặc DER. Null nếu không hợp lệ hoặc rỗng.</summary>
        public static ChungChiGhim Doc(byte[] du)
        {
            if (du == null || du.Length == 0) return null;
            var ds = new List<X509Certificate2>();
            // ASCII decoding only serves the marker test; the DER branch loads the original bytes,
            // not this string.
            string chu = System.Text.Encoding.ASCII.GetString(du);
            try
            {
                if (chu.Contains(Localization.Strings.FD()))
                {
                    var tap = new X509Certificate2Collection();
                    // Every certificate block in the text is imported, so a bundle of root and
                    // server certificates yields several pins.
                    tap.ImportFromPem(chu.AsSpan());
                    ds.AddRange(tap.Cast<X509Certificate2>());
                }
                else ds.Add(new X509Certificate2(du));
            }
            catch (CryptographicException) { return null; }
            // A parse error gives null rather than an exception, and so does input with no
            // certificates, so the constructor's exception is never reached from here.
            return ds.Count > 0 ? new ChungChiGhim(ds) : null;
        }

        /// <summary>
        /// Kiểm tra chứng chỉ máy chủ trong callback xác thực TLS: từ chối khi thiếu chứng chỉ hoặc tên không
        /// khớp, rồi dựng lại chuỗi với các chứng chỉ đã ghim.
        /// </summary>
        public bool KiemTra(object nguoiGui, X509Certificate cc, X509Chain chuoi, SslPolicyErrors loi)
        {
            // Only a missing certificate and a name mismatch end the check here; chain errors
            // reported by the platform are not consulted, because the chain is rebuilt against the
            // pins.
            if (cc == null || (loi & SslPolicyErrors.RemoteCertificateNotAvailable) != 0) return false;
            if ((loi & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false; // tên không khớp: từ chối
            var danhSach = new List<X509Certificate2>();
            // The platform's chain elements, including the server certificate itself, become extra
            // store entries for the rebuild.
            if (chuoi != null) foreach (X509ChainElement phanTu in chuoi.ChainElements) danhSach.Add(phanTu.Certificate);
            // A plain X509Certificate is wrapped in a new X509Certificate2 so it can be passed to
            // the chain builder.
            return XauChuoi(cc as X509Certificate2 ?? new X509Certificate2(cc), danhSach);
        }

        /// <summary>Dựng chuỗi từ chứng chỉ máy chủ qua các chứng chỉ trung gian; chỉ chấp nhận khi gốc của chuỗi là một chứng chỉ đã ghim.</summary>
        public bool XauChuoi(X509Certificate2 may, IEnumerable<X509Certificate2> trungGian)
        {
            using (var chuoi = new X509Chain())
            {
                // The pins join the extra store and an unknown root is allowed (net48 has no custom
                // root trust); the anchor check below still accepts only a pinned certificate.
                chuoi.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                foreach (X509Certificate2 ca in chungChi) chuoi.ChainPolicy.ExtraStore.Add(ca);
                // Tắt CRL/OCSP: chỉ dựa vào ghim.
                chuoi.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Certificates in the extra store only help path building and are never treated as
                // roots.
                if (trungGian != null) foreach (X509Certificate2 c in trungGian) chuoi.ChainPolicy.ExtraStore.Add(c);
                if (!chuoi.Build(may)) return false;
                // The last element is the chain's anchor; comparing raw bytes rejects a different
                // certificate that merely carries a pinned certificate's name.
                X509Certificate2 goc = chuoi.ChainElements[chuoi.ChainElements.Count - 1].Certificate;
                return chungChi.Any(ca => goc.RawData.AsSpan().SequenceEqual(ca.RawData));
            }
        }

        /// <summary>Kiểm tra tên máy chủ khớp với chứng chỉ (SAN, cho phép wildcard và CN).</summary>
        public static bool DungTen(X509Certificate2 may, string host)
        {
            // A null host gives no match; an ArgumentException from reading the name is reported
            // as no match.
            try { string ten = may.GetNameInfo(X509NameType.DnsName, false); int cham = host?.IndexOf('.') ?? -1; return host != null && (string.Equals(ten, host, StringComparison.OrdinalIgnoreCase) || ten != null && ten.StartsWith("*.") && cham > 0 && string.Equals(ten.Substring(1), host.Substring(cham), StringComparison.OrdinalIgnoreCase)); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Đọc các chứng chỉ + vân tay từ byte, KHÔNG tạo bộ ghim. Null nếu hỏng hoặc rỗng.</summary>
        public static List<(string TenChuThe, string VanTay, bool LaGanh)> DocDeXem(byte[] du)
        {
            if (du == null || du.Length == 0) return null;
            var ca = new List<X509Certificate2>();
            try
            {
                // Detects PEM the same way as Doc, so both methods accept the same inputs.
                string chu = System.Text.Encoding.ASCII.GetString(du);
                if (chu.Contains(Localization.Strings.FD()))
                {
                    var tap = new X509Certificate2Collection();
                    tap.ImportFromPem(chu.AsSpan());
                    ca.AddRange(tap.Cast<X509Certificate2>());
                }
                else ca.Add(new X509Certificate2(du));
            }
            catch (CryptographicException) { return null; }
            // Each tuple holds the simple subject name, the fingerprint in the same form as
            // Fingerprints, and whether a basic constraints extension marks the certificate as a
            // CA; a certificate without that extension counts as not a CA.
            return ca.Count > 0 ? ca.Select(c => (
                    c.GetNameInfo(X509NameType.SimpleName, false),
                    Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant(),
                    c.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority)
                )).ToList()
                : null;
        }
    }
}
