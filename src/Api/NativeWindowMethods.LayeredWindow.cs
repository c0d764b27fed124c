/*
 * Shows the window's drawn frame. On Windows the 32-bit ARGB bitmap goes to the layered window
 * through UpdateLayeredWindow; where user32 is absent (Mono on Linux) the frame becomes the form's
 * background image, so the window still shows it.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Api;

internal static partial class NativeWindowMethods
{
    [StructLayout(LayoutKind.Sequential)] private struct Blend { public byte Op, Flags, Alpha, Format; }
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point dst, ref Size size, IntPtr hdcSrc, ref Point src, int key, ref Blend blend, int flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

    internal static void UpdateLayeredBitmap(Form form, Bitmap frame)
    {
        try
        {
            IntPtr screen = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(screen), hbm = frame.GetHbitmap(Color.FromArgb(0)), old = SelectObject(mem, hbm);
            try
            {
                Point dst = form.Location, src = Point.Empty; Size size = frame.Size;
                // Alpha 255 leaves each pixel's own alpha in charge, and Format 1 (AC_SRC_ALPHA)
                // tells the call that the bitmap carries per-pixel alpha.
                var blend = new Blend { Alpha = 255, Format = 1 };
                // Flag 2 is ULW_ALPHA. Passing form.Location as dst keeps the window where it is
                // while its contents change.
                UpdateLayeredWindow(form.Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, 2);
            }
            finally { SelectObject(mem, old); DeleteObject(hbm); DeleteDC(mem); ReleaseDC(IntPtr.Zero, screen); }
            // Returning here skips the background-image path whenever the native calls were found.
            return;
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
        var before = form.BackgroundImage;
        // ImageLayout.None draws the frame at the top-left corner without scaling.
        form.BackgroundImageLayout = ImageLayout.None;
        // A copy is stored, so the caller can change or dispose frame afterwards.
        form.BackgroundImage = new Bitmap(frame);
        // The old image is disposed only after the new one is in place, so the form never holds a
        // disposed image.
        before?.Dispose();
    }
}
