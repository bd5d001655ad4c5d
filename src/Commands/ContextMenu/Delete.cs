/*
 * Context-menu command that deletes the current item by starting the "hhPivot.uiDeleteItems"
 * pipeline, after making sure an item id was passed in.
 */
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Jobs;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class Delete : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
        {
            // With no "id" parameter the user gets an alert and no pipeline runs, so a null item
            // never reaches the delete pipeline.
            if (string.IsNullOrEmpty(context.Parameters["id"]))
            {   
                // Show the detached notification dialog            
                SheerResponse.Alert("The selected item could not be found.\n\nIt may have been deleted by another user.\n\nSelect another item.");
                return;
            }
            var item = GetCurrentItemFromContext(context);
            StartPipeline("hhPivot.uiDeleteItems", item);            
        }
    }
}
