/*
 * Runs a wizard that takes one XML file from the user, uploads it, imports it, and then shows the
 * import log and item counts. ActivePageChanging checks the chosen file on the "File" page and
 * stores its name in ServerProperties. On the "Uploading" page a timer calls StartUploading, which
 * submits the upload form, and EndUploading moves the wizard on. On the "Importing" page DoImport
 * reads the stored name and saves the re-export URL. OnLoad reads that URL back on later requests,
 * so the steps must happen in this order.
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
  public class PivotUploadForm : WizardForm
  {
    #region Protected fields

    /// <summary>
    /// Receives the full text of the import log file once DoImport has run.
    /// </summary>
    protected Memo ImportLog;
    /// <summary>
    /// Its href is set in the browser by DoImport, and DownloadLogButton clicks it from script.
    /// </summary>
    protected System.Web.UI.HtmlControls.HtmlAnchor DownloadLog;
    protected Literal ItemInImport;
    protected Literal ItemUpdated;
    protected Literal UnchangedItems;
    protected Literal SkippedItems;
    protected Button DownloadLogButton;
    /// <summary>
    /// Read in OnLoad through the posted form value "DownloadNewExport" rather than through this
    /// field.
    /// </summary>
    protected Checkbox DownloadNewExport;
    #endregion


    public PivotUploadForm() : base()
    {
    }

    #region Protected methods

    /// <summary>
    /// Manages page events.
    /// </summary>
    /// <param name="page">active page</param>
    /// <param name="oldPage">old page</param>
    protected override void ActivePageChanged(string page, string oldPage)
    {
      base.ActivePageChanged(page, oldPage);
      // The submit is scheduled on a 10 ms timer rather than sent in this same response, so
      // StartUploading runs in a later client request.
      if (page == "Uploading")
      {
        Sitecore.Context.ClientPage.ClientResponse.Timer("StartUploading", 10);
      }
      else
      {
        // The import runs synchronously in this request, and DoImport calls Next itself when it is
        // done.
        if (page == "Importing")
        {
          DoImport();
        }
      }
    }

    //---------------------------------------------------------------------

    /// <summary>
    /// Validate user choice before going next page
    /// </summary>
    /// <param name="page">current page</param>
    /// <param name="newpage">suggested page</param>
    /// <remarks>Returning false will keep the current page active</remarks>
    protected override bool ActivePageChanging(string page, ref string newpage)
    {
      // Only the "File" page is checked here; every other page change is left to the base wizard.
      if (page == "File")
      {
        foreach (string key in Sitecore.Context.ClientPage.ClientRequest.Form.Keys)
        {
          if (key == "importFile")
          {
            string file = Sitecore.Context.ClientPage.ClientRequest.Form[key];
            // For example, a value of "C:\data\Export.XML" passes the lowercase check and stores
            // "Export.XML", because GetFileName drops the folder part.
            if (!string.IsNullOrEmpty(file) && file.ToLower().EndsWith(".xml"))
            {
              ServerProperties["Filename"] = System.IO.Path.GetFileName(file);
              return true;
            }
          }
        }
        // Reached when the field is missing, empty or not an .xml file; returning false keeps the
        // wizard on the "File" page.
        Sitecore.Context.ClientPage.ClientResponse.Alert("Please specify a .xml file to upload.");
        return false;
      }
      return base.ActivePageChanging(page, ref newpage);
    }
    #endregion

      protected override void OnLoad(System.EventArgs e)
      {
        DownloadLogButton.OnClick += this.DownloadLogButton_OnClick;
        // Checked on every load, and it relies on DoImport having stored downloadExportPath in an
        // earlier request.
        if (Sitecore.Context.ClientPage.Request.Form["DownloadNewExport"] == "1")
        {
          Sitecore.Context.ClientPage.ClientResponse.SetDialogValue("download:" + ServerProperties["downloadExportPath"]);
        }
         base.OnLoad(e);
      }

      private void DownloadNewExport_OnChange(object sender, System.EventArgs e)
      {
      }

      private void DownloadLogButton_OnClick(object sender, System.EventArgs e)
      {
        // Clicks the hidden DownloadLog anchor in the browser, so the browser follows the log URL
        // that DoImport set.
        Sitecore.Context.ClientPage.ClientResponse.Eval(string.Format("$('DownloadLog').click();"));
      }

    #region Private methods

    private void DoImport()
    {
      UrlHandle handle = null;
      // The handle's "di" entry is the folder that Upload2 saves uploads into, so combining it
      // with the stored name finds the uploaded file.
      UrlHandle.TryGetHandle(out handle);
      Assert.IsNotNull(handle, "Url handle does not exist.");
      // ToString fails if "Filename" was never stored, so this needs ActivePageChanging to have
      // accepted a file first.
      string file = System.IO.Path.Combine(handle["di"], ServerProperties["Filename"].ToString());
      Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts.IItemImporter importer = new Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service.ItemImporter();
      Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models.ItemUpdateStats stats = new Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models.ItemUpdateStats();
      // The importer fills stats with the log path, the re-export file name and the counts used
      // below.
      importer.ImportFile(file, stats, Sitecore.Context.ClientPage.Request.Url);
      ImportLog.Value = System.IO.File.ReadAllText(stats.LogPath);
      // Download URLs are the handle's "ipurl" plus the bare file name; for example, "/temp" and
      // "D:\work\import.log" give "/temp/import.log".
      Sitecore.Context.ClientPage.ClientResponse.SetAttribute("DownloadLog", "HRef", handle["ipurl"] + "/" + System.IO.Path.GetFileName(stats.LogPath));
      ServerProperties["downloadExportPath"] = handle["ipurl"] + "/" + System.IO.Path.GetFileName(stats.ReExportFilename);
      this.ItemInImport.Text = stats.TotalItems.ToString();
      this.ItemUpdated.Text = stats.Updated.ToString();
      this.UnchangedItems.Text = stats.Unaltered.ToString();
      this.SkippedItems.Text = stats.Skipped.ToString();
      
      // Moves on to the page after "Importing" so the filled-in results are shown.
      Next();
    }

    /// <summary>
    /// Called by the timer set for the "Uploading" page; it posts the upload form from the browser.
    /// </summary>
    protected void StartUploading()
    {
        Sitecore.Context.ClientPage.ClientResponse.Eval("submit()");
    }

    /// <summary>
    /// Leaving "Uploading" leads to the "Importing" page, whose activation starts DoImport.
    /// </summary>
    protected void EndUploading()
    {
      Next();
    }


    #endregion
    }
}
