/*
 * Context-menu command that moves the current item by starting the "hhPivot.uiMoveItems" pipeline.
 * QueryState disables it for missing or read-only items, items the user cannot delete, and items
 * locked by another user.
 */
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class MoveTo : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
        {
            // Item statistics updates are forced off only while the pipeline is started; the using
            // block turns them back on afterwards.
            using (new StatisticDisabler(StatisticDisablerState.ForceDisabled))
            {
                StartPipeline("hhPivot.uiMoveItems", GetCurrentItemFromContext(context));
            }
        }

        public override CommandState QueryState(CommandContext context)
        {
			Item item = ContextMenuCommandBase.GetCurrentItemFromContext(context);
			if (item == null)
			{
				return CommandState.Disabled;
			}
			if (item.Appearance.ReadOnly)
			{
				return CommandState.Disabled;
			}
			// Moving is gated on delete rights on the item itself.
			if (!item.Access.CanDelete())
			{
				return CommandState.Disabled;
			}
			if (Command.IsLockedByOther(item))
			{
				return CommandState.Disabled;
			}
			return base.QueryState(context);
        }
    }
}
