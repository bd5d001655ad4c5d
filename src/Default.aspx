<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Default" %>
<%@ Register TagPrefix="hh" Namespace="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls" Assembly="Cyrebex.Avtor.UI" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.WebControls.Ribbons" Assembly="Sitecore.Kernel" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Avtor Pivot</title>
</head>
<body id="Body" runat="server">
    <form id="CyrebexPivotForm" runat="server">
        <asp:PlaceHolder ID="scPivotConfig" runat="server" />
        <hh:UpdateLicense ID="UpdateLicense" runat="server" />
        <div id="WindowButtons"><asp:PlaceHolder ID="WindowButtonsPlaceholder" runat="server" /></div>
        <div id="RibbonPanel"><sc:Ribbon ID="Ribbon" runat="server" /></div>
        <div id="PivotBody">
            <div id="ContentTree" style="width:<%= GetSplitterWidth() %>px"><asp:PlaceHolder ID="TreePlaceholder" runat="server" /></div>
            <div id="FieldTable"><asp:PlaceHolder ID="FieldTablePlaceholder" runat="server" /></div>
        </div>
        <script type="text/javascript"><asp:Literal ID="PivotDefaultsScript" runat="server" /></script>
    </form>
</body>
</html>
