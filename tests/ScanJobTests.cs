/*
 * Runs the scan client end to end inside a WinForms form: Typed builds ActiveWindowHook,
 * ScannerController and ScanTranslator on the form's SynchronizationContext and wires scans to
 * translation and window changes to the controller, then the test's start action raises foreground
 * changes through WinEventHook.Raise and scans through HidScannerCollection.Receive, and the
 * assertions read what was typed into the focused TextBox. TranslationService points
 * TranslatorConfig.Current.ServiceUrl at a local HttpListener and records each request path, so it
 * must exist before Typed reads that setting. TranslatorConfig.Current is shared static state that
 * each test's constructor resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Almelix.HidBarcodeScanner;
using Esatto.Win32.Windows;
using Xunit;

namespace Almelix.Handheld.AmbientScanClient.Tests
{
    public class ScanJobTests : IDisposable
    {
        /// <summary>
        /// A second live process to put in front; the tests expect the FilteredApps pattern set in
        /// the constructor to select it and not Other, which is this test process.
        /// </summary>
        readonly Process Sleep = Process.Start("sleep", "60");
        readonly Process Other = Process.GetCurrentProcess();

        public ScanJobTests()
        {
            // xUnit builds a new instance for every test, so these lines undo changes such as the
            // one ScannerFollowsWindowInFront makes to OnlyEnableForFiltered.
            TranslatorConfig.Current.OnlyEnableForFiltered = false;
            TranslatorConfig.Current.FilteredApps = new[] { "^SLEEP$" };
            // The 3000 ms delay case below must exceed this limit to count as too slow.
            TranslatorConfig.Current.ServiceTimeoutMS = 1000;
        }

        public void Dispose()
        {
            // Without this, the sleep would outlive the test for up to 60 seconds.
            this.Sleep.Kill();
        }

        [Fact]
        public void TypesTranslationOfScan()
        {
            using (var service = new TranslationService("9876", 0))
            {
                Assert.Equal("9876\n", Typed(box => { Front(this.Other); Scan("é??>"); }));
                // One request per translated scan, with the scan encoded into the segment after
                // ServiceUrl; the expected string is the exact encoding ScanTranslator must
                // produce.
                Assert.Equal(new[] { "/api/barcode/w6k%2FPz4%3D" }, service.Paths);
            }
        }

        /// <summary>
        /// Each case is a failed lookup: a 404, an answer after the timeout, or a refused
        /// connection; all must fall back to typing the raw scan.
        /// </summary>
        [Theory]
        [InlineData(null, 0, true)]      // not found
        [InlineData("9876", 3000, true)] // slower than ServiceTimeoutMS
        [InlineData("9876", 0, false)]   // nothing listening
        public void TypesRawScanWhenNoTranslationComes(string translation, int delayMs, bool listening)
        {
            using (var service = new TranslationService(translation, delayMs))
            {
                if (!listening)
                {
                    // Closing the listener before the scan leaves the URL with nothing listening.
                    service.Dispose();
                }
                Assert.Equal("A1\n", Typed(box => { Front(this.Other); Scan("A1"); }));
            }
        }

        [Fact]
        public void IgnoresScanWhileAnotherIsPending()
        {
            // The 300 ms delay keeps A1's request pending while B2 arrives; B2 must be dropped,
            // and C3, scanned after the first result is typed, must be translated, so the paths
            // list A1 and C3 only.
            using (var service = new TranslationService("9876", 300))
            {
                Assert.Equal("9876\n9876\n", Typed(box =>
                {
                    Front(this.Other);
                    Scan("A1");
                    Scan("B2");
                    box.TextChanged += (_1, _2) =>
                    {
                        // once the first is typed, and SendKeys has returned
                        if (box.Text == "9876\n") Task.Delay(200).ContinueWith(_ => Scan("C3"));
                    };
                }, 2));
                Assert.Equal(new[] { "/api/barcode/QTE%3D", "/api/barcode/QzM%3D" }, service.Paths);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScannerFollowsWindowInFront(bool onlyEnableForFiltered)
        {
            // With the flag off, the filtered Sleep process turns scanning off and Other turns it
            // on; with it on, the roles swap, so A1 must be dropped and only B2 typed.
            TranslatorConfig.Current.OnlyEnableForFiltered = onlyEnableForFiltered;
            var released = onlyEnableForFiltered ? this.Other : this.Sleep;
            var taken = onlyEnableForFiltered ? this.Sleep : this.Other;
            using (new TranslationService(null, 0))
            {
                Assert.Equal("B2\n", Typed(box => { Front(released); Scan("A1"); Front(taken); Scan("B2"); }));
            }
        }

        [Fact]
        public void WindowWhoseProcessIsGoneIsNotOfInterest()
        {
            // WaitForExit makes sure the process has ended before its window is put in front.
            var gone = Process.Start("true");
            gone.WaitForExit();
            using (new TranslationService(null, 0))
            {
                Assert.Equal("B2\n", Typed(box => { Front(gone); Scan("A1"); Front(this.Other); Scan("B2"); }));
            }
        }

        // The application in front: a Form whose TextBox has the focus, on whose
        // SynchronizationContext the classes are created and joined as App.OnStartup does
        static string Typed(Action<TextBox> start, int enters = 1)
        {
            var form = new Form();
            var box = new TextBox { Multiline = true };
            form.Controls.Add(box);
            ActiveWindowHook scannerHook = null;
            ScannerController scannerController = null;
            // Creating the classes in Shown means SynchronizationContext.Current is the one
            // Application.Run installs, so posts from the hooks and scanners run on the form's
            // thread.
            form.Shown += (_1, _2) =>
            {
                var syncCtx = SynchronizationContext.Current;
                scannerHook = new ActiveWindowHook(
                    TranslatorConfig.Current.OnlyEnableForFiltered,
                    TranslatorConfig.Current.FilteredApps,
                    syncCtx);
                scannerController = new ScannerController(syncCtx);
                var scanTranslator = new ScanTranslator(
                    TranslatorConfig.Current.ServiceUrl,
                    TimeSpan.FromMilliseconds(TranslatorConfig.Current.ServiceTimeoutMS));
                scannerController.ScanReceived += (_3, e) => scanTranslator.HandleScanAsync(e.TextData);
                scannerHook.IsActiveChanged += (_3, _4) => scannerController.IsActive = scannerHook.IsActive;
                // Keys typed by the translator must land in this box for Typed to read them.
                box.Focus();
                start(box);
            };
            // Caps the run at ten seconds, so a test whose expected text never arrives still ends
            // and fails on its assertion.
            var deadline = DateTime.Now.AddSeconds(10);
            var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            timer.Tick += (_1, _2) =>
            {
                // The count of newline-separated pieces is one more than the lines typed: "9876\n"
                // gives 2 pieces, which is greater than 1, so the form closes.
                if (box.Text.Split('\n').Length > enters || DateTime.Now > deadline) form.Close();
            };
            Application.Run(form);
            timer.Dispose();
            // Disposing the hook removes it from the stub's static list, so Raise in later tests
            // no longer reaches it.
            scannerHook.Dispose();
            scannerController.Dispose();
            return box.Text;
        }

        /// <summary>
        /// Simulates a window owned by the given process coming to the front.
        /// </summary>
        static void Front(Process process) => WinEventHook.Raise(WinEvent.ForegroundWindowChanged, new Win32Window(process));

        static void Scan(string text) => HidScannerCollection.Receive(text);
    }

    // The translation service: answers every GET with the translation (404 where it is null) after a delay
    sealed class TranslationService : IDisposable
    {
        readonly HttpListener Listener = new HttpListener();
        public readonly List<string> Paths = new List<string>();

        public TranslationService(string translation, int delayMs)
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            TranslatorConfig.Current.ServiceUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/api/barcode/";
            port.Stop();
            this.Listener.Prefixes.Add(TranslatorConfig.Current.ServiceUrl);
            this.Listener.Start();
            // Accepts requests until Close makes the pending GetContextAsync fail, which ends the
            // loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await this.Listener.GetContextAsync();
                    // The lock guards Paths, since this loop runs on pool threads.
                    lock (this.Paths)
                    {
                        this.Paths.Add(ctx.Request.RawUrl);
                    }
                    // The answer is not awaited, so the loop accepts the next request during the
                    // delay.
                    var answer = Task.Delay(delayMs).ContinueWith(_ =>
                    {
                        // A null translation gives an empty body with status 404.
                        var body = Encoding.UTF8.GetBytes(translation ?? "");
                        ctx.Response.StatusCode = translation == null ? 404 : 200;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    });
                }
            });
        }

        public void Dispose()
        {
            this.Listener.Close();
        }
    }
}
