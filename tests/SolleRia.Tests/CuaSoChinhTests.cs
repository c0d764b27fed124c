using System.Drawing;
using System.Windows.Forms;

public class CuaSoChinhTests
{
    [Fact]
    public void FrameShowsAsBackgroundWhereUser32IsAbsent()
    {
        using var form = new Form();
        using var frame = new Bitmap(8, 6);
        frame.SetPixel(3, 2, Color.Red);
        Api.NativeWindowMethods.UpdateLayeredBitmap(form, frame);
        if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT) return;
        var shown = Assert.IsType<Bitmap>(form.BackgroundImage);
        Assert.Equal(frame.Size, shown.Size);
        Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(3, 2).ToArgb());
    }
}
