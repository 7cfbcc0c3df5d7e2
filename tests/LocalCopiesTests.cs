/*
 * Checks the local-copy panel of the settings section. After one photo is downloaded, the archive
 * and storage texts report it, clearing the save checkbox is stored on the server, and the
 * open-folder button hands the pictures folder to the desktop opener. A shell script named
 * xdg-open, placed first on PATH, writes the path it receives to a file so the test can read which
 * folder was opened; PATH is restored in the finally block.
 */
using System;
using System.Drawing;
using System.IO;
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
                // The script echoes its first argument into the record file, whose path is
                // single-quoted inside the script.
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
                // A file written with WriteAllText has no execute bit, so chmod adds it before the
                // launcher tries to run the script.
                System.Diagnostics.Process.Start("chmod", "+x '" + Path.Combine(bin, "xdg-open") + "'").WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                // Prepending the folder makes this script win over any system opener for processes
                // started from here on.
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                var form = Station.Open(server);
                try
                {
                    Assert.Contains("Оригиналов на ПК: 1", Station.Text(form, "archiveText"));
                    Assert.Contains("Фотографии и история: ", Station.Text(form, "storageText"));
                    Assert.Contains(" · Свободно: ", Station.Text(form, "storageText"));

                    // Clearing the box saves at once; the pump waits for the panel text to change
                    // before the server's setting is checked.
                    Station.Field<CheckBox>(form, "savePhotosLocally").Checked = false;
                    Station.Pump(() => Station.Text(form, "archiveText").Contains("Сохранение новых копий выключено."));
                    Assert.False((bool)server.Settings()["savePhotosLocally"]);

                    Input.Settings(form);
                    Station.Click(form, "openArchive");
                    Station.Pump(() => File.Exists(opened) && !Station.Field<bool>(form, "loading"));
                    // The expected folder is the CyveRel subfolder of the server's pictures
                    // folder, and it exists after the click.
                    string folder = Path.Combine(server.Pictures, "CyveRel");
                    Assert.Equal(folder, File.ReadAllText(opened).Trim());
                    Assert.True(Directory.Exists(folder));
                    Assert.Equal("Запрос на открытие папки передан Проводнику Windows.", Station.Text(form, "message"));
                }
                finally { Station.Close(form); Environment.SetEnvironmentVariable("PATH", path); }
            }
        }
    }
}
