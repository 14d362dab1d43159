/*
 * Converts supported image files to a chosen output format with ImageMagick, and builds frozen WPF
 * thumbnails for previews. ConvertImage checks the source, picks a destination name that doesn't
 * overwrite anything through CreateUniqueOutputPath, and applies the orientation and metadata
 * options. It writes to a hidden temp file in the output directory and moves it to the final name
 * only after the write succeeds. TryCreateThumbnail swallows any failure and reports it only
 * through its return value.
 */
using ImageMagick;
using System.Windows.Media.Imaging;

namespace RENREREL.Materials;

internal sealed class ImageConversionService
{
    /// <summary>
    /// The set ignores case, so ".JPG" matches. Each entry keeps its leading dot because that is
    /// the form Path.GetExtension returns.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = 
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".heic", ".heif",
            ".jpg", ".jpeg",
            ".png",
            ".bmp",
            ".tif", ".tiff",
            ".webp"
        };
    public static readonly IReadOnlyList<OutputFormatOption> OutputFormats =
    [
        new("PNG（無損，預設）", MagickFormat.Png, "png", false),
        new("JPG（檔案較小，通用性高）", MagickFormat.Jpg, "jpg", true),
        new("WebP（體積最小）", MagickFormat.WebP, "webp", true),
        new("TIFF（無損，印刷／存檔用）", MagickFormat.Tiff, "tiff", false),
        new("BMP（未壓縮，舊系統相容）", MagickFormat.Bmp, "bmp", false)
    ];
    /// <summary>
    /// Keep these patterns in step with SupportedExtensions. A file picked through the last entry
    /// still has to pass IsSupported.
    /// </summary>
    public static string FileDialogFilter =>
        "支援的圖片|*.heic;*.heif;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.webp|" +
        "HEIC / HEIF|*.heic;*.heif|" +
        "JPEG|*.jpg;*.jpeg|" +
        "PNG|*.png|" +
        "所有檔案|*.*";

    /// <summary>
    /// Decides by extension alone. File content is never inspected.
    /// </summary>
    public bool IsSupported(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && SupportedExtensions.Contains(Path.GetExtension(path));

    public string ConvertImage(
        string sourcePath,
        string outputDirectory,
        OutputFormatOption format,
        uint quality,
        bool autoOrient,
        bool keepMetadata,
        IReadOnlyCollection<string> removedExifFieldKeys,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("找不到來源圖片。", sourcePath);

        if (!IsSupported(sourcePath))
            throw new NotSupportedException("不支援的圖片格式：" + Path.GetExtension(sourcePath));

        // Does nothing if the directory already exists.
        Directory.CreateDirectory(outputDirectory);

        string destinationPath = CreateUniqueOutputPath(
            sourcePath,
            outputDirectory,
            format.Extension,
            DateTime.Now);

        // The temp file sits in the same directory, so the later File.Move is a rename. For a
        // destination photo.png this gives ".photo.<32 hex digits>.tmp".
        string tempPath = Path.Combine(
            outputDirectory,
            $".{Path.GetFileNameWithoutExtension(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            using var image = new MagickImage(sourcePath);

            cancellationToken.ThrowIfCancellationRequested();

            if (autoOrient)
            {
                image.AutoOrient();
                // AutoOrient has already rotated the pixels, so the tag is reset to stop viewers
                // from rotating the image a second time.
                image.Orientation = OrientationType.TopLeft;
            }

            // Strip drops every profile. Selective EXIF removal happens only when metadata is kept
            // and at least one key is listed.
            if (!keepMetadata)
            {
                image.Strip();
            }
            else if (removedExifFieldKeys.Count > 0)
            {
                var exifProfile = image.GetExifProfile();

                if (exifProfile is not null)
                {
                    foreach (var field in ExifFieldCatalog.Fields)
                    {
                        if (removedExifFieldKeys.Contains(field.Key))
                            field.Remove(exifProfile);
                    }

                    // Stores the edited profile back so the removals reach the output.
                    image.SetProfile(exifProfile);
                }
            }

            if (format.SupportsQuality)
                image.Quality = quality;

            image.Format = format.Format;
            image.Write(tempPath, format.Format);

            // If cancellation arrives after the write, the temp file is discarded by the finally
            // block and no output appears.
            cancellationToken.ThrowIfCancellationRequested();

            // The move throws if a file with that name appeared after the name was chosen.
            File.Move(tempPath, destinationPath);

            return destinationPath;
        }
        finally
        {
            // After a successful move the temp file no longer exists. Delete errors are ignored so
            // they cannot hide the exception that got here.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }
    }

    public bool TryCreateThumbnail(
        string sourcePath,
        uint maxSize,
        out BitmapSource? thumbnail)
    {
        thumbnail = null;

        try
        {
            using var image = new MagickImage(sourcePath);

            image.AutoOrient();
            image.Thumbnail(new MagickGeometry(maxSize, maxSize));

            var previewSource = image.ToBitmapSource();

            // A frozen BitmapSource can be handed to another thread, for example from a worker to
            // the UI.
            previewSource.Freeze();

            thumbnail = previewSource;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For IMG_1.heic with extension png, the candidates are tried in order: IMG_1.png, then
    /// IMG_1_yyyyMMdd_HHmmss_fff.png, then the same name with _01, _02 and so on. The counter keeps
    /// going past 99 and has no upper bound.
    /// </summary>
    internal static string CreateUniqueOutputPath(
        string sourcePath,
        string outputDirectory,
        string extension,
        DateTime timestamp)
    {
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);

        // 第一次直接使用原檔名。
        string path = Path.Combine(
            outputDirectory,
            baseName + "." + extension);

        if (!File.Exists(path))
            return path;

        // 若重名，改用毫秒級時間戳記。
        string stamp = timestamp.ToString("yyyyMMdd_HHmmss_fff");

        path = Path.Combine(
            outputDirectory,
            $"{baseName}_{stamp}.{extension}");

        if (!File.Exists(path))
            return path;

        // 補序號確保不覆蓋。
        for (int index = 1; ; index++)
        {
            path = Path.Combine(
                outputDirectory,
                $"{baseName}_{stamp}_{index:00}.{extension}");

            if (!File.Exists(path))
                return path;
        }
    }
}
