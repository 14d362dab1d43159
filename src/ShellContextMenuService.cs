/*
 * Registers a per-user Explorer context-menu verb for each listed image extension under HKCU,
 * which launches the running executable with the clicked file. It can also detect or remove that
 * verb. Install deletes and rewrites each verb key. IsInstalled requires every command to contain
 * the current executable path. HasExistingRegistration only checks whether any verb key exists.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RENREREL.Materials;

/// <summary>
/// Installs an HKCU-only Explorer shortcut (no administrator rights, no third-party apps)
/// that opens supported image files directly in MlsOO Materials.
/// </summary>
internal static class ShellContextMenuService
{
    private const string VerbName = "LPR11MaterialsConvert";
    private const string MenuText = "使用 MlsOO 轉換圖片";

    /// <summary>
    /// Every method loops over this list, so an added extension is installed, checked and removed
    /// together with the rest.
    /// </summary>
    private static readonly string[] Extensions =
        [".heic", ".heif", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".webp"];

    public static bool IsInstalled
    {
        get
        {
            string exe = GetExecutablePath();
            foreach (string extension in Extensions)
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(CommandKeyPath(extension));
                string? command = key?.GetValue(null) as string;
                // The match is a case-insensitive substring test, so one missing command or a
                // command naming another path makes the whole property false.
                if (command is null || command.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public static bool HasExistingRegistration() =>
        Extensions.Any(ext =>
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(VerbKeyPath(ext));
            // Unlike IsInstalled, a leftover key pointing at any executable counts here.
            return key is not null;
        });

    public static void Install()
    {
        string exe = GetExecutablePath();
        // Quoting both the path and %1 keeps paths containing spaces as single arguments.
        string commandValue = $"\"{exe}\" \"%1\"";

        foreach (string extension in Extensions)
        {
            // Deleting first drops stale values or subkeys before rewriting.
            Registry.CurrentUser.DeleteSubKeyTree(VerbKeyPath(extension), throwOnMissingSubKey: false);

            using RegistryKey verbKey = Registry.CurrentUser.CreateSubKey(VerbKeyPath(extension), writable: true)!;
            verbKey.SetValue(null, MenuText);
            verbKey.SetValue("Icon", exe);
            using RegistryKey commandKey = verbKey.CreateSubKey("command", writable: true)!;
            commandKey.SetValue(null, commandValue);
        }
    }

    public static void Uninstall()
    {
        foreach (string extension in Extensions)
        {
            try
            {
                // Errors are swallowed per extension, so the remaining extensions are still
                // removed.
                Registry.CurrentUser.DeleteSubKeyTree(VerbKeyPath(extension), throwOnMissingSubKey: false);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    private static string VerbKeyPath(string extension) =>
        $@"Software\Classes\SystemFileAssociations\{extension}\shell\{VerbName}";

    private static string CommandKeyPath(string extension) =>
        $@"{VerbKeyPath(extension)}\command";

    private static string GetExecutablePath()
    {
        // A null module path throws rather than registering an empty command.
        string? path = Process.GetCurrentProcess().MainModule?.FileName;
        return path ?? throw new InvalidOperationException("無法取得目前執行檔路徑。");
    }
}
