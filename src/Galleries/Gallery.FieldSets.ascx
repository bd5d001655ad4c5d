<%@ Control Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Galleries.GalleryFieldSets" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<sc:Border ID="Options" runat="server" Class="scRibbonGalleryList" />
