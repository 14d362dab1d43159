/*
 * Holds user preferences and persists them as indented JSON under the local application data
 * folder. Load falls back to a fresh default object when the file is absent, unreadable, malformed
 * or deserializes to null. Save swallows every exception, so a failed write loses the settings
 * silently instead of stopping the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RENREREL.Materials
{
    /// <summary>
    /// 使用者設定的持久化（寫到 %LocalAppData%\RENREREL.Materials\settings.json）。
    /// 損壞或缺失一律退回預設值，不讓一個壞檔擋住啟動。
    /// </summary>
    internal sealed class AppSettings
    {
        public string? OutputDirectory { get; set; }
        public bool KeepMetadata { get; set; } = true;
        public bool IncludeSubfolders { get; set; } = true;
        public string OutputFormatExtension { get; set; } = "png";
        /// <summary>
        /// No range is enforced on Quality here, so whatever number the JSON holds is used as is.
        /// </summary>
        public int Quality { get; set; } = 90;
        public bool AutoOrient { get; set; } = true;

        /// <summary>
        /// 要一併移除的 EXIF 欄位（值為 ExifFieldDefinition.Key）。
        /// </summary>
        public List<string> RemovedExifFieldKeys { get; set; } = new();

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENREREL.Materials", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path)) return new AppSettings();
                // Properties missing from the JSON keep their initializer values, so a file
                // without RemovedExifFieldKeys still yields an empty list.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save()
        {
            try
            {
                var path = SettingsPath;
                // The folder must exist before the write, because WriteAllText does not create
                // missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch
            {
                // 設定存不下來不該讓程式無法運作。
            }
        }
    }
}
