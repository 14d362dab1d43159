/*
 * Defines the EXIF fields a user can choose to strip. Each definition pairs a stable key with a
 * display label and an action that deletes the matching tags from an IExifProfile. ExifFieldOption
 * wraps one definition with a checked flag that raises PropertyChanged, so a bound list can show
 * and change the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImageMagick;

namespace RENREREL.Materials
{
    /// <summary>
    /// 可移除的 EXIF 欄位定義（純資料／純函式）：鍵、顯示名稱與移除動作。
    /// </summary>
    internal sealed record ExifFieldDefinition(string Key, string Label, Action<IExifProfile> Remove);

    /// <summary>
    /// 全部可移除欄位的清單與實際移除動作。
    /// </summary>
    internal static class ExifFieldCatalog
    {
        public static readonly IReadOnlyList<ExifFieldDefinition> Fields = new[]
        {
            new ExifFieldDefinition("Make", "相機廠商", p => p.RemoveValue(ExifTag.Make)),
            new ExifFieldDefinition("Model", "相機型號", p => p.RemoveValue(ExifTag.Model)),
            new ExifFieldDefinition("LensModel", "鏡頭型號", p => p.RemoveValue(ExifTag.LensModel)),
            new ExifFieldDefinition("DateTaken", "拍攝時間", p =>
            {
                // All three date tags are removed together, because ExifInfoReader falls back from
                // DateTimeOriginal to DateTime, and removing only one would still leave a taken
                // time to display.
                p.RemoveValue(ExifTag.DateTimeOriginal);
                p.RemoveValue(ExifTag.DateTimeDigitized);
                p.RemoveValue(ExifTag.DateTime);
            }),
            new ExifFieldDefinition("ExposureTime", "快門", p => p.RemoveValue(ExifTag.ExposureTime)),
            new ExifFieldDefinition("FNumber", "光圈", p => p.RemoveValue(ExifTag.FNumber)),
            new ExifFieldDefinition("Iso", "ISO", p => p.RemoveValue(ExifTag.ISOSpeedRatings)),
            new ExifFieldDefinition("FocalLength", "焦距", p => p.RemoveValue(ExifTag.FocalLength)),
            new ExifFieldDefinition("Orientation", "方向", p => p.RemoveValue(ExifTag.Orientation)),
            new ExifFieldDefinition("Software", "軟體／App", p => p.RemoveValue(ExifTag.Software)),
            new ExifFieldDefinition("Gps", "GPS 座標", RemoveAllGpsTags),
        };

        /// <summary>
        /// 依標籤名稱前綴「GPS」移除所有 GPS 相關標籤。
        /// </summary>
        private static void RemoveAllGpsTags(IExifProfile profile)
        {
            // ToList takes a snapshot first, since removing tags while enumerating the live Values
            // collection could invalidate the enumeration.
            foreach (var value in profile.Values.ToList())
            {
                // Matching the tag's name text by ordinal prefix catches tags such as GPSLatitude
                // and GPSLatitudeRef without listing each one; the comparison is case-sensitive.
                if (value.Tag.ToString().StartsWith("GPS", StringComparison.Ordinal))
                    profile.RemoveValue(value.Tag);
            }
        }
    }

    /// <summary>
    /// 供 UI 繫結的勾選選項，包住一個 <see cref="ExifFieldDefinition"/> 並記錄是否勾選。
    /// </summary>
    internal sealed class ExifFieldOption : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isChecked;

        public ExifFieldOption(ExifFieldDefinition definition) => Definition = definition;

        public ExifFieldDefinition Definition { get; }
        public string Key => Definition.Key;
        public string Label => Definition.Label;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Assigning the current value returns early, so no PropertyChanged fires and
                // bindings skip redundant updates.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
