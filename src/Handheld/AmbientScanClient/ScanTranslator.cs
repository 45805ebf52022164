/*
 * Types each scan into the focused window as keystrokes, first trying to translate it through an
 * HTTP lookup. Only one scan is handled at a time; a scan arriving while another is pending is
 * dropped. The lookup path is the scan's UTF-8 text, base64-encoded and URL-escaped, relative to
 * the configured base address. A 404 response, a blank body, a timeout or any error sends the raw
 * scan instead.
 */
using Esatto.Win32.Windows;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Markup;
using HidScanner = Almelix.HidBarcodeScanner.HidScannerCollection;

namespace Almelix.Handheld.AmbientScanClient
{
    class ScanTranslator
    {
        readonly HttpClient HC;

        /// <summary>
        /// Non-null while a scan is being handled; it holds that scan's own token object so that
        /// only the owner clears it.
        /// </summary>
        object CurrentScanTask;
        readonly object syncCurrentScanTask = new object();

        public ScanTranslator(string target, TimeSpan timeout)
        {
            this.HC = new HttpClient();
            this.HC.BaseAddress = new Uri(target);
            this.Timeout = timeout;
        }


        public TimeSpan Timeout { get; }

        public async void HandleScanAsync(string scan)
        {
            var thisScanTask = new object();
            try
            {
                lock (syncCurrentScanTask)
                {
                    if (CurrentScanTask != null)
                    {
                        Logger.Info("Ignoring scan '{0}' because another scan is already pending", scan);
                        return;
                    }
                    else
                    {
                        CurrentScanTask = thisScanTask;
                    }
                }

                try
                {
                    var cts = new CancellationTokenSource();
                    var getTranslatedValuePromise = GetTranslationForBarcodeAsync(scan, cts.Token);
                    // Waits for whichever comes first, the lookup or the timeout; the result is
                    // read below in both cases.
                    await Task.WhenAny(
                        Task.Delay(Timeout),
                        getTranslatedValuePromise);
                    // If the lookup already finished, cancelling has no effect. Otherwise awaiting
                    // it below throws a cancellation exception, which the inner catch turns into
                    // raw pass-through.
                    cts.Cancel();

                    var result = await getTranslatedValuePromise;
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        Logger.Info("No translation found for '{0}', passing as raw", scan);
                        WriteBarcode(scan);
                    }
                    else
                    {
                        Logger.Info("Translated '{0}' to '{1}'", scan, result);
                        WriteBarcode(result);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to retrieve barcode for '{0}', passing as raw", ex, scan);
                    WriteBarcode(scan);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to handle scan event for '{0}'", ex, scan);
            }
            finally
            {
                // Also runs after the early return for a dropped scan, but then the stored token
                // is another scan's, so it is left in place.
                Interlocked.CompareExchange(ref CurrentScanTask, null, thisScanTask);
            }
        }

        private void WriteBarcode(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // SendKeys treats these characters as commands, so each is wrapped in braces to be
                // typed literally: "a+b" becomes "a{+}b".
                if ("{}[]%^+~()".Contains(c))
                {
                    sb.Append('{');
                    sb.Append(c);
                    sb.Append('}');
                }
                else
                    sb.Append(c);
            }
            // ENTER ends the barcode as a keyboard-wedge scanner would; SendWait blocks until the
            // keys are processed.
            SendKeys.SendWait(sb.ToString() + "{ENTER}");
        }

        async Task<string> GetTranslationForBarcodeAsync(string scan, CancellationToken ct)
        {
            // For example, "AB" becomes the bytes 0x41 0x42, then "QUI=", then "QUI%3D", which is
            // resolved against BaseAddress.
            var resp = await HC.GetAsync(
                Uri.EscapeDataString(
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(scan))),
                ct);
            // A 404 means there is no translation, and the null makes the caller type the raw
            // scan.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            // Any other failure status throws, which also leads to raw pass-through.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }
    }
}
