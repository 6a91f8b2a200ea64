// Placeholder for the missing logo art: a blank white image sized for the header's logo area.
using System.Drawing;

namespace MelsaLio.DatabaseConverter;

internal static class BrandAssets
{
    public static Image LoadLogo()
    {
        var logo = new Bitmap(282, 128);
        using var g = Graphics.FromImage(logo);
        g.Clear(Color.White);
        return logo;
    }
}
