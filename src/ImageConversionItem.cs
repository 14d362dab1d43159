/*
 * Represents one source file in the conversion list. File facts are read once from disk in the
 * constructor. Status, output path, output size text and thumbnail are mutable and raise
 * PropertyChanged through SetField, so bound views refresh. FormatOutputSize compares an output
 * byte count with the source size for display.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace RENREREL.Materials
{
    /// <summary>
    /// 檔案清單中的一列：來源檔資訊、縮圖、轉換狀態與輸出結果。
    /// </summary>
    internal sealed class ImageConversionItem : INotifyPropertyChanged
    {
        private ImageSource? _thumbnail;
        private string _status = "待轉換";
        private string _outputPath = "";
        private string _outputSizeText = "";

        public ImageConversionItem(string sourcePath)
        {
            SourcePath = sourcePath;

            // FileInfo.Length is read here, so constructing an item for a path that no longer
            // exists throws FileNotFoundException.
            var info = new FileInfo(sourcePath);
            FileName = info.Name;
            FileType = info.Extension.TrimStart('.').ToUpperInvariant();
            SourceSizeBytes = info.Length;
            FileSize = FormatFileSize(info.Length);
            SourceDirectory = info.DirectoryName ?? "";
        }

        public string SourcePath { get; }
        public string FileName { get; }
        public string FileType { get; }
        public long SourceSizeBytes { get; }
        public string FileSize { get; }
        public string SourceDirectory { get; }

        public string Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        public string OutputPath
        {
            get => _outputPath;
            set => SetField(ref _outputPath, value);
        }

        public string OutputSizeText
        {
            get => _outputSizeText;
            set => SetField(ref _outputSizeText, value);
        }

        /// <summary>
        /// 縮圖不在建構時讀取，之後另行指派。
        /// </summary>
        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            set => SetField(ref _thumbnail, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string FormatOutputSize(long outputBytes)
        {
            var text = FormatFileSize(outputBytes);
            // A zero-byte source would divide by zero, so only the formatted size is returned.
            if (SourceSizeBytes <= 0) return text;

            // Percentage change relative to the source: a 500-byte output from a 1000-byte source
            // gives -50, shown without a plus sign, while growth gets an explicit +.
            var ratio = (double)(outputBytes - SourceSizeBytes) / SourceSizeBytes * 100;
            var sign = ratio > 0 ? "+" : "";
            return $"{text}（{sign}{ratio:0}%）";
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Unchanged values raise no notification; CallerMemberName supplies the calling
            // property's name as the event argument.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string FormatFileSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            var index = 0;

            // Divides by 1024 until the value drops below 1024 or GB is reached, so 1536 bytes
            // becomes 1.5 KB; plain byte counts get no decimals.
            while (size >= 1024 && index < units.Length - 1)
            {
                size /= 1024;
                index++;
            }

            return index == 0 ? $"{size:0} {units[index]}" : $"{size:0.##} {units[index]}";
        }
    }
}
