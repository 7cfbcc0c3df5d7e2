/*
 * Exercises the launcher's update flow in two ways: whole-window tests run the real StationContext
 * with its own server and click its check and install buttons, while unit tests call static
 * StationUpdates methods directly by reflection. SetManifestUrl points the launcher at a
 * manifest.json that UpdateFolder writes in a temporary folder, reached through file URIs, and
 * WithStation resets the address to empty afterwards. The expected running version is 0.2.78, so
 * only 0.2.79 counts as newer. Installer verification compares both byte count and SHA-256 with
 * the manifest.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    // StationUpdates and StationUpdateManifest are internal to the launcher, so they are reached by reflection.
    public class UpdateTests
    {
        /// <summary>
        /// Passing true to GetType throws at type initialisation if a type is missing, so every
        /// test in the class fails at once rather than with null errors.
        /// </summary>
        static readonly Assembly Launcher = Assembly.Load("CyveRel Station");
        static readonly Type Updates = Launcher.GetType("CyveRel.Station.StationUpdates", true);
        static readonly Type ManifestType = Launcher.GetType("CyveRel.Station.StationUpdateManifest", true);

        /// <summary>
        /// Collects progress values in the order reported, so the last entry is the final
        /// percentage.
        /// </summary>
        sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            public void Report(int value) { Reports.Add(value); }
        }

        /// <summary>
        /// Values go through the manifest's public property setters; bytes defaults to 0 when only
        /// a version matters.
        /// </summary>
        static object Manifest(string version, string installerUrl = null, string sha256 = null, long bytes = 0)
        {
            var manifest = Activator.CreateInstance(ManifestType);
            ManifestType.GetProperty("version").SetValue(manifest, version);
            ManifestType.GetProperty("installerUrl").SetValue(manifest, installerUrl);
            ManifestType.GetProperty("sha256").SetValue(manifest, sha256);
            ManifestType.GetProperty("bytes").SetValue(manifest, bytes);
            return manifest;
        }

        /// <summary>
        /// Only static non-public methods are looked up. Exceptions from Invoke are not unwrapped
        /// here: ThrowsAsync sees an error only when it travels inside the returned task, while one
        /// thrown during Invoke arrives wrapped in TargetInvocationException.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            return Updates.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        static string UpdatesDirectory
        {
            get { return (string)Updates.GetProperty("UpdatesDirectory", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The launcher reads UpdateManifestUrl from the appSettings of the running program's .config, which for the
        /// tests is the test host's. AppSettings is read-only at run time under both runtimes, so the value is written
        /// into that file and the section is read again (Mono's RefreshSection does nothing: its configuration system
        /// is replaced instead).
        /// </summary>
        static void SetManifestUrl(string url)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves exactly one entry with the new value.
            config.AppSettings.Settings.Remove("UpdateManifestUrl");
            config.AppSettings.Settings.Add("UpdateManifestUrl", url);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            // Where this field does not exist the lookup gives null and only RefreshSection
            // applies; otherwise a fresh instance of the same type, made through its non-public
            // constructor (true), replaces the cached one so appSettings is read from disk again.
            var monoSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            if (monoSystem != null) monoSystem.SetValue(null, Activator.CreateInstance(monoSystem.GetValue(null).GetType(), true));
        }

        /// <summary>An update folder as a user makes it: the installer file and manifest.json naming it with its hash and size.</summary>
        static string UpdateFolder(string root, string version, byte[] installer, byte[] served)
        {
            // The manifest states the hash and size of installer, but served is what lands on
            // disk: passing different arrays makes a file that fails verification. For example
            // {1,2,3} against {1,2,4} has the same size 3, so only the hash check catches it.
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, "CyveRel.StationInstaller.exe");
            File.WriteAllBytes(file, served);
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"schemaVersion\":1,\"version\":\"" + version + "\",\"installerUrl\":\"" + new Uri(file).AbsoluteUri
                + "\",\"sha256\":\"" + Sha256(installer) + "\",\"bytes\":" + installer.Length + ",\"signature\":\"\"}");
            return new Uri(Path.Combine(root, "manifest.json")).AbsoluteUri;
        }

        /// <summary>Runs the launcher's context as Program does (its own server, the window on the ready line) and hands the window to the test.</summary>
        static void WithStation(Action<object, Form> test)
        {
            // The environment variables are set before the context is built so its own server uses
            // folders under this temporary root.
            var root = Path.Combine(Path.GetTempPath(), "cyverel-update-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CYVEREL_STATION_DATA", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("CYVEREL_CLOUD_DIR", Path.Combine(root, "cloud"));
            Station.Call(Station.Type("StationLanguage"), "Set", "ru");
            var context = Activator.CreateInstance(Station.Type("StationContext"), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { false, null, false }, null);
            try
            {
                // The form is created on the ready line, so it may still be null at first; the
                // test starts only after it exists and has finished loading.
                Station.Pump(() => Station.Field<Form>(context, "form") != null && !Station.Field<bool>(Station.Field<Form>(context, "form"), "loading"));
                Station.Click(Station.Field<Form>(context, "form"), "settingsNav");
                test(context, Station.Field<Form>(context, "form"));
            }
            finally
            {
                // Resetting to empty keeps tests independent: CheckWithoutAddressFails expects no
                // address, and tests run one at a time.
                SetManifestUrl("");
                Station.Call(context, "TryExitStation", true);
                ((IDisposable)context).Dispose();
                // Leftover files still in use only leave the temporary folder behind.
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void WindowCheckShowsFailureNewerAndCurrentVersion()
        {
            WithStation((context, form) =>
            {
                Station.Click(form, "checkUpdates");
                // No manifest address is set yet, so the check fails and reports it.
                Station.Pump(() => Station.Text(form, "updateStatusText") == "Не удалось проверить обновления. Повторите позже.");
                var installer = new byte[] { 1, 2, 3 };
                var folder = Path.Combine(Path.GetTempPath(), "cyverel-update-" + Guid.NewGuid().ToString("N"));
                SetManifestUrl(UpdateFolder(folder, "0.2.79", installer, installer));
                Station.Click(form, "checkUpdates");
                Station.Pump(() => Station.Field<Control>(form, "updateBanner").Visible);
                Assert.Equal("Доступна версия 0.2.79", Station.Text(form, "updateBannerText"));
                Assert.True(Station.Field<Control>(form, "installUpdate").Enabled);
                // The same folder and URL are rewritten with a version below 0.2.78, so the next
                // check reads the new manifest, reports the installed version and hides the
                // banner.
                UpdateFolder(folder, "0.2.77", installer, installer);
                Station.Click(form, "checkUpdates");
                Station.Pump(() => Station.Text(form, "updateStatusText") == "Установлена последняя версия PrintStation: 0.2.78");
                Assert.False(Station.Field<Control>(form, "updateBanner").Visible);
                Directory.Delete(folder, true);
            });
        }

        [Fact]
        public void InstallRefusesTamperedInstallerAndCancelsPrepare()
        {
            WithStation((context, form) =>
            {
                var folder = Path.Combine(Path.GetTempPath(), "cyverel-update-" + Guid.NewGuid().ToString("N"));
                SetManifestUrl(UpdateFolder(folder, "0.2.79", new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 4 }));
                Station.Click(form, "checkUpdates");
                Station.Pump(() => Station.Field<Control>(form, "updateBanner").Visible);
                Station.Click(form, "installUpdate");
                // Waiting for checkUpdates to be enabled as well as for the message means the
                // failed install has fully finished before the asserts run.
                Station.Pump(() => Station.Text(form, "updateBannerText") == "Не удалось загрузить или проверить обновление. Станция продолжает работу; повторите позже." && Station.Field<Control>(form, "checkUpdates").Enabled);
                // The station did not start exiting, and the next line confirms the server's
                // prepare was withdrawn.
                Assert.False((bool)Station.Field<object>(context, "exiting"));
                Assert.Contains("\"updatePrepared\":false", Diagnostics(Station.Field<string>(context, "stationUrl")));
                Directory.Delete(folder, true);
            });
        }

        static string Diagnostics(string stationUrl)
        {
            // Same request shape as StationServer.Call: the key is the fragment of the station
            // URL, sent in X-Print-Key.
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(new Uri(stationUrl), "/api/diagnostics"));
            request.Proxy = null;
            request.Headers["X-Print-Key"] = new Uri(stationUrl).Fragment.TrimStart('#');
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        [Theory]
        [InlineData("0.2.79", true)]
        [InlineData("0.2.78", false)]
        [InlineData("0.2.77", false)]
        public void OnlyALaterVersionIsNewer(string version, bool newer)
        {
            // The manifest carries only a version here, since IsNewer is expected to read nothing
            // else.
            Assert.Equal(newer, (bool)Call("IsNewer", Manifest(version)));
        }

        [Fact]
        public async Task CheckWithoutAddressFails()
        {
            // Relies on no manifest address being configured, which WithStation restores after
            // each window test.
            await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)Call("CheckAsync", CancellationToken.None));
        }

        [Fact]
        public async Task DownloadFillsUpdatesFolderWithProgress()
        {
            // Seed 7 fixes the 300000 random bytes, so every run downloads the same content.
            var payload = new byte[300000];
            new Random(7).NextBytes(payload);
            var source = Path.Combine(Path.GetTempPath(), "cyverel-update-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(source, payload);
            string file = null;
            try
            {
                var progress = new Recorder();
                var task = (Task<string>)Call("DownloadAsync", Manifest("0.2.79", new Uri(source).AbsoluteUri, Sha256(payload), payload.Length), progress, CancellationToken.None);
                file = await task;
                // Full paths are compared to remove differences in relative parts and separators.
                Assert.Equal(Path.GetFullPath(UpdatesDirectory), Path.GetFullPath(Path.GetDirectoryName(file)));
                Assert.Equal(payload, File.ReadAllBytes(file));
                Assert.Equal(100, progress.Reports[progress.Reports.Count - 1]);
                // More than one report means progress was given during the copy, not only at the
                // end.
                Assert.True(progress.Reports.Count > 1);
            }
            finally
            {
                File.Delete(source);
                if (file != null) File.Delete(file);
            }
        }

        [Fact]
        public async Task VerifyRefusesWrongSizeOrHash()
        {
            var payload = new byte[1000];
            new Random(3).NextBytes(payload);
            var file = Path.Combine(Path.GetTempPath(), "cyverel-update-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(file, payload);
            try
            {
                // The correct hash with a size one byte too large isolates the size check.
                await Assert.ThrowsAsync<InvalidDataException>(() => (Task)Call("VerifyInstallerAsync", file, Manifest("0.2.79", null, Sha256(payload), payload.Length + 1), CancellationToken.None));
                // The correct size with a well-formed but unmatched 64-character hash isolates the
                // hash check.
                await Assert.ThrowsAsync<InvalidDataException>(() => (Task)Call("VerifyInstallerAsync", file, Manifest("0.2.79", null, new string('0', 64), payload.Length), CancellationToken.None));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
