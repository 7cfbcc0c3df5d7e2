using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyveRel.Tests
{
    // StationUpdates and StationUpdateManifest are internal to the launcher, so they are reached by reflection.
    public class UpdateTests
    {
        static readonly Assembly Launcher = Assembly.Load("CyveRel Station");
        static readonly Type Updates = Launcher.GetType("CyveRel.Station.StationUpdates", true);
        static readonly Type ManifestType = Launcher.GetType("CyveRel.Station.StationUpdateManifest", true);

        sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            public void Report(int value) { Reports.Add(value); }
        }

        static object Manifest(string version, string installerUrl = null, string sha256 = null, long bytes = 0)
        {
            var manifest = Activator.CreateInstance(ManifestType);
            ManifestType.GetProperty("version").SetValue(manifest, version);
            ManifestType.GetProperty("installerUrl").SetValue(manifest, installerUrl);
            ManifestType.GetProperty("sha256").SetValue(manifest, sha256);
            ManifestType.GetProperty("bytes").SetValue(manifest, bytes);
            return manifest;
        }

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

        [Theory]
        [InlineData("0.2.79", true)]
        [InlineData("0.2.78", false)]
        [InlineData("0.2.77", false)]
        public void OnlyALaterVersionIsNewer(string version, bool newer)
        {
            Assert.Equal(newer, (bool)Call("IsNewer", Manifest(version)));
        }

        [Fact]
        public async Task CheckWithoutAddressFails()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)Call("CheckAsync", CancellationToken.None));
        }

        [Fact]
        public async Task DownloadFillsUpdatesFolderWithProgress()
        {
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
                Assert.Equal(Path.GetFullPath(UpdatesDirectory), Path.GetFullPath(Path.GetDirectoryName(file)));
                Assert.Equal(payload, File.ReadAllBytes(file));
                Assert.Equal(100, progress.Reports[progress.Reports.Count - 1]);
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
                await Assert.ThrowsAsync<InvalidDataException>(() => (Task)Call("VerifyInstallerAsync", file, Manifest("0.2.79", null, Sha256(payload), payload.Length + 1), CancellationToken.None));
                await Assert.ThrowsAsync<InvalidDataException>(() => (Task)Call("VerifyInstallerAsync", file, Manifest("0.2.79", null, new string('0', 64), payload.Length), CancellationToken.None));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
