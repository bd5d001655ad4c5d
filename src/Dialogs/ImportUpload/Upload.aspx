<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ImportUpload.UploadPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Import Items</title>
</head>
<body>
    <iframe id="Upload" runat="server" width="100%" height="100%" frameborder="0"></iframe>
</body>
</html>
