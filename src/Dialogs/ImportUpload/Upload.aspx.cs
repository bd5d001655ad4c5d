/*
 * Points the Upload element's src at Upload2.aspx and passes this request's query string along, so
 * the URL handle that Upload2 reads goes with it.
 */
using System.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ImportUpload
{
    public class UploadPage : ClientPage
    {
        protected HtmlGenericControl Upload;

        protected override void OnLoad(System.EventArgs e)
        {
            Upload.Attributes["src"] = "/sitecore/shell/Applications/Pivot/Dialogs/ImportUpload/Upload2.aspx?" + Sitecore.Web.WebUtil.GetQueryString();
            base.OnLoad(e);
        }
    }
}
