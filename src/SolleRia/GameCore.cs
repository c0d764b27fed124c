/*
 * Declares shared launcher definitions: a network-check result code, three download modes, and the
 * publisher's public key as PEM text.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SolleRia
{
    /// <summary>
    /// Ok comes first, so it is the default value of an unset LoiMang.
    /// </summary>
    public enum LoiMang { Ok, BiChan, HetGio, TuChoi, KhongMang }
    public enum CheDoTai { Cai, SuaKy, SuaNhanh }

    // Public key dùng để xác thực chữ ký manifest/file. TIN CẬY: chỉ chứa nội dung key, không phải private key.
    public static class KhoaPhatHanh
    {
        /// <summary>
        /// As a const, this text is baked into calling assemblies at compile time, so changing it
        /// needs them rebuilt.
        /// </summary>
        public const string CongKhai =
@"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApriibMuvfJgKgm2Okf1T
NJK5Y+37m0WSPioYGQIwtSsDXZJS6uS8+ctlCVG/iRc1cpScTSF/+x3e4/RIZ4fE
jNy+PQyZWQAvceJeN45Qq05OJ433uJVWpcbiQXT9MOAeFLGKnRsxzLwSPFZhUShV
zWZYPmb8x92N1zzuO7FznjLA5hPSqxQHF50dcGyISpnfZvpajJRB+z9NTpPo1Fxk
u7eUVxUZWiaLr0AKjcaopsmjOqhle3Y/lm61cNtpQ4ZJ2mRCOfVy8s/kbbimeq69
2Efl2miPPglt18w93z7YWN7d3ortz4TU089oxQMHDtcx1jrAvIg1/fKMuq5XX3px
LI8HDG5fLJ1R+QWIq4KyvgqdpIkKM6QCyMgWZl14i7iA9edMgdNJ7Gaj+wIToIxw
mhNHn+rxiJJ7jNJoAIonQ27JD9wC+mLAPMTA3X/4QLBxnMMuCQClls4fWNl4NOQD
U5xledgsCecIOAmdcA8KnacRbrVADl/EiIE1PO0zjq7JAgMBAAE=
-----END PUBLIC KEY-----";
    }
}
