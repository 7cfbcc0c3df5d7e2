/*
 * Builds the station's modal dialogs: a shared frame plus two concrete dialogs, one for starting
 * auto-print and one for configuring a watched photo folder. CreateStationDialog returns a
 * suspended form with a header, a body card and a right-to-left button footer, and sizes it on
 * Load through FitStationDialog. Callers fill the card and footer, set AutoScaleDimensions, call
 * ResumeLayout(true) and show the form modally, disposing it in finally. DialogLine and
 * FitStationDialogLines keep single-line labels tall enough for their font. The folder dialog
 * passes its controls and delegates to a FolderSourceBindings object, whose handlers do the
 * saving, previewing and watching.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyveRel.Station {
internal sealed partial class StationForm:Form{
/// <summary>
/// The form is returned with layout suspended, so every caller must call ResumeLayout after adding
/// its own controls. The three root rows are header (auto), body card (fills the rest) and footer
/// (auto).
/// </summary>
Form CreateStationDialog(string title,out StationCard body,out FlowLayoutPanel footer){
 Font viewFont=new Font("Segoe UI",9.5F),titleFont=new Font("Segoe UI Semibold",12);
 Form dialog=new Form();dialog.SuspendLayout();dialog.Font=viewFont;dialog.AutoScaleMode=AutoScaleMode.Dpi;dialog.Text=T(title);dialog.Icon=brandIcon;dialog.StartPosition=FormStartPosition.CenterParent;dialog.ClientSize=new Size(570,420);dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=dialog.MinimizeBox=false;dialog.ShowInTaskbar=false;
 dialog.BackColor=StationPalette.Canvas;dialog.ForeColor=StationPalette.Chocolate;
 TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
 TableLayoutPanel header=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0,0,0,8)};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,38));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
 header.Controls.Add(new PictureBox{Image=brandSymbol,SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(30,34),Margin=Padding.Empty},0,0);header.Controls.Add(new Label{Text=T(title),AutoSize=true,Dock=DockStyle.Fill,Font=titleFont,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0,6,0,0)},1,0);
 root.Controls.Add(header,0,0);body=new StationCard{Dock=DockStyle.Fill,Padding=new Padding(10),Margin=Padding.Empty};root.Controls.Add(body,0,1);
 // RightToLeft flow puts the first button added at the far right, so the primary button goes in
 // first and appears rightmost.
 footer=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=false,FlowDirection=FlowDirection.RightToLeft,Margin=new Padding(0,8,0,0)};root.Controls.Add(footer,0,2);dialog.Controls.Add(root);
 // Both fonts are created here and used by the dialog and its header, so they are released only
 // when the dialog itself is disposed.
 dialog.Disposed+=delegate{viewFont.Dispose();titleFont.Dispose();};
 // Sizing waits until Load, after callers have added their content and fonts are final. It uses
 // the screen of the owning station form, not the dialog.
 dialog.Load+=delegate{FitStationDialog(dialog,Screen.FromControl(this).WorkingArea);};return dialog;
}
/// <summary>
/// Refits tagged lines, grows the client area by the font height relative to 16 px, clamps it to
/// the working area and centres the window. For example, a font height of 24 gives a factor of 1.5
/// and a target of 855 by 630. A 1366 by 728 area with 39 px of vertical chrome caps the height at
/// 728-39-24=665, so 630 is kept.
/// </summary>
static void FitStationDialog(Form dialog,Rectangle workingArea){
 // extraWidth and extraHeight are the border and caption sizes. They are subtracted so that the
 // whole window, not only its client area, fits on screen.
 FitStationDialogLines(dialog);int extraWidth=dialog.Width-dialog.ClientSize.Width,extraHeight=dialog.Height-dialog.ClientSize.Height;double factor=Math.Max(1,dialog.Font.Height/16.0);
 // A larger ClientSize set by the caller is kept. The folder dialog's 980 px width survives at
 // factor 1.
 int targetWidth=Math.Max(dialog.ClientSize.Width,(int)Math.Ceiling(570*factor)),targetHeight=Math.Max(dialog.ClientSize.Height,(int)Math.Ceiling(420*factor));
 // Math.Max(1,…) keeps the size positive on very small working areas. PerformLayout lets docked
 // children react before the location is computed.
 dialog.ClientSize=new Size(Math.Min(targetWidth,Math.Max(1,workingArea.Width-extraWidth-24)),Math.Min(targetHeight,Math.Max(1,workingArea.Height-extraHeight-24)));dialog.PerformLayout();
 // Centering is clamped at zero, so a window larger than the area is pinned to its top-left corner
 // rather than pushed off screen.
 dialog.Location=new Point(workingArea.Left+Math.Max(0,(workingArea.Width-dialog.Width)/2),workingArea.Top+Math.Max(0,(workingArea.Height-dialog.Height)/2));
}
/// <summary>
/// Builds a fixed-height, ellipsized single-line label. The "dialogLine" tag marks it for
/// FitStationDialogLines. UseMnemonic is off so an ampersand in printer or file names is shown
/// literally.
/// </summary>
static Label DialogLine(string text){
 Label label=new Label{Text=text,AutoSize=false,Dock=DockStyle.Fill,Tag="dialogLine",AutoEllipsis=true,UseMnemonic=false,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0,0,0,2)};
 // The height is the larger of the font height and a measured sample string, plus 4 px. Re-running
 // it on FontChanged keeps lines correct when a caller swaps the font afterwards, as the count and
 // status labels do.
 label.FontChanged+=delegate{label.Height=Math.Max(label.Font.Height,TextRenderer.MeasureText("AgЙ",label.Font,Size.Empty,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Height)+4;};
 FitStationDialogLines(label);return label;
}
/// <summary>
/// Walks the control tree recursively and resizes only labels tagged "dialogLine" with the same
/// formula as DialogLine. Labels with another tag or none keep their own height.
/// </summary>
static void FitStationDialogLines(Control parent){
 Label line=parent as Label;if(line!=null&&Equals(line.Tag,"dialogLine"))line.Height=Math.Max(line.Font.Height,TextRenderer.MeasureText("AgЙ",line.Font,Size.Empty,TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Height)+4;
 foreach(Control child in parent.Controls)FitStationDialogLines(child);
}
/// <summary>
/// Returns true with the chosen event key and mode only when the user confirms. On cancel both
/// outputs stay null. An empty or missing event list throws instead of showing an empty picker.
/// </summary>
bool ChooseAutoPrintPlan(AutoPrintPreview plan,out string eventKey,out string mode,Form owner=null){
  eventKey=mode=null;
  if(plan==null||plan.events==null||plan.events.Length==0)throw new InvalidOperationException(T("Нет доступных мероприятий для автопечати. Проверьте мероприятие в кабинете и скачайте задания."));
 StationCard card;FlowLayoutPanel footer;Form dialog=CreateStationDialog("Безопасный запуск автопечати",out card,out footer);
 try{
  // Seven auto rows hold the fixed lines and controls. The eighth, percentage row gives the hint
  // label any remaining height.
  TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Margin=Padding.Empty};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<7;i++)grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));card.Controls.Add(grid);
  // Printer and paper names may be cut off by the ellipsis, so the full values are also shown as
  // tooltips.
  Label printerLabel=DialogLine(T("Принтер: ")+plan.printer),paperLabel=DialogLine(T("Бумага: ")+plan.paper);viewTips.SetToolTip(printerLabel,plan.printer);viewTips.SetToolTip(paperLabel,plan.paper);
  grid.Controls.Add(printerLabel,0,0);
  grid.Controls.Add(paperLabel,0,1);
  grid.Controls.Add(DialogLine(T("Источник для автопечати")),0,2);
  var eventPicker=new StationComboBox{Dock=DockStyle.Fill,Compact=true,Margin=new Padding(0,0,0,5),AccessibleName=T("Мероприятие для печати")};
  foreach(var option in plan.events)eventPicker.Items.Add(option);var active=campaignFilter.SelectedItem as CampaignOption;
  // Selection priority: index 0 by default, then the first event whose key starts with "folder:".
  // Any event matching the campaign currently selected in the main filter wins over both.
  eventPicker.SelectedIndex=0;for(int i=0;i<plan.events.Length;i++)if(plan.events[i].eventKey.StartsWith("folder:",StringComparison.Ordinal)){eventPicker.SelectedIndex=i;break;}
  // There is no break here, so if several events share the active key, the last one is selected.
  if(active!=null)for(int i=0;i<plan.events.Length;i++)if(plan.events[i].eventKey==active.Key)eventPicker.SelectedIndex=i;
  grid.Controls.Add(eventPicker,0,3);
  var countLabel=DialogLine("");countLabel.Font=new Font("Segoe UI Semibold",9.5F);grid.Controls.Add(countLabel,0,4);
  var newOnly=new RadioButton{Text=T("Только новые задания"),Checked=true,AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,1,0,3)};
  var backlog=new RadioButton{AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,1,0,3)};
  var autoHint=new Label{Dock=DockStyle.Fill,ForeColor=StationPalette.Muted,Margin=new Padding(0,5,0,0)};
  // The binding object is called once right away and again on each picker change, so the count,
  // backlog option and hint match the preselected event before the dialog opens.
  Action update=new AutoPrintEventBindings{events=eventPicker,count=countLabel,backlog=backlog,autoHint=autoHint}.UpdateButtons;
  eventPicker.SelectedIndexChanged+=delegate{update();};update();
  grid.Controls.Add(newOnly,0,5);grid.Controls.Add(backlog,0,6);grid.Controls.Add(autoHint,0,7);
  // AutoScaleDimensions is set to 96 DPI before ResumeLayout so Dpi scaling is computed from that
  // base. CancelButton makes Esc close the dialog with Cancel. The mode string is
  // "include_backlog" only when the backlog radio is checked, otherwise "new_only".
  StationButton ok=new StationButton{Text=T("Включить"),AutoSize=true,Primary=true,DialogResult=DialogResult.OK},cancel=new StationButton{Text=T("Отмена"),AutoSize=true,DialogResult=DialogResult.Cancel};footer.Controls.Add(ok);footer.Controls.Add(cancel);dialog.CancelButton=cancel;dialog.AutoScaleDimensions=new SizeF(96F,96F);dialog.ResumeLayout(true);if(dialog.ShowDialog(owner??this)!=DialogResult.OK)return false;eventKey=((AutoPrintEvent)eventPicker.SelectedItem).eventKey;mode=backlog.Checked?"include_backlog":"new_only";return true;
 }finally{if(dialog!=null)dialog.Dispose();}
}
/// <summary>
/// Configures folder auto-printing for the given state. Nothing is returned, because saving,
/// importing and toggling the watch are done by FolderSourceBindings handlers while the dialog is
/// open.
/// </summary>
void ShowFolderSourceDialog(FolderStatus state){
 StationCard card;FlowLayoutPanel footer;Form dialog=CreateStationDialog("Автопринтер — папка",out card,out footer);
 try{
  // The wider size is set before Load, so FitStationDialog keeps it unless the font factor asks
  // for more or the screen is smaller.
  dialog.ClientSize=new Size(980,580);
  TableLayoutPanel content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Margin=Padding.Empty};
  content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  for(int i=0;i<6;i++)content.RowStyles.Add(new RowStyle(SizeType.AutoSize));content.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  card.Controls.Add(content);
  card.Controls.Remove(content);
  // Макет и превью — широкая правая колонка, поэтому список фотографий больше не получает
  // узкую левую колонку с порезанными именами файлов.
  var queueColumn=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty};
  queueColumn.RowStyles.Add(new RowStyle(SizeType.Percent,100));queueColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  queueColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));queueColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));
  // The settings table sits in the left 68% column and the preview column in the right 32%. The
  // bottom row is left for the hint, which spans both columns.
  queueColumn.Controls.Add(content,0,0);card.Controls.Add(queueColumn);
  var layoutColumn=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Margin=new Padding(12,0,0,0)};
  layoutColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  layoutColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));layoutColumn.RowStyles.Add(new RowStyle(SizeType.Percent,100));layoutColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  layoutColumn.Controls.Add(DialogLine(T("Предпросмотр макета")),0,0);
  var draftPreview=new PictureBox{Name="folderDraftPreview",Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=StationPalette.Canvas,Margin=new Padding(0,4,0,4),AccessibleName=T("Предпросмотр макета")};
  var previewState=new StationButton{Name="folderPreviewState",Text=T("Обновляем превью…"),AutoSize=true,Compact=true,Dock=DockStyle.Fill};
  previewState.ForeColor=StationPalette.Muted;
  layoutColumn.Controls.Add(draftPreview,0,1);layoutColumn.Controls.Add(previewState,0,2);queueColumn.Controls.Add(layoutColumn,1,0);
  // The initial watch state comes only from the saved profile. A dialog with no profile starts
  // with watching off.
  bool watchEnabled=state.profile!=null&&state.profile.enabled;
  Label watchStatus=DialogLine("");
  watchStatus.Name="folderWatchStatus";watchStatus.Font=new Font("Segoe UI Semibold",9.5F);
  // The tag is cleared so FitStationDialogLines leaves this label alone. Its own handler gives it
  // two font lines plus 8 px, so longer status text has room.
  watchStatus.Tag=null;watchStatus.FontChanged+=delegate{watchStatus.Height=watchStatus.Font.Height*2+8;};watchStatus.Height=watchStatus.Font.Height*2+8;
  StationButton toggleWatch=new StationButton{Name="toggleFolderWatch",AutoSize=true,Compact=true};
  TableLayoutPanel statusRow=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
  statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  statusRow.Controls.Add(watchStatus,0,0);statusRow.Controls.Add(toggleWatch,1,0);content.Controls.Add(statusRow,0,0);
  // FolderSourceBindings receives the controls created so far. The rest are assigned further down,
  // once they exist.
  FolderSourceBindings folder=new FolderSourceBindings{dialogScope=new FolderDialogBindings{dialog=dialog},stateScope=new FolderStateBindings{owner=this,state=state},content=content,draftPreview=draftPreview,previewState=previewState,watchEnabled=watchEnabled,watchStatus=watchStatus,toggleWatch=toggleWatch};
  // The delegate is kept both on the bindings object and in a local, so the lambdas below can call
  // it directly.
  Action updateWatch=folder.updateWatch=folder.UpdateWatch;
  updateWatch();
  TableLayoutPanel row=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  TextBox directory=new TextBox{Dock=DockStyle.Fill,Text=state.profile==null?"":state.profile.directory,AccessibleName=T("Папка с фотографиями"),Margin=new Padding(0,7,6,7)};
  StationButton chooseFolder=new StationButton{Text=T("Выбрать папку…"),AutoSize=true,Compact=true};
  // The picker is owned by the dialog and disposed after use. The path text changes only when the
  // user confirms a folder.
  chooseFolder.Click+=delegate{using(FolderBrowserDialog picker=new FolderBrowserDialog()){picker.Description=T("Выберите папку с фотографиями");picker.ShowNewFolderButton=true;if(picker.ShowDialog(dialog)==DialogResult.OK)directory.Text=picker.SelectedPath;}};
  row.Controls.Add(new StationTextField(directory),0,0);row.Controls.Add(chooseFolder,1,0);content.Controls.Add(row,0,1);
  Label layoutLabel=DialogLine(T("Макет и подпись на отпечатке"));
  layoutLabel.Margin=new Padding(0,2,0,2);
  TableLayoutPanel layoutGroup=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
  StationComboBox layoutSource=new StationComboBox{Name="folderLayoutSource",Dock=DockStyle.Fill,Compact=true,AccessibleName=T("Источник макета")};
  // Index 1 is chosen only when the saved layout source is exactly "event". Any other value, or no
  // profile, selects the folder's own layout.
  layoutSource.Items.AddRange(new object[]{T("Отдельный макет папки"),T("Макет мероприятия из ЛК")});layoutSource.SelectedIndex=state.profile!=null&&state.profile.layoutSource=="event"?1:0;
  Label sourceInfo=DialogLine("");sourceInfo.Name="folderLayoutSourceInfo";
  layoutGroup.Controls.Add(layoutLabel,0,0);layoutGroup.Controls.Add(layoutSource,0,1);layoutGroup.Controls.Add(sourceInfo,0,2);
  content.Controls.Add(layoutGroup,0,2);
  object customLayout=state.profile==null?null:state.profile.templateLayout;
  var preset=new StationComboBox{Dock=DockStyle.Fill,Compact=true,AccessibleName=T("Макет для фотографий из папки")};string[] presetValues=new string[]{"classic_portrait","full_portrait","classic_landscape"};
  // Array.IndexOf returns -1 for a missing or unknown preset, and Math.Max turns that into the
  // first preset.
  preset.Items.AddRange(new object[]{T("Портрет с подписью"),T("Фото на весь лист"),T("Альбомный с подписью")});preset.SelectedIndex=Math.Max(0,Array.IndexOf(presetValues,state.profile==null?"":state.profile.templatePreset));
  var caption=new TextBox{Dock=DockStyle.Fill,MaxLength=100,AccessibleName=T("Подпись на отпечатке"),Text=state.profile==null?"CyveRel":state.profile.templateCaption,Margin=new Padding(0,4,0,7)};
  TableLayoutPanel layoutFields=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty};
  layoutFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));layoutFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  layoutFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));layoutFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
  layoutFields.Controls.Add(preset,0,0);layoutFields.Controls.Add(new StationTextField(caption),1,0);content.Controls.Add(layoutFields,0,3);
  var photoLayer=new StationComboBox{Name="folderPhotoLayer",Dock=DockStyle.Fill,Compact=true,AccessibleName=T("Расположение фото")};string[] layerValues=new string[]{"","above_frame","below_frame"};
  photoLayer.Items.AddRange(new object[]{T("Автоматически (прежний режим)"),T("Перед рамкой"),T("Под рамкой")});
  // Without a profile, index 1 ("above_frame") is chosen. A profile with a null layer maps to ""
  // and therefore the automatic option at index 0.
  photoLayer.SelectedIndex=state.profile==null?1:Math.Max(0,Array.IndexOf(layerValues,state.profile.templatePhotoLayer??""));
  layoutFields.Controls.Add(DialogLine(T("Расположение фото")),0,1);layoutFields.Controls.Add(photoLayer,1,1);
  // The 450 ms timer's Tick runs PreviewTick. Preset, photo-layer, caption and Shown events all go
  // through schedulePreview instead of rendering directly.
  Timer previewTimer=folder.previewTimer=new Timer{Interval=450};Action schedulePreview=folder.schedulePreview=folder.SchedulePreview;
  // The state button acts as a refresh command only while it shows the translated "refresh" text.
  // Clicks while it reads "updating" are ignored.
  previewState.Click+=delegate{if(previewState.Text==T("Обновить превью"))schedulePreview();};
  previewTimer.Tick+=folder.PreviewTick;
  preset.SelectedIndexChanged+=folder.PresetChanged;
  photoLayer.SelectedIndexChanged+=delegate{schedulePreview();};
  caption.TextChanged+=delegate{schedulePreview();};
  dialog.Shown+=delegate{schedulePreview();};
  // Captured delegates are dropped on close.
  dialog.FormClosed+=delegate{updateWatch=null;schedulePreview=null;};
  FlowLayoutPanel overlayRow=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};
  StationButton pick=new StationButton{Text=T("Рамка PNG…"),AutoSize=true,Compact=true};
  StationButton clear=new StationButton{Text=T("Без рамки"),AutoSize=true,Compact=true};
  StationButton chooseTheme=new StationButton{Text=T("Готовые макеты…"),AutoSize=true,Compact=true};
  // A null overlay, or one equal to boolean false, counts as no frame. Any other value is reported
  // as a saved custom frame.
  Label overlayName=DialogLine(state.profile!=null&&state.profile.overlay!=null&&!Equals(state.profile.overlay,false)?T("Своя рамка сохранена"):T("Без рамки"));
  pick.Click+=folder.ChooseOverlay;
  clear.Click+=folder.ClearOverlay;
  chooseTheme.Click+=folder.ChooseThemeClick;
  // Switching to the event layout hides the folder-only fields and frame buttons and skips the
  // preview. Watch state is re-read from the saved profile, not from unsaved edits, before the
  // status text is rewritten.
  Action updateLayoutSource=delegate{bool eventLayout=layoutSource.SelectedIndex==1;sourceInfo.Text=eventLayout?"Макет незавершённого мероприятия не вступит в силу: сервер удерживает старый источник, пока новые знаки не активируются.":"Используется отдельный макет этой папки, а не макет мероприятия.";layoutFields.Visible=!eventLayout;overlayRow.Visible=!eventLayout;watchEnabled=state.profile!=null&&state.profile.enabled;updateWatch();watchStatus.Text=watchEnabled?"Остановить можно в любой момент":"Включить — с текущим макетом папки";if(!eventLayout)schedulePreview();};
  layoutSource.SelectedIndexChanged+=delegate{updateLayoutSource();};
  // Called once so the visibility and info text match the initial selection before the dialog is
  // shown.
  updateLayoutSource();
  overlayRow.Controls.Add(chooseTheme);overlayRow.Controls.Add(pick);overlayRow.Controls.Add(clear);
  content.Controls.Add(overlayRow,0,4);
  // The overlay name label is never displayed. Its text serves only as the tooltip for the frame
  // button.
  overlayName.ForeColor=StationPalette.Muted;viewTips.SetToolTip(pick,overlayName.Text);overlayName.Visible=false;
  // A non-empty state.error replaces the default hint. Tagging the hint as a dialog line gives it
  // fixed single-line height and an ellipsis.
  Label hint=new Label{Dock=DockStyle.Fill,ForeColor=StationPalette.Muted,Margin=new Padding(0,5,0,0),UseMnemonic=false,Text=T("Оригиналы не меняются. Автопечать — в очереди.")};viewTips.SetToolTip(directory,T("JPG/PNG/HEIC до 10 МБ. Новые фото добавляются в очередь с выбранным макетом."));if(!string.IsNullOrEmpty(state.error))hint.Text=state.error;hint.Tag="dialogLine";hint.AutoEllipsis=true;FitStationDialogLines(hint);queueColumn.Controls.Add(hint,0,1);queueColumn.SetColumnSpan(hint,2);
  StationButton save=new StationButton{Text=T("Сохранить"),AutoSize=true,Primary=true,Compact=true},importExisting=new StationButton{Text=T("Добавить старые фото…"),AutoSize=true,Compact=true},cancel=new StationButton{Text=T("Закрыть"),AutoSize=true,Compact=true,DialogResult=DialogResult.Cancel};
  folder.directory=directory;folder.layoutSource=layoutSource;folder.sourceInfo=sourceInfo;folder.customLayout=customLayout;folder.preset=preset;folder.presetValues=presetValues;folder.caption=caption;folder.layoutFields=layoutFields;folder.photoLayer=photoLayer;folder.layerValues=layerValues;folder.overlayRow=overlayRow;folder.chooseTheme=chooseTheme;folder.overlayName=overlayName;folder.updateLayoutSource=updateLayoutSource;folder.hint=hint;
  folder.save=save;folder.importExisting=importExisting;folder.cancel=cancel;folder.persist=folder.PersistProfile;
  save.Click+=folder.SaveClick;
  importExisting.Click+=folder.ImportExistingClick;
  toggleWatch.Click+=folder.ToggleWatchClick;
  // Stopping the timer on closing prevents a preview tick from running against a form that is
  // being torn down.
  dialog.FormClosing+=delegate{previewTimer.Stop();};
  dialog.FormClosing+=folder.DialogClosing;dialog.FormClosed+=folder.DialogClosed;
  footer.Controls.Add(save);footer.Controls.Add(importExisting);footer.Controls.Add(cancel);
  dialog.CancelButton=cancel;dialog.AutoScaleDimensions=new SizeF(96F,96F);dialog.ResumeLayout(true);
  // The ShowDialog result is not used. Any changes have already been applied by the button
  // handlers before the form closes and is disposed.
  dialog.ShowDialog(this);
 }finally{if(dialog!=null)dialog.Dispose();}
}
}
}
