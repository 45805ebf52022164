// Stand-in for Almelix.HidBarcodeScanner, the HID barcode scanner device:
// HidScannerCollection.Receive delivers a scan's text.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Almelix.HidBarcodeScanner
{
    public class HidScanReceivedEventArgs : EventArgs
    {
        public HidScanReceivedEventArgs(string textData)
        {
            this.TextData = textData;
        }

        public string TextData { get; }
    }

    public class HidScannerCollection
    {
        private static readonly List<HidScannerCollection> All = new List<HidScannerCollection>();
        private readonly SynchronizationContext Context;

        public HidScannerCollection(SynchronizationContext syncCtx)
        {
            this.Context = syncCtx;
            lock (All)
            {
                All.Add(this);
            }
        }

        public event EventHandler<HidScanReceivedEventArgs> ScanReceived;

        public static void Receive(string textData)
        {
            var args = new HidScanReceivedEventArgs(textData);
            lock (All)
            {
                foreach (var scanner in All)
                {
                    scanner.Context.Post(_ => scanner.ScanReceived?.Invoke(scanner, args), null);
                }
            }
        }
    }
}
