/*
 * Context-menu command that hands the current item to the shell's transfer-to-database operation.
 */
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework;
using Sitecore.Shell.Framework.Commands;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class TransferToDatabase : ContextMenuCommandBase
    {
        public override void Execute(CommandContext context)
        {
            var item = ContextMenuCommandBase.GetCurrentItemFromContext(context);
            Sitecore.Shell.Framework.Items.TransferToDatabase(item);
        }

        public override CommandState QueryState(CommandContext context)
        {
            // Availability depends only on the publishing setting; the item itself is not checked
            // here.
            if (!Settings.Publishing.Enabled)
                return CommandState.Disabled;

            return CommandState.Enabled;
        }
    }
}
