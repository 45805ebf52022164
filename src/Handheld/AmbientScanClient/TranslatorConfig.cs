/*
 * Reads and writes the translator's settings in a registry key, with a default for each value: the
 * lookup base URL, the timeout, the filter mode and the process-name patterns. One shared instance
 * is exposed through Current.
 */
using Esatto.Win32.Registry;
using System;

namespace Almelix.Handheld.AmbientScanClient
{
    class TranslatorConfig : RegistrySettings
    {
        private TranslatorConfig() : base(@"In Touch Technologies\Presto\BarcodeTranslator")
        {
        }

        public string ServiceUrl
        {
            get => GetString("ServiceUrl", "https://portal.vendor.example/hha/api/barcode/")
                ?? throw new InvalidOperationException("Service URL is not configured");
            set => SetString("ServiceUrl", value);
        }

        public int ServiceTimeoutMS
        {
            // The default is 15000 ms, which is 15 seconds.
            get => GetInt("ServiceTimeoutMS", 15000);
            set => SetInt("ServiceTimeoutMS", value);
        }

        public bool OnlyEnableForFiltered
        {
            get => GetBool("OnlyEnableForFiltered", false);
            set => SetBool("OnlyEnableForFiltered", value);
        }

        public string[] FilteredApps
        {
            // These are regular expressions that ActiveWindowHook matches case-insensitively
            // against process names. The anchors require a match on the whole name.
            get => GetMultiString("FilteredApps", new[]{
                @"^Esatto.Wpf.Shell$", // Retrieval System
                @"^DeliveryBSM2$",     // Delivery
                @"^Esatto.DeaJournal.DesktopClient$", // DEA Cabinet
                @"^Almelix.Handheld.WpfWebShell$" // Handheld man app
            });
            set => SetMultiString("FilteredApps", value);
        }

        public static TranslatorConfig Current { get; } = new TranslatorConfig();
    }
}
