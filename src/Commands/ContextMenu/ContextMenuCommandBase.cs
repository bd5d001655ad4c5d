/*
 * Shared helpers for the context-menu commands: finding the item a grid row refers to, and
 * starting a named client pipeline for it. GetCurrentItemFromContext looks up the row's id in the
 * database of the page's current item. StartPipeline packs that item's database, id, parent id,
 * language and version into the pipeline parameters.
 */
using Sitecore.Shell.Framework.Commands;
using Sitecore.Globalization;
using Sitecore.Collections;
using Sitecore.Data.Items;
using Sitecore.Pipelines;
using Sitecore.Web.UI.Sheer;
using System.Collections.Specialized;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public abstract class ContextMenuCommandBase : Command
    {
        protected static Item GetCurrentItemFromContext(CommandContext context)
        {
            var p = Sitecore.Context.Page.Page as Default;
            string contextItemId = context.Parameters["id"];
            // The id comes from the command parameters. It is resolved in the same database as the
            // page's current item, and GetItem gives null when no item has that id.
            ID id = new ID(contextItemId);
            return p.CurrentItem.Database.GetItem(id);
        }

        protected static void StartPipeline(string pipelineName, Item item)
        {
            // A grid row whose item was deleted by another user starts no pipeline.
            if (item == null)
            {
                SheerResponse.Alert("The selected item could not be found.\n\nIt may have been deleted by another user.\n\nSelect another item.");
                return;
            }
            // All values are passed as strings, and the pipeline reads them back by these exact
            // keys.
            var parameters = new NameValueCollection();
            parameters.Add("database", item.Database.Name);
            parameters.Add("id", item.ID.ToString());
            parameters.Add("parentId", item.ParentID.ToString());
            parameters.Add("language", item.Language.ToString());
            parameters.Add("version", item.Version.ToString());
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(pipelineName, parameters);
            SheerResponse.SetPipeline(pipeline.ID);
        }
    }
}
