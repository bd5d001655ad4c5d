<%@ Page Language="C#" AutoEventWireup="true" Inherits="Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.Eula" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="Sitecore.Kernel" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Avtor End User License Agreement</title>
</head>
<body>
    <form id="EulaForm" runat="server">
        <div class="hhEulaText">
            Avtor Pivot is licensed to you under the terms of the end user license agreement that came
            with it. Please read the agreement before you use Avtor.
        </div>
        <sc:Checkbox ID="EulaAgree" runat="server" Header="I agree to the end user license agreement" />
    </form>
</body>
</html>
