/*
 * Keeps the station window in step with a local HTTP API: each call goes through Request and the
 * JSON reply is read with the shared serializer. RefreshConnection loads the printer settings,
 * falling back to savedSettings when the request fails, and then hands off to RefreshCloud.
 * RefreshCloud fills the connection labels, warnings and archive-tracking fields, while
 * RefreshJobs replaces currentJobs and either rebuilds the job list or patches its rows in place.
 * The event handlers wrap these calls between SetBusy(true) and SetBusy(false) and report failures
 * through ShowError. Several refreshes drop their result while HasOpenDropdown returns true, so an
 * open dropdown is not disturbed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station {
    sealed partial class StationForm : Form {
        /// <summary>
        /// Sends the whole settings object in one PUT and replaces savedSettings with the server's
        /// reply, so savedSettings holds what the server accepted. It throws before any request
        /// when auto-print is asked for without both a printer and a paper selected.
        /// </summary>
        private async Task PersistSettings(bool enableAutoPrint) {
            if (enableAutoPrint && (printer.SelectedItem == null || paper.SelectedItem == null)) throw new InvalidOperationException(T("Выберите принтер и бумагу перед включением автопечати."));
            // With no printer selected, the saved printer is sent, or an empty string if none was
            // saved.
            var selectedPrinter = printer.SelectedItem != null ? Convert.ToString(printer.SelectedItem) : (savedSettings.printer ?? "");
            // The saved paper is reused only while the printer still matches the saved one. For
            // example, with printer A and A4 saved, selecting printer B with no paper sends "",
            // because A4 belonged to A's paper list.
            var selectedPaper = paper.SelectedItem != null ? Convert.ToString(paper.SelectedItem) : (selectedPrinter == savedSettings.printer ? (savedSettings.paper ?? "") : "");
            // savePhotosLocally is not edited here and carries forward the saved value, defaulting
            // to true when unset. Index 1 maps to "actual"; any other index, including -1, maps to
            // "fit".
            var response = await Request("/api/settings", "PUT", new { printer = selectedPrinter, paper = selectedPaper, autoPrint = enableAutoPrint, savePhotosLocally = savedSettings.savePhotosLocally.GetValueOrDefault(true), scaleMode = scaleMode.SelectedIndex == 1 ? "actual" : "fit", offsetXmm = offsetX.Value, offsetYmm = offsetY.Value });
            savedSettings = json.Deserialize<Settings>(response);
        }

        /// <summary>
        /// Any failure here, including a deserialization error, falls back to reapplying
        /// savedSettings. RefreshCloud still runs afterwards, and its exceptions reach the caller.
        /// </summary>
        private async Task RefreshConnection() {
            try {
                var response = await Request("/api/settings", "GET", null);
                ApplySettings(json.Deserialize<Settings>(response));
            }
            catch (Exception) {
                // Сохранённые printer/paper следует показывать даже во время временной
                // ошибки локального сервера.
                ApplySettings(savedSettings);
            }
            await RefreshCloud();
        }

        /// <summary>
        /// Applies the cloud status to both the gallery and connection panels. It also resets
        /// cached archive and auto-print status whenever the reported connection changes.
        /// </summary>
        private async Task RefreshCloud() {
            CloudStatus cloud;
            try {
                var response = await Request("/api/cloud/status", "GET", null);
                cloud = json.Deserialize<CloudStatus>(response);
                // A null reply takes the same catch path as a failed request.
                if (cloud == null) throw new InvalidOperationException(T("Не удалось получить статус подключения."));
            }
            catch (Exception) {
                // При временном сбое запрашиваем статус позже, но не называем
                // действующее подключение неподключенным.
                if (HasOpenDropdown()) throw;
                // When no dropdown is open, both labels switch to red unknown-state text and the
                // warnings and cabinet button are hidden. The exception is rethrown either way.
                galleryConnection.Text = T("Не удалось проверить связь станции. Нажмите «Обновить».");
                galleryConnection.ForeColor = Color.FromArgb(185, 62, 55);
                connection.Text = T("Статус связи неизвестен. Сохранённое подключение не сбрасывается.");
                connection.ForeColor = Color.FromArgb(185, 62, 55);
                connectionWarning.Visible = galleryWarning.Visible = openCabinet.Visible = false;
                throw;
            }
            // A successful reply is discarded entirely while a dropdown is open, so
            // stationConnected and the archive fields wait for the next poll.
            if (HasOpenDropdown()) return;

            stationConnected = cloud.connected;
            // Bumping archiveRefreshVersion lets pending archive replies tied to the old
            // connection be told apart from new ones.
            if (archiveConnectionId != cloud.connectionId) {
                archiveConnectionId = cloud.connectionId;
                // Ранний ответ предыдущей станции может прийти с нового сервера.
                archiveRefreshVersion++;
                archiveStatus = null;
                autoPrintStatus = null;
            }
            var status = cloud.connected ? T("Станция привязана к CyveRel") : T("Нет подключения к CyveRel. Откройте «Настройки» и введите код станции.");
            galleryConnection.ForeColor = cloud.connected ? Color.FromArgb(47, 122, 78) : Color.FromArgb(185, 62, 55);
            // The account name wins over the workspace name, and the email is appended after " ·
            // ". For example, name "Ann" with email "a@b" gives "Ann · a@b", and an email alone
            // gives just "a@b".
            var account = !String.IsNullOrEmpty(cloud.accountName) ? cloud.accountName : cloud.workspaceName;
            if (!String.IsNullOrEmpty(cloud.accountEmail)) account = (String.IsNullOrEmpty(account) ? "" : account + " · ") + cloud.accountEmail;
            connection.Text = cloud.connected ? T("Подключение сохранено.") + (String.IsNullOrEmpty(account) ? "" : "\n" + T("Аккаунт: ") + account) : T("Не подключено. Введите одноразовый код из кабинета.");
            if (cloud.connected && !String.IsNullOrEmpty(account)) status += " · " + account;
            connection.ForeColor = cloud.connected ? Color.FromArgb(47, 122, 78) : Color.DimGray;
            string warning = "";
            // Warnings take precedence in order: storage quota, then lastError, then lastWarning.
            // The last sync time is appended to the status only when none of these apply, and a
            // disconnected station gets no warning.
            if (cloud.connected && (cloud.lastErrorCode == "STORAGE_QUOTA" || cloud.lastWarningCode == "STORAGE_QUOTA")) {
                warning = T("Временное хранилище мероприятия заполнено. Освободите место в кабинете CyveRel.");
            }
            else if (cloud.connected && !String.IsNullOrEmpty(cloud.lastError)) {
                warning = T("Синхронизация не завершена. Повторим автоматически.");
            }
            else if (cloud.connected && !String.IsNullOrEmpty(cloud.lastWarning)) {
                warning = T("Предпросмотры ещё передаются на сайт.");
            }
            else if (cloud.connected) {
                DateTime lastSync;
                // lastSyncAt is parsed with the current culture; a null or unparseable value shows
                // the not-yet-synced text.
                var syncValue = DateTime.TryParse(cloud.lastSyncAt, out lastSync) ? lastSync.ToLocalTime().ToString("dd.MM HH:mm:ss") : T("ещё не выполнена");
                status += T(" · Синхронизация: ") + syncValue;
            }
            connectionWarning.Text = galleryWarning.Text = warning;
            connectionWarning.Visible = galleryWarning.Visible = !String.IsNullOrEmpty(warning);
            openCabinet.Visible = cloud.connected && (cloud.lastErrorCode == "STORAGE_QUOTA" || cloud.lastWarningCode == "STORAGE_QUOTA");
            // The text is assigned only when it differs, which avoids a needless label update on
            // every poll.
            if (galleryConnection.Text != status) galleryConnection.Text = status;
            UpdateConnectionEditor();
            UpdatePrintModeUi();
        }
        /// <summary>
        /// A null deserialization result becomes an empty array. If a dropdown opened while the
        /// request was pending, the fresh list is dropped.
        /// </summary>
        private async Task RefreshJobs() {
            var response = await Request("/api/jobs", "GET", null);
            var refreshed = json.Deserialize<Job[]>(response) ?? new Job[0];
            if (HasOpenDropdown()) return;
            currentJobs = refreshed;
            // Clearing failedThumbnails on every applied poll gives previously failed thumbnails
            // another attempt in LoadThumbnails.
            failedThumbnails.Clear();
            UpdateCampaigns();
            UpdateCleanupEvents();
            // The fingerprint joins every job field that affects how a row or its actions render.
            // Any difference rebuilds the whole list; otherwise only row tags are updated.
            var fingerprint = String.Join("|", Array.ConvertAll(currentJobs, job => job.id + ":" + job.status + ":" + job.canRetry + ":" + job.canReprint + ":" + job.canDelete + ":" + job.canPrint + ":" + job.pdf + ":" + job.errorCode + ":" + job.canMarkPrinted + ":" + job.requiresPrintCheck + ":" + job.printedAt + ":" + job.eventKey + ":" + job.campaignName + ":" + job.remoteResult + ":" + job.canCancelSpool + ":" + job.spoolCancelRequestedAt + ":" + job.spoolCancelState));
            if (fingerprint != renderedJobsVersion) {
                renderedJobsVersion = fingerprint;
                RenderJobs();
            } else {
                // Активный выбор и контекстные действия не пересобираем при обычном
                // опросе. Состояние меняется на месте, поэтому ListView и меню сохраняются.
                var byId = new Dictionary<string, Job>();
                // With duplicate ids, the later job wins. Rows are matched by Name, and a row with
                // no match keeps its old Tag.
                foreach (var job in currentJobs) byId[job.id] = job;
                foreach (ListViewItem row in jobs.Items) { Job item; if (byId.TryGetValue(row.Name, out item)) row.Tag = item; }
                UpdateJobActions();
            }
            LoadThumbnails(currentJobs);
        }

        /// <summary>
        /// Writes the raw diagnostics text as UTF-8 without a byte-order mark. Cancelling the
        /// dialog does nothing, and the busy state is cleared in finally.
        /// </summary>
        private async void SaveDiagnostics(object sender, EventArgs args) {
            if (loading) return;
            using (var dialog = new SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = "CyveRel-diagnostics.json" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetBusy(true, T("Сохраняем диагностику…"));
                try {
                    var diagnostics = await Request("/api/diagnostics", "GET", null);
                    File.WriteAllText(dialog.FileName, diagnostics, new UTF8Encoding(false));
                    message.Text = T("Диагностика сохранена.");
                }
                catch (Exception error) { ShowError(error); }
                finally { SetBusy(false, null); }
            }
        }

        /// <summary>
        /// Blank codes are ignored, and the code is trimmed before sending. If the follow-up
        /// RefreshConnection throws, its error is shown and the success message is not set, even
        /// though connect succeeded.
        /// </summary>
        private async void ConnectStation(object sender, EventArgs args) {
            if (loading || String.IsNullOrWhiteSpace(code.Text)) return;
            SetBusy(true, T("Подключаем станцию…"));
            try {
                await Request("/api/cloud/connect", "POST", new { code = code.Text.Trim() });
                editingStationConnection = false;
                code.Clear();
                await RefreshConnection();
                message.Text = T("CyveRel подключён.");
            }
            catch (Exception error) { ShowError(error); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// suppressSettingsEvents is held while FillPapers rebuilds the paper list, so any
        /// PaperChanged raised by that rebuild returns at once. The settings are then saved with
        /// auto-print switched off.
        /// </summary>
        private async void PrinterChanged(object sender, EventArgs args) {
            if (loading || suppressSettingsEvents) return;
            suppressSettingsEvents = true;
            try {
                FillPapers(null);
                UpdatePrinterMode();
            }
            finally { suppressSettingsEvents = false; }
            SetBusy(true, T("Автопечать остановлена. Сохраняем новый принтер…"));
            Exception failure = null;
            try {
                await PersistSettings(false);
                ShowSettingsNotice();
            }
            catch (Exception error) { failure = error; }
            // RestoreSettingsAfterFailure finishes before the error is shown, so the controls
            // already reflect the restored state when the message appears.
            if (failure != null) {
                await RestoreSettingsAfterFailure();
                ShowError(failure);
            }
            SetBusy(false, null);
        }

        /// <summary>
        /// Same save-and-restore flow as PrinterChanged, but without repopulating lists; changing
        /// the paper also switches auto-print off.
        /// </summary>
        private async void PaperChanged(object sender, EventArgs args) {
            if (loading || suppressSettingsEvents) return;
            SetBusy(true, T("Автопечать остановлена. Сохраняем формат бумаги…"));
            Exception failure = null;
            try {
                await PersistSettings(false);
                ShowSettingsNotice();
            }
            catch (Exception error) { failure = error; }
            if (failure != null) {
                await RestoreSettingsAfterFailure();
                ShowError(failure);
            }
            SetBusy(false, null);
        }
    }
}
