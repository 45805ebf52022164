/*
 * Entry point: loads App's XAML, then runs the WPF application on an STA thread, as WPF requires.
 */
using Almelix.HidBarcodeScanner;
using System;
using System.Windows;

namespace Almelix.Handheld.AmbientScanClient
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
