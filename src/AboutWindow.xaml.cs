/*
 * Shows the about dialog: the constructor fills VersionText from the executing assembly's version,
 * a hyperlink click hands its URI to the shell, and the close button closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace RENREREL.Materials
{
    /// <summary>
    /// 關於視窗，顯示版本並可開啟網站連結。
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version is not null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "";
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Hyperlink link || link.NavigateUri is null) return;
            try
            {
                // UseShellExecute lets the system's default handler open the URI; any exception
                // goes to a message box owned by this window instead of propagating.
                Process.Start(new ProcessStartInfo(link.NavigateUri.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "無法開啟網站", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
