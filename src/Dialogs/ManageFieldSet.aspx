<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ManageFieldSet" %>
<%@ Register TagPrefix="hh" Namespace="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls" Assembly="Cyrebex.Avtor.UI" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Field Set</title>
</head>
<body>
    <form id="ManageFieldSetForm" runat="server">
        <div>Field set name: <asp:TextBox ID="FieldSetName" runat="server" /></div>
        <hh:FieldPicker ID="SelectedFields" runat="server" />
    </form>
</body>
</html>
