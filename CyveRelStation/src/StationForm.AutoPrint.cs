/*
 * Handles the station window's print-profile edits, test-sheet creation and turning automatic
 * printing on or off, all through the station API reached via Request. It also defines small
 * holder classes whose fields keep dialog controls and whose methods serve as their event
 * handlers. The top-level handlers share form state: loading, suppressSettingsEvents and
 * modeChanging gate re-entry, and savedSettings holds the last settings the server confirmed. Each
 * handler marks the form busy or shows a progress message, awaits the API and then clears that
 * state. When saving or enabling fails, the settings are restored before the error is shown. In
 * the folder dialog, each option change restarts a shared timer so the preview refreshes once
 * edits pause.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station {
    internal sealed partial class StationForm : Form {
        /// <summary>
        /// Ignores changes made while the form is loading or while settings are set from code, and
        /// does nothing until both a printer and a paper size are chosen. The exception is captured
        /// rather than handled in place, so that restoring and reporting run after the try block.
        /// </summary>
        private async void PrintModeChanged(object sender, EventArgs args) {
            if (loading || suppressSettingsEvents || printer.SelectedItem == null || paper.SelectedItem == null) return;
            SetBusy(true, T("Сохраняем профиль печати. Автопечать будет выключена…"));
            Exception error = null;
            try { await PersistSettings(false); ShowSettingsNotice(); }
            catch (Exception exception) { error = exception; }
            // Restoring comes before ShowError so that the controls already show the stored
            // profile when the error appears.
            if (error != null) { await RestoreSettingsAfterFailure(); ShowError(error); }
            SetBusy(false, null);
        }

        private async void TestSheetClicked(object sender, EventArgs args) {
            if (loading) return;
            SetBusy(true, T("Создаём тестовый отпечаток…"));
            try {
                // Sends a POST with an empty object body and reads the reply as the created Job,
                // which may be null.
                Job job = json.Deserialize<Job>(await Request("/api/station/test-sheet", "POST", new {}));
                // Resets the filter to its first entry so that the new job is not hidden by an
                // earlier filter choice.
                selectedFilter = 0; campaignFilter.SelectedIndex = 0;
                await RefreshJobs(); RenderJobs(); SelectSection(true);
                // Selects and scrolls to the new job only when the reply named one and the
                // refreshed list contains its id; otherwise the selection is left unchanged.
                if (job != null && jobs.Items.ContainsKey(job.id)) { jobs.SelectedItems.Clear(); jobs.Items[job.id].Selected = true; jobs.Items[job.id].EnsureVisible(); }
                message.Text = T("Тестовый отпечаток готов. Проверьте принтер и бумагу, затем нажмите «Отправить на печать».");
            } catch (Exception error) { ShowError(error); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// The direction comes from savedSettings.autoPrint, the server-confirmed state, not from
        /// any control's state.
        /// </summary>
        private async void ToggleAutoPrint(object sender, EventArgs args) {
            bool enable = !savedSettings.autoPrint;
            // Array.Find returns null when no printer's name matches the combo box text.
            Printer selected = Array.Find(printers, delegate(Printer item) { return item.name == Convert.ToString(printer.SelectedItem); });
            // Only enabling has preconditions: a known, non-virtual printer, a paper size, no load
            // in progress and not the PDF printer. Disabling is always allowed unless a toggle is
            // already running.
            if (enable && (selected == null || selected.isVirtual)) return;
            // modeChanging blocks a second click while an earlier toggle is still awaiting the
            // API.
            if (modeChanging || (enable && loading)) return;
            if (enable && (printer.SelectedItem == null || paper.SelectedItem == null || Convert.ToString(printer.SelectedItem) == "Microsoft Print to PDF")) return;
            modeChanging = true;
            if (enable) SetBusy(true, T("Включаем автопечать…"));
            else { message.Text = T("Выключаем автопечать…"); message.ForeColor = Color.FromArgb(47, 122, 78); UpdatePrintModeUi(); }
            Exception error = null;
            try {
                if (enable) {
                    // The preview supplies a token that the activate call below must send back
                    // along with the chosen event and mode.
                    AutoPrintPreview preview = json.Deserialize<AutoPrintPreview>(await Request("/api/autoprint/preview", "GET", null));
                    string eventKey, mode;
                    // Returning here when no plan is chosen still runs the finally block, which
                    // resets modeChanging and the busy state. The error stays null, so nothing is
                    // restored.
                    if (!ChooseAutoPrintPlan(preview, out eventKey, out mode, null)) return;
                    // The server's reply replaces savedSettings, so the next toggle sees
                    // auto-print as enabled.
                    savedSettings = json.Deserialize<Settings>(await Request("/api/autoprint/activate", "POST", new { token = preview.token, eventKey = eventKey, mode = mode }));
                    settingsNotice.Visible = false;
                } else {
                    await PersistSettings(false);
                }
                await RefreshAutoPrintStatus();
                message.Text = enable ? T("Автопечать включена для выбранного мероприятия и режима. Задания других мероприятий не отправляются.") : T("Автопечать выключена. Задания остаются в очереди для ручной печати. Уже отправленный лист может продолжить печататься.");
            }
            catch (Exception exception) { error = exception; }
            finally { modeChanging = false; if (enable) SetBusy(false, null); else UpdatePrintModeUi(); }
            // This runs after the finally block, so modeChanging is already false when settings
            // are restored.
            if (error != null) { await RestoreSettingsAfterFailure(); ShowError(error); }
        }

        private sealed class FormBindings {
            public Form dialog;
            public StationForm owner;

            /// <summary>
            /// Fits the dialog to the working area of whichever screen currently shows the owner
            /// form.
            /// </summary>
            public void ResizeDialog(object sender, EventArgs args) {
                StationForm.FitStationDialog(dialog, Screen.FromControl(owner).WorkingArea);
            }
        }

        private sealed class DialogLineBindings {
            public Label label;

            public void ResizeLabel(object sender, EventArgs args) {
                StationForm.FitStationDialogLines(label);
            }
        }

        private sealed class AutoPrintEventBindings {
            public StationComboBox events;
            public Label count;
            public RadioButton backlog;
            public Label autoHint;
            public Action update;

            /// <summary>
            /// With no event selected, both counts show 0 and the folder-import part is left out.
            /// </summary>
            public void UpdateButtons() {
                AutoPrintEvent selected = events.SelectedItem as AutoPrintEvent;
                // The count of photos still coming from the folder is appended only when it is
                // above zero.
                count.Text = T("Ожидают печати: ") + (selected == null ? 0 : selected.waitingCount) + (selected != null && selected.importingCount > 0 ? T(" · Из папки ещё: ") + selected.importingCount : "");
                backlog.Text = T("Также напечатать накопленные — ") + (selected == null ? 0 : selected.waitingCount);
                // Event keys that start with "folder:" get their own hint. The prefix test is
                // ordinal, so it is case-sensitive.
                autoHint.Text = selected != null && selected.eventKey != null && selected.eventKey.StartsWith("folder:", StringComparison.Ordinal) ? T("Накопленные — с сохранёнными макетами. Новые — с текущим. Отправленные повторно не печатаются.") : T("Печать начнётся после «Включить». Выделение фото не влияет на режим. Уже отправленные задания повторно не печатаются.");
            }

            public void EventChanged(object sender, EventArgs args) { update(); }
        }


        private async void OpenFolderSettings(object sender, EventArgs args) {
            if (loading) return;
            SetBusy(true, null);
            FolderStatus state;
            try {
                // A null reply becomes an empty FolderStatus, so the dialog always receives an
                // object.
                state = json.Deserialize<FolderStatus>(await Request("/api/folder/status", "GET", null)) ?? new FolderStatus();
            } catch (Exception error) { ShowError(error); return; }
            finally { SetBusy(false, null); }
            ShowFolderSourceDialog(state);
        }

        private sealed class FolderStateBindings {
            public StationForm owner;
            public FolderStatus state;
        }

        private sealed class FolderDialogBindings {
            public Form dialog;
        }

        private sealed partial class FolderSourceBindings {
            public FolderDialogBindings dialogScope;
            public FolderStateBindings stateScope;
            public TableLayoutPanel content;
            public PictureBox draftPreview;
            public StationButton previewState;
            /// <summary>
            /// While true, DialogClosing cancels any attempt to close the dialog.
            /// </summary>
            public bool busy;
            public bool watchEnabled;
            public Label watchStatus;
            public StationButton toggleWatch;
            public Action updateWatch;
            public TextBox directory;
            public StationComboBox layoutSource;
            public Label sourceInfo;
            public object customLayout;
            public StationComboBox preset;
            public string[] presetValues;
            public TextBox caption;
            public TableLayoutPanel layoutFields;
            public StationComboBox photoLayer;
            public string[] layerValues;
            public string overlayBase64;
            public bool clearOverlay;
            public bool choosingTheme;
            public bool previewBusy;
            /// <summary>
            /// SchedulePreview increments this on every change, so each scheduled refresh has its
            /// own number.
            /// </summary>
            public int previewVersion;
            public Timer previewTimer;
            public int previewRetries;
            public Action schedulePreview;
            public FlowLayoutPanel overlayRow;
            public StationButton chooseTheme;
            public Label overlayName;
            public Action updateLayoutSource;
            public Label hint;
            public StationButton save;
            public StationButton importExisting;
            public StationButton cancel;
            public Func<bool, bool?, bool, Task> persist;

            public void ResizeWatchStatus(object sender, EventArgs args) {
                // Leaves room for the two-line status text plus 8 pixels. For example, a font
                // height of 15 gives 38.
                watchStatus.Height = watchStatus.Font.Height * 2 + 8;
            }

            public void UpdateWatch() {
                // The added and old counts come from the FolderStatus shared through stateScope.
                watchStatus.Text = T(watchEnabled ? "Автопринтер включён" : "Автопринтер выключен") + "\n" + T("Добавлено: ") + stateScope.state.importedCount + T(" · Старых: ") + stateScope.state.baselineCount;
                watchStatus.ForeColor = watchEnabled ? Color.FromArgb(47, 122, 78) : StationPalette.Muted;
                toggleWatch.Text = T(watchEnabled ? "Выключить Автопринтер" : "Включить Автопринтер");
                // The button is styled as primary while watching is off and as running while it is
                // on.
                toggleWatch.Primary = !watchEnabled;
                toggleWatch.Running = watchEnabled;
                toggleWatch.AccessibleDescription = T("Управляет добавлением новых фото из папки. Автопечать включается отдельно.");
            }

            public void BrowseDirectory(object sender, EventArgs args) {
                // The picker opens at the folder currently typed in the box and changes the box
                // only when the user confirms.
                using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = T("Папка с фотографиями"), SelectedPath = directory.Text, ShowNewFolderButton = false }) {
                    if (picker.ShowDialog(dialogScope.dialog) == DialogResult.OK) directory.Text = picker.SelectedPath;
                }
            }

            /// <summary>
            /// This debounces preview refreshes. Stop followed by Start restarts the 450 ms
            /// countdown, so a burst of edits produces one tick after the last edit. The retry
            /// count and interval are reset on every call.
            /// </summary>
            public void SchedulePreview() {
                previewRetries = 0;
                previewTimer.Interval = 450;
                previewVersion++;
                previewState.Text = T("Обновляем превью…");
                previewTimer.Stop();
                previewTimer.Start();
            }

            public void DirectoryChanged(object sender, EventArgs args) { schedulePreview(); }

            public void PresetChanged(object sender, EventArgs args) {
                // Picking a preset discards any custom layout held so far.
                customLayout = null;
                schedulePreview();
            }

            public void CaptionChanged(object sender, EventArgs args) { schedulePreview(); }

            public void PhotoLayerChanged(object sender, EventArgs args) { schedulePreview(); }

            public void OptionChanged(object sender, EventArgs args) { schedulePreview(); }

            /// <summary>
            /// Stopping and disposing the timer keeps a pending refresh from firing after close.
            /// The image is detached from the PictureBox before disposal so the control never holds
            /// a disposed image.
            /// </summary>
            public void DialogClosed(object sender, FormClosedEventArgs args) {
                previewTimer.Stop();
                previewTimer.Dispose();
                Image image = draftPreview.Image;
                draftPreview.Image = null;
                if (image != null) image.Dispose();
            }

            public void ChooseOverlay(object sender, EventArgs args) {
                using (OpenFileDialog picker = new OpenFileDialog { Filter = "PNG (*.png)|*.png", CheckFileExists = true, Multiselect = false }) {
                    if (picker.ShowDialog(dialogScope.dialog) != DialogResult.OK) return;
                    try {
                        FileInfo file = new FileInfo(picker.FileName);
                        // The on-disk size is checked before reading: empty files and files over
                        // 10,485,760 bytes (10 MiB) are rejected.
                        if (file.Length < 1 || file.Length > 10485760) throw new InvalidOperationException(T("Рамка PNG должна быть не больше 10 МБ."));
                        byte[] bytes = File.ReadAllBytes(picker.FileName);
                        // The check repeats on the bytes actually read, because the file can
                        // change between the size check and the read.
                        if (bytes.Length > 10485760) throw new InvalidOperationException(T("Рамка PNG должна быть не больше 10 МБ."));
                        using (MemoryStream stream = new MemoryStream(bytes))
                        using (Image image = Image.FromStream(stream)) {
                            // The format is judged by decoding the bytes, not by the file
                            // extension. Data that does not decode throws and is reported by the
                            // catch below, like a non-PNG image.
                            if (image.RawFormat.Guid != ImageFormat.Png.Guid) throw new InvalidOperationException(T("Выберите изображение PNG."));
                        }
                        overlayBase64 = Convert.ToBase64String(bytes);
                        // Choosing a file cancels any earlier request to clear the frame.
                        clearOverlay = false;
                        overlayName.Text = Path.GetFileName(picker.FileName);
                        schedulePreview();
                        stateScope.owner.viewTips.SetToolTip(overlayName, overlayName.Text);
                    } catch (Exception error) { stateScope.owner.ShowError(error); }
                }
            }

            /// <summary>
            /// The overlay data is nulled and the clearOverlay flag is set, which lets the two
            /// cases be told apart: null data with the flag unset means the frame was not changed,
            /// while the flag marks an explicit removal.
            /// </summary>
            public void ClearOverlay(object sender, EventArgs args) {
                overlayBase64 = null;
                clearOverlay = true;
                overlayName.Text = T("Без рамки");
                schedulePreview();
            }

            public void UpdateLayoutSource() {
                // Index 1 means the layout comes from the account. That disables the local layout
                // fields and the frame row.
                bool fromAccount = layoutSource.SelectedIndex == 1;
                layoutFields.Enabled = overlayRow.Enabled = !fromAccount;
                sourceInfo.Text = fromAccount ? T("Макет из ЛК копируется при сохранении. Один файл — один отпечаток; нужен макет с одним фото.") : T("Отдельный макет не меняет мероприятие в ЛК. Фото гостей одобряются в ЛК.");
                stateScope.owner.viewTips.SetToolTip(sourceInfo, sourceInfo.Text);
            }

            public void LayoutSourceChanged(object sender, EventArgs args) {
                // The controls are updated first, then a preview is scheduled for the new source.
                updateLayoutSource();
                schedulePreview();
            }

            public void DialogClosing(object closeSender, FormClosingEventArgs closeArgs) {
                if (busy) closeArgs.Cancel = true;
            }
        }
    }
}
