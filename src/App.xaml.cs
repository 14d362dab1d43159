/*
 * Builds the main window at startup and passes any command-line paths to it before showing it, so
 * shell-opened files load at launch.
 */
using System.Windows;

namespace RENREREL.Materials
{
    /// <summary>
    /// 應用程式啟動點：在啟動時建立並顯示主視窗。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var window = new MainWindow();
            // 系統「打開方式」會把路徑當啟動引數傳進來，也收。
            if (e.Args.Length > 0) window.AddInitialPaths(e.Args);
            window.Show();
        }
    }
}
