/*
 * Context-menu command that renames the current item through the "hhPivot.uiRenameItem" pipeline.
 * QueryState allows renaming only for a single selected item that resolves, is not read-only, can
 * be renamed by the user and is not locked by someone else.
 */
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Framework.Pipelines;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class Rename : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
        {
			var item = ContextMenuCommandBase.GetCurrentItemFromContext(context);
			ContextMenuCommandBase.StartPipeline("hhPivot.uiRenameItem", item);
		}

        public override CommandState QueryState(CommandContext context)
        {
            Assert.ArgumentNotNull(context, "context");
			// A multi-selection, or an empty one, disables the command even when the first item
			// could be renamed.
			if(context.Items.Length != 1)
			{
				return CommandState.Disabled;
			}
			var item = ContextMenuCommandBase.GetCurrentItemFromContext(context);
            // An item that no longer resolves cannot be renamed.
            if (item == null || item.Appearance.ReadOnly)
            {
                return CommandState.Disabled;
            }
            if (!item.Access.CanRename())
            {
                return CommandState.Disabled;
            }
            if (Command.IsLockedByOther(item))
            {
                return CommandState.Disabled;
            }
            // Reached only when every check above has passed, so the base class makes the final
            // decision.
            return base.QueryState(context);
        }
    }
}
