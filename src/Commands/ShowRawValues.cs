/*
 * Toggle for raw field values: GetClick routes the click to ShowRawValues_Click, and QueryState
 * reads the Content Editor's ShowRawValues option. A pressed state is returned before any access
 * check. Otherwise the button is hidden unless the user has access to the item with RawValuesID,
 * and enabled when they do.
 */
using Sitecore.Data;
using Sitecore.Security;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.UserOptions;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{

    public class ShowRawValues : SitecoreCommandBase
    {
        private static readonly ID RawValuesID = ID.Parse("{BDED3F00-8D14-4C82-A983-B54F0424BBC1}");

        public override void Execute(CommandContext context)
        {
        }

        public override string GetClick(CommandContext context, string click)
        {
            return "ShowRawValues_Click";
        }

        public override CommandState QueryState(CommandContext context)
        {
            if (ContentEditor.ShowRawValues)
            {
                return CommandState.Down;
            }
            if (!SecurityHelper.HasAccessTo(ShowRawValues.RawValuesID))
            {
                return CommandState.Hidden;
            }
            return CommandState.Enabled;
        }

    }
}
