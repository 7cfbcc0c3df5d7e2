/*
 * Tests that the window's install action has the station server prepare for an update, withdraws
 * that when the installer does not start, and is refused while the server still has work. Offer
 * builds an update manifest by reflection that points at a local file with a matching SHA-256 and
 * size, then passes it to SetAvailableUpdate. Install waits out any load, clicks the install
 * button and pumps until the download flag clears. The test swaps the window's InstallUpdate
 * delegate, so no installer ever runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    public class UpdatePrepareTests
    {
        /// <summary>An update the window is told of, as the check hands it over, with its installer in a local file.</summary>
        static void Offer(Form form, string root)
        {
            // The bytes are arbitrary content; the hash and byte count below are computed from
            // this same array, so the window's checks on the downloaded file pass.
            byte[] installer = new byte[] { 77, 90, 1, 2, 3 };
            string file = Path.Combine(root, "installer.exe");
            File.WriteAllBytes(file, installer);
            var manifest = Activator.CreateInstance(Station.Type("StationUpdateManifest"));
            manifest.GetType().GetProperty("version").SetValue(manifest, "0.2.79");
            // A file URI lets the download read the local file instead of a network address.
            manifest.GetType().GetProperty("installerUrl").SetValue(manifest, new Uri(file).AbsoluteUri);
            // The hash is lowercase hex with the dashes removed, 64 characters, the same form
            // UpdateTests builds.
            using (var sha = SHA256.Create()) manifest.GetType().GetProperty("sha256").SetValue(manifest, BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant());
            manifest.GetType().GetProperty("bytes").SetValue(manifest, (long)installer.Length);
            Station.Call(form, "SetAvailableUpdate", manifest);
        }

        static void Install(Form form)
        {
            // The window's actions refuse to run while it loads, so the click would do nothing
            // until loading clears.
            Station.Pump(() => !Station.Field<bool>(form, "loading"));
            Station.Click(form, "installUpdate");
            Station.Pump(() => !Station.Field<bool>(form, "downloadingUpdate"));
        }

        [Fact]
        public void PrepareIsCancelledWhenTheInstallerDoesNotStartAndRefusedWhileBusy()
        {
            using (var server = new StationServer())
            {
                var form = Station.Open(server);
                try
                {
                    bool? preparedDuringInstall = null;
                    // The replacement runs at the moment the installer would start: it reads
                    // diagnostics then, so preparedDuringInstall shows whether prepare was in
                    // force at launch, and returning false stands for an installer that did not
                    // start.
                    form.GetType().GetProperty("InstallUpdate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, new Func<string, Task<bool>>(file =>
                    {
                        preparedDuringInstall = server.Call("/api/diagnostics").Contains("\"updatePrepared\":true");
                        return Task.FromResult(false);
                    }));
                    Input.Settings(form);
                    Offer(form, server.Root);
                    Install(form);
                    Assert.True(preparedDuringInstall);
                    // After the failed start, the flag is back to false, so the window withdrew
                    // the prepare it had made.
                    Assert.Contains("\"updatePrepared\":false", server.Call("/api/diagnostics"));
                    Assert.Equal("Не удалось безопасно запустить обновление. Станция продолжает работу; повторите позже.", Station.Text(form, "updateBannerText"));

                    // Downloaded photos still waiting for their layouts keep the station busy: prepare answers 409.
                    preparedDuringInstall = null;
                    string folder = Path.Combine(server.Root, "in");
                    // Three photos in one event, connected by its code and synced, leave the
                    // server with pending work.
                    server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(folder, "w1.jpg", Color.Plum), Input.Photo(folder, "w2.jpg", Color.Peru), Input.Photo(folder, "w3.jpg", Color.Teal));
                    server.Call("/api/cloud/connect", "POST", new Dictionary<string, object> { { "code", "CODE-1" } });
                    server.Call("/api/cloud/sync", "POST", new Dictionary<string, object>());
                    Install(form);
                    Assert.Equal("Дождитесь завершения текущих операций и нажмите «Обновить» ещё раз.", Station.Text(form, "updateBannerText"));
                    // Still null means the delegate never ran: the install stopped before any
                    // launch.
                    Assert.Null(preparedDuringInstall);
                    Assert.Contains("\"updatePrepared\":false", server.Call("/api/diagnostics"));
                }
                finally { Station.Close(form); }
            }
        }
    }
}
