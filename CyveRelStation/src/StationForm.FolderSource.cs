/*
 * This code is the folder-source part of a settings dialog that renders a server-side preview of
 * the folder template, applies a chosen ready-made theme, and saves the folder profile. Edits to
 * the preset, caption, photo layer, layout and overlay are sent as a dictionary, either to the
 * preview route or with a PUT to the profile route. Three flags, busy, choosingTheme and
 * previewBusy, keep these async flows from overlapping. Preview renders are throttled through
 * previewTimer and checked against previewVersion. After a save, the shared state is updated from
 * the reply, then settings, jobs and auto-print status are reloaded from the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station {
    partial class StationForm {
        private sealed partial class FolderSourceBindings {
            /// <summary>
            /// Runs on each previewTimer tick, and the timer is only restarted from the branches
            /// inside this method. The version is captured before the await so a render that
            /// finishes after newer edits can be thrown away instead of replacing a newer image.
            /// </summary>
            private async void UpdatePreview() {
                this.previewTimer.Stop();
                if (this.dialog.IsDisposed) { return; }
                // While a save, a theme choice or another render is running, the tick is postponed
                // by restarting the timer rather than dropped.
                if (this.busy || this.choosingTheme || this.previewBusy) { this.previewTimer.Start(); return; }
                int version = this.previewVersion;
                this.previewBusy = true;
                try {
                    Dictionary<string, object> edits = new Dictionary<string, object>();
                    edits.Add("templatePreset", this.presetValues[this.preset.SelectedIndex]);
                    edits.Add("templateCaption", this.caption.Text);
                    edits.Add("templatePhotoLayer", this.layerValues[this.photoLayer.SelectedIndex]);
                    // Layout source index 1 maps to "event" and every other index maps to
                    // "custom". Unlike a save, no clear-layout key is sent when customLayout is
                    // null.
                    edits["layoutSource"] = this.layoutSource.SelectedIndex == 1 ? "event" : "custom";
                    if (this.customLayout != null) { edits["templateLayout"] = this.customLayout; }
                    if (this.overlayBase64 != null) { edits["overlayBase64"] = this.overlayBase64; }
                    if (this.clearOverlay) { edits["clearOverlay"] = true; }
                    Image rendered = await this.RequestImage("/api/folder/preview", edits).ConfigureAwait(true);
                    // The result is stale if the dialog closed or previewVersion moved during the
                    // request. The image is disposed because nothing else holds it.
                    if (this.dialog.IsDisposed || version != this.previewVersion) { rendered.Dispose(); return; }
                    // The new image is assigned before the old one is disposed, so the control
                    // never points at a disposed image.
                    Image previous = this.draftPreview.Image;
                    this.draftPreview.Image = rendered;
                    if (previous != null) { previous.Dispose(); }
                    this.previewState.Text = T("Обновить превью");
                    this.previewRetries = 0;
                    // A successful render resets the 409 retry count and restores the normal 450
                    // ms delay after retries used 1000 ms.
                    this.previewTimer.Interval = 450;
                } catch (Exception ex) {
                    if (!this.dialog.IsDisposed && version == this.previewVersion) {
                        this.previewState.Text = T("Повторить превью");
                        this.viewTips.SetToolTip(this.previewState, ex.Message);
                        // Only a 409 stored as an int under Data["StatusCode"] schedules a retry,
                        // at most 12 times. The post-increment lets the counts 0 through 11 pass.
                        // Other errors leave the timer stopped until it is started elsewhere.
                        if (Equals(ex.Data["StatusCode"], 409) && this.previewRetries++ < 12) {
                            this.previewTimer.Interval = 1000;
                            this.previewTimer.Start();
                        }
                    }
                } finally {
                    this.previewBusy = false;
                    // If edits arrived while the request ran, the timer is started again so the
                    // newest values get rendered.
                    if (!this.dialog.IsDisposed && version != this.previewVersion) { this.previewTimer.Start(); }
                }
            }

            /// <summary>
            /// Disables the theme button for as long as the theme picker is open. If the pick is
            /// cancelled or the dialog has closed, the current edits stay unchanged.
            /// </summary>
            private async void PickReadyTheme() {
                // Blocks a second theme dialog while one is open; persist and UpdatePreview also check
                // this flag.
                if (this.choosingTheme) { return; }
                this.choosingTheme = true;
                this.chooseTheme.Enabled = false;
                try {
                    SelectedTheme selected = await this.ChooseReadyTheme(this.dialog).ConfigureAwait(true);
                    if (selected == null || this.dialog.IsDisposed) { return; }
                    this.overlayBase64 = selected.overlayBase64;
                    this.clearOverlay = false;
                    // If the theme's preset is not in presetValues, IndexOf returns -1, and
                    // Math.Max turns that into index 0.
                    this.preset.SelectedIndex = Math.Max(0, System.Array.IndexOf(this.presetValues, selected.theme.preset));
                    this.caption.Text = selected.theme.caption ?? "";
                    this.overlayName.Text = selected.theme.name;
                    this.customLayout = selected.theme.layout;
                    // Choosing a theme always sets the photo layer to the fixed index 2.
                    this.photoLayer.SelectedIndex = 2;
                    this.viewTips.SetToolTip(this.chooseTheme, selected.theme.name);
                    this.chooseTheme.Text = T("Готовый макет выбран");
                    this.schedulePreview();
                } catch (Exception ex) {
                    if (!this.dialog.IsDisposed) { this.ShowError(ex); }
                } finally {
                    this.choosingTheme = false;
                    if (!this.dialog.IsDisposed) { this.chooseTheme.Enabled = true; }
                }
            }

            /// <summary>
            /// Shared by the save, import and toggle handlers through persist. Controls are
            /// disabled for the whole call, and the finally block re-enables them unless the dialog
            /// is already disposed.
            /// </summary>
            public async Task PersistProfile(bool includeExisting, bool? requestedState, bool closeAfterSave) {
                if (this.busy || this.choosingTheme) { return; }
                // Only an explicit false counts as disabling. For example, null gives false and
                // true gives false, but false gives true.
                bool disabling = !requestedState.GetValueOrDefault() && requestedState.HasValue;
                // An empty directory blocks every save except disabling, which sends the stored
                // directory instead.
                if (!disabling && string.IsNullOrWhiteSpace(this.directory.Text)) {
                    this.directory.Focus();
                    return;
                }
                // Importing existing files needs confirmation first, and the default button is the
                // second one, Cancel.
                if (includeExisting && MessageBox.Show(this.dialog, T("Добавить существующие фотографии в очередь? Автопечать будет остановлена. Одинаковые файлы повторно не добавляются."), T("Добавить старые фото…"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) { return; }
                this.busy = true;
                this.save.Enabled = this.importExisting.Enabled = this.cancel.Enabled = this.toggleWatch.Enabled = this.content.Enabled = false;
                try {
                    this.previewTimer.Stop();
                    // The preview timer is stopped and any running render is awaited in 25 ms
                    // steps, so a preview and a save never overlap.
                    while (this.previewBusy) { await Task.Delay(25).ConfigureAwait(true); }
                    // Importing always turns watching on. Otherwise an explicit requestedState
                    // wins, and when none is given the current watchEnabled is kept.
                    bool newState = includeExisting || (requestedState.HasValue ? requestedState.GetValueOrDefault() : this.watchEnabled);
                    Dictionary<string, object> edits = new Dictionary<string, object> {
                    {"directory", this.directory.Text.Trim()}, {"enabled", newState},
                    {"templatePreset", this.presetValues[this.preset.SelectedIndex]}, {"templateCaption", this.caption.Text},
                    {"templatePhotoLayer", this.layerValues[this.photoLayer.SelectedIndex]}
                };
                    edits["layoutSource"] = this.layoutSource.SelectedIndex == 1 ? "event" : "custom";
                    if (this.customLayout != null) { edits["templateLayout"] = this.customLayout; }
                    else { edits["clearTemplateLayout"] = true; }
                    if (this.overlayBase64 != null) { edits["overlayBase64"] = this.overlayBase64; }
                    if (this.clearOverlay) { edits["clearOverlay"] = true; }
                    if (disabling) {
                        // Disabling throws away the template edits and sends only the stored
                        // profile directory with enabled set to false.
                        edits = new Dictionary<string, object> { { "directory", this.state.profile.directory }, { "enabled", false } };
                    }

                    string profileText = await this.Request("/api/folder/profile", "PUT", edits).ConfigureAwait(true);
                    FolderStatus status = this.json.Deserialize<FolderStatus>(profileText);
                    this.state.profile = status.profile;
                    this.state.importedCount = status.importedCount;
                    this.state.baselineCount = status.baselineCount;
                    // A missing profile in the reply is treated as not watching.
                    this.watchEnabled = this.state.profile != null && this.state.profile.enabled;
                    this.updateWatch();
                    // Pending overlay edits are cleared only after they were actually sent. A
                    // disable did not send them, so they are kept for the next save.
                    if (!disabling) {
                        this.overlayBase64 = null;
                        this.clearOverlay = false;
                    }
                    this.ApplySettings(this.json.Deserialize<Settings>(await this.Request("/api/settings", "GET", null).ConfigureAwait(true)));
                    if (includeExisting) {
                        // The scan runs after the profile PUT, so it works against the profile
                        // that was just saved.
                        await this.Request("/api/folder/scan", "POST", new { includeExisting = true }).ConfigureAwait(true);
                    }
                    await this.RefreshJobs().ConfigureAwait(true);
                    await this.RefreshAutoPrintStatus().ConfigureAwait(true);
                    this.message.Text = T("Профиль Автопринтера сохранён. Автопечать включается отдельно после проверки тестового отпечатка.");
                    if (!closeAfterSave) {
                        this.hint.Text = T(this.watchEnabled ? "Новые фото добавляются в очередь. Автопечать — отдельно." : "Очередь сохранена. Отправленный лист может допечататься.");
                    }
                    // busy is cleared before Close, and the finally block clears it again on the
                    // error path.
                    this.busy = false;
                    if (closeAfterSave) { this.dialog.Close(); }
                } catch (Exception ex) {
                    this.ShowError(ex);
                } finally {
                    this.busy = false;
                    // After a successful Close the dialog is disposed, so the controls are left
                    // alone.
                    if (!this.dialog.IsDisposed) { this.save.Enabled = this.importExisting.Enabled = this.cancel.Enabled = this.toggleWatch.Enabled = this.content.Enabled = true; }
                }
            }

            private async void OnSave() {
                await this.persist(false, null, true);
            }

            private async void OnImportExisting() {
                // Passes includeExisting as true, which forces enabled on and asks for
                // confirmation first.
                await this.persist(true, null, true);
            }

            private async void OnToggleWatch() {
                // Flips the current watch state and keeps the dialog open.
                await this.persist(false, !this.watchEnabled, false);
            }

            /// <summary>
            /// Loads the theme catalog and keeps only allowed, well-formed entries. If any step
            /// fails, themesReady becomes false and the previous readyThemes is left as it was.
            /// </summary>
            private async Task LoadThemes(FolderStatus status) {
                try {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    string catalogText = await this.Request("/api/template-themes", "GET", null).ConfigureAwait(true);
                    ThemeCatalog catalog = json.Deserialize<ThemeCatalog>(catalogText);
                    // With no status or no allowed list, the list is empty, so every theme is
                    // removed.
                    string[] allowed = status != null && status.allowedThemes != null ? status.allowedThemes : new string[0];
                    catalog.themes.RemoveAll(delegate (ReadyTheme theme) {
                        // A theme stays only if its id is allowed, its name is not blank, and both
                        // its preview and overlay URLs start with "/api/template-themes/",
                        // compared ordinally.
                        return theme == null || System.Array.IndexOf(allowed, theme.id) < 0 || string.IsNullOrWhiteSpace(theme.name) || string.IsNullOrEmpty(theme.previewUrl) || !theme.previewUrl.StartsWith("/api/template-themes/", StringComparison.Ordinal) || string.IsNullOrEmpty(theme.overlayUrl) || !theme.overlayUrl.StartsWith("/api/template-themes/", StringComparison.Ordinal);
                    });
                    if (!this.dialog.IsDisposed) { this.readyThemes = catalog; this.themesReady = true; }
                } catch (Exception) {
                    if (!this.dialog.IsDisposed) { this.themesReady = false; }
                }
            }

            public ThemeCatalog readyThemes;
            public bool themesReady;

            /// <summary>
            /// These members forward to the dialog and to the shared state and owner form held by
            /// dialogScope and stateScope.
            /// </summary>
            private Form dialog { get { return this.dialogScope.dialog; } }
            private FolderStatus state { get { return this.stateScope.state; } }
            private JavaScriptSerializer json { get { return this.stateScope.owner.json; } }
            private ToolTip viewTips { get { return this.stateScope.owner.viewTips; } }
            private Label message { get { return this.stateScope.owner.message; } }

            private Task<string> Request(string route, string method, object body) { return this.stateScope.owner.Request(route, method, body); }
            private Task<Image> RequestImage(string route, object body) { return this.stateScope.owner.RequestImage(route, body); }
            private Task<SelectedTheme> ChooseReadyTheme(Form owner) { return this.stateScope.owner.SelectThemeAsync(owner); }
            private void ApplySettings(Settings settings) { this.stateScope.owner.ApplySettings(settings); }
            private Task RefreshJobs() { return this.stateScope.owner.RefreshJobs(); }
            private Task RefreshAutoPrintStatus() { return this.stateScope.owner.RefreshAutoPrintStatus(); }
            private void ShowError(Exception error) { this.stateScope.owner.ShowError(error); }

            /// <summary>
            /// The event handlers call the async void methods without waiting, so each method
            /// catches its own errors.
            /// </summary>
            public void PreviewTick(object sender, EventArgs args) { this.UpdatePreview(); }

            public void ChooseThemeClick(object sender, EventArgs args) { this.PickReadyTheme(); }

            public void SaveClick(object sender, EventArgs args) { this.OnSave(); }

            public void ImportExistingClick(object sender, EventArgs args) { this.OnImportExisting(); }

            public void ToggleWatchClick(object sender, EventArgs args) { this.OnToggleWatch(); }
        }

        /// <summary>
        /// Filled by JavaScriptSerializer, which matches the themes property to the JSON key of the
        /// same name.
        /// </summary>
        private sealed class ThemeCatalog {
            public List<ReadyTheme> themes { get; set; }
        }
    }
}
