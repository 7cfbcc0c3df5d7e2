/*
 * Runs the settings-page actions of the station window: checking for and installing an update,
 * switching local photo copies and cleanup of printed files, opening the copies folder, and
 * refreshing archive and storage status. Each action calls the local service through Request. Most
 * actions wrap that call in SetBusy(true) and SetBusy(false) so the window is locked while it
 * runs. The handlers share flags such as loading, checkingUpdate, downloadingUpdate and
 * preparingUpdate to block reentry. The refresh methods drop a response that arrives after the
 * form is disposed or while a dropdown is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyveRel.Station;

internal sealed partial class StationForm : Form
{
    /// <summary>
    /// The click is ignored while loading, while a check or download is already running, or when no
    /// CheckForUpdate delegate is set.
    /// </summary>
    private async void OnCheckUpdatesClick(object? sender, EventArgs args)
    {
        if (loading || checkingUpdate || downloadingUpdate || CheckForUpdate == null) return;
        checkingUpdate = true;
        checkUpdates.Enabled = false;
        updateStatusText.Text = T("Проверяем обновления…");
        try { var found = await CheckForUpdate(); if (!IsDisposed) { SetAvailableUpdate(found); if (availableUpdate == null) updateStatusText.Text = T("Установлена последняя версия PrintStation: ") + "0.2.78"; } }
        catch (Exception) { if (!IsDisposed) updateStatusText.Text = T("Не удалось проверить обновления. Повторите позже."); }
        finally { checkingUpdate = false; if (!IsDisposed) checkUpdates.Enabled = !loading && !downloadingUpdate; }
    }

    private void ShowUpdateDownloadProgress(int percent) { ShowUpdateProgress(percent); }

    private async void OnInstallUpdateClick(object? sender, EventArgs args)
    {
        if (loading || downloadingUpdate || availableUpdate == null || InstallUpdate == null) return;
        // manifest holds the current availableUpdate, so a later change to that field does not
        // affect this install.
        var manifest = availableUpdate; downloadingUpdate = true; installUpdate.Enabled = checkUpdates.Enabled = false;
        var prepared = false; var started = false;
        try { updateBannerText.Text = T("Загружаем обновление… ") + "0%"; var progress = new Progress<int>(ShowUpdateDownloadProgress); var packagePath = await StationUpdates.DownloadAsync(manifest, progress, lifetime.Token);
            // prepared is set before the prepare request is sent. If that request or InstallUpdate
            // then fails, the cancel step below still runs.
            if (IsDisposed) return; preparingUpdate = true; SetBusy(true); updateBannerText.Text = T("Обновление загружено и проверено. Готовим безопасную установку…"); prepared = true;
            await Request("/api/update/prepare", "POST", new { }); started = await InstallUpdate(packagePath); if (!started && !IsDisposed) updateBannerText.Text = T("Не удалось безопасно запустить обновление. Станция продолжает работу; повторите позже."); }
        catch (Exception e) { if (!IsDisposed) updateBannerText.Text = Equals(e.Data["StatusCode"], 409) ? T("Дождитесь завершения текущих операций и нажмите «Обновить» ещё раз.") : T("Не удалось загрузить или проверить обновление. Станция продолжает работу; повторите позже."); }
        // Cancel runs only when preparation was attempted but installation did not start, so the
        // station can resume. If cancel fails, the banner asks for a restart instead.
        if (prepared && !started && !IsDisposed) { try { await Request("/api/update/cancel", "POST", new { }); } catch (Exception) { if (!IsDisposed) updateBannerText.Text = T("Не удалось возобновить станцию после отмены обновления. Перезапустите PrintStation."); } }
        // The install button is re-enabled only while an update is still known.
        preparingUpdate = downloadingUpdate = false; if (!IsDisposed) { SetBusy(false); checkUpdates.Enabled = !checkingUpdate; installUpdate.Enabled = availableUpdate != null; }
    }

    private async void OnSavePhotosLocallyChanged(object? sender, EventArgs args)
    {
        if (suppressSettingsEvents || loading) return;
        var enabled = savePhotosLocally.Checked;
        SetBusy(true, T("Сохраняем настройки локальных копий…"));
        try
        {
            // The error is kept and handled after the inner try. The restore then finishes before
            // ShowError, and SetBusy(false) runs last.
            Exception? error = null;
            // The PUT sends back every saved setting, using "" and "fit" for missing values, and
            // changes only savePhotosLocally. The archive is refreshed after the response is
            // applied.
            try { var response = await Request("/api/settings", "PUT", new { printer = savedSettings.printer ?? "", paper = savedSettings.paper ?? "", autoPrint = savedSettings.autoPrint, scaleMode = savedSettings.scaleMode ?? "fit", offsetXmm = savedSettings.offsetXmm, offsetYmm = savedSettings.offsetYmm, savePhotosLocally = enabled });
                ApplySettings(json.Deserialize<Settings>(response)); await RefreshArchive(); message.Text = T("Настройки локальных копий сохранены."); }
            catch (Exception e) { error = e; }
            if (error != null) { await RestoreSettingsAfterFailure(); ShowError(error); }
        }
        finally { SetBusy(false); }
    }

    private async void OnCleanupPrintedFilesChanged(object? sender, EventArgs args)
    {
        if (suppressSettingsEvents || loading) return;
        var enabled = cleanupPrintedFiles.Checked;
        SetBusy(true, T("Сохраняем настройку очистки…"));
        try
        {
            Exception? error = null;
            // Unlike the photo setting, this PUT sends only cleanupPrintedFiles.
            try { var response = await Request("/api/settings", "PUT", new { cleanupPrintedFiles = enabled }); ApplySettings(json.Deserialize<Settings>(response)); message.Text = T("Настройка очистки сохранена."); }
            catch (Exception e) { error = e; }
            if (error != null) { await RestoreSettingsAfterFailure(); ShowError(error); }
        }
        finally { SetBusy(false); }
    }

    private async void OnOpenArchiveClick(object? sender, EventArgs args)
    {
        if (loading) return;
        SetBusy(true, T("Открываем папку локальных копий…"));
        try
        {
            // The service is asked to create the folder if needed. A response without a string
            // "directory" entry becomes an IOException that ShowError reports.
            try { var response = await Request("/api/archive/open", "POST", new { create = true }); var result = json.Deserialize<Dictionary<string, object>>(response); if (result == null || !result.TryGetValue("directory", out var directory) || !(directory is string value)) throw new IOException(T("Не удалось получить папку локальных копий.")); OpenArchiveDirectory(value); message.Text = T("Запрос на открытие папки передан Проводнику Windows."); }
            catch (Exception e) { ShowError(e); }
        }
        finally { SetBusy(false); }
    }

    private async Task RefreshArchiveAsync()
    {
        // The method records the version, connection id and selected event key before awaiting.
        // Any mismatch afterwards means a newer refresh, a reconnect or a new selection happened,
        // so the result is dropped. Example: refreshes 5 and 6 overlap; when 5 returns,
        // archiveRefreshVersion is 6, so 5 is ignored.
        var version = ++archiveRefreshVersion; var connectionId = archiveConnectionId; var expectedEvent = ArchiveSelectionKey();
        try
        {
            // No query is sent when no event is selected.
            var query = string.IsNullOrEmpty(expectedEvent) ? "" : "?eventKey=" + Uri.EscapeDataString(expectedEvent);
            var response = await Request("/api/archive/status" + query);
            var result = json.Deserialize<ArchiveStatus>(response);
            if (IsDisposed || HasOpenDropdown() || version != archiveRefreshVersion || expectedEvent != ArchiveSelectionKey() || connectionId != archiveConnectionId) return;
            // A null result goes to the catch and is shown as an error, but only if it is still
            // current.
            if (result == null) throw new InvalidOperationException();
            archiveStatus = result; UpdateArchiveText();
        }
        catch (Exception) { if (!IsDisposed && !HasOpenDropdown() && version == archiveRefreshVersion && expectedEvent == ArchiveSelectionKey() && connectionId == archiveConnectionId) { archiveError.Text = T("Не удалось проверить локальные копии. Повторим автоматически."); archiveError.Visible = true; } }
    }

    private async Task RefreshStorageAsync(bool force)
    {
        // Unless force is set, calls are limited to one per 60 seconds. Example: a call 45 s after
        // the last refresh returns at once.
        if (!force && (DateTime.UtcNow - lastStorageRefresh).TotalSeconds < 60) return;
        var response = await Request("/api/storage");
        var result = json.Deserialize<StorageStatus>(response);
        if (IsDisposed || HasOpenDropdown()) return;
        // lastStorageRefresh is updated only after a result is applied. A fetch that fails or is
        // dropped leaves the next call free to retry.
        storageStatus = result; lastStorageRefresh = DateTime.UtcNow; UpdateStorageText(); UpdatePrintModeUi();
    }
}
