using System;
using System.Windows;
using TELROTIA.Helpers;
using TELROTIA.Protocols;
using TELROTIA.Services;
using TELROTIA.ViewModels;
using TELROTIA.Views;

namespace TELROTIA
{
    /// <summary>
    /// The start: creates the services and the main view model and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        private SerialService? _serialService;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CopyStringsToResources();
            Loc.LanguageChanged += CopyStringsToResources;
            ThemeService.ApplySavedTheme();

            // The setting TELROTIA_FIRMWARE_URL points the online firmware check at another
            // update server in place of the fixed hosts.
            var firmwareUrl = Environment.GetEnvironmentVariable("TELROTIA_FIRMWARE_URL");
            if (!string.IsNullOrWhiteSpace(firmwareUrl))
                Array.Fill(OnlineFirmwareService.ManifestEndpoints, firmwareUrl);

            _serialService = new SerialService(new BinaryFrameParser(), new JsonProtocolHandler());
            var mainViewModel = new MainViewModel(_serialService, new DataExportService(), new OnlineFirmwareService());
            MainWindow = new MainWindow { DataContext = mainViewModel };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _serialService?.Dispose();
            base.OnExit(e);
        }

        /// <summary>Puts the current language's texts where the views' DynamicResource labels find them.</summary>
        private void CopyStringsToResources()
        {
            foreach (var (key, text) in Loc.Strings)
                Resources[key] = text;
        }
    }
}
