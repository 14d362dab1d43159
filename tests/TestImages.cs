/*
 * Builds test images at run time and returns the path of each written file. WriteJpegWithExif
 * attaches a prepared EXIF profile to a solid 40×20 image and writes it as JPEG. WritePlain writes
 * the same kind of image without a profile in the format given.
 */
using ImageMagick;

namespace RENREREL.Materials.Tests;

/// <summary>
/// 測試用圖片都在執行時以 Magick.NET 產生，不提交任何圖檔。
/// </summary>
internal static class TestImages
{
    /// <summary>
    /// 40×20 的 JPEG，EXIF 含廠商、型號、拍攝參數、方向 6（順時針旋轉 90°）與南緯西經的 GPS。
    /// </summary>
    public static string WriteJpegWithExif(string directory, string name = "photo.jpg")
    {
        var profile = new ExifProfile();
        profile.SetValue(ExifTag.Make, "Canon");
        profile.SetValue(ExifTag.Model, "EOS R5");
        profile.SetValue(ExifTag.DateTimeOriginal, "2024:05:06 07:08:09");
        // A Rational is numerator over denominator: 1/125 s exposure, and 28/10 gives f/2.8.
        profile.SetValue(ExifTag.ExposureTime, new Rational(1, 125));
        profile.SetValue(ExifTag.FNumber, new Rational(28, 10));
        // ISO is stored as an array of ushort values.
        profile.SetValue(ExifTag.ISOSpeedRatings, new ushort[] { 200 });
        profile.SetValue(ExifTag.FocalLength, new Rational(50, 1));
        profile.SetValue(ExifTag.Orientation, (ushort)6);
        // Latitude is given as degrees, minutes and seconds, one rational each. With ref S, the
        // reader test expects -25.041667.
        profile.SetValue(ExifTag.GPSLatitude, new[] { new Rational(25, 1), new Rational(2, 1), new Rational(30, 1) });
        profile.SetValue(ExifTag.GPSLatitudeRef, "S");
        profile.SetValue(ExifTag.GPSLongitude, new[] { new Rational(121, 1), new Rational(30, 1), new Rational(0, 1) });
        profile.SetValue(ExifTag.GPSLongitudeRef, "W");

        using var image = new MagickImage(MagickColors.SteelBlue, 40, 20);
        // Orientation is also set on the image, matching tag 6 in the profile, so the image and
        // its profile agree when written.
        image.Orientation = OrientationType.RightTop;
        image.SetProfile(profile);
        var path = Path.Combine(directory, name);
        // The format is passed explicitly, so JPEG is written whatever extension the name has.
        image.Write(path, MagickFormat.Jpg);
        return path;
    }

    public static string WritePlain(string directory, string name, MagickFormat format)
    {
        using var image = new MagickImage(MagickColors.SteelBlue, 40, 20);
        var path = Path.Combine(directory, name);
        // The format argument decides the encoding; the name only sets the file name.
        image.Write(path, format);
        return path;
    }
}
