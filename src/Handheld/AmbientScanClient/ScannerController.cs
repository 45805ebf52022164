using Esatto.Win32.Windows;
using Almelix.HidBarcodeScanner;
using System;
using System.Threading;
using System.Windows.Interop;

namespace Almelix.Handheld.AmbientScanClient
{
    /// <summary>
    /// Gates scanner input. While IsActive is true it listens to the HID scanner collection and
    /// re-raises each scan as its own ScanReceived, with itself as sender. Setting IsActive to
    /// false stops listening, and Dispose does only that.
    /// </summary>
    class ScannerController : IDisposable
    {
        readonly HidScannerCollection Scanner;
        bool _IsActive;

        public ScannerController(SynchronizationContext syncCtx)
        {
            Scanner = new HidScannerCollection(syncCtx);
        }

        public void Dispose()
        {
            IsActive = false;
        }

        public bool IsActive
        {
            get => _IsActive;
            set
            {
                // Skipping unchanged values keeps the handler from being attached twice or removed
                // when it is not attached.
                if (value == _IsActive) return;

                if (value)
                {
                    Scanner.ScanReceived += Scanner_ScanReceived;
                    Logger.Info("Acquired scanner");
                }
                else
                {
                    Scanner.ScanReceived -= Scanner_ScanReceived;
                    Logger.Info("Released scanner");
                }

                _IsActive = value;
            }
        }

        public event EventHandler<HidScanReceivedEventArgs> ScanReceived;

        private void Scanner_ScanReceived(object sender, HidScanReceivedEventArgs e)
        {
            this.ScanReceived?.Invoke(this, e);
        }
    }
}
