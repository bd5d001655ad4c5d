/*
 * Copies the selected field set by opening the field set management dialog in copy mode.
 * QueryState disables the command while the page has no current field set. Execute captures the
 * item ID and starts a pipeline. Its first stage goes on only when Default.CheckModified returns
 * true. Its second stage opens the dialog and soft-refreshes the page once the dialog closes.
 */
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data.Items;
using Sitecore.Links;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Data.Managers;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    using System.Collections.Specialized;
    using Sitecore.Diagnostics;

    public class CopyFieldSet : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            var parameters = new NameValueCollection();
            // As in the add command, the ID comes from the id parameter, otherwise from the posted
            // _currentItemID field.
            if (string.IsNullOrEmpty(context.Parameters["id"]))
            {
                parameters.Add("_currentItemID", System.Web.HttpContext.Current.Request.Form["_currentItemID"]);
            }
            else
            {
                parameters.Add("_currentItemID", context.Parameters["id"]);
            }

            var clientPipeline = Sitecore.Context.ClientPage.Start(
                this,
                "RunCheckForModification",
                parameters);

            SheerResponse.SetPipeline(clientPipeline.ID);
        }

        public override CommandState QueryState(CommandContext context)
        {
            // The cast assumes the client page is a Default; on any other page type it throws
            // InvalidCastException instead of returning a state.
            Default avtorObject = (Default)Sitecore.Context.ClientPage;
            if (avtorObject.CurrentFieldSet == null)
            {
                return CommandState.Disabled;
            }
            else
            {
                return base.QueryState(context);
            }
        }

        protected void RunCheckForModification(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // A false result from CheckModified ends the command without opening the dialog.
            if (Default.CheckModified())
            {
                var clientPipeline = Sitecore.Context.ClientPage.Start(this, "RunOpenDialog", args.Parameters);
                SheerResponse.SetPipeline(clientPipeline.ID);
            }
        }

        protected static void RunOpenDialog(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // After the modal dialog closes the pipeline resumes here with IsPostBack true; the
            // refresh needs the current page to be a Default.
            if (args.IsPostBack
                )
            {
                var page = Sitecore.Context.Page.Page as Default;

                if (page == null)
                {
                    return;
                }

                page.SoftRefreshPage();
            }
            else
            {
                // This check goes through FieldSetManager, not the page's CurrentFieldSet. With no
                // current field set an alert is shown and the pipeline does not wait for a
                // postback.
                if (FieldSetManager.GetCurrentFieldSet() == null)
                {
                    SheerResponse.Alert("Please select a Field Set to copy.");
                }
                else
                {
                    var itemID = args.Parameters["_currentItemID"];
                    // The selected name is URL-encoded because it is joined into the query string
                    // directly; for a name like 'A & B' the query gets name=A+%26+B&mode=copy. The
                    // cid value is added as is, without parsing, so it may be empty.
                    UrlString urlString = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageFieldSet.aspx?name=" + HttpUtility.UrlEncode(FieldSetManager.GetSelectedFieldSetName()) + "&mode=copy");
                    urlString.Parameters.Add("cid", itemID);
                    var modalDialogOptions = new ModalDialogOptions(urlString.ToString());
                    modalDialogOptions.Width = "950";
                    modalDialogOptions.Height = "470";
                    modalDialogOptions.MinWidth = "950";
                    modalDialogOptions.MinHeight = "470";
                    // Response set to true with WaitForPostBack brings control back to this method
                    // once the dialog closes.
                    modalDialogOptions.Response = true;
                    SheerResponse.ShowModalDialog(modalDialogOptions);
                    args.WaitForPostBack();
                }
            }
        }
    }
}
