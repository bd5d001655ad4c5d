<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ManageLicenses" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<%@ Register TagPrefix="hh" Namespace="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls" Assembly="Cyrebex.Avtor.UI" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Avtor License Manager</title>
</head>
<body>
    <form id="ManageLicensesForm" runat="server">
        <hh:UpdateLicense ID="LicenseUpdater" runat="server" ShowMessages="true" />
        <sc:Tabstrip ID="TabStrip" runat="server" Click="ClickTab"><sc:Tab ID="LicensesTab" runat="server" Header="Licenses">
                <sc:Label ID="LicenseStatus" runat="server" />
                <hh:InstalledLicenses ID="InstalledLicenses" runat="server" />
                <sc:Button ID="AddLicense" runat="server" Header="Add license" />
            </sc:Tab><sc:Tab ID="UsersTab" runat="server" Header="Users">
                <sc:Label ID="UserStatus" runat="server" />
                <hh:UserList ID="UserList" runat="server" />
                <sc:Button ID="AddUser" runat="server" Header="Add user" />
            </sc:Tab></sc:Tabstrip>
    </form>
</body>
</html>
