// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only.
// The lower-case members are the JSON names the launcher's data classes (StationForm.Model.cs, StationForm.Layout.cs) read.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CyveRel.StationServer
{
    sealed class AutoPrintPolicy
    {
        public string eventKey { get; set; }
        public string campaignName { get; set; }
        public string mode { get; set; }
        public string activationId { get; set; }
    }

    sealed class FolderProfile
    {
        public string id { get; set; }
        public string directory { get; set; }
        public bool enabled { get; set; }
        public string templatePreset { get; set; }
        public string templateCaption { get; set; }
        public object overlay { get; set; }
        public string templatePhotoLayer { get; set; }
        public string layoutSource { get; set; }
        public object templateLayout { get; set; }
    }

    sealed class Settings
    {
        public string printer { get; set; }
        public string paper { get; set; }
        public bool autoPrint { get; set; }
        public AutoPrintPolicy autoPrintPolicy { get; set; }
        public FolderProfile folderProfile { get; set; }
        public bool? savePhotosLocally { get; set; }
        public bool cleanupPrintedFiles { get; set; }
        public string scaleMode { get; set; }
        public decimal offsetXmm { get; set; }
        public decimal offsetYmm { get; set; }
    }

    sealed class Job
    {
        public string id { get; set; }
        public string status { get; set; }
        public string source { get; set; }
        public bool pdf { get; set; }
        public bool canMarkPrinted { get; set; }
        public bool requiresPrintCheck { get; set; }
        public string importedAt { get; set; }
        public string submittedAt { get; set; }
        public string printedAt { get; set; }
        public bool canRetry { get; set; }
        public bool canReprint { get; set; }
        public bool canDelete { get; set; }
        public bool canPrint { get; set; }
        public string errorCode { get; set; }
        public string campaignId { get; set; }
        public string campaignName { get; set; }
        public string connectionId { get; set; }
        public string eventKey { get; set; }
        public string campaignHashtag { get; set; }
        public string workspaceName { get; set; }
        public bool currentConnection { get; set; }
        public string remoteResult { get; set; }
        public bool canCancelSpool { get; set; }
        public string spoolCancelRequestedAt { get; set; }
        public string spoolCancelState { get; set; }
    }

    /// <summary>What the stand-in keeps about a job besides its wire fields.</summary>
    sealed class JobWork
    {
        public long sequence { get; set; }
        public string origin { get; set; }
        public string photo { get; set; }
        public string printer { get; set; }
        public string spoolFile { get; set; }
        public string reprintRequestId { get; set; }
        public string renderError { get; set; }
        public bool calibration { get; set; }
    }

    sealed class CloudState
    {
        public bool connected { get; set; }
        public string connectionId { get; set; }
        public string code { get; set; }
        public string accountName { get; set; }
        public string accountEmail { get; set; }
        public string workspaceName { get; set; }
        public string lastSyncAt { get; set; }
        public string lastError { get; set; }
        public string lastErrorCode { get; set; }
        public string lastWarning { get; set; }
        public string lastWarningCode { get; set; }
        public List<string> imported { get; set; }
    }

    sealed class FolderState
    {
        public string directory { get; set; }
        public List<string> baseline { get; set; }
        public List<string> imported { get; set; }
    }

    sealed class AutoPrintState
    {
        public string token { get; set; }
        public string tokenPrinter { get; set; }
        public string tokenPaper { get; set; }
        public List<string> excluded { get; set; }
        public int sent { get; set; }
    }

    sealed class State
    {
        public long nextSequence { get; set; }
        public Settings settings { get; set; }
        public List<Job> jobs { get; set; }
        public Dictionary<string, JobWork> work { get; set; }
        public CloudState cloud { get; set; }
        public FolderState folder { get; set; }
        public AutoPrintState auto { get; set; }
    }

    sealed class PaperEntry
    {
        public string name { get; set; }
        public decimal width { get; set; }
        public decimal height { get; set; }
    }

    sealed class PrinterEntry
    {
        public string name { get; set; }
        public bool isVirtual { get; set; }
        public string status { get; set; }
        public string output { get; set; }
        public List<PaperEntry> papers { get; set; }
    }
}
