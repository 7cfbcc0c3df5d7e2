/*
 * Drives the station installer's private static methods by reflection, against real files, the
 * current user's registry and real processes. The constructor points the data home, the
 * installer's InstallDir field and the working folder into a fresh temporary root. It also saves
 * the Desktop shortcuts and the uninstall key, and Dispose puts all of these back before deleting
 * the root. Call unwraps TargetInvocationException so tests can assert the installer's own
 * exception types. ReadKey snapshots the uninstall key with its value kinds so a restore can be
 * compared exactly. The tests start sh, sleep and ln as child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;
using Xunit;

namespace CyveRel.Tests
{
    // The installer works on process-wide places (environment, working folder, registry), so its
    // tests run alone.
    [CollectionDefinition("Installer", DisableParallelization = true)]
    public class InstallerCollection { }

    /// <summary>
    /// Each test gets its own LocalApplicationData (XDG_DATA_HOME under Mono), InstallDir and working
    /// folder (where the Start-menu shortcut lands under Mono). The Desktop shortcuts and the
    /// uninstall key stay in the user's places, so they are saved here and put back afterwards.
    /// </summary>
    [Collection("Installer")]
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER that the install writes and the tests save,
        /// compare and restore; it is the real user's entry, not a redirected one.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyveRel Station";
        /// <summary>
        /// GetType with throwOnError true makes a missing type fail the static initialiser at once
        /// instead of leaving a null that every test would trip over later.
        /// </summary>
        private static readonly Type Installer =
            Assembly.Load("CyveRel.StationInstaller").GetType("CyveRel.StationInstaller.Program", true);
        /// <summary>
        /// Expected payload files, written with forward slashes; the completeness check compares
        /// full paths, so "bin/..." must unpack into a real subfolder to match.
        /// </summary>
        private static readonly string[] PayloadEntries = {
            "CyveRel Station.exe", "CyveRel Station.exe.config", "CyveRel.StationServer.exe", "bin/CyveRel.PrintPrototype.exe" };

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own unique root; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "cyverel-installer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initialisers run before the constructor body, so this value and the next three are
        /// the originals, captured before the constructor changes them.
        /// </summary>
        private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string oldInstallDir = (string)Field("InstallDir").GetValue(null);
        private readonly string oldWorkingDirectory = Environment.CurrentDirectory;
        private readonly string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        private readonly bool desktopExisted;
        /// <summary>
        /// Maps each shortcut path to its original bytes, or to null when no file existed, so
        /// Dispose knows whether to rewrite or delete it.
        /// </summary>
        private readonly Dictionary<string, byte[]> desktopShortcuts = new Dictionary<string, byte[]>();
        /// <summary>
        /// Maps value name to value and kind, or is null when the key did not exist; null makes
        /// Dispose leave the key deleted.
        /// </summary>
        private readonly Dictionary<string, Tuple<object, RegistryValueKind>> savedKey;
        private readonly string programs;
        private readonly string installDir;

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            // Read after XDG_DATA_HOME is set, so under Mono this resolves inside root, e.g.
            // root/data/Programs, rather than in the user's folder.
            programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            installDir = Path.Combine(programs, "CyveRel Station");
            // InstallDir is static state of the installer, which is one reason the collection
            // disables parallel runs.
            Field("InstallDir").SetValue(null, installDir);
            Directory.CreateDirectory(Path.Combine(root, "work"));
            // Relative paths in the tests, such as the shortcut names, resolve inside this folder.
            Environment.CurrentDirectory = Path.Combine(root, "work");
            desktopExisted = Directory.Exists(desktop);
            // desktopExisted, read just before, lets Dispose remove the Desktop again only if it
            // was created here and is left empty.
            Directory.CreateDirectory(desktop);
            foreach (var name in new[] { "CyveRel Station.lnk", "CyveRel PrintStation.lnk" })
            {
                var path = Path.Combine(desktop, name);
                desktopShortcuts[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            savedKey = ReadKey();
        }

        public void Dispose()
        {
            // Removes whatever the test left, including a key created when none existed before;
            // false keeps a missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (savedKey != null)
                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    foreach (var value in savedKey) key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            foreach (var shortcut in desktopShortcuts)
            {
                // A test may put a folder at a shortcut path; the non-recursive delete clears it
                // before the file is restored.
                if (Directory.Exists(shortcut.Key)) Directory.Delete(shortcut.Key);
                if (shortcut.Value != null) File.WriteAllBytes(shortcut.Key, shortcut.Value);
                else if (File.Exists(shortcut.Key)) File.Delete(shortcut.Key);
            }
            if (!desktopExisted && Directory.GetFileSystemEntries(desktop).Length == 0) Directory.Delete(desktop);
            Environment.CurrentDirectory = oldWorkingDirectory;
            Field("InstallDir").SetValue(null, oldInstallDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // Runs after the working folder has moved back out of root, since the current
            // directory sits inside the tree being deleted.
            Directory.Delete(root, true);
        }

        [Fact]
        public void Install_unpacks_the_embedded_payload_and_passes_the_completeness_check()
        {
            // Call rethrows the installer's own exception, so a failed install shows its real
            // error here rather than a reflection wrapper.
            Assert.True((bool)Call("Install", true));

            // Entries named with a backslash would land as single files in the folder and fail the check.
            Assert.Equal(
                PayloadEntries.Concat(new[] { "Uninstall CyveRel Station.exe" }).Select(name => Path.Combine(installDir, name)).OrderBy(name => name),
                Directory.GetFiles(installDir, "*", SearchOption.AllDirectories).OrderBy(name => name));
            // Only the install folder may remain under Programs, so any staging or backup sibling
            // must have been removed.
            Assert.Equal(new[] { installDir }, Directory.GetDirectories(programs));
            // InstallLocation must hold the redirected folder, showing that this install wrote the
            // key.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal(installDir, key.GetValue("InstallLocation"));
        }

        [Fact]
        public void Failed_install_puts_back_the_previous_folder_and_shortcuts()
        {
            Directory.CreateDirectory(installDir);
            // A marker from a previous installation that must survive the failed install
            // untouched.
            File.WriteAllText(Path.Combine(installDir, "previous.txt"), "previous");
            // Under Mono the Start-menu folder is empty, so these shortcuts sit in the working folder;
            // the install deletes the one under the old name.
            File.WriteAllText("CyveRel Station.lnk", "old shortcut");
            // A folder in place of the Desktop shortcut makes the install fail after the swap.
            Directory.CreateDirectory(Path.Combine(desktop, "CyveRel PrintStation.lnk"));

            // Because Call rethrows the inner exception, Assert.Throws sees the installer's
            // UnauthorizedAccessException directly.
            Assert.Throws<UnauthorizedAccessException>(() => Call("Install", true));

            // Exactly the old file is back, so the new payload was rolled back and the previous
            // folder restored.
            Assert.Equal(new[] { Path.Combine(installDir, "previous.txt") }, Directory.GetFiles(installDir));
            // No staging or backup folder is left beside the restored one.
            Assert.Equal(new[] { installDir }, Directory.GetDirectories(programs));
            // The shortcut deleted during the install has been put back with its old content.
            Assert.Equal("old shortcut", File.ReadAllText("CyveRel Station.lnk"));
            Assert.False(File.Exists("CyveRel PrintStation.lnk"));
        }

        [Fact]
        public void Metadata_restore_writes_back_the_key_values_with_their_kinds_or_removes_a_new_key()
        {
            // The test expects InstallationMetadata's constructor to snapshot the key and Restore
            // to write that snapshot back.
            var metadataType = Installer.GetNestedType("InstallationMetadata", BindingFlags.NonPublic);
            var restore = metadataType.GetMethod("Restore", BindingFlags.Instance | BindingFlags.NonPublic);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                key.SetValue("InstallLocation", "%LOCALAPPDATA%\\Programs", RegistryValueKind.ExpandString);
            var before = ReadKey();
            // nonPublic true lets Activator use a non-public parameterless constructor.
            var metadata = Activator.CreateInstance(metadataType, true);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                // One changed value and one added value; Restore must revert the first and drop
                // the second.
                key.SetValue("InstallLocation", installDir);
                key.SetValue("DisplayVersion", "0.2.78");
            }
            restore.Invoke(metadata, null);
            // Dictionary equality here compares pair by pair, so both the values and their kinds
            // must match.
            Assert.Equal(before, ReadKey());

            // Second case: the snapshot is taken while the key is absent, so a key created
            // afterwards must be removed by Restore.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            metadata = Activator.CreateInstance(metadataType, true);
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
            restore.Invoke(metadata, null);
            Assert.Null(ReadKey());
        }

        [Theory]
        [InlineData("", true)]
        [InlineData(".staging-0123456789abcdef0123456789abcdef", true)]
        [InlineData(".previous-0123456789abcdef0123456789abcdef", true)]
        [InlineData(".previous-old", false)]
        [InlineData("2", false)]
        [InlineData("/..", false)]
        public void Safe_tree_accepts_only_the_install_staging_and_backup_folders(string suffix, bool safe)
        {
            // Rejected cases: "2" makes a sibling whose name only starts like the folder, "/.."
            // climbs out of it, and ".previous-old" lacks the hex suffix of the accepted backup
            // names.
            var call = Record.Exception(() => Call("EnsureSafeTree", installDir + suffix));
            if (safe) Assert.Null(call);
            else Assert.IsType<IOException>(call);
        }

        [Fact]
        public void Safe_tree_rejects_a_link_above_or_inside_the_folder()
        {
            var target = Path.Combine(root, "elsewhere");
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(Path.Combine(installDir, "bin"));
            // A symbolic link inside the tree pointing outside root must be refused.
            Link(target, Path.Combine(installDir, "bin", "link"));
            Assert.IsType<IOException>(Record.Exception(() => Call("EnsureSafeTree", installDir)));

            Directory.Delete(installDir, true);
            Directory.Delete(programs);
            // Now Programs itself is a link above the folder, which does not exist any more; the
            // check must still refuse.
            Link(target, programs);
            Assert.IsType<IOException>(Record.Exception(() => Call("EnsureSafeTree", installDir)));
        }

        /// <summary>
        /// Each value contains digits but is not plain positive digits: it has a sign, a leading
        /// space, or is zero.
        /// </summary>
        [Theory]
        [InlineData("+42")]
        [InlineData(" 42")]
        [InlineData("0")]
        public void Update_rejects_a_process_id_that_is_not_plain_positive_digits(string processId)
        {
            // Main reports the error in a message box; the timer closes it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                // The WinForms timer ticks only while a message loop runs, which the modal message
                // box provides, so closing the forms lets Main return.
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the collection first, because closing a form changes OpenForms
                    // during the loop.
                    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                        form.Close();
                };
                timer.Start();
                // The string array is wrapped in an object array so reflection passes it as Main's
                // single argument; 1 is the expected error exit code.
                Assert.Equal(1, Call("Main", new object[] { new[] { "/update", processId } }));
            }
            // A rejected process id must stop Main before anything is installed.
            Assert.False(Directory.Exists(installDir));
        }

        [Fact]
        public void Update_waits_only_for_an_ended_parent_or_the_installed_launcher()
        {
            // The test process itself is running and is not the installed launcher, so it is
            // refused outright.
            Assert.IsType<ArgumentException>(Record.Exception(() =>
                Call("WaitForUpdateParent", Process.GetCurrentProcess().Id)));

            using (var ended = Process.Start(new ProcessStartInfo("sh", "-c true") { UseShellExecute = false }))
            {
                ended.WaitForExit();
                // A process that has already ended is accepted and the call returns without
                // waiting.
                Assert.Null(Record.Exception(() => Call("WaitForUpdateParent", ended.Id)));
            }

            using (var foreign = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
                try
                {
                    // A running process that is not the installed launcher is refused with
                    // IOException.
                    Assert.IsType<IOException>(Record.Exception(() => Call("WaitForUpdateParent", foreign.Id)));
                }
                finally
                {
                    // Killed in finally so sleep does not outlive a failed assertion.
                    foreign.Kill();
                }
        }

        [Fact]
        public void Remove_waits_for_the_first_uninstaller_that_is_not_its_child_and_then_uninstalls()
        {
            Assert.True((bool)Call("Install", true));
            // The first uninstaller is the helper's sibling, not its child: here a shell's child that
            // ends two seconds later (the shell reaps it).
            using (var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 >/dev/null & echo $!; wait\"")
                       { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The line is the background process id from echo $!, a process the helper cannot
                // wait on as its parent.
                var first = shell.StandardOutput.ReadLine();
                // "Удалить программу…?" and "CyveRel удалён…" are answered with OK; an error box too.
                Station.Answer(System.Windows.Forms.DialogResult.OK);
                // An exit code of 0 means the wait and the uninstall both succeeded.
                Assert.Equal(0, Call("Main", new object[] { new[] { "/remove", first } }));
                Station.Answer(form => false);
            }
            // The uninstall removed the folder, the uninstall key and the Desktop shortcut.
            Assert.False(Directory.Exists(installDir));
            Assert.Null(ReadKey());
            Assert.False(File.Exists(Path.Combine(desktop, "CyveRel PrintStation.lnk")));
        }

        private static FieldInfo Field(string name) => Installer.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Invokes a private static installer method; ExceptionDispatchInfo rethrows the inner
        /// exception with its original stack, so tests assert types like IOException directly.
        /// </summary>
        private static object Call(string name, params object[] args)
        {
            try
            {
                return Installer.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // Never reached, since Throw always throws; it keeps the catch block from falling
                // through.
                throw;
            }
        }

        /// <summary>
        /// Returns null when the key is missing; DoNotExpandEnvironmentNames keeps
        /// "%LOCALAPPDATA%\\Programs" as stored, so an expanded rewrite would not compare equal.
        /// </summary>
        private static Dictionary<string, Tuple<object, RegistryValueKind>> ReadKey()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return key?.GetValueNames().ToDictionary(name => name, name => Tuple.Create(
                    key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)));
        }

        private static void Link(string target, string link)
        {
            // Paths are quoted so names with spaces survive, and the wait ensures the link exists
            // before the next step uses it.
            using (var ln = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
                ln.WaitForExit();
        }
    }
}
