/*
 * Fetches a JSON update manifest, decides whether it offers a version newer than the running
 * assembly, downloads the installer it names and checks the file's size and SHA-256 against it.
 * The manifest from CheckAsync feeds the other methods, and the path DownloadAsync returns is what
 * VerifyInstallerAsync checks. Both network calls tie the cancellation token to WebRequest.Abort,
 * so cancelling ends a pending request. Nothing is shared between calls except the fixed download
 * path under UpdatesDirectory.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CyveRel.Station {
    /// <summary>
    /// Reads the update manifest from the address in the appSettings key UpdateManifestUrl, fetches
    /// the installer it names into UpdatesDirectory and checks the file against it. Both addresses
    /// may be http(s):// or file://.
    /// </summary>
    internal static class StationUpdates {
        /// <summary>
        /// The path is rebuilt on every access and is not created here; DownloadAsync creates it.
        /// </summary>
        internal static string UpdatesDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveRel", "Station", "Updates"); } }
        internal static async Task<StationUpdateManifest> CheckAsync(CancellationToken cancellation) {
            string address = ConfigurationManager.AppSettings["UpdateManifestUrl"];
            if (String.IsNullOrWhiteSpace(address)) throw new InvalidOperationException("Адрес проверки обновлений не задан.");
            WebRequest request = WebRequest.Create(new Uri(address));
            // Disposing the registration when the block ends stops a later cancellation from
            // aborting a request that has already finished.
            using (cancellation.Register(request.Abort))
            using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<StationUpdateManifest>(await reader.ReadToEndAsync().ConfigureAwait(false));
        }
        /// <summary>
        /// The running version comes from the launcher's AssemblyVersion. A version that does not
        /// parse is never newer.
        /// </summary>
        internal static bool IsNewer(StationUpdateManifest manifest) {
            Version offered;
            return manifest != null && Version.TryParse(manifest.version, out offered) && offered > typeof(StationUpdates).Assembly.GetName().Version;
        }
        /// <summary>
        /// Percent is measured against the manifest's byte count. The callers verify the file.
        /// </summary>
        internal static async Task<string> DownloadAsync(StationUpdateManifest manifest, IProgress<int> progress, CancellationToken cancellation) {
            Directory.CreateDirectory(UpdatesDirectory);
            // The file name is fixed and FileMode.Create truncates it, so each download overwrites
            // the previous one.
            string file = Path.Combine(UpdatesDirectory, "CyveRel.StationInstaller.exe");
            WebRequest request = WebRequest.Create(new Uri(manifest.installerUrl));
            using (cancellation.Register(request.Abort))
            using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true)) {
                byte[] buffer = new byte[81920];
                long received = 0;
                // Starting at -1 makes the first chunk report even when it rounds to 0 percent.
                int read, reported = -1;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0) {
                    await target.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                    received += read;
                    // For example, with 1,000,000 expected bytes and 250,000 received, this gives
                    // 25. Min caps the value at 100 when more bytes arrive than expected. A count
                    // of zero or less always reports 0.
                    int percent = manifest.bytes > 0 ? (int)Math.Min(100, received * 100 / manifest.bytes) : 0;
                    if (percent != reported) progress.Report(reported = percent);
                }
            }
            return file;
        }
        internal static async Task VerifyInstallerAsync(string file, StationUpdateManifest manifest, CancellationToken cancellation) {
            // The cheap length check runs first, so a wrong-sized file is rejected without hashing
            // it.
            if (new FileInfo(file).Length != manifest.bytes) throw new InvalidDataException("Размер файла обновления не совпадает с ожидаемым.");
            // The synchronous ComputeHash runs on the thread pool, so the caller's thread is not
            // blocked while the file is read.
            byte[] hash = await Task.Run(delegate {
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return sha.ComputeHash(stream);
            }, cancellation).ConfigureAwait(false);
            // BitConverter gives dash-separated uppercase hex such as "AB-CD". With the dashes
            // removed and case ignored, it matches a manifest hash in either case.
            if (!String.Equals(BitConverter.ToString(hash).Replace("-", ""), manifest.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Контрольная сумма файла обновления не совпадает.");
        }
    }
}
