/*
 * Runs the form's confirmed actions against the local station API: clearing photos by scope or in
 * full, deleting jobs, printing a selection, retrying preparation and asking Windows to cancel a
 * spooled job. Every handler returns at once while loading is set, and every confirmation box
 * defaults to Cancel. Single-request handlers call SetBusy(true), await Request, refresh the
 * affected lists, set the message label, then call SetBusy(false). Multi-job actions instead hand
 * a filtered job list and a per-job request to RunBatch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveRel.Station {
    internal sealed partial class StationForm : Form {
        /// <summary>
        /// Clears photos for a scope, optionally limited to one event key, then reloads printers,
        /// jobs and storage so the form matches the station after deletion.
        /// </summary>
        private async Task ClearCampaign(string scope, string eventKey) {
            if (loading) return;
            // Only the exact scope "completed" gets the softer warning that pending and
            // unknown-result jobs survive; any other scope gets the warning that pending jobs are
            // cancelled.
            string text = scope == "completed"
                ? T("Удалить завершённые фотографии? Ожидающие печати и задания с неизвестным результатом сохранятся.")
                : T("Удалить фотографии выбранного мероприятия? Ожидающие задания будут отменены. Уже отправленные листы могут продолжить печататься.");
            var option = cleanupEvent.SelectedItem as CampaignOption;
            // The event's label is appended only when the cleanup combo's current choice has the
            // same key as eventKey, so a mismatched or empty selection shows the warning alone.
            if (option != null && option.Key == eventKey) text = text + "\n\n" + option.Label;
            if (MessageBox.Show(text, T("Очистка станции"), MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            SetBusy(true, T("Очищаем станцию…"));
            try {
                object body;
                // With a null or empty eventKey the field is left out of the body entirely rather
                // than sent empty.
                if (!string.IsNullOrEmpty(eventKey)) body = new { confirmClear = true, scope, eventKey };
                else body = new { confirmClear = true, scope };
                await Request("/api/station/clear", "POST", body);
                await RefreshPrinters(false);
                await RefreshJobs();
                await RefreshStorage(true);
                message.Text = T("Выбранные фотографии удалены.");
            } catch (Exception e) {
                ShowError(e);
            } finally {
                // Runs on success and on failure, so the busy state is always released.
                SetBusy(false, null);
            }
        }

        private async void OnCancelSpool(object sender, EventArgs args) {
            // Acts only on exactly one selected row; zero or several selections do nothing.
            if (loading || jobs.SelectedItems.Count != 1) return;
            var job = (Job)jobs.SelectedItems[0].Tag;
            if (!job.canCancelSpool) return;
            if (MessageBox.Show(T("Запросить отмену этого задания в Windows? Принтер мог уже начать печать. После отмены проверьте очередь и бумажные отпечатки."),
                    T("Отмена печати"), MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            SetBusy(true, T("Запрашиваем отмену…"));
            try {
                // The job id is escaped so characters such as a slash cannot change the request
                // path.
                string response = await Request("/api/jobs/" + Uri.EscapeDataString(job.id) + "/cancel-spool", "POST",
                    new { confirmCancel = true, confirmChecked = true });
                Job result = json.Deserialize<Job>(response);
                await RefreshJobs();
                // A null response, or any state other than "not_found", falls through to the
                // general "cancellation requested" message.
                message.Text = T(result != null && result.spoolCancelState == "not_found"
                    ? "Задание не найдено в Windows. Оно могло уже напечататься; проверьте результат."
                    : "Отмена запрошена. Проверьте очередь Windows и бумажные отпечатки.");
            } catch (Exception e) {
                ShowError(e);
            } finally {
                SetBusy(false, null);
            }
        }

        private async void OnClearStation(object sender, EventArgs args) {
            if (loading) return;
            if (MessageBox.Show(T("Удалить все фотографии, готовые отпечатки и локальную историю станции?\n\nАвтопечать будет выключена. Подключение и настройки сохранятся. Эти задания не будут загружены повторно.\n\nУже переданные Windows задания могут продолжить печататься."),
                    T("Очистить станцию"), MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            SetBusy(true, T("Очищаем станцию…"));
            // Holds the first error so the settings and list refresh below still runs after a
            // failed clear.
            Exception failure = null;
            try {
                await Request("/api/station/clear", "POST", new { confirmClear = true });
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\CyveRel\\PrintStation\\ReprintRequests", true)) {
                    if (key != null) {
                        // The false argument keeps a value that has already disappeared from
                        // throwing; a missing key means nothing is removed.
                        foreach (string name in key.GetValueNames()) key.DeleteValue(name, false);
                    }
                }
            } catch (Exception e) {
                failure = e;
            }
            try {
                // Settings are reloaded from the station because the clear switches autoprint off,
                // and the form must reflect that.
                ApplySettings(json.Deserialize<Settings>(await Request("/api/settings", "GET", null)));
                await RefreshJobs();
                await RefreshStorage(true);
            } catch (Exception e) {
                // A refresh error is reported only when the clear itself succeeded, so the
                // original cause is shown.
                if (failure == null) failure = e;
            }
            if (failure != null) ShowError(failure);
            else message.Text = T("Станция очищена. Автопечать выключена. Подключение и настройки сохранены.");
            // Not in a finally block, but both earlier blocks catch everything, so this line is
            // reached unless ShowError throws.
            SetBusy(false, null);
        }

        private async void OnDeleteJobs(object sender, EventArgs args) {
            if (loading) return;
            List<Job> selected = SelectedJobs(IsDeletable);
            if (selected.Count == 0) return;
            // The skipped count is the full selection minus the deletable jobs; for example, 5
            // selected rows with 3 deletable show 3 to delete and 2 skipped.
            if (MessageBox.Show(string.Concat(new object[] {
                        T("Удалить со станции заданий: "), selected.Count,
                        T("?\nРабочие файлы и задания будут удалены из станции; облако и папка локальных копий сохранятся. Они не будут загружены повторно.\nПропущено по статусу: "),
                        jobs.SelectedItems.Count - selected.Count }),
                    "CyveRel", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            await RunBatch(T("Удалено"), selected, DeleteJob, "");
        }

        private async void OnPrintSelected(object sender, EventArgs args) {
            if (loading || printer.SelectedItem == null || paper.SelectedItem == null) return;
            List<Job> selected = SelectedJobs(job => job.canPrint);
            if (selected.Count == 0) return;
            // Printer and paper are read once before the dialog, so every job in the batch uses
            // the same values.
            string chosenPrinter = Convert.ToString(printer.SelectedItem);
            string chosenPaper = Convert.ToString(paper.SelectedItem);
            // Only this exact printer name is treated as non-physical; any other printer sends
            // confirmPhysical true and gets the "check the device" note.
            bool physical = chosenPrinter != "Microsoft Print to PDF";
            if (MessageBox.Show(string.Concat(new object[] {
                        T("Отправить по одной копии фотографий: "), selected.Count,
                        T("?\nПропущено по статусу: "), jobs.SelectedItems.Count - selected.Count,
                        T("\n\nПринтер: "), chosenPrinter,
                        T("\nБумага: "), chosenPaper }),
                    "CyveRel", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // RunBatch receives the summary label, the filtered jobs, the per-job print request
            // and the closing note.
            await RunBatch(T("Передано Windows"), selected,
                job => Request("/api/jobs/" + Uri.EscapeDataString(job.id) + "/print", "POST",
                    new { printer = chosenPrinter, paper = chosenPaper, confirmPhysical = physical }),
                physical ? T("Фактическую печать проверьте на устройстве.") : T("Сохранены PDF; бумажной печати не было."));
        }

        private async void OnRetry(object sender, EventArgs args) {
            if (loading || jobs.SelectedItems.Count != 1) return;
            var job = (Job)jobs.SelectedItems[0].Tag;
            if (!job.canRetry) return;
            // The same errorCode test selects both the dialog text and the changeLicense flag sent
            // in the retry body.
            string text = job.errorCode == "license_change_required"
                ? T("Пересоздать макет в текущем режиме доступа? Без оплаченного периода будет водяной знак; после оплаты — без знака. Для продления откройте кабинет CyveRel. Автопечать останется выключенной.")
                : T("Повторить подготовку выбранного задания? При включённой автопечати готовое задание будет отправлено на принтер.");
            if (MessageBox.Show(text, T("Повторить подготовку"), MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            SetBusy(true, T("Повторяем подготовку задания…"));
            try {
                await Request("/api/jobs/" + Uri.EscapeDataString(job.id) + "/retry", "POST",
                    new { changeLicense = job.errorCode == "license_change_required" });
                await RefreshJobs();
                message.Text = T("Повторная подготовка запрошена.");
            } catch (Exception e) {
                ShowError(e);
            } finally {
                SetBusy(false, null);
            }
        }
    }
}
