/*
 * Ribbon command that starts the hhPivot.uiOpenLicenseManager client pipeline with no parameters,
 * and shows it only to administrators.
 */
using Sitecore.Shell.Framework.Commands;
using System.Collections.Specialized;
using Sitecore.Pipelines;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class LicenseManager : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            var parameters = new NameValueCollection();
            Pipeline pipeline = Sitecore.Context.ClientPage.Start("hhPivot.uiOpenLicenseManager", parameters);
            SheerResponse.SetPipeline(pipeline.ID);

        }

        public override CommandState QueryState(CommandContext context)
        {
            // Non-administrators never see the command, while administrators still go through the
            // base checks, which can disable it.
            if (Sitecore.Context.User.IsAdministrator)
            {
                return base.QueryState(context);
            }

            return CommandState.Hidden;
        }

    }
}
