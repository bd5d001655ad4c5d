using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Jobs;
using Sitecore.Security.Accounts;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Exceptions;
using System;
using System.Web;
using Sitecore.IO;
using Sitecore.Jobs.AsyncUI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
    using System.IO;

    public class ImportItems
    {
        /// <summary>
        /// The check for modifications.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        public void CheckForModifications(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, nameof(args));

            // When CheckModified returns false, the step suspends until a postback before the
            // wizard opens.
            if (!Default.CheckModified())
            {
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// The wizard.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        protected void ImportWizard(ClientPipelineArgs args)
        {
            if (args.IsPostBack)
            {
                if (args.HasResult)
                {
                    args.IsPostBack = false;

                    // Check if download was requested
                    if (args.Result.StartsWith("download:"))
                    {
                        // Flag to start a download
                        args.CustomData["downloadPath"] = args.Result.Substring(9);
                    }
                    else
                    {
                        // User provided with "finish" button meaning they have completed import process and just want to close the dialog
                        if (Sitecore.Context.Page.Page is Default defaultPage)
                        {
                            defaultPage.SoftRefreshPage();
                        }

                        // Finish
                        args.AbortPipeline();
                    }
                }
                else
                {
                    // Refresh
                    if (Sitecore.Context.Page.Page is Default defaultPage)
                    {
                        defaultPage.SoftRefreshPage();
                    }

                    // Finish
                    args.AbortPipeline();
                }
            }
            else
            {
                // Startup dialog

                // Setup Dirs on server
                var relPath = "/Temp/Avtor-Pivot/Import/" + Sitecore.Context.User.LocalName + "/" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // The folder is per user and per second in the format yyyyMMdd-HHmmss. Two imports
                // by the same user within one second share it.
                var absPath = Sitecore.Context.Page.Page.Server.MapPath("~" + relPath);
                if (!Directory.Exists(absPath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(absPath);
                }

                args.CustomData["importPath"] = absPath;
                args.CustomData["importUrl"] = relPath;

                var url = new UrlString("/sitecore/shell/Applications/Pivot/Dialogs/ImportUpload/Upload.aspx");
                // The paths travel in a UrlHandle under "di" and "ipurl" rather than as plain
                // query values.
                var urlHandle = new UrlHandle();
                urlHandle["di"] = absPath;
                urlHandle["ipurl"] = relPath;
                urlHandle.Add(url);

                var options = new ModalDialogOptions(url.ToString());
                options.Width = "700";
                options.Height = "650";
                options.MinWidth = "700";
                options.MinHeight = "650";
                options.Response = true;

                SheerResponse.ShowModalDialog(options);

                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// Download the completed file.
        /// </summary>
        /// <param name="args">
        /// The Sitecore pipeline args
        /// </param>
        protected void DownloadFile(ClientPipelineArgs args)
        {
            // Close import dialog
            if (Sitecore.Context.Page.Page is Default defaultPage)
            {
                // Refreshes the page before the download is started.
                defaultPage.SoftRefreshPage();
            }

            // Download it!
            SheerResponse.Eval(string.Format("hhPivot.exportItems('{0}','xml');", HttpUtility.JavaScriptStringEncode(Convert.ToString(args.CustomData["downloadPath"]))));
        }
    }
}
