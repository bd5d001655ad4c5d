/*
 * Ribbon command that only sends script calling hhPivot.searchRibbonDoSearch, so the search itself
 * runs in the browser-side code. Its state follows the base class checks.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class ItemSearch : SitecoreCommandBase
    {

        public override void Execute(CommandContext context)
        {
            SheerResponse.Eval("hhPivot.searchRibbonDoSearch();");
        }
    }
}
