/*
 * Command that has the browser open the documentation in a new window through a client-side script
 * call in the Sheer response.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    using Sitecore.Diagnostics;
    using Sitecore.Shell.Framework.Commands;
    using Sitecore.Web.UI.Sheer;

    public class Documentation : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            SheerResponse.Eval($"hhPivot.openNewWindow('https://docs.vendor.example/avtor');");
        }
    }
}
