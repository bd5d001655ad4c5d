/*
 * Opens the field set editor as a modal dialog and refreshes the page when it closes. Execute
 * takes the current item id from the command parameters, or from the posted _currentItemID form
 * field, and starts RunCheckForModification. That step goes on only when Default.CheckModified
 * allows it, and then starts RunOpenDialog in a second pipeline. RunOpenDialog runs twice: first
 * to show the dialog, then, on the postback after the dialog closes, to soft-refresh the page.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class ManageFieldSet : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            var parameters = new NameValueCollection();
            // When the command context carries no id, the value posted in the _currentItemID form
            // field is used instead.
            if (!string.IsNullOrEmpty(context.Parameters["id"]))
            {
                parameters.Add("_currentItemID", context.Parameters["id"]);
            }
            else
            {
                parameters.Add("_currentItemID", HttpContext.Current.Request.Form["_currentItemID"]);
            }
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "RunCheckForModification", parameters);
            SheerResponse.SetPipeline(pipeline.ID);
        }

        public override CommandState QueryState(CommandContext context)
        {
            var p = Sitecore.Context.ClientPage as Default;
            if (p.CurrentFieldSet == null)
            {
                return CommandState.Disabled;
            }

            return base.QueryState(context);
        }

        protected void RunCheckForModification(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            if (Default.CheckModified())
            {
                // The dialog gets its own pipeline so that its postback resumes RunOpenDialog
                // rather than this check.
                Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "RunOpenDialog", args.Parameters);
                SheerResponse.SetPipeline(pipeline.ID);
            }
        }

        protected static void RunOpenDialog(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // Second pass, after the dialog has closed: the page is soft-refreshed to show the
            // edited field set.
            if (args.IsPostBack)
            {
                var p = Sitecore.Context.Page.Page as Default;
                if (p == null)
                    return;
                p.SoftRefreshPage();

                return;
            }

            if (FieldSetManager.GetCurrentFieldSet() == null)
            {
                SheerResponse.Alert("Please select a Field Set to edit.");
                return;
            }

            // The field set name is URL-encoded, so for example My Set becomes My+Set in the query
            // string.
            var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageFieldSet.aspx?name=" + HttpUtility.UrlEncode(FieldSetManager.GetSelectedFieldSetName()));
            string currentItemId = args.Parameters["_currentItemID"];
            if (!string.IsNullOrEmpty(currentItemId))
            {
                // Parsing and re-formatting puts the id into Sitecore's braced form for the cid
                // parameter, and a malformed value throws here.
                ID id = ID.Parse(currentItemId);
                url.Parameters.Add("cid", id.ToString());
            }
            // Response = true sends the dialog's result back to this pipeline as a postback, which
            // WaitForPostBack waits for.
            var modalDialogOptions = new ModalDialogOptions(url.ToString()) { Width = "950", Height = "470", MinWidth = "950", MinHeight = "470", Response = true };
            SheerResponse.ShowModalDialog(modalDialogOptions);
            args.WaitForPostBack();
        }
    }
}
