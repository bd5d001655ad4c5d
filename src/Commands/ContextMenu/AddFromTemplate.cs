/*
 * Context-menu command that starts the hhPivot.uiAddFromTemplate pipeline for the grid row it was
 * invoked on. QueryState shows it only for a single item and enables it only when that item exists
 * and the user may create under it and write its language.
 */
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;
using Sitecore.Data.Items;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class AddFromTemplate : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
        {
            Item item = GetCurrentItemFromContext(context);
            // A null item is handled inside StartPipeline, which shows an alert instead of
            // starting the pipeline.
            StartPipeline("hhPivot.uiAddFromTemplate", item);
        }

        public override CommandState QueryState(CommandContext context)
        {
            // With zero or several selected items the command is not shown at all, rather than
            // greyed out.
            if (context.Items.Length != 1)
                return CommandState.Hidden;

            Item item = GetCurrentItemFromContext(context);


            // Needs the item, create access and write access in the item's language, and then the
            // base checks.
            if (item != null && item.Access.CanCreate() && item.Access.CanWriteLanguage())
            {
                return base.QueryState(context);
            }
            return CommandState.Disabled;

        }


    }
}
