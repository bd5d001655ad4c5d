/*
 * Context-menu command that copies the item resolved from the command context by starting the
 * "hhPivot.uiCopyItems" pipeline with that item. QueryState runs its checks in order and disables
 * the command on the first one that fails: the item does not resolve, is read-only, cannot be
 * read, or the first context item lacks language write access.
 */
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Framework.Pipelines;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.Sheer;
using Version = Sitecore.Data.Version;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class CopyTo : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
		{
			ContextMenuCommandBase.StartPipeline("hhPivot.uiCopyItems", ContextMenuCommandBase.GetCurrentItemFromContext(context));
		}

        public override CommandState QueryState(CommandContext context)
		{
			Item currentItemFromContext = ContextMenuCommandBase.GetCurrentItemFromContext(context);
			if (currentItemFromContext == null)
			{
				return CommandState.Disabled;
			}
			if (currentItemFromContext.Appearance.ReadOnly)
			{
				return CommandState.Disabled;
			}
			if (!currentItemFromContext.Access.CanRead())
			{
				return CommandState.Disabled;
			}
			if (!context.Items[0].Access.CanWriteLanguage())
			{
				return CommandState.Disabled;
			}
			// Reached only when every check above has passed, so the base class makes the final
			// decision.
			return base.QueryState(context);
		}
    }
}
