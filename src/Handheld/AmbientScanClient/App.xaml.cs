/*
 * Wires the tray application together at startup. The foreground hook and the scanner controller
 * share a dispatcher synchronization context. Every scan the controller emits goes to the
 * translator. Changes in the hook's active state switch scanner capture and the tray icon. The app
 * stops only through the tray menu's Close item, and OnExit then hides and disposes the icon, hook
 * and controller.
 */
using System;
using System.Windows;

namespace Almelix.Handheld.AmbientScanClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        ActiveWindowHook ScannerHook;
        ScannerController ScannerController;
        ScanTranslator ScanTranslator;
        System.Windows.Forms.NotifyIcon ni;

        protected override void OnStartup(StartupEventArgs startup)
        {
            base.OnStartup(startup);
            // No window is opened, so the app must not shut down when the last window closes; it
            // runs until Shutdown is called.
            this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown; // pass-through

            // All scanner inputs
            var syncCtx = new System.Windows.Threading.DispatcherSynchronizationContext(this.Dispatcher);
            // Reads the filter mode and the patterns once, so registry changes take effect only
            // after a restart.
            this.ScannerHook = new ActiveWindowHook(
                TranslatorConfig.Current.OnlyEnableForFiltered,
                TranslatorConfig.Current.FilteredApps,
                syncCtx);
            this.ScannerController = new ScannerController(syncCtx);

            // Pass-through and translation
            this.ScanTranslator = new ScanTranslator(
                TranslatorConfig.Current.ServiceUrl,
                TimeSpan.FromMilliseconds(TranslatorConfig.Current.ServiceTimeoutMS));
            // HandleScanAsync is async void and is not awaited here, so this handler returns
            // immediately and the translator handles its own errors.
            this.ScannerController.ScanReceived += (_1, e)
                => this.ScanTranslator.HandleScanAsync(e.TextData);

            // Active toggle
            this.ScannerHook.IsActiveChanged += (_1, _2) =>
            {
                var isActive = this.ScannerHook.IsActive;
                // Scanner input is captured only while a window of interest is in the foreground.
                this.ScannerController.IsActive = isActive;

                // A distinct icon marks when scans are being captured and translated.
                this.ni.Icon = isActive ? AmbientScanClient.Properties.Resources.barcode_red : AmbientScanClient.Properties.Resources.barcode;
            };

            // Temporary notify icon
            this.ni = new System.Windows.Forms.NotifyIcon();
            this.ni.Text = "Presto Barcode Translator";
            this.ni.Icon = AmbientScanClient.Properties.Resources.barcode;
            this.ni.Visible = true;
            // Close is the only way to end the process, because of the explicit shutdown mode.
            this.ni.ContextMenu = new System.Windows.Forms.ContextMenu(
                new[] { new System.Windows.Forms.MenuItem("Close", (_1, _2) => this.Shutdown()) });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.ni.Visible = false;
            this.ni.Dispose();

            // The hook is disposed first so that no further active-state changes reach the
            // controller while it is being released.
            this.ScannerHook.Dispose();
            this.ScannerController.Dispose();
            base.OnExit(e);
        }
    }
}
