/*
 * Toggle command for the check-in-on-save user setting. Execute does nothing, GetClick routes
 * clicks to the CheckInOnSave_Click message, and QueryState shows the button pressed while the
 * stored setting is on.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class CheckInOnSave : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
        }

        public override string GetClick(CommandContext context, string click)
        {
            return "CheckInOnSave_Click";
        }

        public override CommandState QueryState(CommandContext context)
        {
            // Settings are reloaded on every state query, so the pressed state follows the stored
            // value.
            var userSettings = UserSettingsManager.LoadUserSettings();

            return (userSettings.CheckInOnSave) ? CommandState.Down : base.QueryState(context);
        }
    }
}
