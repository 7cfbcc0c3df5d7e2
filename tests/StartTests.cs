/*
 * Starts the whole launcher through a StationContext created by reflection and checks the window,
 * the tray menu items and the server process the context owns. Launch points the data and cloud
 * folders at a temporary root through environment variables, sets the language and installs a
 * message-box answer that records each text, all before the context is created. Its Dispose exits
 * through the tray item and kills the server if it still runs. The startup tests save the current
 * user's Run value first and restore it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// The launcher's start as Program.Main makes it: StationContext starts the server stand-in from its own
    /// folder (the test folder), reads the ready line and opens the window; the tray items are reached through
    /// their handlers (no tray on Xvfb).
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Per-user key whose values Windows runs at sign-in.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Gives the server the context starts its own data and cloud folders under a temporary root, and records and
        /// closes every message box the launcher shows, so no modal loop holds a wait.
        /// </summary>
        sealed class Launch : IDisposable
        {
            readonly string root = Path.Combine(Path.GetTempPath(), "cyverel-start-" + Guid.NewGuid().ToString("N"));
            internal readonly ApplicationContext Context;
            /// <summary>
            /// Texts of the message boxes the launcher showed, in the order they appeared.
            /// </summary>
            internal readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();
            readonly Process server;

            internal Launch(bool startInTray)
            {
                Directory.CreateDirectory(Path.Combine(root, "cloud"));
                Environment.SetEnvironmentVariable("CYVEREL_STATION_DATA", Path.Combine(root, "data"));
                Environment.SetEnvironmentVariable("CYVEREL_CLOUD_DIR", Path.Combine(root, "cloud"));
                Station.Call(Station.Type("StationLanguage"), "Set", "ru");
                Station.Answer(dialog =>
                {
                    // The box's text is read from its private msgbox_text field; a missing field
                    // gives null, which Convert.ToString turns into an empty string.
                    Messages.Add(Convert.ToString(dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(dialog)));
                    // Clicks the box's first button so the modal loop ends.
                    Station.Descendants(dialog).OfType<Button>().First().PerformClick();
                    return true;
                });
                // Calls the non-public constructor with startInTray as its first argument.
                Context = (ApplicationContext)Activator.CreateInstance(Station.Type("StationContext"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, new object[] { startInTray, null, false }, null);
                // Kept so Dispose checks and kills the process this start created, whatever the
                // context's field holds later.
                server = Server;
            }

            internal Process Server { get { return Station.Field<Process>(Context, "server"); } }
            internal Form Window { get { return Station.Field<Form>(Context, "form"); } }
            internal bool Finished { get { return Station.Field<bool>(Context, "finished"); } }
            internal void Item(string name) { Station.Field<ToolStripMenuItem>(Context, name).PerformClick(); }

            internal void WaitReady() { Station.Pump(() => Station.Field<string>(Context, "stationUrl") != null); }

            /// <summary>Exits as the tray does (once the server is ready: before that there is no address to stop it at).</summary>
            public void Dispose()
            {
                try
                {
                    // Exit through the tray is skipped when the launcher has already finished or
                    // its server has already exited.
                    if (!Finished && !server.HasExited) { WaitReady(); Item("exitItem"); Station.Pump(() => Finished); }
                }
                finally
                {
                    // Replaces the recorder with a callback that answers nothing, so later tests
                    // are not answered by this one.
                    Station.Answer(_ => false);
                    if (!server.HasExited) server.Kill();
                    Context.Dispose();
                    // A folder that is still in use when it is deleted does not fail the test.
                    try { Directory.Delete(root, true); } catch (IOException) { }
                }
            }
        }

        static bool Loaded(Form form)
        {
            // The window counts as loaded once its job list is set, the printer dropdown has items
            // and the message has switched to the ready text.
            return form != null && Station.Field<object>(form, "currentJobs") != null && Station.Field<System.Collections.ICollection>(Station.Field<object>(form, "printer"), "Items").Count > 0
                && Station.Field<Label>(form, "message").Text.StartsWith("Окно можно закрыть", StringComparison.Ordinal);
        }

        [Fact]
        public void StartOpensTheLoadedWindowFromTheReadyLine()
        {
            using (var launch = new Launch(false))
            {
                Station.Pump(() => Loaded(launch.Window));
                string url = Station.Field<string>(launch.Context, "stationUrl");
                Assert.StartsWith("http://127.0.0.1:", url);
                Assert.True(launch.Window.Visible);
                // The window's key is the address's fragment without '#': an address ending
                // "/#abc" gives the key "abc".
                Assert.Equal(new Uri(url).Fragment.TrimStart('#'), Station.Field<string>(launch.Window, "key"));
                Assert.True(Station.Field<ToolStripMenuItem>(launch.Context, "openItem").Enabled);
                // Settings, printers and cloud status came from the server the context started.
                Assert.Equal("CyveRel Photo Printer", Convert.ToString(Station.Field<object>(Station.Field<object>(launch.Window, "printer"), "SelectedItem")));
                Assert.Contains("Нет подключения к CyveRel", Station.Field<Label>(launch.Window, "galleryConnection").Text);
            }
        }

        [Fact]
        public void TrayStartOpensTheWindowOnlyFromTheOpenItem()
        {
            using (var launch = new Launch(true))
            {
                // The ready callback that sets the address opens the window too, unless the start was in the tray.
                launch.WaitReady();
                // Started in the tray, the context has no window after the server is ready; only
                // the open item creates one.
                Assert.Null(launch.Window);
                launch.Item("openItem");
                Station.Pump(() => Loaded(launch.Window));
                Assert.True(launch.Window.Visible);
            }
        }

        [Fact]
        public void ClosingTheWindowHidesItToTheTray()
        {
            using (var launch = new Launch(false))
            {
                Station.Pump(() => Loaded(launch.Window));
                Form window = launch.Window;
                // Closing the window only hides it: it is not disposed, the server keeps running,
                // and the open item shows the same instance again.
                window.Close();
                Application.DoEvents();
                Assert.False(window.Visible);
                Assert.False(window.IsDisposed);
                Assert.False(launch.Server.HasExited);
                launch.Item("openItem");
                Assert.Same(window, launch.Window);
                Assert.True(window.Visible);
            }
        }

        [Fact]
        public void ExitShutsTheServerDownAndEnds()
        {
            using (var launch = new Launch(false))
            {
                Station.Pump(() => Loaded(launch.Window));
                Form window = launch.Window;
                Process server = launch.Server;
                launch.Item("exitItem");
                Station.Pump(() => launch.Finished);
                // The server must end by itself within 10 seconds with exit code 0, the window
                // must be disposed, and no message box may appear.
                Assert.True(server.WaitForExit(10000));
                Assert.Equal(0, server.ExitCode);
                Assert.True(window.IsDisposed);
                Assert.False(Station.Field<NotifyIcon>(launch.Context, "tray").Visible);
                Assert.Empty(launch.Messages);
            }
        }

        [Fact]
        public void AServerThatStopsByItselfIsReportedAndEndsTheLauncher()
        {
            using (var launch = new Launch(false))
            {
                Station.Pump(() => Loaded(launch.Window));
                // Killing the server from outside makes the launcher show exactly one message,
                // clear the window and end in the "stopped" tray state.
                launch.Server.Kill();
                Station.Pump(() => launch.Finished);
                Assert.Null(launch.Window);
                Assert.Equal("stopped", Station.Field<string>(launch.Context, "trayState"));
                Assert.Equal(new[] { "Станция печати остановилась. Запустите CyveRel снова." }, launch.Messages);
            }
        }

        /// <summary>Mono drops a registry key whose last value goes, so each step opens the Run key afresh.</summary>
        static object RunValue()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) return key == null ? null : key.GetValue("CyveRel Station");
        }

        static void SetRunValue(object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Passing false to DeleteValue means a missing value does not throw.
                if (value != null) key.SetValue("CyveRel Station", value);
                else key.DeleteValue("CyveRel Station", false);
            }
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            // The current value is saved and then removed, so the test starts with the item
            // unchecked; the finally block restores the saved value.
            object before = RunValue();
            SetRunValue(null);
            try
            {
                using (var launch = new Launch(true))
                {
                    var item = Station.Field<ToolStripMenuItem>(launch.Context, "startupItem");
                    Assert.False(item.Checked);
                    item.PerformClick();
                    Assert.True(item.Checked);
                    // The item writes the quoted executable path followed by --tray.
                    Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", RunValue());
                    item.PerformClick();
                    Assert.False(item.Checked);
                    Assert.Null(RunValue());
                }
            }
            finally { SetRunValue(before); }
        }

        /// <summary>
        /// Only the quoted path of this executable without --tray gains it. An existing --tray, an
        /// unquoted path and the quoted path of another file are all left as they are:
        /// "\"{0}.old\"" stays "\"{0}.old\"".
        /// </summary>
        [Theory]
        [InlineData("\"{0}\"", "\"{0}\" --tray")]
        [InlineData("\"{0}\" --tray", "\"{0}\" --tray")]
        [InlineData("{0}", "{0}")]
        [InlineData("\"{0}.old\"", "\"{0}.old\"")]
        public void OnlyTheOlderStartupCommandGainsTray(string value, string expected)
        {
            object before = RunValue();
            try
            {
                SetRunValue(string.Format(value, Application.ExecutablePath));
                Station.Call(Station.Type("StationContext"), "MigrateStartupCommand");
                Assert.Equal(string.Format(expected, Application.ExecutablePath), RunValue());
            }
            finally { SetRunValue(before); }
        }
    }
}
