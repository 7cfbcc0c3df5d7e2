using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    public class LocalCopiesTests
    {
        [Fact]
        public void CopiesAreCountedSwitchedOffAndTheirFolderIsOpened()
        {
            using (var server = new StationServer())
            {
                server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(Path.Combine(server.Root, "in"), "w1.jpg", Color.Plum));
                Input.Download(server, "CODE-1");
                // The desktop's opener, as xdg-open: it notes the folder it was given.
                string bin = Path.Combine(server.Root, "bin"), opened = Path.Combine(server.Root, "opened.txt");
                Directory.CreateDirectory(bin);
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x '" + Path.Combine(bin, "xdg-open") + "'").WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                var form = Input.Open(server);
                try
                {
                    Assert.Contains("Оригиналов на ПК: 1", Input.Text(form, "archiveText"));
                    Assert.Contains("Фотографии и история: ", Input.Text(form, "storageText"));
                    Assert.Contains(" · Свободно: ", Input.Text(form, "storageText"));

                    Station.Field<CheckBox>(form, "savePhotosLocally").Checked = false;
                    Station.Pump(() => Input.Text(form, "archiveText").Contains("Сохранение новых копий выключено."));
                    Assert.False((bool)server.Settings()["savePhotosLocally"]);

                    Input.Settings(form);
                    Station.Click(form, "openArchive");
                    Station.Pump(() => File.Exists(opened) && !Station.Field<bool>(form, "loading"));
                    string folder = Path.Combine(server.Pictures, "CyveRel");
                    Assert.Equal(folder, File.ReadAllText(opened).Trim());
                    Assert.True(Directory.Exists(folder));
                    Assert.Equal("Запрос на открытие папки передан Проводнику Windows.", Input.Text(form, "message"));
                }
                finally { Station.Close(form); Environment.SetEnvironmentVariable("PATH", path); }
            }
        }
    }

    public class UpdatePrepareTests
    {
        /// <summary>An update the window knows of, with its installer in a local file.</summary>
        static void Offer(Form form, string root)
        {
            byte[] installer = new byte[] { 77, 90, 1, 2, 3 };
            string file = Path.Combine(root, "installer.exe");
            File.WriteAllBytes(file, installer);
            var manifest = Activator.CreateInstance(Station.Type("StationUpdateManifest"));
            manifest.GetType().GetProperty("version").SetValue(manifest, "0.2.79");
            manifest.GetType().GetProperty("installerUrl").SetValue(manifest, new Uri(file).AbsoluteUri);
            using (var sha = SHA256.Create()) manifest.GetType().GetProperty("sha256").SetValue(manifest, BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant());
            manifest.GetType().GetProperty("bytes").SetValue(manifest, (long)installer.Length);
            Station.SetField(form, "availableUpdate", manifest);
        }

        [Fact]
        public void PrepareIsCancelledWhenTheInstallerDoesNotStartAndRefusedWhileBusy()
        {
            using (var server = new StationServer())
            {
                var form = Input.Open(server);
                try
                {
                    bool? preparedDuringInstall = null;
                    form.GetType().GetProperty("InstallUpdate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, new Func<string, Task<bool>>(file =>
                    {
                        preparedDuringInstall = server.Call("/api/diagnostics").Contains("\"updatePrepared\":true");
                        return Task.FromResult(false);
                    }));
                    Offer(form, server.Root);
                    Station.Call(form, "OnInstallUpdateClick", null, EventArgs.Empty);
                    Station.Pump(() => !Station.Field<bool>(form, "downloadingUpdate"));
                    Assert.True(preparedDuringInstall);
                    Assert.Contains("\"updatePrepared\":false", server.Call("/api/diagnostics"));
                    Assert.Equal("Не удалось безопасно запустить обновление. Станция продолжает работу; повторите позже.", Input.Text(form, "updateBannerText"));

                    // Downloaded photos still being laid out keep the station busy: prepare answers 409.
                    preparedDuringInstall = null;
                    string folder = Path.Combine(server.Root, "in");
                    server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(folder, "w1.jpg", Color.Plum), Input.Photo(folder, "w2.jpg", Color.Peru), Input.Photo(folder, "w3.jpg", Color.Teal), Input.Photo(folder, "w4.jpg", Color.Tan));
                    server.Call("/api/cloud/connect", "POST", new System.Collections.Generic.Dictionary<string, object> { { "code", "CODE-1" } });
                    server.Call("/api/cloud/sync", "POST", new System.Collections.Generic.Dictionary<string, object>());
                    System.Threading.Thread.Sleep(800);
                    Station.Call(form, "OnInstallUpdateClick", null, EventArgs.Empty);
                    Station.Pump(() => !Station.Field<bool>(form, "downloadingUpdate"));
                    Assert.Equal("Дождитесь завершения текущих операций и нажмите «Обновить» ещё раз.", Input.Text(form, "updateBannerText"));
                    Assert.Null(preparedDuringInstall);
                }
                finally { Station.Close(form); }
            }
        }
    }
}
