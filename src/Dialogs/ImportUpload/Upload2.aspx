<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ImportUpload.UploadPage2" %>
