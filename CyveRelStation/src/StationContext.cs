/*
 * Runs a tray-resident launcher that starts a bundled local server process, waits for its ready
 * line on standard output, and then opens a window on the loopback URL that line reports. Output
 * and exit events of the server arrive on other threads and are forwarded to the UI thread through
 * a hidden control, so flags such as exiting, finished and stationUrl are changed there. Update
 * checks run from a six-hour gate on a one-minute timer and when the user opens the window, and
 * concurrent callers share one in-flight task. Exiting posts a shutdown request to the server,
 * waits for the process to end, and only then ends the message loop; Dispose tears everything down
 * a single time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveRel.Station {
    /// <summary>
    /// The message loop owned by this ApplicationContext keeps running until FinishExit calls
    /// ExitThread.
    /// </summary>
    internal sealed class StationContext : ApplicationContext {
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private readonly Icon brandIcon;
        private readonly ToolStripMenuItem openItem;
        private readonly ToolStripMenuItem startupItem;
        private readonly ToolStripMenuItem exitItem;
        private readonly Process server;
        /// <summary>
        /// Hidden control whose window handle, created on the UI thread, is the target for
        /// BeginInvoke calls made from process event threads.
        /// </summary>
        private readonly Control dispatcher;
        private string stationUrl;
        private StationForm form;
        /// <summary>
        /// True makes the window open as soon as the server reports its URL; it starts false when
        /// launched into the tray and is set later by the open signal.
        /// </summary>
        private bool showWhenReady;
        /// <summary>
        /// One of "starting", "running", "stopping" or "stopped"; kept so a language change can
        /// redraw the matching tooltip.
        /// </summary>
        private string trayState = "starting";
        private readonly System.Windows.Forms.Timer openPoll = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly System.Windows.Forms.Timer updatePoll = new System.Windows.Forms.Timer { Interval = 60000 };
        private readonly CancellationTokenSource updateLifetime = new CancellationTokenSource();
        private readonly CancellationToken updateCancellation;
        /// <summary>
        /// Zero until Dispose sets it to one atomically; IsDisposed reads it through
        /// CompareExchange(0, 0), which returns the current value without changing it.
        /// </summary>
        private int disposeState;
        /// <summary>
        /// MinValue makes the first timer tick see the six-hour gap as already elapsed.
        /// </summary>
        private DateTime lastUpdateCheck = DateTime.MinValue;
        private Task<StationUpdateManifest> updateCheckTask;
        private StationUpdateManifest availableUpdate;
        private readonly bool automaticUpdateChecks;
        private readonly EventWaitHandle openSignal;
        /// <summary>
        /// exiting marks a shutdown in progress and is reset when the server refuses to stop, while
        /// finished is final once set.
        /// </summary>
        private bool exiting;
        private bool finished;
        private bool IsDisposed { get { return Interlocked.CompareExchange(ref disposeState, 0, 0) != 0; } }
        private static readonly object logLock = new object();
        /// <summary>
        /// English is used only when the current language code is exactly "en"; every other code
        /// gets the Russian text.
        /// </summary>
        private static string L(string russian, string english) { return StationLanguage.Current == "en" ? english : russian; }
        internal StationContext() : this(false, null) { }
        internal StationContext(bool startInTray, EventWaitHandle signal) : this(startInTray, signal, true) { }
        internal StationContext(bool startInTray, EventWaitHandle signal, bool checkForUpdates) {
            updateCancellation = updateLifetime.Token;
            automaticUpdateChecks = checkForUpdates;
            // Runs before the startup menu item reads the registry, so its check mark reflects the
            // migrated value.
            MigrateStartupCommand();
            showWhenReady = !startInTray;
            openSignal = signal;
            // Every 250 ms the signal is tested without blocking; showWhenReady is set first so
            // that, if the URL is not known yet and OpenStation returns early, the window still
            // opens once the ready line arrives.
            openPoll.Tick += delegate {
                if (openSignal != null && openSignal.WaitOne(0)) {
                    showWhenReady = true;
                    OpenStation(true);
                }
            };
            openPoll.Start();
            dispatcher = new Control();
            // Forces handle creation now; BeginUi drops every action while the control has no
            // handle.
            dispatcher.CreateControl();
            // Stays disabled until ServerOutput receives the server's URL.
            openItem = new ToolStripMenuItem(L("Открыть CyveRel PrintStation", "Open CyveRel PrintStation"), StationMenus.Icon("window"), delegate { OpenStation(true); }) { Enabled = false };
            startupItem = new ToolStripMenuItem(L("Запускать вместе с Windows", "Start with Windows"), null, delegate { ToggleStartup(); }) { Checked = IsStartupEnabled(), CheckOnClick = false };
            exitItem = new ToolStripMenuItem(L("Выход", "Exit"), StationMenus.Icon("exit"), delegate { ExitStation(); });
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add(openItem); trayMenu.Items.Add(startupItem); trayMenu.Items.Add(new ToolStripSeparator()); trayMenu.Items.Add(exitItem);
            StationMenus.Apply(trayMenu);
            brandIcon = StationBrand.LoadIcon();
            tray = new NotifyIcon { Icon = brandIcon, Text = L("CyveRel запускается", "CyveRel is starting"), ContextMenuStrip = trayMenu, Visible = true };
            tray.DoubleClick += delegate { OpenStation(true); };

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string serverExe = Path.Combine(baseDirectory, "CyveRel.StationServer.exe");
            if (!File.Exists(serverExe)) throw new FileNotFoundException(L("Не найден сервер CyveRel.", "CyveRel server was not found."), serverExe);
            // Both streams are redirected so the launcher can read them, and EnableRaisingEvents
            // is required for the Exited event to fire.
            server = new Process {
                StartInfo = new ProcessStartInfo(serverExe) { WorkingDirectory = baseDirectory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
                EnableRaisingEvents = true
            };
            server.OutputDataReceived += ServerOutput;
            // Only the fact that error output appeared is logged; its text is not written.
            server.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args) {
                if (!String.IsNullOrWhiteSpace(args.Data)) WriteStartupLog("Server error output received");
            };
            // An exit the launcher did not request clears the URL, closes the window, reports the
            // stop and ends the launcher; during a requested exit this handler does nothing.
            server.Exited += delegate {
                BeginUi(delegate {
                    if (exiting || finished) return;
                    WriteStartupLog("Server stopped, exit code " + server.ExitCode);
                    stationUrl = null;
                    openItem.Enabled = false;
                    SetTrayState("stopped");
                    CloseStationForm();
                    MessageBox.Show(L("Станция печати остановилась. Запустите CyveRel снова.", "The print station has stopped. Start CyveRel again."), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    FinishExit();
                });
            };
            // Set before Start so the child process inherits it.
            server.StartInfo.EnvironmentVariables["CYVEREL_PICTURES_DIR"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!server.Start()) throw new InvalidOperationException(L("Не удалось запустить станцию CyveRel.", "Could not start the CyveRel station."));
            // Asynchronous line reading can begin only after Start; each line then raises
            // OutputDataReceived or ErrorDataReceived.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            StationLanguage.Changed += LanguageChanged;
            // The timer ticks every minute but a check runs only when six hours have passed since
            // lastUpdateCheck, which FetchUpdate also updates for checks started from the window.
            updatePoll.Tick += async delegate {
                if (!exiting && !finished && DateTime.UtcNow - lastUpdateCheck >= TimeSpan.FromHours(6)) await CheckUpdatesInBackground();
            };
            if (checkForUpdates) {
                updatePoll.Start();
                // Posted through BeginUi so the first check runs once the message loop is pumping.
                BeginUi(async delegate { await CheckUpdatesInBackground(); });
            }
        }
        /// <summary>
        /// Appends a UTC round-trip timestamped line to launcher.log under the local application
        /// data folder, using UTF-8 without a byte order mark; the static lock serializes writers
        /// from different threads, and IO or access errors are swallowed so logging never
        /// interrupts the caller.
        /// </summary>
        internal static void WriteStartupLog(string safeMessage) {
            try {
                lock (logLock) {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveRel", "Station");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "launcher.log");
                    // A file over 65536 bytes is emptied before the append, so a 70,000-byte log
                    // restarts with just the new line.
                    if (File.Exists(path) && new FileInfo(path).Length > 65536) File.WriteAllText(path, "", new UTF8Encoding(false));
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + safeMessage + Environment.NewLine, new UTF8Encoding(false));
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        /// <summary>
        /// Ignored after Dispose because the tray and menu items are already disposed by then.
        /// </summary>
        private void SetTrayState(string state) {
            if (IsDisposed) return;
            trayState = state;
            UpdateTrayLanguage();
        }
        /// <summary>
        /// Also rewrites the menu captions, which lets a language change refresh every tray string
        /// in one call.
        /// </summary>
        private void UpdateTrayLanguage() {
            openItem.Text = L("Открыть CyveRel PrintStation", "Open CyveRel PrintStation");
            startupItem.Text = L("Запускать вместе с Windows", "Start with Windows");
            exitItem.Text = L("Выход", "Exit");
            switch (trayState) {
                case "running": tray.Text = L("CyveRel работает", "CyveRel is running"); break;
                case "stopped": tray.Text = L("CyveRel остановлен", "CyveRel has stopped"); break;
                case "stopping": tray.Text = L("CyveRel завершает работу", "CyveRel is shutting down"); break;
                // Covers "starting" and any other unknown state.
                default: tray.Text = L("CyveRel запускается", "CyveRel is starting"); break;
            }
        }
        /// <summary>
        /// StationLanguage.Changed may be raised on any thread, so the update is posted when the
        /// caller is off the UI thread and run directly otherwise.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs args) {
            if (dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
            if (dispatcher.InvokeRequired) BeginUi(UpdateTrayLanguage); else UpdateTrayLanguage();
        }
        /// <summary>
        /// Silently drops the action once the context is finished or disposed or the handle is
        /// gone, and swallows the InvalidOperationException that BeginInvoke can raise if the
        /// handle disappears between the check and the call.
        /// </summary>
        private void BeginUi(MethodInvoker action) {
            if (finished || IsDisposed || dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
            try { dispatcher.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
        private void ServerOutput(object sender, DataReceivedEventArgs args) {
            if (String.IsNullOrWhiteSpace(args.Data) || !args.Data.StartsWith("CyveRel: http://127.0.0.1:", StringComparison.Ordinal)) return;
            string readyUrl = args.Data.Substring("CyveRel: ".Length).Trim();
            BeginUi(delegate {
                // Rechecked on the UI thread so a ready line processed after the server ended or
                // after an exit began cannot re-enable the menu.
                if (exiting || finished || server.HasExited) return;
                stationUrl = readyUrl;
                openItem.Enabled = true;
                SetTrayState("running");
                if (showWhenReady) OpenStation();
            });
        }
        /// <summary>
        /// Reuses the existing window or builds a new one wired to this context's update callbacks
        /// and seeded with any update already known; checkUpdates is true only for user actions,
        /// while the ready path calls it with the default false.
        /// </summary>
        private void OpenStation(bool checkUpdates = false) {
            if (exiting || finished || IsDisposed || String.IsNullOrWhiteSpace(stationUrl) || server.HasExited) return;
            try {
                if (form == null || form.IsDisposed) {
                    form = new StationForm(stationUrl);
                    form.CheckForUpdate = delegate { return CheckUpdates(); };
                    form.InstallUpdate = delegate(string file) { return InstallUpdate(file); };
                    form.SetAvailableUpdate(availableUpdate);
                }
                if (!form.Visible) form.Show();
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.Activate();
                if (checkUpdates && automaticUpdateChecks) BeginUi(async delegate { await CheckUpdatesInBackground(); });
            } catch (Exception e) {
                MessageBox.Show(StationLanguage.Text(e.Message), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private static string StartupKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Run"; } }
        /// <summary>
        /// Rewrites the Run value only when it equals exactly the quoted executable path with no
        /// arguments, appending " --tray"; any other value, a missing value or a missing key is
        /// left alone.
        /// </summary>
        private static void MigrateStartupCommand() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupKey, true)) {
                    string legacy = "\"" + Application.ExecutablePath + "\"";
                    if (key != null && String.Equals(key.GetValue("CyveRel Station") as string, legacy, StringComparison.Ordinal))
                        key.SetValue("CyveRel Station", legacy + " --tray", RegistryValueKind.String);
                }
            } catch (System.Security.SecurityException) {
                WriteStartupLog("Startup command migration denied");
            } catch (UnauthorizedAccessException) {
                WriteStartupLog("Startup command migration denied");
            } catch (IOException) {
                WriteStartupLog("Startup command migration unavailable");
            }
        }
        /// <summary>
        /// Any value under the name counts as enabled, whatever command it holds.
        /// </summary>
        private static bool IsStartupEnabled() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupKey)) return key != null && key.GetValue("CyveRel Station") != null;
        }
        /// <summary>
        /// Chooses the action from the item's current check mark, which CheckOnClick false leaves
        /// unchanged by the click, then rereads the registry so the mark matches what was actually
        /// written.
        /// </summary>
        private void ToggleStartup() {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupKey)) {
                    if (startupItem.Checked) key.DeleteValue("CyveRel Station", false);
                    else key.SetValue("CyveRel Station", "\"" + Application.ExecutablePath + "\" --tray");
                }
                startupItem.Checked = IsStartupEnabled();
            } catch (Exception e) {
                MessageBox.Show(L("Не удалось изменить запуск вместе с Windows: ", "Could not change the Windows startup setting: ") + StationLanguage.Text(e.Message), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// During shutdown returns a completed null result; otherwise an unfinished check is
        /// returned to every caller instead of starting a second request.
        /// </summary>
        private Task<StationUpdateManifest> CheckUpdates() {
            if (exiting || finished || IsDisposed) return Task.FromResult<StationUpdateManifest>(null);
            if (updateCheckTask != null && !updateCheckTask.IsCompleted) return updateCheckTask;
            updateCheckTask = FetchUpdate();
            return updateCheckTask;
        }
        private async Task<StationUpdateManifest> FetchUpdate() {
            if (exiting || finished || IsDisposed || updateCancellation.IsCancellationRequested) return null;
            // Recorded before the await, so a check that fails still postpones the next timed
            // check by six hours.
            lastUpdateCheck = DateTime.UtcNow;
            StationUpdateManifest manifest = await StationUpdates.CheckAsync(updateCancellation).ConfigureAwait(true);
            // ConfigureAwait(true) resumes on the UI thread, and the flags are tested again
            // because an exit may have started while the request was pending.
            if (exiting || finished || IsDisposed || updateCancellation.IsCancellationRequested) return null;
            // The form is told about a manifest only when it is newer, but the raw manifest is
            // still returned to the caller.
            availableUpdate = StationUpdates.IsNewer(manifest) ? manifest : null;
            if (!finished && form != null && !form.IsDisposed) form.SetAvailableUpdate(availableUpdate);
            return manifest;
        }
        /// <summary>
        /// Failures are logged and not rethrown because the timer and BeginUi callers have nowhere
        /// to report them.
        /// </summary>
        private async Task CheckUpdatesInBackground() { try { await CheckUpdates().ConfigureAwait(true); } catch (Exception) { if (!finished && !IsDisposed) WriteStartupLog("Update check unavailable"); } }
        /// <summary>
        /// Accepts only a file whose directory resolves, case-insensitively, to the updates
        /// directory while an update is known, verifies it against that manifest, starts it with
        /// "/update" and this process id (for example "/update 4120"), then attempts a quiet exit
        /// and returns whether it completed.
        /// </summary>
        private async Task<bool> InstallUpdate(string file) {
            if (exiting || finished || IsDisposed) return false;
            if (availableUpdate == null || !String.Equals(Path.GetFullPath(Path.GetDirectoryName(file)), Path.GetFullPath(StationUpdates.UpdatesDirectory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid update handoff.");
            await StationUpdates.VerifyInstallerAsync(file, availableUpdate, updateCancellation).ConfigureAwait(true);
            if (exiting || finished || IsDisposed || updateCancellation.IsCancellationRequested) return false;
            ProcessStartInfo start = new ProcessStartInfo(file, "/update " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(file) };
            // The installer's handle is released at once; only whether the process started is
            // checked.
            using (Process installer = Process.Start(start)) { if (installer == null) throw new IOException("Update installer did not start."); }
            return await TryExitStation(true).ConfigureAwait(true);
        }
        /// <summary>
        /// async void because it is called directly from the menu handler, which cannot await.
        /// </summary>
        private async void ExitStation() { await TryExitStation(); }
        /// <summary>
        /// Returns true only after FinishExit has run; a second call while an exit is in progress
        /// returns false without doing anything.
        /// </summary>
        private async Task<bool> TryExitStation(bool quiet = false) {
            if (IsDisposed) return false;
            if (finished) return true;
            if (exiting) return false;
            exiting = true; SetTrayState("stopping");
            try {
                if (!String.IsNullOrWhiteSpace(stationUrl) && !server.HasExited) {
                    Uri stationUri = new Uri(stationUrl);
                    // Posts the body "{}" to /api/shutdown on the station's host, sending the URL
                    // fragment after '#' as X-Print-Key and the scheme, host and port as Origin.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(stationUri, "/api/shutdown"));
                    request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = 2; request.Timeout = 30000; request.AllowAutoRedirect = false; request.Proxy = null;
                    request.Headers["X-Print-Key"] = stationUri.Fragment.TrimStart('#');
                    request.Headers["Origin"] = stationUri.GetLeftPart(UriPartial.Authority);
                    // HttpWebRequest.Timeout governs only synchronous calls, so this 30-second
                    // token aborts the asynchronous request instead.
                    using (CancellationTokenSource shutdownRequestTimeout = new CancellationTokenSource(30000)) using (shutdownRequestTimeout.Token.Register(request.Abort)) {
                        using (Stream body = await request.GetRequestStreamAsync().ConfigureAwait(true)) await body.WriteAsync(new byte[] { 123, 125 }, 0, 2).ConfigureAwait(true);
                        using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(true)) { }
                    }
                    // Waits up to 30 seconds on a pool thread so the UI keeps pumping while the
                    // server stops.
                    await Task.Run(() => server.WaitForExit(30000));
                }
            } catch (Exception e) {
                if (IsDisposed) return false;
                // A server that has ended despite the error still counts as a completed exit.
                if (server.HasExited) { FinishExit(); return true; }
                exiting = false; SetTrayState(server.HasExited ? "stopped" : "running");
                if (!quiet) MessageBox.Show(L("Не удалось безопасно остановить станцию: ", "Could not safely stop the station: ") + StationLanguage.Text(e.Message), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (IsDisposed) return false;
            // A server still running after the wait is treated as busy: the exit is undone and the
            // user is asked to try again later.
            if (!server.HasExited) {
                exiting = false; SetTrayState("running");
                if (!quiet) MessageBox.Show(L("Станция ещё завершает текущее задание. Повторите выход после его окончания.", "The station is finishing the current job. Try exiting again when it is complete."), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            FinishExit(); return true;
        }
        private void CloseStationForm() {
            if (form == null) return;
            // Clearing the field makes the next OpenStation build a fresh window.
            form.AllowClose = true; form.Close(); form.Dispose(); form = null;
        }
        private void FinishExit() {
            if (finished || IsDisposed) return;
            // Cancelling the update token makes pending checks and installer verification return
            // null or false instead of touching the closed window; timers stop before the loop
            // ends.
            finished = true; exiting = true; stationUrl = null; updatePoll.Stop(); updateLifetime.Cancel(); openPoll.Stop(); openItem.Enabled = false;
            CloseStationForm(); tray.Visible = false; ExitThread();
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Exchange guarantees the teardown runs once even if Dispose is called again or
                // from another thread.
                if (Interlocked.Exchange(ref disposeState, 1) != 0) return;
                finished = true; exiting = true; stationUrl = null;
                openPoll.Stop(); openPoll.Dispose();
                updatePoll.Stop(); updatePoll.Dispose();
                // The static event would otherwise keep referencing this instance and calling into
                // disposed controls.
                StationLanguage.Changed -= LanguageChanged;
                updateLifetime.Cancel();
                updateLifetime.Dispose();
                CloseStationForm();
                tray.Dispose(); trayMenu.Dispose(); brandIcon.Dispose(); server.Dispose(); dispatcher.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
