// Stand-in for Magick.NET.SystemWindowsMedia, which the package registry does not serve.
// It holds only the one member this project calls: ToBitmapSource, used for list thumbnails.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageMagick;

internal static class MagickImageBitmapSourceExtensions
{
    /// <summary>
    /// 把影像像素以 BGRA 順序複製成同尺寸的 WPF BitmapSource。
    /// </summary>
    public static BitmapSource ToBitmapSource(this IMagickImage<byte> image)
    {
        int width = (int)image.Width;
        int height = (int)image.Height;
        using var pixels = image.GetPixels();
        byte[] bgra = pixels.ToByteArray(PixelMapping.BGRA)!;

        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
    }
}
