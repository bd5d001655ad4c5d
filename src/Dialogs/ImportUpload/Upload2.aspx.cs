/*
 * Serves the page inside the upload frame. During init it adds the "PivotUpload" control when the
 * factory returns one. On a plain form post that carries files, it runs the "uiUpload" pipeline to
 * save them into the folder named by the URL handle's "di" entry. The wizard's DoImport later
 * reads the file from that same folder.
 */
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.XmlControls;
using Sitecore.Diagnostics;
using Sitecore.IO;
using Sitecore.Pipelines;
using Sitecore.Pipelines.Upload;
using Sitecore.Resources;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Collections;


namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs.ImportUpload
{
    public class UploadPage2 : ClientPage
    {
        #region Protected methods

        protected override void OnInit(System.EventArgs e)
        {
            System.Web.UI.Control control = ControlFactory.GetControl("PivotUpload");
            if (control != null)
            {
                Controls.Add(control);
            }

          base.OnInit(e);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // Only real posts with files are handled; Sheer event requests and the first request
            // without files skip this.
            if (!IsEvent && (Request.Files.Count > 0))
            {
                UrlHandle handle = null;
                UrlHandle.TryGetHandle(out handle);
                Assert.IsNotNull(handle, "Url handle does not exist.");
                var folder = handle["di"];
                // UploadDestination.File saves uploads to the file system folder rather than to
                // the media library.
                UploadArgs args = new UploadArgs
                {
                    Files = Request.Files,
                    Folder = folder,
                    Destination = UploadDestination.File,
                    FileOnly = true
                };
                Pipeline pipeline = PipelineFactory.GetPipeline("uiUpload");
                pipeline.Start(args);
            }
        }

        #endregion
    }

}
