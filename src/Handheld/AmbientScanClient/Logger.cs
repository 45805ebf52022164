/*
 * Writes prefixed lines to the debug output; Error is written exactly like Info.
 */
using System.Windows;

namespace Almelix.Handheld.AmbientScanClient
{
    class Logger
    {

        internal static void Info(string v)
        {
            System.Diagnostics.Debug.WriteLine("EBCX: " + v);
        }

        internal static void Error(string v, params object[] s)
            => Info(v, s);
        /// <summary>
        /// Placeholders in v are filled from s in order through string.Format.
        /// </summary>
        internal static void Info(string v, params object[] s)
        {
            Info(string.Format(v, s));
        }
    }
}
