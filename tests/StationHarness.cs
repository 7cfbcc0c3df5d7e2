using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The windows share one UI thread per test and one set of registry values: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyveRel.Tests
{
    /// <summary>
    /// The server stand-in started from the test folder, as the launcher starts it, with its own data,
    /// cloud and pictures folders under a temporary root.
    /// </summary>
    internal sealed class StationServer : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "cyverel-station-" + Guid.NewGuid().ToString("N"));
        internal string Data { get { return Path.Combine(Root, "data"); } }
        internal string Cloud { get { return Path.Combine(Root, "cloud"); } }
        internal string Pictures { get { return Path.Combine(Root, "pictures"); } }
        internal string Url { get; private set; }
        internal string Key { get { return new Uri(Url).Fragment.TrimStart('#'); } }
        private readonly Process process;

        internal StationServer()
        {
            Directory.CreateDirectory(Cloud);
            Directory.CreateDirectory(Pictures);
            Environment.SetEnvironmentVariable("CYVEREL_STATION_DATA", Data);
            Environment.SetEnvironmentVariable("CYVEREL_CLOUD_DIR", Cloud);
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyveRel.StationServer.exe"))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            info.EnvironmentVariables["CYVEREL_PICTURES_DIR"] = Pictures;
            process = Process.Start(info);
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            var ready = Task.Run(() =>
            {
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                    if (line.StartsWith("CyveRel: http://127.0.0.1:", StringComparison.Ordinal)) return line.Substring("CyveRel: ".Length).Trim();
                return null;
            });
            if (!ready.Wait(30000) || ready.Result == null) throw new InvalidOperationException("The server stand-in printed no ready line.");
            Url = ready.Result;
        }

        /// <summary>Adds an event folder of the cloud cabinet with the given photos and a one-time code.</summary>
        internal void AddCloudEvent(string name, string code, params string[] photos)
        {
            string folder = Path.Combine(Cloud, name);
            Directory.CreateDirectory(folder);
            foreach (var photo in photos) File.Copy(photo, Path.Combine(folder, Path.GetFileName(photo)));
            if (code != null) File.AppendAllText(Path.Combine(Cloud, "codes.txt"), code + Environment.NewLine);
        }

        /// <summary>Calls a route as the launcher does, with the key.</summary>
        internal string Call(string route, string method = "GET", object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Url), route));
            request.Method = method;
            request.Proxy = null;
            request.Headers["X-Print-Key"] = Key;
            if (body != null)
            {
                byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                request.ContentType = "application/json";
                request.ContentLength = payload.Length;
                using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        internal Dictionary<string, object>[] Jobs()
        {
            return ((object[])new JavaScriptSerializer().DeserializeObject(Call("/api/jobs"))).Cast<Dictionary<string, object>>().ToArray();
        }

        internal Dictionary<string, object> Settings()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Call("/api/settings"));
        }

        public bool HasExited { get { return process.HasExited; } }

        public void Dispose()
        {
            try { if (!process.HasExited) { Call("/api/shutdown", "POST", new Dictionary<string, object>()); process.WaitForExit(10000); } } catch (WebException) { }
            if (!process.HasExited) process.Kill();
            process.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Reaches the launcher's internal window the way the program joins it: the window is made from
    /// the ready line, buttons are clicked through their attached handlers, and the UI thread is pumped
    /// until the expected result shows.
    /// </summary>
    internal static class Station
    {
        internal static readonly Assembly Launcher = Assembly.Load("CyveRel Station");
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static Func<Form, bool> answer;
        private static System.Windows.Forms.Timer answering;
        private static Thread answeringThread;

        internal static Type Type(string name) { return Launcher.GetType("CyveRel.Station." + name, true); }

        /// <summary>
        /// Opens the main window for the server and waits until it has loaded its jobs and printers and its first load has
        /// finished (the actions refuse to run while it loads).
        /// </summary>
        internal static Form Open(StationServer server, string language = "ru")
        {
            Call(Type("StationLanguage"), "Set", language);
            var form = (Form)Activator.CreateInstance(Type("StationForm"), Any, null, new object[] { server.Url }, null);
            form.Show();
            Pump(() => Loaded(form) && !Field<bool>(form, "loading"));
            return form;
        }

        private static bool Loaded(Form form)
        {
            return Field<object>(form, "currentJobs") != null && Field<System.Collections.ICollection>(Field<object>(form, "printer"), "Items").Count > 0;
        }

        internal static string Text(Form form, string name) { return Field<Control>(form, name).Text; }

        internal static T Field<T>(object target, string name)
        {
            for (var type = target as Type ?? target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null) return (T)field.GetValue(target is Type ? null : target);
                var property = type.GetProperty(name, Any);
                if (property != null) return (T)property.GetValue(target is Type ? null : target);
            }
            throw new MissingMemberException(name);
        }

        internal static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, Any).SetValue(target, value);
        }

        /// <summary>Invokes a member; a returned task is awaited while the UI thread is pumped.</summary>
        internal static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            object result;
            try { result = method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
            var task = result as Task;
            if (task == null) return result;
            Pump(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
            var property = task.GetType().GetProperty("Result");
            return property == null ? null : property.GetValue(task);
        }

        /// <summary>Clicks a button or menu item of the window through the handler the layout attached.</summary>
        internal static void Click(Form form, string name)
        {
            var control = Field<object>(form, name);
            if (control is ToolStripItem) ((ToolStripItem)control).PerformClick();
            else ((Button)control).PerformClick();
        }

        /// <summary>
        /// Answers every dialog the window opens from now on: the button for the result is clicked (Mono's message
        /// boxes name their buttons but leave DialogResult unset), else the OK button.
        /// </summary>
        internal static void Answer(DialogResult result)
        {
            Answer(dialog =>
            {
                var buttons = Descendants(dialog).OfType<Button>().ToList();
                var button = buttons.FirstOrDefault(b => b.DialogResult == result || b.Text == result.ToString())
                    ?? buttons.FirstOrDefault(b => b.DialogResult == DialogResult.OK || b.Text == "OK");
                if (button == null) return false;
                button.PerformClick();
                return true;
            });
        }

        /// <summary>Answers dialogs with the handler; its timer ticks in every message loop of this thread, modal ones too.</summary>
        internal static void Answer(Func<Form, bool> handler)
        {
            answer = handler;
            if (answering != null && answeringThread == Thread.CurrentThread) return;
            answeringThread = Thread.CurrentThread;
            answering = new System.Windows.Forms.Timer { Interval = 100 };
            answering.Tick += delegate
            {
                if (answer == null) return;
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open.Modal && open.Visible && answer(open)) break;
            };
            answering.Start();
        }

        internal static IEnumerable<Control> Descendants(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (var nested in Descendants(child)) yield return nested;
            }
        }

        /// <summary>Runs the UI thread's messages until the condition holds.</summary>
        internal static void Pump(Func<bool> done, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The window did not reach the expected state.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Closes the window for good, as the launcher does on exit.</summary>
        internal static void Close(Form form)
        {
            answer = null;
            if (answering != null) answering.Dispose();
            answering = null;
            form.GetType().GetProperty("AllowClose", Any).SetValue(form, true);
            form.Close();
            form.Dispose();
            Application.DoEvents();
        }
    }
}
