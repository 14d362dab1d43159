/*
 * Checks ExifInfoReader.Read, which returns labelled ExifEntry values plus a flag saying whether
 * the file had EXIF. Inputs are written by TestImages into a per-instance temp folder.
 */
using ImageMagick;
using Xunit;

namespace RENREREL.Materials.Tests;

public class ExifInfoReaderTests
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void Read_FormatsTheExifFields()
    {
        var (entries, hasExif) = ExifInfoReader.Read(TestImages.WriteJpegWithExif(_directory));

        Assert.True(hasExif);
        // The EXIF date's colons become slashes in the displayed text.
        Assert.Contains(new ExifEntry("拍攝時間", "2024/05/06 07:08:09"), entries);
        Assert.Contains(new ExifEntry("快門", "1/125 秒"), entries);
        Assert.Contains(new ExifEntry("光圈", "f/2.8"), entries);
        Assert.Contains(new ExifEntry("方向", "順時針旋轉 90°"), entries);
        // Refs S and W make both values negative. 25°2'30" is 25 + 2/60 + 30/3600 = 25.041667, and
        // 121°30'0" is 121.5. Each is shown to six decimals.
        Assert.Contains(new ExifEntry("拍攝位置", "-25.041667, -121.500000"), entries);
    }

    [Fact]
    public void Read_PngWithoutExif_GivesOnlyTheSize()
    {
        var (entries, hasExif) = ExifInfoReader.Read(TestImages.WritePlain(_directory, "plain.png", MagickFormat.Png));

        Assert.False(hasExif);
        // With no EXIF, the image size from the 40×20 PNG is the only entry.
        Assert.Equal([new ExifEntry("影像尺寸", "40 × 20 px")], entries);
    }

    [Fact]
    public void Read_NotAnImage_GivesNothing()
    {
        var path = Path.Combine(_directory, "broken.jpg");
        File.WriteAllText(path, "not an image");

        var (entries, hasExif) = ExifInfoReader.Read(path);

        Assert.False(hasExif);
        // A file that is not an image gives an empty list and false, not an exception.
        Assert.Empty(entries);
    }
}
