/*
 * Launches the shell application named in RunApplication, after a license check. A
 * LicenseManagerException from ValidateUserAccess is shown as an alert instead of opening the
 * application. Otherwise the root and db query values are built from the command parameters and
 * the selected items. QueryState enables the command only for users allowed to run that
 * application.
 */
using Sitecore.Shell.Framework.Commands;
using System.Linq;
using Sitecore.Web.UI.Sheer;
using Sitecore.Text;
using Sitecore.Security;
using Sitecore.Diagnostics;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Exceptions;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class OpenPivot : Command
    {

        public override void Execute(CommandContext context)
        {
            try
            {
                UserManager.ValidateUserAccess(Sitecore.Context.User.Identity.Name);
            }
            catch (LicenseManagerException ex)
            {
                // this exception means some license issue occour. for a better user experience we show the error instead of opening the application
                SheerResponse.Alert(ex.Message);
                return;
            }

            var url = new UrlString();
            // An explicit id parameter wins, and the first selected item's id is used only when
            // that parameter is missing or empty.
            url["root"] = context.Parameters["id"];
            if (context.Items.Any())
            {
                if (string.IsNullOrEmpty(url["root"]))
                    url["root"] = context.Items.First().ID.ToString();
                // The database comes from the selected item when there is one, and otherwise from
                // the context content database; for example, an item from master gives db=master.
                url["db"] = context.Items[0].Database.Name;
            }
            else
            {
                url["db"] = Sitecore.Context.ContentDatabase.Name;
            }

            Sitecore.Shell.Framework.Windows.RunApplication("Avtor-Pivot", url.ToString());
        }


        public override CommandState QueryState(CommandContext context)
        {
            if (SecurityHelper.CanRunApplication("Avtor-Pivot"))
            {
                return CommandState.Enabled;
            }

            return CommandState.Disabled;
        }

    }
}
