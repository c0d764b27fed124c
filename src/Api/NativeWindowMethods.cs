/*
 * Window calls that go through user32 on Windows. StartWindowDrag hands a borderless form to the
 * system move loop; where user32 is absent (Mono on Linux) the form follows the cursor until the
 * left button is released.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Api;

internal static partial class NativeWindowMethods
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>Kéo cửa sổ theo chuột (WM_NCLBUTTONDOWN trên thanh tiêu đề).</summary>
    internal static void StartWindowDrag(Form form)
    {
        try { ReleaseCapture(); SendMessage(form.Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
        var chuot = Cursor.Position;
        var goc = form.Location;
        var t = new System.Windows.Forms.Timer { Interval = 15 };
        t.Tick += (_, _) =>
        {
            if ((Control.MouseButtons & MouseButtons.Left) == 0 || form.IsDisposed) { t.Dispose(); return; }
            form.Location = new System.Drawing.Point(goc.X + Cursor.Position.X - chuot.X, goc.Y + Cursor.Position.Y - chuot.Y);
        };
        t.Start();
    }
}
