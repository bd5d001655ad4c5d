/*
 * Deletes the selected field set after asking for confirmation. Execute starts
 * RunCheckForModification, which goes on only when Default.CheckModified allows it and then starts
 * RunRemoveFieldSet in its own pipeline. That method runs twice: first it asks for confirmation
 * and waits; then, on the postback, a yes answer removes the set, saves the list, selects the
 * first remaining set and refreshes the page.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using System.Linq;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class RemoveFieldSet : SitecoreCommandBase
    {

        public override void Execute(CommandContext context)
        {
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "RunCheckForModification");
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
                Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "RunRemoveFieldSet");
                SheerResponse.SetPipeline(pipeline.ID);
            }
        }

        protected static void RunRemoveFieldSet(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            if (args.IsPostBack)
            {
                // Any answer other than yes leaves the field sets unchanged.
                if (args.Result == "yes")
                {
                    string currentFieldSet = FieldSetManager.GetSelectedFieldSetName();
                    var currentSettings = FieldSetManager.LoadFieldSets();
                    // Only the first set with the selected name is removed, and if none matches,
                    // the list is saved unchanged.
                    var item = currentSettings.Where(cs => cs.FieldSetName == currentFieldSet).FirstOrDefault();
                    if (item != null)
                    {
                        currentSettings.Remove(item);
                    }
                    FieldSetManager.SaveFieldSets(currentSettings);
                    // For example, removing B from A, B, C selects A, the first remaining set;
                    // with an empty list, no set is selected afresh.
                    if (currentSettings.Any())
                    {
                        FieldSetManager.SelectFieldSet(currentSettings.First().FieldSetName);
                    }
                    var p = Sitecore.Context.Page.Page as Default;
                    if (p == null)
                        return;
                    p.RefreshPage();
                }
                return;
            }

            // First pass: when no set is selected, the user is told so instead of being asked to
            // confirm.
            if (string.IsNullOrEmpty(FieldSetManager.GetSelectedFieldSetName()))
            {
                SheerResponse.Alert("Please select a Field Set to remove.");
                return;
            }
            SheerResponse.Confirm("Are you sure you want to remove the Field Set '" + FieldSetManager.GetSelectedFieldSetName() + "'?");
            args.WaitForPostBack();
        }

    }
}
