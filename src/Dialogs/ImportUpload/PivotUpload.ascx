<%@ Control Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ImportUpload.PivotUploadForm" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.Pages" Assembly="Sitecore.Kernel" %>
<form id="UploadForm" runat="server" ClientIDMode="Static" enctype="multipart/form-data">
    <sc:WizardFormPage ID="File" runat="server" Header="Choose the file">
        <div>XML export to import: <input type="file" id="importFile" name="importFile" /></div>
        <sc:Button ID="NextButton" runat="server" Header="Next" Click="Next" />
    </sc:WizardFormPage>
    <sc:WizardFormPage ID="Uploading" runat="server" Header="Uploading">
        <div>Uploading the file...</div>
    </sc:WizardFormPage>
    <sc:WizardFormPage ID="Importing" runat="server" Header="Importing">
        <div>Importing the items...</div>
    </sc:WizardFormPage>
    <sc:WizardFormPage ID="Results" runat="server" Header="Results">
        <div>Items in the import: <sc:Literal ID="ItemInImport" runat="server" /></div>
        <div>Updated: <sc:Literal ID="ItemUpdated" runat="server" /></div>
        <div>Unaltered: <sc:Literal ID="UnchangedItems" runat="server" /></div>
        <div>Skipped: <sc:Literal ID="SkippedItems" runat="server" /></div>
        <sc:Memo ID="ImportLog" runat="server" />
        <a id="DownloadLog" runat="server" ClientIDMode="Static" target="_blank">Import log</a>
        <sc:Button ID="DownloadLogButton" runat="server" Header="Download the log" />
        <sc:Checkbox ID="DownloadNewExport" runat="server" Header="Download a new export of the imported items" />
        <sc:Button ID="FinishButton" runat="server" Header="Finish" Click="EndWizard" />
    </sc:WizardFormPage>
</form>
