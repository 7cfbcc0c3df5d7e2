/*
 * Keeps one launcher per session. A named mutex decides whether this process is the first
 * instance. Later launches signal the first instance through a per-user auto-reset event and then
 * exit. The first instance runs a StationContext message loop and gives it that event and the tray
 * flag. Startup failures are logged by exception type and shown in a dialog.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The environment variable overrides the default name; the Local\ prefix scopes the
            // mutex to the current session.
            var mutexName = Environment.GetEnvironmentVariable("CYVEREL_STATION_MUTEX") ?? @"Local\CyveRel.Station";
            var user = CurrentUser();
            var sid = user != null ? user.Value : Environment.UserName;
            var security = new EventWaitHandleSecurity();
            if (user != null) security.AddAccessRule(new EventWaitHandleAccessRule(user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool openWaitHandleCreated;
            // The event is created or opened before the mutex check, so a later instance already
            // holds a handle it can set; auto-reset wakes one waiter per Set.
            using (var openWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + ".Open." + sid, out openWaitHandleCreated, security))
            {
                bool firstInstance;
                // The first instance takes ownership at creation and keeps it while the message
                // loop runs.
                using (var mutex = new Mutex(true, mutexName, out firstInstance))
                {
                    if (!firstInstance)
                    {
                        // A repeat launch with --tray stays silent; any other launch asks the
                        // running instance to open.
                        if (Array.IndexOf(args, "--tray") < 0) openWaitHandle.Set();
                        return;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    try
                    {
                        using (var context = new StationContext(Array.IndexOf(args, "--tray") >= 0, openWaitHandle))
                        {
                            Application.Run(context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception type is logged, while the message is passed through
                        // StationLanguage for the dialog.
                        StationContext.WriteStartupLog("Launcher startup failed: " + ex.GetType().Name);
                        MessageBox.Show(StationLanguage.Text(ex.Message), "CyveRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Mono has no user SID (NotImplementedException); null there leaves the wait handle's
        /// default security and names the signal after the user name.
        /// </summary>
        private static SecurityIdentifier CurrentUser()
        {
            try { return WindowsIdentity.GetCurrent().User; }
            catch (NotImplementedException) { return null; }
        }
    }
}
