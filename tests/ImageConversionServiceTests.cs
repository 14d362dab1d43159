/*
 * Runs ImageConversionService.ConvertImage end to end on generated images. It checks that
 * orientation is applied to the pixels, that chosen EXIF fields are removed, and that metadata can
 * be dropped. It also checks that earlier outputs are never overwritten and that missing,
 * unsupported or cancelled input throws. Outputs go to an "out" folder that does not exist yet, so
 * a successful conversion must create it. IsSupported is tested on file names alone.
 */
using System.Globalization;
using ImageMagick;
using Xunit;

namespace RENREREL.Materials.Tests;

public class ImageConversionServiceTests
{
    private readonly ImageConversionService _service = new();
    private readonly string _sourceDirectory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Only the path is built here. Leaving the folder uncreated lets the refusal test check that
    /// it stays absent or empty.
    /// </summary>
    private readonly string _outputDirectory = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out");

    /// <summary>
    /// Single throws if the extension is missing from OutputFormats or listed twice, so the test
    /// fails at setup rather than later.
    /// </summary>
    private static OutputFormatOption Format(string extension) =>
        ImageConversionService.OutputFormats.Single(f => f.Extension == extension);

    [Fact]
    public void Convert_AutoOrientsAndDropsChosenExifFields()
    {
        var source = TestImages.WriteJpegWithExif(_sourceDirectory);

        // The key "Gps" removes every GPS-prefixed tag, as the assertions below show, not a single
        // tag.
        var output = _service.ConvertImage(source, _outputDirectory, Format("jpg"), 90, autoOrient: true,
            keepMetadata: true, new HashSet<string> { "Make", "Gps" }, CancellationToken.None);

        using var image = new MagickImage(output);
        // The 40×20 source carries orientation RightTop. Auto-orient turns it into 20×40 pixels
        // and resets the tag to TopLeft.
        Assert.Equal((20u, 40u), (image.Width, image.Height));
        Assert.Equal(OrientationType.TopLeft, image.Orientation);
        var exif = image.GetExifProfile()!;
        // Model survives, which shows that only the listed fields are removed.
        Assert.Equal("EOS R5", exif.GetValue(ExifTag.Model)?.Value);
        Assert.Null(exif.GetValue(ExifTag.Make));
        Assert.DoesNotContain(exif.Values, value => value.Tag.ToString().StartsWith("GPS", StringComparison.Ordinal));
        // No .tmp file may remain in the output folder after a successful conversion.
        Assert.Empty(Directory.GetFiles(_outputDirectory, "*.tmp"));
    }

    [Fact]
    public void Convert_WithoutMetadata_WritesPngWithNoExif()
    {
        var source = TestImages.WriteJpegWithExif(_sourceDirectory);

        var output = _service.ConvertImage(source, _outputDirectory, Format("png"), 90, autoOrient: true,
            keepMetadata: false, [], CancellationToken.None);

        using var image = new MagickImage(output);
        Assert.Equal(MagickFormat.Png, image.Format);
        Assert.Null(image.GetExifProfile());
    }

    [Fact]
    public void Convert_NeverOverwritesAnEarlierOutput()
    {
        var source = TestImages.WriteJpegWithExif(_sourceDirectory, "name.jpg");

        var first = _service.ConvertImage(source, _outputDirectory, Format("png"), 90, true, true, [], CancellationToken.None);
        // The second call finds name.png already present, so it must pick a new name.
        var second = _service.ConvertImage(source, _outputDirectory, Format("png"), 90, true, true, [], CancellationToken.None);

        Assert.Equal(Path.Combine(_outputDirectory, "name.png"), first);
        // Removing the "name_" prefix leaves the stamp. Parsing it with the exact format proves
        // the suffix is a timestamp.
        var stamp = Path.GetFileNameWithoutExtension(second)["name_".Length..];
        var timestamp = DateTime.ParseExact(stamp, "yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        Assert.Equal(Path.Combine(_outputDirectory, $"name_{stamp}.png"), second);
        // For the same source, folder and timestamp, the stamped name is already taken, so a
        // two-digit counter starting at _01 is added.
        Assert.Equal(Path.Combine(_outputDirectory, $"name_{stamp}_01.png"),
            ImageConversionService.CreateUniqueOutputPath(source, _outputDirectory, "png", timestamp));
    }

    [Fact]
    public void Convert_RefusesMissingUnsupportedAndCancelledSources()
    {
        var gif = TestImages.WritePlain(_sourceDirectory, "anim.gif", MagickFormat.Gif);
        var jpeg = TestImages.WriteJpegWithExif(_sourceDirectory);

        // A missing source, a GIF and an already-cancelled token each throw their own exception
        // type.
        Assert.Throws<FileNotFoundException>(() => _service.ConvertImage(Path.Combine(_sourceDirectory, "missing.jpg"),
            _outputDirectory, Format("png"), 90, true, true, [], CancellationToken.None));
        Assert.Throws<NotSupportedException>(() => _service.ConvertImage(gif,
            _outputDirectory, Format("png"), 90, true, true, [], CancellationToken.None));
        Assert.Throws<OperationCanceledException>(() => _service.ConvertImage(jpeg,
            _outputDirectory, Format("png"), 90, true, true, [], new CancellationToken(canceled: true)));
        // Passes when the out folder was never created or is empty, so none of the failures left a
        // file behind.
        Assert.False(Directory.Exists(_outputDirectory) && Directory.EnumerateFileSystemEntries(_outputDirectory).Any());
    }

    [Fact]
    public void IsSupported_FollowsTheExtensionList()
    {
        // The uppercase HEIC name is accepted, so matching ignores extension case. GIF and an
        // empty name are refused.
        Assert.True(_service.IsSupported("IMG_0001.HEIC"));
        Assert.True(_service.IsSupported("photo.jpg"));
        Assert.False(_service.IsSupported("anim.gif"));
        Assert.False(_service.IsSupported(""));
    }
}
