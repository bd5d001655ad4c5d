using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Shell.Framework.Commands;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{

    /// <summary>
    /// Toggle button for the workflow display. Execute does nothing, GetClick sends the click to
    /// ShowWorkflow_Click, and QueryState shows the button pressed when the user's saved
    /// ShowWorkflow setting is on.
    /// </summary>
    public class ShowWorkflow : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
        }

        public override string GetClick(CommandContext context, string click)
        {
            return "ShowWorkflow_Click";
        }

        public override CommandState QueryState(CommandContext context)
        {
            UserSettings settings = UserSettingsManager.LoadUserSettings();
            if (settings.ShowWorkflow)
            {
                return CommandState.Down;
            }
            return CommandState.Enabled;
        }

    }
}
