<%@ Control Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.AboutAvtor" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<div class="hhAbout">
    <h1>Avtor Pivot</h1>
    <div>Version: <sc:Literal ID="AvtorVersion" runat="server" /></div>
    <div>Licenses: <sc:Literal ID="NumberOfLicenses" runat="server" /></div>
    <sc:Button ID="OK" runat="server" Header="OK" />
</div>
