/*
 * Starts the game, detects when Windows stopped it, and opens a settings page. StartProcessQuietly
 * launches the game under a temporarily changed error mode. ChoThoatSom waits up to 15 seconds for
 * an early exit, and LaMaThoat or IsBlockedByPolicy tells whether the exit code or start failure
 * means a block. DocSac reads a registry value as 0 to 2 so CanBaoTruoc can decide on an early
 * warning, and OpenSettingsPage tries three targets in turn.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Microsoft.Win32;

namespace SolleRia;

public static class WindowsChanGame
{
    // Ma thoat khi Windows chan chay game (vi pham chinh sach / chu ky khong hop le).
    public const uint ViPhamChinhSach=0xC0E90002;
    public const uint ChuKyKhongHopLe=0xC0000428;
    public const int ChoKhoiDongMs=15000;

    const uint Im=1;

    [DllImport("kernel32.dll")]
    static extern uint GetErrorMode();
    [DllImport("kernel32.dll")]
    static extern uint SetErrorMode(uint uMode);

    public static bool LaMaThoat(uint ma)=>ma==ViPhamChinhSach||ma==ChuKyKhongHopLe;
    public static bool CanBaoTruoc(int?sac)=>sac==1;
    /// <summary>
    /// Matches a Win32Exception with one of three native error codes; any other exception, or null,
    /// gives false.
    /// </summary>
    public static bool IsBlockedByPolicy(Exception ex)=>ex is Win32Exception loi&&
        (loi.NativeErrorCode==4551||loi.NativeErrorCode==577||loi.NativeErrorCode==1260);

    public static int? DocSac()
    {
        if(!OperatingSystem.IsWindows())
            return null;
        try
        {
            // The 64-bit registry view is opened even from a 32-bit process; a missing subkey
            // passes null on and yields null.
            using var hk=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
            using var nguon=hk.OpenSubKey(Strings.iZ(),false);
            return TrangThaiSac(nguon?.GetValue(Strings.iz()));
        }
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static int?TrangThaiSac(object value)
    {
        // Only an int from 0 to 2 is kept: 1 gives 1, while 3 or the string "1" gives null.
        if(value is not int tt||tt<0||tt>2)
            return null;
        return tt;
    }

    /// <summary>
    /// Error mode is process-wide, so the lock keeps concurrent launches from restoring each
    /// other's value.
    /// </summary>
    readonly static object KhoaErrorMode=new object();

    public static Process StartProcessQuietly(ProcessStartInfo info)
    {
        // Overwrites the setting on the caller's info object.
        info.UseShellExecute=false;
        lock(KhoaErrorMode)
        {
            // Error mode is a Windows setting; elsewhere (Mono) kernel32 is absent and it is left alone.
            bool laWindows=OperatingSystem.IsWindows();
            uint cu=laWindows?GetErrorMode():0;
            if(laWindows)SetErrorMode(cu|Im);
            // The finally block restores the previous mode even when Start throws.
            try{return Process.Start(info);}
            finally{if(laWindows)SetErrorMode(cu);}
        }
    }

    public static async Task<uint?> ChoThoatSom(Process p,int hanMs=ChoKhoiDongMs)
    {
        if(p==null)
            return null;
        // Null means the process was still running after hanMs or could not be waited on.
        using var cts=new CancellationTokenSource(hanMs);
        try
        {
            await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            // The cast lets a negative exit code match the uint constants, for example -1073740760
            // becomes 0xC0000428.
            return(uint)p.ExitCode;
        }
        catch(OperationCanceledException){return null;}
        catch(Exception ex)when(ex is InvalidOperationException or Win32Exception or ObjectDisposedException)
        {return null;}
    }

    public static bool OpenSettingsPage()
    {
        return TryEachTarget(Mo);
    }

    internal static bool TryEachTarget(Func<string,bool> thuMo)
    {
        // Targets are tried in order and the first that starts wins; the result is false only when
        // all three fail.
        foreach(string dich in new[]{Strings.JA(),Strings.Ja(),Strings.JB()})
            if(thuMo(dich))
                return true;
        return false;
    }

    static bool Mo(string uri)
    {
        try
        {
            // Returns true whenever Start does not throw; disposing the Process object only
            // releases the handle.
            using var p=Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});
            return true;
        }
        catch(Exception ex)when(ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}

/// <summary>
/// The warning before a launch Windows may block (CanBaoTruoc): OK goes on, the other button cancels
/// and, with moCaiDat, opens the settings page first. ma is the exit code when one is known.
/// </summary>
internal sealed class WindowsChanGameForm : HopThoaiLC
{
    public WindowsChanGameForm(GoiGiaoDien gd, bool moCaiDat, uint? ma) : base(gd, gd.Chu(Strings.KO()), new Size(460, 120))
    {
        Than.Controls.Add(new Label { Text = gd.Chu(Strings.KO(), ma, WindowsChanGame.DocSac()), BackColor = Color.Transparent, Location = new Point(Scale(16), Scale(14)), Size = new Size(Scale(428), Scale(60)) });
        var ok = TaoNut(gd.Chu(Strings.du()), true, 100); ok.DialogResult = DialogResult.OK; ok.Location = new Point(Scale(236), Scale(80));
        var huy = TaoNut(gd.Chu(Strings.dV()), false, 100); huy.Location = new Point(Scale(344), Scale(80));
        huy.Click += (s, e) => { if (moCaiDat) WindowsChanGame.OpenSettingsPage(); DialogResult = DialogResult.Cancel; };
        Than.Controls.Add(ok); Than.Controls.Add(huy); AcceptButton = ok;
    }
}
