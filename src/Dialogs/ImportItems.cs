/*
 * Result dialog shown after an import. On the first non-event request that has a URL handle, it
 * takes the directory from the handle's "di" entry and the base name of the first file in it. It
 * then points two links under the handle's "ipurl" entry at a ".txt" log and an "_export.xml"
 * file, both opening in a new window.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI.HtmlControls;
using Sitecore.Configuration;
using Sitecore.Controls;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs
{
    public class ImportItems : DialogPage
    {
        protected Memo ImportLog;
        protected HtmlAnchor DownloadLog;
        protected HtmlAnchor DownloadUpdatedExport;

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            UrlHandle urlHandle;
            if (!Sitecore.Context.ClientPage.IsEvent && !Page.IsPostBack && UrlHandle.TryGetHandle(out urlHandle))
            {
               // If the log link is already set, the method returns without setting the links
               // again.
               if (!string.IsNullOrEmpty(DownloadLog.HRef))
                   return;


                string directory = urlHandle["di"];

                var sb = new StringBuilder();
                string resultsFile = Directory.GetFiles(directory).FirstOrDefault();

                ImportLog.Value = sb.ToString();

                // For a first file named "run1.xml", the links become "<ipurl>/run1.txt" and
                // "<ipurl>/run1_export.xml".
                DownloadLog.HRef = string.Concat(urlHandle["ipurl"], @"/", Path.GetFileNameWithoutExtension(resultsFile), ".txt");
                DownloadLog.Target = "_blank";

                DownloadUpdatedExport.HRef = string.Concat(urlHandle["ipurl"], @"/", Path.GetFileNameWithoutExtension(resultsFile), "_export.xml");
                DownloadUpdatedExport.Target = "_blank";
            }
            
            base.OnLoad(e);
        }

        protected override void OK_Click()
        {
            base.OK_Click();
        }
    }
}
