/*
 * Asks the client script to list items that refer to the item in the "id" parameter, passing its
 * short id form.
 */
using Sitecore.Data;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands.ContextMenu
{
    public class ReferringItems : Command
	{
		public override void Execute(CommandContext context)
		{
            var refItemId = new ID(context.Parameters["id"]);            
			SheerResponse.Eval("hhPivot.getReferringItems('" + refItemId.ToShortID() + "');");
		}
	}
}
