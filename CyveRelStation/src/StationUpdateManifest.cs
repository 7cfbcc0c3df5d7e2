/*
 * Holds an update manifest as plain settable properties with lowercase names, a shape
 * JavaScriptSerializer can fill from matching JSON keys.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station {
    internal sealed class StationUpdateManifest {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string installerUrl { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// A long, so sizes beyond the int range still fit.
        /// </summary>
        public long bytes { get; set; }
        public string signature { get; set; }
    }
}
