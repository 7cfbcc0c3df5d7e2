// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only.
// The station's state: settings, jobs, cloud connection, folder source and auto-print, kept as JSON in
// the data folder, and the background worker that renders, watches the folder and auto-prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyveRel.StationServer
{
    static class Station
    {
        internal static readonly object Gate = new object();
        internal static State Current;
        internal static List<PrinterEntry> Printers;
        internal static string DataDir, JobsDir, PicturesDir, CloudDir, Renderer;
        internal static readonly string[] PhotoExtensions = { ".jpg", ".jpeg", ".png" };
        internal const long PhotoLimit = 10 * 1024 * 1024;
        internal static volatile bool Prepared;
        static int active;
        static DateTime lastFolderPoll = DateTime.MinValue;

        internal static void Load()
        {
            DataDir = Setting("CYVEREL_STATION_DATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveRel", "StationServer"));
            PicturesDir = Setting("CYVEREL_PICTURES_DIR", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            if (string.IsNullOrEmpty(PicturesDir)) PicturesDir = DataDir;
            CloudDir = Setting("CYVEREL_CLOUD_DIR", Path.Combine(DataDir, "cloud"));
            Renderer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "CyveRel.PrintPrototype.exe");
            JobsDir = Path.Combine(DataDir, "jobs");
            Directory.CreateDirectory(JobsDir);
            string stateFile = Path.Combine(DataDir, "state.json");
            Current = File.Exists(stateFile) ? Program.Json().Deserialize<State>(File.ReadAllText(stateFile, Program.Utf8)) : new State();
            bool fresh = Current.settings == null;
            if (Current.settings == null) Current.settings = new Settings { printer = "", paper = "", savePhotosLocally = true, scaleMode = "fit" };
            if (Current.jobs == null) Current.jobs = new List<Job>();
            if (Current.work == null) Current.work = new Dictionary<string, JobWork>();
            if (Current.cloud == null) Current.cloud = new CloudState();
            if (Current.cloud.imported == null) Current.cloud.imported = new List<string>();
            if (Current.folder == null) Current.folder = new FolderState();
            if (Current.folder.baseline == null) Current.folder.baseline = new List<string>();
            if (Current.folder.imported == null) Current.folder.imported = new List<string>();
            if (Current.auto == null) Current.auto = new AutoPrintState();
            if (Current.auto.excluded == null) Current.auto.excluded = new List<string>();
            // A job cut off in the middle of a send has an unknown result.
            foreach (var job in Current.jobs.Where(item => item.status == "submitting"))
            {
                job.status = "needs_attention"; job.errorCode = "print_unknown"; job.requiresPrintCheck = true;
            }
            string printersFile = Path.Combine(DataDir, "printers.json");
            if (!File.Exists(printersFile))
            {
                var defaults = new List<PrinterEntry>
                {
                    new PrinterEntry { name = "CyveRel Photo Printer", status = "ready", output = Path.Combine(DataDir, "printers", "photo"),
                        papers = new List<PaperEntry> { new PaperEntry { name = "10x15", width = 100, height = 150 }, new PaperEntry { name = "13x18", width = 130, height = 180 }, new PaperEntry { name = "15x20", width = 150, height = 200 } } },
                    new PrinterEntry { name = "Microsoft Print to PDF", isVirtual = true, status = "ready", output = Path.Combine(DataDir, "printers", "pdf"),
                        papers = new List<PaperEntry> { new PaperEntry { name = "A4", width = 210, height = 297 }, new PaperEntry { name = "Letter", width = 215.9m, height = 279.4m }, new PaperEntry { name = "10x15", width = 100, height = 150 } } }
                };
                File.WriteAllText(printersFile, Program.Json().Serialize(defaults), Program.Utf8);
            }
            Printers = Program.Json().Deserialize<List<PrinterEntry>>(File.ReadAllText(printersFile, Program.Utf8)) ?? new List<PrinterEntry>();
            foreach (var printer in Printers)
            {
                if (string.IsNullOrEmpty(printer.output)) printer.output = Path.Combine(DataDir, "printers", printer.name);
                if (printer.papers == null) printer.papers = new List<PaperEntry>();
            }
            // A new station starts on the first printer and its first paper: the window shows them for an
            // empty choice, and auto-print is previewed with the saved ones.
            if (fresh && Printers.Count > 0 && Printers[0].papers.Count > 0) { Current.settings.printer = Printers[0].name; Current.settings.paper = Printers[0].papers[0].name; }
            Save();
        }

        static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : Path.GetFullPath(value);
        }

        /// <summary>Callers hold Gate.</summary>
        internal static void Save()
        {
            string file = Path.Combine(DataDir, "state.json");
            File.WriteAllText(file + ".tmp", Program.Json().Serialize(Current), Program.Utf8);
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        }

        internal static void Shutdown()
        {
            lock (Gate) Save();
        }

        internal static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        internal static string JobDir(string id)
        {
            return Path.Combine(JobsDir, id);
        }

        internal static void Flags(Job job)
        {
            bool sent = job.status == "submitted_to_spooler";
            job.canPrint = job.status == "ready";
            job.canDelete = job.status != "rendering" && job.status != "submitting" && !(sent && !job.pdf);
            job.canMarkPrinted = sent && !job.pdf;
            job.canCancelSpool = sent && !job.pdf && string.IsNullOrEmpty(job.spoolCancelRequestedAt);
            job.canReprint = job.status == "printed" || sent;
            job.canRetry = job.status == "needs_attention" && !job.requiresPrintCheck;
            job.currentConnection = !string.IsNullOrEmpty(job.connectionId) && Current.cloud.connected && job.connectionId == Current.cloud.connectionId;
        }

        internal static List<Job> OrderedJobs()
        {
            foreach (var job in Current.jobs) Flags(job);
            return Current.jobs.OrderByDescending(job => Current.work[job.id].sequence).ToList();
        }

        internal static Job FindJob(string id)
        {
            var job = Current.jobs.FirstOrDefault(item => item.id == id);
            if (job == null) throw new ApiError(404, "Задание больше недоступно: проверьте модерацию и другие станции.");
            return job;
        }

        /// <summary>Adds a job that waits for rendering. Callers hold Gate.</summary>
        internal static Job NewJob(string source, string eventKey, string campaignId, string campaignName, string origin)
        {
            long sequence = ++Current.nextSequence;
            var job = new Job { id = "job-" + sequence.ToString(CultureInfo.InvariantCulture), status = "rendering", source = source, importedAt = Now(), eventKey = eventKey, campaignId = campaignId, campaignName = campaignName };
            if (source == "pb4") { job.connectionId = Current.cloud.connectionId; job.workspaceName = Current.cloud.workspaceName; }
            Current.jobs.Add(job);
            Current.work[job.id] = new JobWork { sequence = sequence, origin = origin };
            Directory.CreateDirectory(JobDir(job.id));
            return job;
        }

        /// <summary>Copies a photo into a new job with the given layout. Callers hold Gate.</summary>
        internal static Job ImportPhoto(string file, string source, string eventKey, string campaignId, string campaignName, Dictionary<string, object> template, string overlay)
        {
            var job = NewJob(source, eventKey, campaignId, campaignName, file);
            string directory = JobDir(job.id);
            var work = Current.work[job.id];
            work.photo = "photo" + Path.GetExtension(file).ToLowerInvariant();
            File.Copy(file, Path.Combine(directory, work.photo));
            Media.WriteTemplate(directory, template, overlay);
            Flags(job);
            return job;
        }

        internal static void RemoveJob(Job job)
        {
            Current.jobs.Remove(job);
            Current.work.Remove(job.id);
            try { if (Directory.Exists(JobDir(job.id))) Directory.Delete(JobDir(job.id), true); }
            catch (IOException error) { Console.Error.WriteLine(error.Message); }
        }

        internal static void DeleteWorkingFiles(Job job)
        {
            var work = Current.work[job.id];
            foreach (string name in new[] { work.photo, "sheet.png" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                string file = Path.Combine(JobDir(job.id), name);
                if (File.Exists(file)) File.Delete(file);
            }
        }

        internal static PrinterEntry FindPrinter(string name)
        {
            return Printers.FirstOrDefault(item => item.name == name);
        }

        internal static void StopAutoPrint()
        {
            Current.settings.autoPrint = false;
            Current.settings.autoPrintPolicy = null;
            Current.auto.excluded.Clear();
            Current.auto.sent = 0;
            Current.auto.token = null;
        }

        internal static bool IsBusy()
        {
            lock (Gate) return active > 0 || Current.jobs.Any(job => job.status == "submitting" || job.status == "rendering");
        }

        internal static void Enter() { Interlocked.Increment(ref active); }
        internal static void Leave() { Interlocked.Decrement(ref active); }

        /// <summary>Sends a ready job to a printer: the sheet goes into the printer's output folder.</summary>
        internal static void Print(string id, string printerName, string paperName, bool confirmPhysical)
        {
            PrinterEntry printer;
            PaperEntry paper;
            string sheet, spool;
            Settings settings;
            lock (Gate)
            {
                if (Prepared) throw new ApiError(409, Program.Busy);
                var job = FindJob(id);
                printer = FindPrinter(printerName);
                paper = printer == null ? null : printer.papers.FirstOrDefault(item => item.name == paperName);
                if (printer == null || paper == null || printer.status == "offline") throw new ApiError(400, "Принтер или формат бумаги недоступен.");
                if (printer.isVirtual && printer.name != "Microsoft Print to PDF") throw new ApiError(400, "Для сохранения PDF выберите Microsoft Print to PDF. Другие виртуальные принтеры не поддерживаются.");
                if (!printer.isVirtual && !confirmPhysical) throw new ApiError(400, "Подтвердите печать одного листа на физическом принтере.");
                if (job.status != "ready") throw new ApiError(409, Program.Busy);
                sheet = Path.Combine(JobDir(id), "sheet.png");
                if (!File.Exists(sheet)) throw new ApiError(409, "Безопасный повтор подготовки недоступен. Проверьте очередь Windows.");
                Directory.CreateDirectory(printer.output);
                spool = Path.Combine(printer.output, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + id + (printer.isVirtual ? ".pdf" : ".png"));
                settings = Current.settings;
                job.status = "submitting";
                Flags(job);
                Save();
                Enter();
            }
            string error = null;
            try
            {
                if (printer.isVirtual) Media.WritePdf(sheet, spool, paper, settings.scaleMode, settings.offsetXmm, settings.offsetYmm);
                else File.Copy(sheet, spool);
            }
            catch (Exception failure) { error = failure.Message; }
            finally { Leave(); }
            lock (Gate)
            {
                var job = Current.jobs.FirstOrDefault(item => item.id == id);
                if (job == null) return;
                var work = Current.work[id];
                if (error == null)
                {
                    job.status = "submitted_to_spooler";
                    job.submittedAt = Now();
                    job.pdf = printer.isVirtual;
                    job.errorCode = null;
                    job.spoolCancelRequestedAt = null;
                    job.spoolCancelState = null;
                    work.printer = printer.name;
                    work.spoolFile = spool;
                }
                else
                {
                    job.status = "needs_attention";
                    job.errorCode = "print_failed";
                    work.renderError = error;
                }
                Flags(job);
                Save();
            }
            if (error != null) throw new ApiError(500, "Результат печати неизвестен. Проверьте список заданий и очередь Windows перед повтором.");
        }

        internal static void StartWorker()
        {
            var thread = new Thread(Work) { IsBackground = true, Name = "station-worker" };
            thread.Start();
        }

        static void Work()
        {
            while (true)
            {
                try
                {
                    if (!Prepared)
                    {
                        if (!RenderNext())
                        {
                            if (DateTime.UtcNow - lastFolderPoll > TimeSpan.FromSeconds(2)) { lastFolderPoll = DateTime.UtcNow; Folder.Poll(); }
                            AutoPrintNext();
                        }
                    }
                }
                catch (Exception error) { Console.Error.WriteLine(error); }
                Thread.Sleep(500);
            }
        }

        /// <summary>Renders the oldest job that waits for its layout. Returns false when none waits.</summary>
        static bool RenderNext()
        {
            string id, directory;
            JobWork work;
            lock (Gate)
            {
                var job = Current.jobs.Where(item => item.status == "rendering").OrderBy(item => Current.work[item.id].sequence).FirstOrDefault();
                if (job == null) return false;
                id = job.id;
                directory = JobDir(id);
                work = Current.work[id];
                Enter();
            }
            string error = null;
            try
            {
                string sheet = Path.Combine(directory, "sheet.png");
                if (File.Exists(sheet)) File.Delete(sheet);
                if (work.calibration) Media.RunRenderer("calibration", sheet);
                else
                {
                    string photo = Path.Combine(directory, work.photo);
                    if (!File.Exists(photo))
                    {
                        if (work.origin == null || !File.Exists(work.origin)) throw new FileNotFoundException("Исходная фотография недоступна.");
                        File.Copy(work.origin, photo);
                    }
                    Media.RunRenderer("render", Path.Combine(directory, "template.json"), sheet, photo);
                }
            }
            catch (Exception failure) { error = failure.Message; }
            finally { Leave(); }
            lock (Gate)
            {
                var job = Current.jobs.FirstOrDefault(item => item.id == id);
                if (job == null) return true;
                if (error == null) { job.status = "ready"; job.errorCode = null; work.renderError = null; }
                else { job.status = "needs_attention"; job.errorCode = "render_failed"; work.renderError = error; Console.Error.WriteLine("Render " + id + ": " + error); }
                Flags(job);
                Save();
            }
            return true;
        }

        static void AutoPrintNext()
        {
            string id, printer, paper;
            lock (Gate)
            {
                var settings = Current.settings;
                if (!settings.autoPrint || settings.autoPrintPolicy == null) return;
                var target = FindPrinter(settings.printer);
                if (target == null || target.isVirtual || target.papers.All(item => item.name != settings.paper))
                {
                    StopAutoPrint();
                    Save();
                    return;
                }
                var job = Current.jobs.Where(item => item.status == "ready" && item.eventKey == settings.autoPrintPolicy.eventKey && !Current.auto.excluded.Contains(item.id))
                    .OrderBy(item => Current.work[item.id].sequence).FirstOrDefault();
                if (job == null) return;
                id = job.id; printer = settings.printer; paper = settings.paper;
                Current.auto.sent++;
            }
            try { Print(id, printer, paper, true); }
            catch (ApiError error)
            {
                Console.Error.WriteLine("Auto-print " + id + ": " + error.Message);
                lock (Gate)
                {
                    Current.auto.sent--;
                    var job = Current.jobs.FirstOrDefault(item => item.id == id);
                    if (job != null && job.status == "ready") { job.status = "needs_attention"; job.errorCode = "print_failed"; Flags(job); Save(); }
                }
            }
        }
    }
}
