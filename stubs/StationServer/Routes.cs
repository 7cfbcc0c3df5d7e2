// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only.
// The routes the launcher's core calls (see the launcher's StationForm): settings, printers, cloud,
// jobs, station, auto-print, folder source, ready themes, archive, storage, diagnostics, update.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyveRel.StationServer
{
    static class Routes
    {
        internal static Reply Dispatch(string method, string path, NameValueCollection query, Dictionary<string, object> data)
        {
            string[] parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string route = method + " " + path.TrimEnd('/');
            switch (route)
            {
                case "GET /api/settings": lock (Station.Gate) return Program.JsonReply(Station.Current.settings);
                case "PUT /api/settings": return Program.JsonReply(PutSettings(data));
                case "GET /api/printers": lock (Station.Gate) return Program.JsonReply(PrinterList());
                case "GET /api/cloud/status": lock (Station.Gate) return Program.JsonReply(Cloud.Status());
                case "POST /api/cloud/connect": return Program.JsonReply(Cloud.Connect(Args.Str(data, "code")));
                case "POST /api/cloud/sync": return Program.JsonReply(Cloud.Sync(data.ContainsKey("limit") ? Convert.ToInt32(data["limit"], CultureInfo.InvariantCulture) : 0));
                case "GET /api/jobs": lock (Station.Gate) return Program.JsonReply(Station.OrderedJobs());
                case "POST /api/station/test-sheet": return Program.JsonReply(TestSheet());
                case "POST /api/station/clear": return Program.JsonReply(Clear(data));
                case "GET /api/autoprint/preview": return Program.JsonReply(AutoPrintPreview());
                case "POST /api/autoprint/activate": return Program.JsonReply(Activate(data));
                case "GET /api/autoprint/status": lock (Station.Gate) return Program.JsonReply(AutoPrintStatus());
                case "GET /api/folder/status": lock (Station.Gate) return Program.JsonReply(Folder.Status());
                case "PUT /api/folder/profile": return Program.JsonReply(Folder.PutProfile(data));
                case "POST /api/folder/scan": return Program.JsonReply(Folder.Scan(Args.True(data, "includeExisting")));
                case "POST /api/folder/preview": return new Reply { Bytes = Folder.Preview(data), ContentType = "image/png" };
                case "GET /api/template-themes":
                    var themes = Media.Themes(query["language"]);
                    return Program.JsonReply(new Dictionary<string, object> { { "data", themes }, { "themes", themes } });
                case "GET /api/archive/status": lock (Station.Gate) return Program.JsonReply(Archive.Status(query["eventKey"]));
                case "POST /api/archive/open":
                    if (Args.True(data, "create")) Directory.CreateDirectory(Archive.Directory);
                    return Program.JsonReply(new Dictionary<string, object> { { "directory", Archive.Directory } });
                case "GET /api/storage": return Program.JsonReply(Storage());
                case "GET /api/diagnostics": return Program.JsonReply(Diagnostics());
                case "POST /api/update/prepare":
                    if (Station.IsBusy()) throw new ApiError(409, Program.Busy);
                    Station.Prepared = true;
                    return Program.JsonReply(new Dictionary<string, object> { { "prepared", true } });
                case "POST /api/update/cancel":
                    Station.Prepared = false;
                    return Program.JsonReply(new Dictionary<string, object> { { "prepared", false } });
            }
            if (method == "GET" && parts.Length == 4 && parts[0] == "api" && parts[1] == "template-themes")
                return Program.FileReply(Media.ThemeImage(parts[2], parts[3]));
            if (parts.Length >= 3 && parts[0] == "api" && parts[1] == "jobs")
            {
                string id = parts[2], action = parts.Length == 4 ? parts[3] : null;
                if (method == "GET" && action == "preview") return Program.FileReply(JobImage(id));
                if (method == "DELETE" && parts.Length == 3) return Program.JsonReply(Delete(id));
                if (method == "POST" && action == "print")
                {
                    Station.Print(id, Args.Str(data, "printer"), Args.Str(data, "paper"), Args.True(data, "confirmPhysical"));
                    lock (Station.Gate) return Program.JsonReply(Station.FindJob(id));
                }
                if (method == "POST" && action != null) return Program.JsonReply(JobAction(id, action, data));
            }
            throw new ApiError(404, "Неизвестный запрос: " + method + " " + path);
        }

        static decimal Millimetres(Dictionary<string, object> data, string key, decimal current)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return current;
            decimal result;
            if (value is string || value is bool || !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) || result < -10 || result > 10)
                throw new ApiError(400, "Масштаб: fit или actual; смещение: от −10 до 10 мм.");
            return result;
        }

        static Settings PutSettings(Dictionary<string, object> data)
        {
            lock (Station.Gate)
            {
                var settings = Station.Current.settings;
                string printer = data.ContainsKey("printer") ? Args.Str(data, "printer") ?? "" : settings.printer ?? "";
                string paper = data.ContainsKey("paper") ? Args.Str(data, "paper") ?? "" : settings.paper ?? "";
                if (printer.Length > 0)
                {
                    var target = Station.FindPrinter(printer);
                    if (target == null || (paper.Length > 0 && target.papers.All(item => item.name != paper))) throw new ApiError(400, "Принтер или формат бумаги недоступен.");
                }
                else if (paper.Length > 0) throw new ApiError(400, "Выберите принтер и формат бумаги.");
                string scale = data.ContainsKey("scaleMode") ? Args.Str(data, "scaleMode") : settings.scaleMode;
                if (scale == "fill") scale = "fit";
                if (scale != "fit" && scale != "actual") throw new ApiError(400, "Масштаб: fit или actual; смещение: от −10 до 10 мм.");
                decimal offsetX = Millimetres(data, "offsetXmm", settings.offsetXmm), offsetY = Millimetres(data, "offsetYmm", settings.offsetYmm);
                object cleanup;
                if (data.TryGetValue("cleanupPrintedFiles", out cleanup) && !(cleanup is bool)) throw new ApiError(400, "Укажите, удалять ли рабочие файлы после подтверждения печати.");
                bool? savePhotos = Args.Bool(data, "savePhotosLocally"), autoPrint = Args.Bool(data, "autoPrint");
                settings.printer = printer;
                settings.paper = paper;
                settings.scaleMode = scale;
                settings.offsetXmm = offsetX;
                settings.offsetYmm = offsetY;
                if (savePhotos.HasValue) settings.savePhotosLocally = savePhotos.Value;
                if (cleanup is bool) settings.cleanupPrintedFiles = (bool)cleanup;
                // Auto-print is switched on only through /api/autoprint/activate; an explicit false stops it.
                if (autoPrint == false) Station.StopAutoPrint();
                Station.Save();
                return settings;
            }
        }

        static List<Dictionary<string, object>> PrinterList()
        {
            return Station.Printers.Select(printer => new Dictionary<string, object> {
                { "name", printer.name }, { "papers", printer.papers.Select(paper => new Dictionary<string, object> { { "name", paper.name } }).ToArray() },
                { "isVirtual", printer.isVirtual }, { "status", printer.status ?? "ready" },
                { "queuedJobs", Station.Current.jobs.Count(job => job.status == "submitted_to_spooler" && !job.pdf && Station.Current.work[job.id].printer == printer.name) }
            }).ToList();
        }

        static string JobImage(string id)
        {
            lock (Station.Gate)
            {
                Station.FindJob(id);
                var work = Station.Current.work[id];
                string sheet = Path.Combine(Station.JobDir(id), "sheet.png");
                if (File.Exists(sheet)) return sheet;
                return work.photo == null ? null : Path.Combine(Station.JobDir(id), work.photo);
            }
        }

        static Dictionary<string, object> Delete(string id)
        {
            lock (Station.Gate)
            {
                var job = Station.FindJob(id);
                Station.Flags(job);
                if (job.status == "rendering") throw new ApiError(409, Program.Busy);
                if (!job.canDelete) throw new ApiError(409, "Можно удалить только задание, которое ещё не передано Windows.");
                // The import records stay, so a deleted photo is never imported again.
                Station.RemoveJob(job);
                Station.Save();
                return new Dictionary<string, object> { { "deleted", id } };
            }
        }

        static Job JobAction(string id, string action, Dictionary<string, object> data)
        {
            lock (Station.Gate)
            {
                var job = Station.FindJob(id);
                var work = Station.Current.work[id];
                Station.Flags(job);
                switch (action)
                {
                    case "printed":
                        if (!job.canMarkPrinted) throw new ApiError(409, "Отметить напечатанным можно только отправленное на физический принтер задание.");
                        if (!Args.True(data, "confirmPrinted") || (job.requiresPrintCheck && !Args.True(data, "confirmChecked"))) throw new ApiError(400, "Подтвердите, что бумажный отпечаток получен.");
                        job.status = "printed";
                        job.printedAt = Station.Now();
                        job.requiresPrintCheck = false;
                        if (Station.Current.settings.cleanupPrintedFiles) Station.DeleteWorkingFiles(job);
                        break;
                    case "retry":
                        if (!job.canRetry) throw new ApiError(409, "Безопасный повтор подготовки недоступен. Проверьте очередь Windows.");
                        job.status = "rendering";
                        job.errorCode = null;
                        job.pdf = false;
                        job.spoolCancelRequestedAt = null;
                        job.spoolCancelState = null;
                        break;
                    case "reprint":
                        if (!Args.True(data, "confirmReprint")) throw new ApiError(400, "Подтвердите повторную печать отправленного облачного задания.");
                        Guid requestId;
                        if (!Guid.TryParse(Args.Str(data, "requestId") ?? "", out requestId)) throw new ApiError(400, "Некорректный идентификатор операции повторной печати.");
                        string request = requestId.ToString("D");
                        var earlier = Station.Current.work.FirstOrDefault(item => item.Value.reprintRequestId == request);
                        if (earlier.Key != null) return Station.FindJob(earlier.Key);
                        if (!job.canReprint) throw new ApiError(409, "Задание уже отправляется или требует проверки. Повторная печать автоматически запрещена.");
                        if (job.requiresPrintCheck && !Args.True(data, "confirmChecked")) throw new ApiError(400, "Подтвердите повторную печать отправленного облачного задания.");
                        var copy = Station.NewJob(job.source, job.eventKey, job.campaignId, job.campaignName, work.origin);
                        copy.connectionId = job.connectionId;
                        copy.workspaceName = job.workspaceName;
                        copy.campaignHashtag = job.campaignHashtag;
                        var copyWork = Station.Current.work[copy.id];
                        copyWork.photo = work.photo;
                        copyWork.calibration = work.calibration;
                        copyWork.reprintRequestId = request;
                        foreach (string name in new[] { "template.json", "overlay.png", work.photo })
                        {
                            if (string.IsNullOrEmpty(name)) continue;
                            string source = Path.Combine(Station.JobDir(id), name);
                            if (File.Exists(source)) File.Copy(source, Path.Combine(Station.JobDir(copy.id), name));
                        }
                        Station.Flags(copy);
                        Station.Save();
                        return copy;
                    case "cancel-spool":
                        if (!Args.True(data, "confirmCancel") || !Args.True(data, "confirmChecked")) throw new ApiError(400, "Подтвердите отмену этого задания и проверку очереди Windows и выходного лотка.");
                        if (!job.canCancelSpool) throw new ApiError(409, "Безопасная отмена недоступна. Откройте очередь Windows и проверьте задание вручную.");
                        bool found = work.spoolFile != null && File.Exists(work.spoolFile);
                        if (found) File.Delete(work.spoolFile);
                        job.spoolCancelRequestedAt = Station.Now();
                        job.spoolCancelState = found ? "canceled" : "not_found";
                        job.status = "needs_attention";
                        job.errorCode = found ? "spool_canceled" : "spool_not_found";
                        job.requiresPrintCheck = !found;
                        break;
                    default:
                        throw new ApiError(404, "Неизвестный запрос: " + action);
                }
                Station.Flags(job);
                Station.Save();
                return job;
            }
        }

        static Job TestSheet()
        {
            string id;
            lock (Station.Gate)
            {
                var job = Station.NewJob("local", null, null, null, null);
                Station.Current.work[job.id].calibration = true;
                Station.Flags(job);
                Station.Save();
                id = job.id;
            }
            // The worker renders the calibration sheet; the reply waits for it so the new job is ready.
            for (int wait = 0; wait < 600; wait++)
            {
                lock (Station.Gate)
                {
                    var job = Station.Current.jobs.FirstOrDefault(item => item.id == id);
                    if (job == null || job.status != "rendering" || Station.Prepared) return job;
                }
                Thread.Sleep(200);
            }
            lock (Station.Gate) return Station.FindJob(id);
        }

        static Dictionary<string, object> Clear(Dictionary<string, object> data)
        {
            lock (Station.Gate)
            {
                if (!Args.True(data, "confirmClear")) throw new ApiError(400, "Подтвердите очистку станции.");
                string scope = Args.Str(data, "scope"), eventKey = Args.Str(data, "eventKey");
                List<Job> removed;
                if (scope == null)
                {
                    Station.StopAutoPrint();
                    if (Station.Current.jobs.Any(job => job.status == "submitting"))
                    {
                        Station.Save();
                        throw new ApiError(409, "Автопечать выключена. Дождитесь завершения текущей операции и повторите очистку.");
                    }
                    removed = Station.Current.jobs.ToList();
                }
                else if (scope == "completed")
                    removed = Station.Current.jobs.Where(job => job.status == "printed" || (job.status == "submitted_to_spooler" && job.pdf)).ToList();
                else if (scope == "all" && !string.IsNullOrEmpty(eventKey) && Station.Current.jobs.Any(job => job.eventKey == eventKey))
                {
                    var policy = Station.Current.settings.autoPrintPolicy;
                    if (policy != null && policy.eventKey == eventKey) Station.StopAutoPrint();
                    removed = Station.Current.jobs.Where(job => job.eventKey == eventKey && job.status != "submitting" && !(job.status == "submitted_to_spooler" && !job.pdf)).ToList();
                }
                else throw new ApiError(400, "Укажите область очистки all или completed и корректное событие.");
                foreach (var job in removed) Station.RemoveJob(job);
                Station.Save();
                return new Dictionary<string, object> { { "removed", removed.Count } };
            }
        }

        /// <summary>Events that can be auto-printed: each event key of the queue, and the folder source.</summary>
        static List<Dictionary<string, object>> Events()
        {
            var events = Station.Current.jobs.Where(job => !string.IsNullOrEmpty(job.eventKey)).GroupBy(job => job.eventKey).Select(group => new Dictionary<string, object> {
                { "eventKey", group.Key }, { "campaignName", group.Select(job => job.campaignName).FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? group.Key },
                { "waitingCount", group.Count(job => job.status == "ready") }, { "readyCount", group.Count(job => job.status == "ready") },
                { "importingCount", group.Count(job => job.status == "rendering") }
            }).ToList();
            var profile = Station.Current.settings.folderProfile;
            if (profile != null && !string.IsNullOrEmpty(profile.directory))
            {
                string key = "folder:" + profile.id;
                var folder = events.FirstOrDefault(item => (string)item["eventKey"] == key);
                if (folder == null)
                {
                    folder = new Dictionary<string, object> { { "eventKey", key }, { "campaignName", Path.GetFileName(profile.directory.TrimEnd('/', '\\')) }, { "waitingCount", 0 }, { "readyCount", 0 }, { "importingCount", 0 } };
                    events.Insert(0, folder);
                }
                folder["importingCount"] = (int)folder["importingCount"] + Folder.PendingFiles();
            }
            return events;
        }

        static Dictionary<string, object> AutoPrintPreview()
        {
            lock (Station.Gate)
            {
                var settings = Station.Current.settings;
                var printer = Station.FindPrinter(settings.printer);
                if (printer == null || printer.papers.All(item => item.name != settings.paper)) throw new ApiError(400, "Выберите принтер и формат бумаги.");
                if (printer.isVirtual) throw new ApiError(400, "Автопечать доступна только для физического принтера.");
                Station.Current.auto.token = Guid.NewGuid().ToString("N");
                Station.Current.auto.tokenPrinter = settings.printer;
                Station.Current.auto.tokenPaper = settings.paper;
                Station.Save();
                return new Dictionary<string, object> { { "token", Station.Current.auto.token }, { "printer", settings.printer }, { "paper", settings.paper }, { "events", Events() } };
            }
        }

        static Settings Activate(Dictionary<string, object> data)
        {
            lock (Station.Gate)
            {
                var settings = Station.Current.settings;
                var auto = Station.Current.auto;
                string token = Args.Str(data, "token"), eventKey = Args.Str(data, "eventKey"), mode = Args.Str(data, "mode");
                if (token == null || token != auto.token || auto.tokenPrinter != settings.printer || auto.tokenPaper != settings.paper) throw new ApiError(409, "Некорректные настройки станции.");
                if (mode != "new_only" && mode != "include_backlog") throw new ApiError(400, "Некорректные настройки станции.");
                var chosen = Events().FirstOrDefault(item => (string)item["eventKey"] == eventKey);
                if (chosen == null) throw new ApiError(400, "Некорректные настройки станции.");
                Station.StopAutoPrint();
                settings.autoPrint = true;
                settings.autoPrintPolicy = new AutoPrintPolicy { eventKey = eventKey, campaignName = (string)chosen["campaignName"], mode = mode, activationId = Guid.NewGuid().ToString("N") };
                if (mode == "new_only") auto.excluded = Station.Current.jobs.Where(job => job.eventKey == eventKey).Select(job => job.id).ToList();
                Station.Save();
                return settings;
            }
        }

        static Dictionary<string, object> AutoPrintStatus()
        {
            var policy = Station.Current.settings.autoPrintPolicy;
            bool enabled = Station.Current.settings.autoPrint && policy != null;
            var jobs = enabled ? Station.Current.jobs.Where(job => job.eventKey == policy.eventKey && !Station.Current.auto.excluded.Contains(job.id)).ToList() : new List<Job>();
            int pending = jobs.Count(job => job.status == "ready"), preparing = jobs.Count(job => job.status == "rendering");
            return new Dictionary<string, object> {
                { "enabled", enabled }, { "activationId", enabled ? policy.activationId : "" }, { "mode", enabled ? policy.mode : "" }, { "campaignName", enabled ? policy.campaignName : "" },
                { "sentToWindows", enabled ? Station.Current.auto.sent : 0 }, { "processing", jobs.Count(job => job.status == "submitting") }, { "preparing", preparing },
                { "pending", pending }, { "errors", jobs.Count(job => job.status == "needs_attention") }, { "uncertain", jobs.Count(job => job.requiresPrintCheck) },
                { "excludedExisting", enabled ? Station.Current.auto.excluded.Count : 0 }, { "waitingForNew", enabled && pending == 0 && preparing == 0 },
                { "historyComplete", enabled && pending == 0 && preparing == 0 }
            };
        }

        static long Size(string directory)
        {
            if (!Directory.Exists(directory)) return 0;
            return new DirectoryInfo(directory).GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        static Dictionary<string, object> Storage()
        {
            long used = Size(Station.DataDir);
            long? free = null;
            try { free = new DriveInfo(Path.GetPathRoot(Station.DataDir)).AvailableFreeSpace; }
            catch (Exception error) { Console.Error.WriteLine(error.Message); }
            return new Dictionary<string, object> { { "usedBytes", used }, { "freeBytes", free }, { "lowSpace", free.HasValue && free.Value < 200L * 1024 * 1024 } };
        }

        static Dictionary<string, object> Diagnostics()
        {
            lock (Station.Gate)
            {
                var cloud = Cloud.Status();
                cloud.Remove("code");
                return new Dictionary<string, object> {
                    { "generatedAt", Station.Now() }, { "server", "CyveRel.StationServer (stand-in)" }, { "dataDirectory", Station.DataDir },
                    { "picturesDirectory", Station.PicturesDir }, { "cloudDirectory", Station.CloudDir }, { "renderer", Station.Renderer },
                    { "rendererFound", File.Exists(Station.Renderer) }, { "updatePrepared", Station.Prepared }, { "settings", Station.Current.settings },
                    { "cloud", cloud }, { "printers", PrinterList() }, { "folder", Folder.Status() }, { "autoPrint", AutoPrintStatus() },
                    { "jobs", Station.Current.jobs.GroupBy(job => job.status).ToDictionary(group => group.Key, group => group.Count()) },
                    { "renderErrors", Station.Current.work.Where(item => item.Value.renderError != null).ToDictionary(item => item.Key, item => item.Value.renderError) }
                };
            }
        }
    }
}
