/*
 * Handles two actions on selected print jobs: requesting an extra copy of one job, and confirming
 * that printed copies came out. Both return while loading, ask for the print check when a job
 * needs it, and ask for explicit confirmation with Cancel as the default before calling the
 * server. RunBatch applies an operation to jobs one at a time and shows progress. It stops at the
 * first failure, then refreshes the list before it reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station {
internal sealed partial class StationForm : Form {
  private async void ReprintSelected(object sender, EventArgs args){
    if(loading||jobs.SelectedItems.Count!=1)return;
    var job=(Job)jobs.SelectedItems[0].Tag;
    if(!job.canReprint)return;
    if(job.requiresPrintCheck&&!ConfirmPrintCheck())return;
    if(MessageBox.Show(T("Создать новое задание для дополнительной копии?\n\nСначала проверьте предыдущий отпечаток и очередь Windows. При включённой автопечати новая копия будет отправлена автоматически."),T("Дополнительная копия"),MessageBoxButtons.OKCancel,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
    SetBusy(true,T("Запрашиваем дополнительную копию…"));
    // This flag separates a failed reprint request from a later failure in the sync or refresh.
    // Once the server has created the copy, the user is told to refresh rather than shown an error
    // that could lead to a second copy.
    var completed=false;
    try{
      // The same id goes to the server as requestId and is passed to CompleteReprintOperation only
      // after the request succeeds.
      string operationId=ReprintOperationId(job.id);
      await Request("/api/jobs/"+Uri.EscapeDataString(job.id)+"/reprint","POST",new{confirmReprint=true,confirmChecked=job.requiresPrintCheck,requestId=operationId});
      completed=true;CompleteReprintOperation(job.id,operationId);
      // Only jobs whose source is "pb4" trigger a cloud sync, limited to 5, before the list
      // refresh.
      if(job.source=="pb4")await Request("/api/cloud/sync","POST",new{limit=5});
      await RefreshJobs();message.Text=T("Дополнительная копия запрошена. Это отдельное задание в очереди.");
    }catch(Exception e){if(completed){message.Text=T("Дополнительная копия создана, но список не обновился. Нажмите «Обновить».");message.ForeColor=Color.FromArgb(172,55,37);}else ShowError(e);}finally{SetBusy(false,null);}
  }
  private async void ConfirmSelected(object sender, EventArgs args){
    if(loading)return;
    // Only jobs that can be marked printed are confirmed. Any other selected rows are counted as
    // skipped in the prompt.
    var selected=SelectedJobs(CanMarkPrinted);
    if(selected.Count==0)return;
    // One selected job that needs the print check is enough to require it for the whole batch.
    if(selected.Exists(job=>job.requiresPrintCheck)&&!ConfirmPrintCheck())return;
    if(MessageBox.Show(T("Подтверждаете, что все эти бумажные отпечатки вышли из принтера?\nКоличество: ")+selected.Count+T("\nПропущено по статусу или PDF: ")+(jobs.SelectedItems.Count-selected.Count),"CyveRel",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
    await RunBatch(T("Подтверждено отпечатков"),selected,MarkJobPrinted,"");
  }
  /// <summary>
  /// Parameters are canonicalised first, so callers may pass text in either language.
  /// </summary>
  private async Task RunBatch(string action,List<Job> selected,Func<Job,Task<string>> operation,string completion){
    action=StationLanguage.Canonical(action);completion=StationLanguage.Canonical(completion);
    SetBusy(true,T(action)+": 0 / "+selected.Count);int changed=0;Exception failure=null;
    // Jobs run strictly in sequence, and changed counts only finished ones. If the fourth of five
    // fails, the report reads 3 / 5 and the fifth is never attempted.
    try{foreach(var job in selected){await operation(job);changed++;message.Text=T(action)+": "+changed+" / "+selected.Count;}}
    catch(Exception e){failure=new InvalidOperationException(StationLanguage.Canonical(e.Message),e);}
    // The refresh runs even after a failure, so the list shows the partly applied state. A refresh
    // error is reported only when the batch itself succeeded.
    try{await RefreshJobs();}catch(Exception e){if(failure==null)failure=e;}
    SetBusy(false,null);
    if(failure!=null)ShowError(new InvalidOperationException(T(action)+": "+changed+" / "+selected.Count+T(". Выполнение остановлено. Проверьте список и очередь Windows перед повтором. ")+failure.Message));
    else message.Text=T(action)+": "+changed+". "+T(completion);
  }
}}
