/*
 * Base for the commands here: it disables each derived command that calls it until
 * SettingsManager.EulaAgree is true, and then defers to the standard command state.
 */
using Sitecore.Shell.Framework.Commands;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Resources.Media;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public abstract class SitecoreCommandBase : Command
    {
        public override CommandState QueryState(CommandContext context)
        {
            if (!SettingsManager.EulaAgree)
            {
                return CommandState.Disabled;
            }
            
            return base.QueryState(context);
        }
    }

}
