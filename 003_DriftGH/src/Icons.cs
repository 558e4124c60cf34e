using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DriftGH;

internal static class Icons
{
    /// <summary>
    /// The Drift logo is missing art: this is a blank, transparent placeholder of its 169:50 shape.
    /// </summary>
    public static ImageSource DriftDarkLogo() =>
        BitmapSource.Create(169, 50, 96, 96, PixelFormats.Bgra32, null, new byte[169 * 50 * 4], 169 * 4);
}
