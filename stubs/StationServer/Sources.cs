// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only.
// The two photo sources: a watched local folder, and the cloud cabinet, which here is a local folder
// (codes.txt with one-time station codes, one subfolder of photos per event).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyveRel.StationServer
{
    static class Args
    {
        internal static string Str(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        internal static bool? Bool(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return null;
            if (!(value is bool)) throw new ApiError(400, "Некорректные настройки станции.");
            return (bool)value;
        }

        internal static bool True(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && value is bool && (bool)value;
        }
    }

    static class Folder
    {
        static readonly SemaphoreSlim previewGate = new SemaphoreSlim(1, 1);

        internal static string OverlayFile { get { return Path.Combine(Station.DataDir, "folder-overlay.png"); } }

        static string EventKey(FolderProfile profile) { return "folder:" + profile.id; }

        static string CampaignName(FolderProfile profile)
        {
            string name = Path.GetFileName(profile.directory.TrimEnd('/', '\\'));
            return string.IsNullOrEmpty(name) ? profile.directory : name;
        }

        internal static List<string> Files(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return new List<string>();
            return new DirectoryInfo(directory).GetFiles()
                .Where(file => Station.PhotoExtensions.Contains(file.Extension.ToLowerInvariant()) && file.Length > 0 && file.Length <= Station.PhotoLimit)
                .OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name, StringComparer.Ordinal)
                .Select(file => file.FullName).ToList();
        }

        /// <summary>Callers hold Gate.</summary>
        internal static Dictionary<string, object> Status()
        {
            var profile = Station.Current.settings.folderProfile;
            int pending = 0;
            string error = "";
            if (profile != null && !string.IsNullOrEmpty(profile.directory))
            {
                if (!Directory.Exists(profile.directory)) error = "Папка с фотографиями не найдена: " + profile.directory;
                else if (profile.enabled) pending = Files(profile.directory).Count(file => !Station.Current.folder.baseline.Contains(file) && !Station.Current.folder.imported.Contains(file));
            }
            return new Dictionary<string, object> {
                { "profile", profile }, { "baselineCount", Station.Current.folder.baseline.Count }, { "importedCount", Station.Current.folder.imported.Count },
                { "pending", pending }, { "error", error }, { "allowedThemes", Media.ThemeIds }
            };
        }

        internal static int PendingFiles()
        {
            var profile = Station.Current.settings.folderProfile;
            if (profile == null || !profile.enabled) return 0;
            return Files(profile.directory).Count(file => !Station.Current.folder.baseline.Contains(file) && !Station.Current.folder.imported.Contains(file));
        }

        internal static Dictionary<string, object> PutProfile(Dictionary<string, object> data)
        {
            lock (Station.Gate)
            {
                var profile = Station.Current.settings.folderProfile ?? new FolderProfile { id = Guid.NewGuid().ToString("N"), templatePreset = "classic_portrait", templateCaption = "CyveRel", templatePhotoLayer = "above_frame", layoutSource = "custom", directory = "" };
                string directory = (Args.Str(data, "directory") ?? profile.directory ?? "").Trim();
                bool enabled = Args.Bool(data, "enabled") ?? profile.enabled;
                if (enabled && (directory.Length == 0 || !Directory.Exists(directory))) throw new ApiError(400, "Папка с фотографиями не найдена: " + directory);
                if (directory.Length > 0) directory = Path.GetFullPath(directory);
                string preset = Args.Str(data, "templatePreset");
                if (preset != null && Array.IndexOf(Media.Presets, preset) < 0) throw new ApiError(400, "Некорректные настройки станции.");
                string layer = Args.Str(data, "templatePhotoLayer");
                if (layer != null && layer != "" && layer != "above_frame" && layer != "below_frame") throw new ApiError(400, "Некорректные настройки станции.");
                string overlay = Args.Str(data, "overlayBase64");
                if (overlay != null) Media.SaveOverlay(overlay, OverlayFile);
                if (preset != null) profile.templatePreset = preset;
                if (layer != null) profile.templatePhotoLayer = layer;
                if (data.ContainsKey("templateCaption")) profile.templateCaption = Args.Str(data, "templateCaption") ?? "";
                if (data.ContainsKey("layoutSource")) profile.layoutSource = Args.Str(data, "layoutSource") == "event" ? "event" : "custom";
                if (data.ContainsKey("templateLayout")) profile.templateLayout = data["templateLayout"] as Dictionary<string, object>;
                if (Args.True(data, "clearTemplateLayout")) profile.templateLayout = null;
                if (overlay != null) profile.overlay = new Dictionary<string, object> { { "file", Path.GetFileName(OverlayFile) }, { "savedAt", Station.Now() } };
                if (Args.True(data, "clearOverlay"))
                {
                    if (File.Exists(OverlayFile)) File.Delete(OverlayFile);
                    profile.overlay = null;
                }
                var state = Station.Current.folder;
                bool moved = !string.Equals(state.directory, directory, StringComparison.Ordinal);
                if (moved) { state.directory = directory; state.baseline.Clear(); state.imported.Clear(); }
                // Photos already in the folder when watching starts are the baseline: only newer
                // photos are imported, unless the scan adds the existing ones.
                if (enabled && (moved || !profile.enabled))
                    state.baseline = Files(directory).Where(file => !state.imported.Contains(file)).ToList();
                profile.directory = directory;
                profile.enabled = enabled;
                Station.Current.settings.folderProfile = profile;
                Station.Save();
                return Status();
            }
        }

        internal static Dictionary<string, object> Scan(bool includeExisting)
        {
            lock (Station.Gate)
            {
                var profile = Station.Current.settings.folderProfile;
                if (profile == null || string.IsNullOrEmpty(profile.directory) || !Directory.Exists(profile.directory)) throw new ApiError(400, "Папка с фотографиями не найдена.");
                var state = Station.Current.folder;
                int imported = 0;
                if (includeExisting)
                {
                    Station.StopAutoPrint();
                    foreach (string file in Files(profile.directory))
                        if (!state.imported.Contains(file)) { Import(profile, file); imported++; }
                    state.baseline.Clear();
                }
                Station.Save();
                return new Dictionary<string, object> { { "imported", imported }, { "importedCount", state.imported.Count }, { "baselineCount", state.baseline.Count } };
            }
        }

        /// <summary>Imports the new photos of the watched folder, each file once.</summary>
        internal static void Poll()
        {
            lock (Station.Gate)
            {
                var profile = Station.Current.settings.folderProfile;
                if (profile == null || !profile.enabled || !Directory.Exists(profile.directory)) return;
                var state = Station.Current.folder;
                bool changed = false;
                foreach (string file in Files(profile.directory))
                {
                    if (state.baseline.Contains(file) || state.imported.Contains(file)) continue;
                    // A file still being written is taken on a later poll.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(1)) continue;
                    Import(profile, file);
                    changed = true;
                }
                if (changed) Station.Save();
            }
        }

        static void Import(FolderProfile profile, string file)
        {
            bool eventLayout = profile.layoutSource == "event";
            var template = eventLayout ? Media.BuildTemplate("classic_portrait", CampaignName(profile), "", null)
                : Media.BuildTemplate(profile.templatePreset, profile.templateCaption, profile.templatePhotoLayer, profile.templateLayout);
            string overlay = !eventLayout && profile.overlay != null && File.Exists(OverlayFile) ? OverlayFile : null;
            Station.ImportPhoto(file, "folder", EventKey(profile), profile.id, CampaignName(profile), template, overlay);
            Station.Current.folder.imported.Add(file);
        }

        /// <summary>Renders the layout being edited with the newest photo of the folder.</summary>
        internal static byte[] Preview(Dictionary<string, object> data)
        {
            if (Station.Prepared || !previewGate.Wait(0)) throw new ApiError(409, Program.Busy);
            string directory = Path.Combine(Station.DataDir, "preview", Guid.NewGuid().ToString("N"));
            try
            {
                Dictionary<string, object> template;
                string photo, overlay = null;
                Directory.CreateDirectory(directory);
                lock (Station.Gate)
                {
                    var profile = Station.Current.settings.folderProfile ?? new FolderProfile { templatePreset = "classic_portrait", templateCaption = "CyveRel", directory = "" };
                    // The dialog sends the layout it holds (the saved one, until another preset drops it).
                    object layout = data.ContainsKey("templateLayout") ? data["templateLayout"] : null;
                    if (Args.Str(data, "layoutSource") == "event") template = Media.BuildTemplate("classic_portrait", string.IsNullOrEmpty(profile.directory) ? "CyveRel" : CampaignName(profile), "", null);
                    else template = Media.BuildTemplate(Args.Str(data, "templatePreset") ?? profile.templatePreset, data.ContainsKey("templateCaption") ? Args.Str(data, "templateCaption") : profile.templateCaption,
                        Args.Str(data, "templatePhotoLayer") ?? profile.templatePhotoLayer, layout);
                    string base64 = Args.Str(data, "overlayBase64");
                    if (base64 != null) { overlay = Path.Combine(directory, "source-overlay.png"); Media.SaveOverlay(base64, overlay); }
                    else if (!Args.True(data, "clearOverlay") && profile.overlay != null && File.Exists(OverlayFile)) overlay = OverlayFile;
                    photo = Files(profile.directory).LastOrDefault();
                }
                return Media.RenderPreview(directory, template, overlay, photo ?? Media.SamplePhoto());
            }
            finally
            {
                previewGate.Release();
                try { Directory.Delete(directory, true); } catch (IOException) { }
            }
        }
    }

    static class Cloud
    {
        /// <summary>Callers hold Gate.</summary>
        internal static Dictionary<string, object> Status()
        {
            var cloud = Station.Current.cloud;
            return new Dictionary<string, object> {
                { "connected", cloud.connected }, { "lastSyncAt", cloud.lastSyncAt }, { "lastError", cloud.lastError ?? "" }, { "lastErrorCode", cloud.lastErrorCode ?? "" },
                { "lastWarning", cloud.lastWarning ?? "" }, { "lastWarningCode", cloud.lastWarningCode ?? "" }, { "connectionId", cloud.connectionId ?? "" },
                { "accountName", cloud.accountName ?? "" }, { "accountEmail", cloud.accountEmail ?? "" }, { "workspaceName", cloud.workspaceName ?? "" }, { "code", cloud.connected ? cloud.code : null }
            };
        }

        internal static Dictionary<string, object> Connect(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) throw new ApiError(400, "Некорректный код станции.");
            lock (Station.Gate)
            {
                if (!Directory.Exists(Station.CloudDir)) throw new ApiError(503, "Не удалось связаться с CyveRel. Повторите попытку позже. Подключение станции сохранено.");
                string codesFile = Path.Combine(Station.CloudDir, "codes.txt"), usedFile = Path.Combine(Station.CloudDir, "used-codes.txt");
                var codes = File.Exists(codesFile) ? File.ReadAllLines(codesFile).Select(line => line.Trim()).ToList() : new List<string>();
                if (!codes.Contains(code))
                {
                    bool used = File.Exists(usedFile) && File.ReadAllLines(usedFile).Any(line => line.Trim() == code);
                    throw new ApiError(400, used ? "Код станции истёк или уже использован." : "Некорректный код станции.");
                }
                codes.RemoveAll(line => line == code);
                File.WriteAllLines(codesFile, codes.ToArray(), Program.Utf8);
                File.AppendAllText(usedFile, code + Environment.NewLine, Program.Utf8);
                var account = new Dictionary<string, object>();
                string accountFile = Path.Combine(Station.CloudDir, "account.json");
                if (File.Exists(accountFile)) account = Program.Json().DeserializeObject(File.ReadAllText(accountFile, Program.Utf8)) as Dictionary<string, object> ?? account;
                var cloud = Station.Current.cloud;
                cloud.connected = true;
                cloud.connectionId = Guid.NewGuid().ToString("N");
                cloud.code = code;
                cloud.accountName = Args.Str(account, "accountName") ?? "CyveRel";
                cloud.accountEmail = Args.Str(account, "accountEmail") ?? "";
                cloud.workspaceName = Args.Str(account, "workspaceName") ?? Path.GetFileName(Station.CloudDir.TrimEnd('/', '\\'));
                cloud.lastError = cloud.lastErrorCode = cloud.lastWarning = cloud.lastWarningCode = null;
                Station.Save();
                return Status();
            }
        }

        /// <summary>Imports the photos of the cabinet's event folders as jobs, each photo once.</summary>
        internal static Dictionary<string, object> Sync(int limit)
        {
            int imported = 0, errors = 0;
            bool partial = false;
            lock (Station.Gate)
            {
                var cloud = Station.Current.cloud;
                if (!cloud.connected) throw new ApiError(409, "Подключение станции отключено или недействительно. Создайте новый код в кабинете и подключите станцию заново.");
                if (!Directory.Exists(Station.CloudDir))
                {
                    cloud.lastError = "Не удалось связаться с CyveRel. Повторите попытку позже. Подключение станции сохранено.";
                    cloud.lastErrorCode = "UNAVAILABLE";
                    Station.Save();
                    throw new ApiError(503, cloud.lastError);
                }
                Station.Enter();
                try
                {
                    foreach (var folder in new DirectoryInfo(Station.CloudDir).GetDirectories().Where(item => !item.Name.StartsWith(".")).OrderBy(item => item.Name, StringComparer.Ordinal))
                    {
                        foreach (var file in folder.GetFiles().Where(item => Station.PhotoExtensions.Contains(item.Extension.ToLowerInvariant())).OrderBy(item => item.Name, StringComparer.Ordinal))
                        {
                            string key = folder.Name + "/" + file.Name;
                            if (cloud.imported.Contains(key)) continue;
                            if (limit > 0 && imported >= limit) { partial = true; break; }
                            if (file.Length == 0 || file.Length > Station.PhotoLimit) { errors++; continue; }
                            try
                            {
                                Station.ImportPhoto(file.FullName, "pb4", "cloud:" + folder.Name, folder.Name, folder.Name, Media.BuildTemplate("classic_portrait", folder.Name, "", null), null);
                                cloud.imported.Add(key);
                                imported++;
                                if (Station.Current.settings.savePhotosLocally.GetValueOrDefault(true)) Archive.Keep(folder.Name, file.FullName);
                            }
                            catch (IOException error) { Console.Error.WriteLine(error.Message); errors++; }
                        }
                    }
                    cloud.lastSyncAt = Station.Now();
                    cloud.lastError = cloud.lastErrorCode = null;
                    cloud.lastWarning = errors > 0 ? "Часть фотографий не загружена. Проверьте подключение и повторите синхронизацию." : null;
                    cloud.lastWarningCode = errors > 0 ? "PARTIAL" : null;
                    Station.Save();
                }
                finally { Station.Leave(); }
            }
            return new Dictionary<string, object> { { "imported", imported }, { "errors", errors }, { "pendingPreviews", 0 }, { "partial", partial }, { "warningCode", null }, { "errorCode", null } };
        }
    }

    static class Archive
    {
        internal static string Directory { get { return Path.Combine(Station.PicturesDir, "CyveRel"); } }

        internal static void Keep(string eventName, string file)
        {
            string target = Path.Combine(Directory, eventName, Path.GetFileName(file));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }

        static int Photos(string directory)
        {
            if (!System.IO.Directory.Exists(directory)) return 0;
            return new DirectoryInfo(directory).GetFiles("*", SearchOption.AllDirectories).Count(file => Station.PhotoExtensions.Contains(file.Extension.ToLowerInvariant()));
        }

        /// <summary>
        /// Originals are counted in the archive folder and in the cloud cabinet, so copies already
        /// saved stay counted after jobs are deleted or the station is cleared. Callers hold Gate.
        /// </summary>
        internal static Dictionary<string, object> Status(string eventKey)
        {
            bool station = string.IsNullOrEmpty(eventKey), cloudEvent = !station && eventKey.StartsWith("cloud:", StringComparison.Ordinal);
            string eventName = station ? "" : cloudEvent ? eventKey.Substring("cloud:".Length) : Station.Current.jobs.Where(job => job.eventKey == eventKey).Select(job => job.campaignName).FirstOrDefault() ?? "";
            int? total = Station.Current.cloud.connected && (station || cloudEvent) ? Photos(station ? Station.CloudDir : Path.Combine(Station.CloudDir, eventName)) : (int?)null;
            return new Dictionary<string, object> {
                { "enabled", Station.Current.settings.savePhotosLocally.GetValueOrDefault(true) }, { "directory", Directory }, { "saved", Photos(station ? Directory : Path.Combine(Directory, eventName)) }, { "total", total },
                { "prints", Station.Current.jobs.Count(job => job.status == "printed" && (station || job.eventKey == eventKey)) }, { "error", "" }, { "scope", station ? "station" : "event" },
                { "eventName", eventName }, { "downloading", false }
            };
        }
    }
}
