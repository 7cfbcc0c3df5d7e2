/*
 * Installs, updates or removes a per-user program under LocalApplicationData\Programs, chosen by
 * the command line. Main parses the arguments, waits for any parent process, takes two named
 * mutexes and checks that the target tree is allowed, then calls Install or Uninstall. Install
 * unpacks the embedded zip into a staging folder, swaps it with the current install, and then
 * writes shortcuts and an uninstall registry entry. If that fails, it rolls back using an
 * InstallationMetadata snapshot taken beforehand. EnsureSafeTree runs before every move or
 * recursive delete, and it accepts only the install folder or its staging and GUID-named backup
 * siblings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveRel.StationInstaller;

internal static class Program
{
    private const string AppName = "CyveRel Station";
    /// <summary>
    /// Name of the new shortcuts and the uninstall DisplayName. Shortcuts named AppName are deleted
    /// by Install and Uninstall, and AppName is also the Run value that Uninstall removes.
    /// </summary>
    private const string ShortcutName = "CyveRel PrintStation";

    /// <summary>
    /// Per-user install root. EnsureSafeTree, EnsureStopped and the update-parent check all compare
    /// paths against this value, and the staging and backup folders are built by appending suffixes
    /// to it.
    /// </summary>
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "CyveRel Station");

    /// <summary>
    /// Snapshot of the shortcut files and the uninstall registry values as they were before an
    /// install, so Install's catch block can put them back exactly.
    /// </summary>
    private sealed class InstallationMetadata
    {
        private const string RegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyveRel Station";

        private readonly bool keyExisted;
        /// <summary>
        /// Key is the full .lnk path, and a null value records that the file did not exist, so
        /// Restore deletes it instead of rewriting it.
        /// </summary>
        private readonly Dictionary<string, byte[]> shortcuts = new();
        private readonly Dictionary<string, object> values = new();
        /// <summary>
        /// Kept beside each value so Restore writes it back with the same registry type, for
        /// example DWord rather than String.
        /// </summary>
        private readonly Dictionary<string, RegistryValueKind> kinds = new();

        internal InstallationMetadata()
        {
            // Covers two folders times two names, giving four shortcut paths. This is the same set
            // Install touches (it creates ShortcutName and deletes AppName in both folders).
            foreach (var shortcutFolder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            })
            {
                foreach (var name in new[] { AppName, ShortcutName })
                {
                    var path = Path.Combine(shortcutFolder, name + ".lnk");
                    shortcuts[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                }
            }

            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            keyExisted = key != null;
            if (key != null)
            {
                foreach (var name in key.GetValueNames())
                {
                    // DoNotExpandEnvironmentNames keeps ExpandString data in its raw %VAR% form,
                    // so writing it back with its saved kind does not bake in expanded paths.
                    values[name] = key.GetValue(
                        name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    kinds[name] = key.GetValueKind(name);
                }
            }
        }

        /// <summary>
        /// Undoes the changes Install made to shortcuts and the uninstall key; it is called only
        /// from Install's catch block.
        /// </summary>
        internal void Restore()
        {
            foreach (var item in shortcuts)
            {
                // Shortcuts that were absent before the install are removed, and those that
                // existed get their original bytes back.
                if (item.Value == null) DeleteIfExists(item.Key);
                else File.WriteAllBytes(item.Key, item.Value);
            }

            // If the key did not exist beforehand, the whole key Install created is removed;
            // passing false makes a missing key a no-op.
            if (!keyExisted)
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // Values added since the snapshot are deleted first, then every saved value is
            // rewritten, so the key ends up with exactly the earlier set.
            foreach (var name in key.GetValueNames())
                if (!values.ContainsKey(name)) key.DeleteValue(name, false);
            foreach (var item in values)
                key.SetValue(item.Key, item.Value, kinds[item.Key]);
        }
    }

    [System.STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // The installed uninstaller cannot delete its own running file, so it copies itself to
            // a uniquely named temp file. It then starts that copy with "/remove <own pid>" and
            // exits at once.
            if (args.Length == 1 && args[0] == "/uninstall")
            {
                var helper = Path.Combine(Path.GetTempPath(), "CyveRel-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, helper);
                Process.Start(new ProcessStartInfo(helper, "/remove " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = false
                });
                return 0;
            }
            // Accepted forms are no arguments (interactive install), "/remove <pid>" and "/update
            // <pid>". Anything else ends in the error box and exit code 1.
            var remove = args.Length == 2 && args[0] == "/remove";
            var updating = args.Length == 2 && args[0] == "/update";
            if (args.Length != 0 && !remove && !updating)
                throw new ArgumentException("Неизвестный параметр установщика.");
            if (updating)
            {
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // pass; zero is also refused.
                if (!int.TryParse(args[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var parentId) || parentId <= 0)
                    throw new ArgumentException("Неверный процесс обновления.");
                WaitForUpdateParent(parentId);
            }
            if (remove)
            {
                // Waits up to 30 seconds for the process that launched this temp copy to exit, so
                // its executable in the install folder is no longer in use.
                if (!int.TryParse(args[1], out var parentId) || parentId <= 0)
                    throw new ArgumentException("Неверный процесс удаления.");
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id; the
                    // empty catch treats that as the parent having already exited.
                    using var parent = Process.GetProcessById(parentId);
                    if (!WaitForExit(parent, 30000))
                        throw new IOException("Предыдущий процесс удаления ещё работает.");
                }
                catch (ArgumentException) { }
            }
            var startAfterUpdate = false;
            // Holding this mutex keeps a second installer from running at the same time, and both
            // mutexes are held until Install or Uninstall returns.
            using (var single = new System.Threading.Mutex(true, @"Local\CyveRel.Station.Install", out var createdNew))
            {
                if (!createdNew) throw new InvalidOperationException("Установщик уже запущен.");
                // Any process already owning this name blocks the operation, because the error
                // shown asks the user to quit the running program from its tray icon first.
                using (var station = new System.Threading.Mutex(true, @"Local\CyveRel.Station", out createdNew))
                {
                    if (!createdNew)
                        throw new InvalidOperationException("Сначала завершите CyveRel через значок рядом с часами.");
                    // Validates the install tree and checks that no print component is still
                    // running from it, before either removal or installation touches it.
                    EnsureSafeTree(InstallDir);
                    EnsureStopped();
                    // Install returns false only when the user cancels its first prompt, and that
                    // prompt appears only when not updating. So an update that completes always
                    // relaunches the program.
                    if (remove) Uninstall();
                    else startAfterUpdate = Install(updating) && updating;
                }
            }
            // The relaunch happens after both mutexes are released, so the started program can
            // take the second name itself.
            if (startAfterUpdate)
                Process.Start(new ProcessStartInfo(Path.Combine(InstallDir, "CyveRel Station.exe"))
                {
                    UseShellExecute = false,
                    WorkingDirectory = InstallDir
                });
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure, including argument errors and rolled-back installs, ends here as a
            // message box and exit code 1.
            MessageBox.Show(ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Only a process running the installed "CyveRel Station.exe" may ask for an update, and it
    /// must exit within 90 seconds. A parent that has already exited is accepted as is.
    /// </summary>
    private static void WaitForUpdateParent(int parentId)
    {
        // Refuses its own process id, since waiting for itself to exit would never succeed.
        if (parentId == Process.GetCurrentProcess().Id)
            throw new ArgumentException("Неверный процесс обновления.");
        Process parent;
        try
        {
            // A missing process is treated as a parent that has already exited.
            parent = Process.GetProcessById(parentId);
        }
        catch (ArgumentException)
        {
            return;
        }
        using (parent)
        {
            if (parent.HasExited) return;
            string path;
            // InvalidOperationException means the process exited before its module could be read,
            // so it is accepted. An access error is rethrown unless the process has since exited.
            try { path = parent.MainModule.FileName; }
            catch (InvalidOperationException) { return; }
            catch (System.ComponentModel.Win32Exception) { if (parent.HasExited) return; throw; }
            EnsureSafeTree(InstallDir);
            var expected = Path.GetFullPath(Path.Combine(InstallDir, "CyveRel Station.exe"));
            // Compared after normalising both paths and ignoring case, so only the executable
            // directly inside InstallDir qualifies.
            if (!string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Обновление должно быть запущено из установленного CyveRel PrintStation.");
            if (!WaitForExit(parent, 90000))
                throw new IOException("CyveRel PrintStation ещё завершает работу. Повторите обновление после его закрытия.");
        }
    }

    /// <summary>
    /// Waits up to the timeout for the process to end, as Process.WaitForExit(int) does on Windows.
    /// Mono returns false at once for a process that is not its own child, so HasExited is polled.
    /// </summary>
    private static bool WaitForExit(Process process, int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 100 ms, so a 30000 ms timeout means at most about 300 checks.
        while (!process.HasExited && watch.ElapsedMilliseconds < milliseconds)
            System.Threading.Thread.Sleep(100);
        // Reads HasExited once more, so a process that ends right at the deadline still counts as
        // exited.
        return process.HasExited;
    }

    private static bool Install(bool updating)
    {
        if (!updating && MessageBox.Show(
                "Установить станцию печати CyveRel для текущего пользователя?",
                AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return false;
        // Both suffixes use a 32-hex-digit GUID, which EnsureSafeTree and
        // TrimPreviousInstallations require before they will touch a backup folder.
        var stagingDir = InstallDir + ".staging-" + Guid.NewGuid().ToString("N");
        var previousDir = InstallDir + ".previous-" + Guid.NewGuid().ToString("N");
        // Taken before any file or registry change, so Restore can return to the pre-install
        // state.
        var previousMetadata = new InstallationMetadata();
        Directory.CreateDirectory(stagingDir);
        var installationPublished = false;
        var previousMoved = false;
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalneRel.Payload"))
            {
                if (stream == null) throw new InvalidOperationException("Установочные файлы повреждены.");
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                // Room needed is this executable's size (it is copied in as the uninstaller) plus
                // 32 MiB margin plus every entry's uncompressed length. For example, a 4 MiB exe
                // and 100 MiB of entries needs 136 MiB free. The checked addition throws
                // OverflowException instead of wrapping.
                var requiredBytes = new FileInfo(Application.ExecutablePath).Length + 32L * 1024 * 1024;
                foreach (var entry in zip.Entries) requiredBytes = checked(requiredBytes + entry.Length);
                if (new DriveInfo(Path.GetPathRoot(stagingDir)).AvailableFreeSpace < requiredBytes)
                    throw new IOException("Недостаточно свободного места для установки. Освободите место на диске и повторите попытку.");
                // The trailing separator means a sibling such as "...staging-x2" cannot pass the
                // prefix test below.
                var root = Path.GetFullPath(stagingDir + Path.DirectorySeparatorChar);
                foreach (var entry in zip.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // Rejects entries whose names use ".." or rooted paths to resolve outside the
                    // staging folder.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Установочные файлы содержат недопустимый путь.");
                    // Zip entries ending in a slash have an empty Name and stand for folders.
                    if (string.IsNullOrEmpty(entry.Name))
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is false, so a duplicate entry name makes extraction throw and
                        // the install roll back.
                        entry.ExtractToFile(target, false);
                    }
                }
            }
            // Copies this installer into the install as its uninstaller; the registry
            // UninstallString later points to it with "/uninstall".
            File.Copy(Application.ExecutablePath,
                Path.Combine(stagingDir, "Uninstall CyveRel Station.exe"),
                false);
            // The package must contain these three executables before the old install is replaced.
            foreach (var item in new[] {
                    "CyveRel Station.exe",
                    "CyveRel.StationServer.exe",
                    Path.Combine("bin", "CyveRel.PrintPrototype.exe") })
                if (!File.Exists(Path.Combine(stagingDir, item)))
                    throw new IOException("Неполный установочный пакет: " + item);

            EnsureSafeTree(InstallDir);
            if (Directory.Exists(InstallDir))
            {
                // The current install is moved aside rather than deleted, so the catch block can
                // move it back.
                Directory.Move(InstallDir, previousDir);
                previousMoved = true;
            }
            // From here on, a failure needs the published folder removed, which the
            // installationPublished flag records.
            Directory.Move(stagingDir, InstallDir);
            installationPublished = true;

            var executable = Path.Combine(InstallDir, "CyveRel Station.exe");
            foreach (var shortcutFolder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            })
            {
                // Creates the new shortcut and removes any shortcut under the other name in the
                // Programs menu and on the desktop.
                CreateShortcut(Path.Combine(shortcutFolder, ShortcutName + ".lnk"), executable);
                DeleteIfExists(Path.Combine(shortcutFolder, AppName + ".lnk"));
            }
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyveRel Station");
            key.SetValue("DisplayName", ShortcutName);
            key.SetValue("Publisher", "CyveRel");
            key.SetValue("DisplayVersion", "0.2.78");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("UninstallString", "\"" + Path.Combine(InstallDir, "Uninstall CyveRel Station.exe") + "\" /uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch
        {
            // Rollback order matters: the new install must leave InstallDir before the previous
            // one can be moved back to the same name.
            if (installationPublished)
            {
                EnsureSafeTree(InstallDir);
                Directory.Delete(InstallDir, true);
            }
            if (previousMoved) Directory.Move(previousDir, InstallDir);
            previousMetadata.Restore();
            throw;
        }
        finally
        {
            // The staging folder still exists only if the failure came before it was moved into
            // place.
            if (Directory.Exists(stagingDir))
            {
                EnsureSafeTree(stagingDir);
                Directory.Delete(stagingDir, true);
            }
        }
        var cleanupNotice = "";
        // Keeps the backup just made from this install, or the newest existing one if there was no
        // previous install. Lock and permission errors only add a note to the success message.
        try { TrimPreviousInstallations(previousMoved ? previousDir : null); }
        catch (IOException) { cleanupNotice = "\n\nЧасть прежних версий занята и будет очищена при следующем обновлении."; }
        catch (UnauthorizedAccessException) { cleanupNotice = "\n\nНе удалось очистить часть прежних версий. Текущая версия установлена."; }
        if (!updating)
            MessageBox.Show(
                "Установка завершена. Откройте CyveRel PrintStation через ярлык на рабочем столе или в меню «Пуск»." + cleanupNotice,
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private static void TrimPreviousInstallations(string keepDirectory)
    {
        var parent = Path.GetDirectoryName(InstallDir);
        if (!Directory.Exists(parent)) return;
        var backupPrefix = InstallDir + ".previous-";
        var backups = new List<string>();
        foreach (var directory in Directory.GetDirectories(
                     parent, Path.GetFileName(InstallDir) + ".previous-*"))
        {
            // Only folders named exactly InstallDir plus ".previous-" plus a GUID in N format
            // count as backups, matching how Install names them.
            var fullPath = Path.GetFullPath(directory);
            if (fullPath.StartsWith(backupPrefix, StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParseExact(fullPath.Substring(backupPrefix.Length), "N", out _))
                backups.Add(fullPath);
        }
        // Sorted by creation time, newest first, so backups[0] is the most recent.
        backups.Sort((first, second) =>
            Directory.GetCreationTimeUtc(second).CompareTo(Directory.GetCreationTimeUtc(first)));
        if (keepDirectory == null && backups.Count > 0) keepDirectory = backups[0];
        foreach (var directory in backups)
        {
            // Every backup except the kept one is checked for links and then deleted.
            if (string.Equals(directory, keepDirectory, StringComparison.OrdinalIgnoreCase)) continue;
            EnsureSafeTree(directory);
            Directory.Delete(directory, true);
        }
    }

    private static void CreateShortcut(string shortcutPath, string target)
    {
        // Uses the WScript.Shell COM object through late binding to write the .lnk file. The icon
        // is resource 0 of the target executable.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = InstallDir;
        shortcut.IconLocation = target + ",0";
        shortcut.Description = ShortcutName;
        shortcut.Save();
    }

    private static void Uninstall()
    {
        // Keeps only the install folder, uninstall key, Run value and shortcuts in scope; the
        // prompt text says job history and connection settings are kept.
        if (MessageBox.Show(
                "Удалить программу CyveRel Station? История заданий и подключение будут сохранены.",
                AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        EnsureSafeTree(InstallDir);
        // Runs from the temp copy started by "/uninstall", so the installed uninstaller file is
        // not locked here.
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CyveRel Station", false);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            if (key != null) key.DeleteValue(AppName, false);
        // Both shortcut names in both locations are removed, whichever of them exists.
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CyveRel Station.lnk"));
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CyveRel Station.lnk"));
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CyveRel PrintStation.lnk"));
        DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CyveRel PrintStation.lnk"));
        MessageBox.Show("CyveRel удалён. История заданий и подключение сохранены.", AppName);
    }

    private static void EnsureSafeTree(string directory)
    {
        // Every target must lie under LocalApplicationData\Programs, with a trailing separator so
        // similarly named siblings do not match.
        var allowed = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs")) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(directory);
        var backupPrefix = InstallDir + ".previous-";
        // Backups must carry a valid 32-digit GUID suffix. Staging folders only need the
        // ".staging-" prefix.
        var isPreviousBackup = path.StartsWith(backupPrefix, StringComparison.OrdinalIgnoreCase) &&
                               Guid.TryParseExact(path.Substring(backupPrefix.Length), "N", out _);
        if (!path.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) ||
            (!path.Equals(InstallDir, StringComparison.OrdinalIgnoreCase) &&
             !path.StartsWith(InstallDir + ".staging-", StringComparison.OrdinalIgnoreCase) &&
             !isPreviousBackup))
            throw new IOException("Недопустимый каталог установки.");
        // Walks from the target up to the drive root, because a junction or symlink at any level
        // would redirect moves and recursive deletes elsewhere. The loop ends when
        // GetDirectoryName returns null at the root.
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Ссылки в каталоге установки не поддерживаются.");
        if (!Directory.Exists(path)) return;
        // Checks the folder's own entries here, and CheckChildren repeats the same test for every
        // deeper level.
        foreach (var entry in Directory.GetFileSystemEntries(path))
        {
            if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Ссылки в каталоге установки не поддерживаются.");
            if (Directory.Exists(entry)) CheckChildren(entry);
        }
    }

    private static void EnsureStopped()
    {
        // Only processes whose executable lies inside InstallDir block the operation; same-named
        // processes elsewhere, or ones whose module cannot be read, are skipped.
        foreach (var name in new[] { "CyveRel.StationServer", "CyveRel.PrintPrototype" })
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    string path;
                    try { path = process.MainModule.FileName; }
                    catch (InvalidOperationException) { continue; }
                    catch (System.ComponentModel.Win32Exception) { continue; }
                    // The trailing separator keeps executables in staging or backup siblings from
                    // matching.
                    if (Path.GetFullPath(path)
                            .StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Компонент печати ещё работает. Дождитесь его завершения и повторите операцию.");
                }
    }

    private static void CheckChildren(string directory)
    {
        // Recursion stops at any reparse point by throwing, so it never follows a link into
        // another tree.
        foreach (var entry in Directory.GetFileSystemEntries(directory))
        {
            if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Ссылки в установке не поддерживаются.");
            if (Directory.Exists(entry)) CheckChildren(entry);
        }
    }

    private static void DeleteIfExists(string path)
    {
        // A missing file is silently ignored, which lets the callers remove shortcuts without
        // first checking that they exist.
        if (File.Exists(path)) File.Delete(path);
    }
}
