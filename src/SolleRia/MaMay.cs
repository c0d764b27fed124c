/*
 * Derives a machine fingerprint by hashing the Windows MachineGuid together with the system volume
 * serial. GetOrCreateMachineId reconciles that value with the one stored in a TrangThaiCai and
 * saves it when it changes. SendMachineInfo posts the fingerprint, an event name, launcher and
 * client versions, the OS description and the current language to the server. It then deserializes
 * the reply into ThongTinMay. For one particular event kind it also sends an exit code, a number
 * and a step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;
using Microsoft.Win32;

namespace SolleRia;

public sealed class ThongTinMay
{
    [JsonPropertyName("may_moi")] public bool IsNewMachine { get; set; }
    [JsonPropertyName("ma_ngan")] public string MaNgan { get; set; }
    [JsonPropertyName("lan_dau")] public string FirstSeen { get; set; }
    [JsonPropertyName("so_lan_cai")] public int InstallCount { get; set; }
    [JsonPropertyName("bo_cai")] public InstallerBundle Installer { get; set; }
    [JsonPropertyName("ve")] public string Ticket { get; set; }
    [JsonPropertyName("ve_trang_thai")] public string VeTrangThai { get; set; }
    [JsonPropertyName("cam_cap_nhat")] public bool CamCapNhat { get; set; }
    [JsonPropertyName("thong_bao_cam")] public string ThongBaoCam { get; set; }
}

public static class MachineId
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPath, System.Text.StringBuilder volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemName, int fileSystemNameSize);

    /// <summary>
    /// Returns null only when no MachineGuid can be read. For example, " ABC-1 " with serial 1234
    /// hashes "abc-1:1234" into 64 lowercase hex characters, which IsValidId accepts. A serial read
    /// failure still hashes, as "abc-1:0".
    /// </summary>
    public static string Tinh()
    {
        var nguon = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(nguon)) return null;
        return Sha256Hex((nguon.Trim().ToLowerInvariant() + ":" + ReadVolumeSerial().ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    internal static string ReadMachineGuid()
    {
        try
        {
            // Opens the 64-bit registry view so that a 32-bit process reads the same key as a
            // 64-bit one.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the serial of the volume holding the system directory, such as "C:\". The value stays
    /// 0 if the call throws.
    /// </summary>
    internal static uint ReadVolumeSerial()
    {
        uint ht = 0;
        try
        {
            GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), null, 0,
              out ht, out _, out _, null, 0);
        }
        catch (Exception) { ht = 0; }
        return ht;
    }

    /// <summary>Mã máy của trạng thái này; lưu lại khi mã thay đổi.</summary>
    public static string GetOrCreateMachineId(TrangThaiCai tt)
    {
        // Uses the fresh fingerprint first, then the stored id if it is well formed, then the hash
        // of a random GUID. Once saved, that random id is reused on later calls because it passes
        // IsValidId.
        var tinh = Tinh() ?? (IsValidId(tt.MaMay) ? tt.MaMay : Sha256Hex(Guid.NewGuid().ToString("N")));
        if (tt.MaMay != tinh)
        {
            tt.MaMay = tinh;
            // A failed save is ignored, so callers still receive the id for this run.
            try { tt.Luu(); } catch (Exception) { }
        }
        return tinh;
    }

    /// <summary>Mã hợp lệ gồm đúng 64 ký tự hex thường.</summary>
    public static bool IsValidId(string ma)
    {
        // Rejects null and any length other than 64. Uppercase hex fails too, matching the
        // lowercase output of Sha256Hex.
        if (ma is not { Length: 64 }) return false;
        foreach (var k in ma)
        {
            bool so = k is >= '0' and <= '9';
            bool hex = k is >= 'a' and <= 'f';
            if (!so && !hex) return false;
        }
        return true;
    }

    private static string Sha256Hex(string giaTri)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(giaTri))).ToLowerInvariant();
    }

    public static Uri DiaChiApi(Uri manifest, ReleaseManifest bv, string apiMay = null)
    {
        // Tries the bundle's link, then apiMay, then a built-in value, each resolved against the
        // manifest. The first non-null result from KenhVa.Noi wins.
        return KenhVa.Noi(manifest, bv?.LienKet?.ApiQua) ?? KenhVa.Noi(manifest, apiMay) ?? KenhVa.Noi(manifest, Strings.Hu());
    }

    public static async Task<ThongTinMay> SendMachineInfo(HttpClient http, Uri api, string ma, string suKien, int pbLauncher, int pbClient,
        CancellationToken huy, uint? maThoat = null, int? sac = null, string buoc = null)
    {
        // A missing endpoint raises LoiApi with HttpStatus 0 before any request is made.
        if (api == null)
            throw new LoiApi(Strings.lK(), 0, NgonNgu.Translate(Strings.lk()));

        var duLieu = new Dictionary<string, object>
        {
            { Strings.gl(), ma },
            { Strings.lL(), suKien },
            { Strings.Cq(), pbLauncher },
            { Strings.CQ(), pbClient },
            { Strings.ll(), System.Runtime.InteropServices.RuntimeInformation.OSDescription },
            { Strings.bI(), NgonNgu.Hien },
        };
        // These extra fields are only added for one event kind. The exit code gets a prefix, or is
        // null when absent. The number defaults to -1. Any step outside the three accepted values
        // is replaced by a fixed default.
        if (suKien == Strings.bW())
        {
            duLieu[Strings.lM()] = maThoat.HasValue
                ? Strings.bw() + maThoat.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
            duLieu[Strings.lm()] = sac.GetValueOrDefault(-1);
            duLieu[Strings.lN()] = buoc == Strings.KO() || buoc == Strings.Ks() || buoc == Strings.KD() ? buoc : Strings.ln();
        }

        // GetLeftPart(UriPartial.Path) drops any query or fragment from the endpoint before the
        // route suffix is appended.
        var ketQua = await QuaTang.GoiApi(http, HttpMethod.Post, api.GetLeftPart(UriPartial.Path) + Strings.lO(), duLieu, null, huy)
            .ConfigureAwait(false);
        return JsonSerializer.Deserialize<ThongTinMay>(ketQua.GetRawText(), KenhVa.JsonOptions);
    }
}
