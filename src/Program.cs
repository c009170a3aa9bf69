/*
 * Starts the WPF downloader: Main applies runtime and network settings first, then runs one window
 * built from the Distribution constants, and turns any startup exception into an error dialog with
 * exit code 1.
 */
using System;
using System.Net;
using System.Windows;

namespace Zalroren.Downloader
{
    internal static class Program
    {
        internal static void ConfigureRuntime()
        {
            AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
            // Setting these switches to false keeps strong cryptography and OS-default TLS
            // versions enabled.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            // This line then narrows the allowed protocols to TLS 1.2 alone.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        [STAThread]
        public static int Main()
        {
            ConfigureRuntime();
            try
            {
                var app = new Application();
                return app.Run(new DownloaderWindow(Distribution.Endpoint, Distribution.PublicKeyXml));
            }
            catch (Exception)
            {
                MessageBox.Show("无法启动下载器，请使用 Windows 10/11 并检查系统组件。", "ZALROREN", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
