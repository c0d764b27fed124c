/*
 * Decodes Base64 data into a 64×64 icon and returns a copy the caller owns.
 */
using System;
using System.Drawing;
using System.IO;

namespace Api;

internal static class AppIcon
{
    internal static Icon LoadIcon()
    {
        using var ms = new MemoryStream(Convert.FromBase64String(Localization.Strings.ET()));
        using var icon = new Icon(ms, 64, 64);
        // The clone stays usable after the stream and source icon are disposed at method exit.
        return (Icon)icon.Clone();
    }
}
