/*
 * Context-menu command that duplicates the current item through the "hhPivot.uiDuplicateItem"
 * pipeline. QueryState permits duplication only when the item resolves, has a parent where the
 * user can create items, and the user can write the item's current language.
 */
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class Duplicate : ContextMenuCommandBase
    {

        public override void Execute(CommandContext context)
        {
            var item = ContextMenuCommandBase.GetCurrentItemFromContext(context);

            // An unresolved item is skipped quietly; no pipeline starts and no message is shown.
            if (item != null)
            {
                ContextMenuCommandBase.StartPipeline("hhPivot.uiDuplicateItem", item);
            }
        }

        public override CommandState QueryState(CommandContext context)
        {
			var item = ContextMenuCommandBase.GetCurrentItemFromContext(context);

			if (item == null)
			{
				return CommandState.Disabled;
			}

			Item parent = item.Parent;

            // The copy is created beside the original, so create rights are checked on the parent;
            // a root item with no parent is always disabled.
            if (parent != null && parent.Access.CanCreate())
            {
                if (!item.Access.CanWriteLanguage())
                {
                    return CommandState.Disabled;
                }
                return base.QueryState(context);            
            }
            return CommandState.Disabled;
        }
    }
}
