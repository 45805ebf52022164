using System.Drawing;

namespace Almelix.Handheld.AmbientScanClient.Properties
{
    // The tray icons, blank placeholders embedded beside this file
    class Resources
    {
        /// <summary>
        /// Each read loads a fresh Icon, so every caller gets its own copy.
        /// </summary>
        internal static Icon barcode => new Icon(typeof(Resources), "barcode.ico");

        internal static Icon barcode_red => new Icon(typeof(Resources), "barcode_red.ico");
    }
}
