/*
 * Window whose bindings read from the ActiveWindowHook given as its data context.
 */
using System.Windows;

namespace Almelix.Handheld.AmbientScanClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        internal MainWindow(
            ActiveWindowHook scannerHook)
        {
            InitializeComponent();
            this.DataContext = scannerHook;
        }
    }
}
