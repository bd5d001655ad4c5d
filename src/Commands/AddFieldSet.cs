/*
 * Opens the field set management dialog for an item through a two-stage Sheer client pipeline.
 * Execute captures the item ID. RunCheckForModification goes on only when Default.CheckModified
 * returns true. RunOpenDialog shows the modal dialog and, on the postback after it closes,
 * soft-refreshes the page.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    using Sitecore.Data;
    using Sitecore.Diagnostics;
    using Sitecore.Shell.Framework.Commands;
    using Sitecore.Text;
    using Sitecore.Web.UI.Sheer;
    using System.Collections.Specialized;

    public class AddFieldSet : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            var parameters = new NameValueCollection();

            // The ID comes from the command's id parameter when present, otherwise from the posted
            // _currentItemID form field. Either source may still be empty, which RunOpenDialog
            // reports with an alert.
            if (string.IsNullOrEmpty(context.Parameters["id"]))
            {
                parameters.Add("_currentItemID", System.Web.HttpContext.Current.Request.Form["_currentItemID"]);
            }
            else
            {
                parameters.Add("_currentItemID", context.Parameters["id"]);
            }

            // The parameters travel with the pipeline, so later stages read the ID from
            // args.Parameters rather than from the request.
            var clientPipeline = Sitecore.Context.ClientPage.Start(
                this,
                "RunCheckForModification",
                parameters);

            SheerResponse.SetPipeline(clientPipeline.ID);
        }

        protected void RunCheckForModification(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // When CheckModified returns false no further pipeline starts, so the dialog never
            // opens.
            if (Default.CheckModified())
            {
                var clientPipeline = Sitecore.Context.ClientPage.Start(this, "RunOpenDialog", args.Parameters);
                SheerResponse.SetPipeline(clientPipeline.ID);
            }
        }

        protected void RunOpenDialog(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");
            // On the postback after the dialog closes, the refresh needs the current page to be a
            // Default; on any other page the method just returns.
            if (args.IsPostBack)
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
                var itemID = args.Parameters["_currentItemID"];
                if (string.IsNullOrEmpty(itemID))
                {
                    SheerResponse.Alert("Please select an item before trying to create a new FieldSet");
                }
                else
                {
                    // ID.Parse throws on a value that is not a valid ID; the parsed value is
                    // written back out as the cid query parameter.
                    var id = ID.Parse(itemID);
                    UrlString urlString = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageFieldSet.aspx");
                    urlString.Parameters.Add("cid", id.ToString());
                    var modalDialogOptions = new ModalDialogOptions(urlString.ToString());
                    modalDialogOptions.Width = "950";
                    modalDialogOptions.Height = "470";
                    modalDialogOptions.MinWidth = "950";
                    modalDialogOptions.MinHeight = "470";
                    // Response set to true together with WaitForPostBack makes the pipeline resume
                    // in this method with IsPostBack true once the dialog closes.
                    modalDialogOptions.Response = true;
                    SheerResponse.ShowModalDialog(modalDialogOptions);
                    args.WaitForPostBack();
                }
            }
        }
    }
}
