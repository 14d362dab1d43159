/*
 * Opens an image with Magick.NET and turns its EXIF profile into readable label and value pairs,
 * also reporting whether a profile exists. Read always adds the image dimensions first, then calls
 * one helper per field in a fixed order. Each helper appends an entry only when its tag is present
 * and usable, so absent tags are skipped rather than shown blank. An exception stops collection
 * and returns the entries gathered so far, with HasExif still true if the profile had already been
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ImageMagick;

namespace RENREREL.Materials
{
    /// <summary>
    /// 一筆可讀的 EXIF 資訊（Label 是中文顯示名稱）。
    /// </summary>
    internal sealed record ExifEntry(string Label, string Value);

    /// <summary>
    /// 只負責「讀取」，不碰任何 UI 類別，確保純資料可測試。
    /// 讀不到 EXIF（PNG／WEBP 常見）時回傳空清單而不丟例外。
    /// </summary>
    internal static class ExifInfoReader
    {
        /// <summary>
        /// 回傳 (欄位清單, 是否確實含 EXIF)。
        /// - 成功讀到 EXIF   → (欄位清單, true)
        /// - 圖都開不起來    → ([], false)
        /// - 圖開得起來但無 EXIF → ([影像尺寸], false)
        /// </summary>
        public static (IReadOnlyList<ExifEntry> Entries, bool HasExif) Read(string sourcePath)
        {
            var entries = new List<ExifEntry>();
            var hasExif = false;

            try
            {
                // If the file cannot be decoded, this throws before anything is added, and the
                // catch returns an empty list with HasExif false.
                using var image = new MagickImage(sourcePath);
                entries.Add(new ExifEntry("影像尺寸", $"{image.Width} × {image.Height} px"));

                var profile = image.GetExifProfile();
                if (profile == null) return (entries, false);   // 開得起來、確實無 EXIF（PNG/WEBP 常見）
                hasExif = true;

                AddString(entries, profile, "相機廠商", ExifTag.Make);
                AddString(entries, profile, "相機型號", ExifTag.Model);
                AddString(entries, profile, "鏡頭型號", ExifTag.LensModel);
                AddDateTaken(entries, profile);
                AddExposureTime(entries, profile);
                AddFNumber(entries, profile);
                AddIso(entries, profile);
                AddFocalLength(entries, profile);
                AddOrientation(entries, profile);
                AddString(entries, profile, "軟體／App", ExifTag.Software);
                AddGps(entries, profile);
            }
            catch
            {
                // 讀取失敗時回傳目前已收集到的內容。
            }

            return (entries, hasExif);
        }

        private static void AddString(List<ExifEntry> entries, IExifProfile profile,
            string label, ExifTag<string> tag)
        {
            // Whitespace-only values are dropped and other values are trimmed, so padded strings
            // show cleanly.
            var value = profile.GetValue(tag)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
                entries.Add(new ExifEntry(label, value.Trim()));
        }

        private static void AddDateTaken(List<ExifEntry> entries, IExifProfile profile)
        {
            // DateTimeOriginal takes precedence and DateTime is the fallback; DateTimeDigitized is
            // not read. If parsing fails below, the raw text is still shown instead of being
            // dropped.
            var raw = profile.GetValue(ExifTag.DateTimeOriginal)?.Value
                      ?? profile.GetValue(ExifTag.DateTime)?.Value;
            if (string.IsNullOrWhiteSpace(raw)) return;

            // EXIF 日期格式是 "yyyy:MM:dd HH:mm:ss"，原樣顯示很不友善。
            if (DateTime.TryParseExact(raw, "yyyy:MM:dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                entries.Add(new ExifEntry("拍攝時間", dt.ToString("yyyy/MM/dd HH:mm:ss")));
            else
                entries.Add(new ExifEntry("拍攝時間", raw));
        }

        private static void AddExposureTime(List<ExifEntry> entries, IExifProfile profile)
        {
            var value = profile.GetValue(ExifTag.ExposureTime)?.Value;
            if (value == null) return;

            // Non-positive times are ignored, which also prevents a division by zero in the
            // reciprocal below.
            var seconds = value.Value.ToDouble();
            if (seconds <= 0) return;

            // 快門常是 1/125 這類分數，轉成小數會難看；1/4 秒以下以分數呈現。
            // 更長的（如 0.8 秒）取倒數再捨入會變成 1/1，所以用小數。
            var text = seconds <= 0.25
                ? $"1/{Math.Round(1 / seconds)} 秒"
                : $"{seconds:0.##} 秒";
            // Worked examples: 0.008 s gives 1/125 秒, 0.25 s gives 1/4 秒, and 0.8 s gives 0.8 秒.
            entries.Add(new ExifEntry("快門", text));
        }

        private static void AddFNumber(List<ExifEntry> entries, IExifProfile profile)
        {
            var value = profile.GetValue(ExifTag.FNumber)?.Value;
            if (value == null) return;
            // The 0.# format keeps at most one decimal, so 2.8 shows f/2.8 and 4.0 shows f/4.
            entries.Add(new ExifEntry("光圈", $"f/{value.Value.ToDouble():0.#}"));
        }

        private static void AddIso(List<ExifEntry> entries, IExifProfile profile)
        {
            var values = profile.GetValue(ExifTag.ISOSpeedRatings)?.Value;
            // ISO is stored as an array; all values are joined with commas, and a null or empty
            // array adds nothing.
            if (values is { Length: > 0 })
                entries.Add(new ExifEntry("ISO", string.Join(", ", values)));
        }

        private static void AddFocalLength(List<ExifEntry> entries, IExifProfile profile)
        {
            var value = profile.GetValue(ExifTag.FocalLength)?.Value;
            if (value == null) return;
            entries.Add(new ExifEntry("焦距", $"{value.Value.ToDouble():0.#} mm"));
        }

        private static void AddOrientation(List<ExifEntry> entries, IExifProfile profile)
        {
            var value = profile.GetValue(ExifTag.Orientation)?.Value;
            if (value == null) return;

            // EXIF Orientation 標準值：1 正常、3 旋轉 180°、6 順時針旋轉 90°、8 順時針旋轉 270°⋯⋯
            var text = value.Value switch
            {
                1 => "正常",
                2 => "水平翻轉",
                3 => "旋轉 180°",
                4 => "垂直翻轉",
                5 => "旋轉 90°＋翻轉",
                6 => "順時針旋轉 90°",
                7 => "旋轉 270°＋翻轉",
                8 => "順時針旋轉 270°",
                _ => $"原始數值 {value.Value}"
            };
            // Values outside 1 to 8 show the raw number instead of being dropped.
            entries.Add(new ExifEntry("方向", text));
        }

        /// <summary>GPS 是最敏感的欄位，讀出來以便確認是否已被清除。</summary>
        private static void AddGps(List<ExifEntry> entries, IExifProfile profile)
        {
            var lat = ReadGpsCoordinate(profile, ExifTag.GPSLatitude, ExifTag.GPSLatitudeRef, "S");
            var lon = ReadGpsCoordinate(profile, ExifTag.GPSLongitude, ExifTag.GPSLongitudeRef, "W");
            // The location is shown only when both latitude and longitude resolve; either one
            // alone adds nothing.
            if (lat == null || lon == null) return;

            entries.Add(new ExifEntry("拍攝位置", $"{lat:0.000000}, {lon:0.000000}"));
        }

        private static double? ReadGpsCoordinate(IExifProfile profile,
            ExifTag<Rational[]> valueTag, ExifTag<string> refTag, string negativeReference)
        {
            var dms = profile.GetValue(valueTag)?.Value;
            // Degrees, minutes and seconds need at least three rationals, so a shorter or missing
            // array returns null.
            if (dms is not { Length: >= 3 }) return null;

            // Example: 25°2'30" gives 25 + 2/60 + 30/3600 = 25.041667.
            var coordinate = dms[0].ToDouble() + dms[1].ToDouble() / 60 + dms[2].ToDouble() / 3600;

            // 南緯／西經以負號表示。
            var reference = profile.GetValue(refTag)?.Value;
            // The comparison ignores case, and any other reference value, including a missing one,
            // keeps the coordinate positive.
            if (string.Equals(reference, negativeReference, StringComparison.OrdinalIgnoreCase))
                coordinate = -coordinate;

            return coordinate;
        }
    }
}
