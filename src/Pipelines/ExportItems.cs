/*
 * Runs the client pipeline steps that export items from the pivot view. ShowDialog checks that a
 * FieldSet is chosen, opens the export dialog on the first pass, and on the postback merges the
 * dialog's answer into args.Parameters. DownloadFile then turns every parameter into a query
 * string for the export service and asks the client script to fetch it. args.Parameters is the
 * state shared by the steps: id, db, la and fs go into the dialog URL, and the dialog's answer is
 * added to them.
 */
using Sitecore.Collections;
using Sitecore.Diagnostics;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI;
using Sitecore.Web.UI.Sheer;
using System.Web;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
    public class ExportItems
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

            // The pipeline waits for a postback only when Default.CheckModified returns false, and
            // otherwise continues straight on.
            if (!Default.CheckModified())
            {
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// The show dialog.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        protected void ShowDialog(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, nameof(args));

            if (args.IsPostBack)
            {
                // Check results
                if (args.Result == "undefined")
                {
                    args.AbortPipeline();
                }
                else
                {
                    // The dialog answers with a query string, and each pair overwrites the
                    // same-named parameter. For example, "f=csv" sets the f value that
                    // DownloadFile passes to the client.
                    var queryResult = WebUtil.ParseQueryString(args.Result, true);
                    foreach (var key in queryResult.Keys)
                    {
                        args.Parameters[key] = queryResult[key];
                    }
                }
            }
            else
            {
                // Startup dialog
                var fs = args.Parameters["fs"];

                // Without a FieldSet there is nothing to export, so the user is alerted and the
                // pipeline stops.
                if (string.IsNullOrEmpty(fs))
                {
                    SheerResponse.Alert("Please select a FieldSet before attempting to export items.");
                    args.AbortPipeline();
                    return;
                }

                var id = args.Parameters["id"];
                var db = args.Parameters["db"];
                var la = args.Parameters["la"];

                var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ExportItems.aspx");
                url.Parameters.Add("id", id);
                url.Parameters.Add("db", db);
                url.Parameters.Add("la", la);
                url.Parameters.Add("fs", fs);

                SheerResponse.ShowModalDialog(new ModalDialogOptions(url.ToString())
                {
                    Width = "700",
                    Height = "450",
                    MinWidth = "550",
                    MinHeight = "450",
                    Response = true
                });

                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// The download file.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        protected void DownloadFile(ClientPipelineArgs args)
        {
            var url = "./Pivot/Service/ExportItems.aspx";
            foreach (var key in args.Parameters.AllKeys)
            {
                // Every parameter is appended, including those returned by the dialog.
                url = WebUtil.AddQueryString(url, key, args.Parameters[key]);
            }

            // Both values are JavaScript-string-encoded because they sit inside single-quoted
            // literals in the evaluated script.
            SheerResponse.Eval("hhPivot.exportItems('" + HttpUtility.JavaScriptStringEncode(url) + "','" + HttpUtility.JavaScriptStringEncode(args.Parameters["f"]) + "');");
        }
    }
}
