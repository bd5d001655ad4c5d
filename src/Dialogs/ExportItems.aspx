<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ExportItems" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Export Items</title>
</head>
<body>
    <form id="ExportItemsForm" runat="server">
        <div>Export from: <sc:Literal ID="ExportItemRoot" runat="server" /></div>
        <fieldset>
            <legend>Depth</legend>
            <sc:Radiobutton ID="DepthToExportAll" runat="server" Name="DepthToExport" Value="all" Checked="true" Header="All descendants" />
            <sc:Radiobutton ID="DepthToExportNumber" runat="server" Name="DepthToExport" Value="number" Header="Levels:" />
            <sc:Edit ID="SpecificExportDepth" runat="server" />
        </fieldset>
        <fieldset>
            <legend>File format</legend>
            <sc:Radiobutton ID="FileFormatCsv" runat="server" Name="FileFormat" Value="csv" Checked="true" Header="CSV" />
            <sc:Radiobutton ID="FileFormatXml" runat="server" Name="FileFormat" Value="xml" Header="XML" />
        </fieldset>
        <fieldset>
            <legend>Languages</legend>
            <sc:Panel ID="ExportLanguageList" runat="server" />
        </fieldset>
        <fieldset>
            <legend>Options</legend>
            <sc:Checkbox ID="ExcludeItemsWithNoFields" runat="server" Header="Exclude items with no field values" />
            <sc:Checkbox ID="LastPublishedVersion" runat="server" Header="Last published version" />
            <sc:Checkbox ID="DisplayName" runat="server" Header="Display name" />
            <sc:Checkbox ID="TemplateName" runat="server" Header="Template name" />
            <sc:Checkbox ID="Statistics" runat="server" Header="Statistics" />
            <sc:Checkbox ID="Publishable" runat="server" Header="Publishable" />
            <sc:Checkbox ID="WorkflowState" runat="server" Header="Workflow state" />
            <sc:Checkbox ID="PreviewUrl" runat="server" Header="Preview URL" />
            <sc:Checkbox ID="ContentEditorUrl" runat="server" Header="Content editor URL" />
        </fieldset>
    </form>
</body>
</html>
