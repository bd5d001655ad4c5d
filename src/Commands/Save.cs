/*
 * Handles the hhpivot:save front-end event by sending script that calls hhPivot.saveChanges. The
 * saving itself is done by the browser-side code, not on the server here.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using System.Web.UI;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class Save : CommandBase
    {
        public Save(StateBag viewState) : base(viewState)
        {
        }

        public override string[] GetHandledEvents()
        {
            return new[] { "hhpivot:save" };
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "hhpivot:save")
            {
                SaveChanges(message);
            }
        }

        private void SaveChanges(FrontEndEvent message)
        {
            SheerResponse.Eval("hhPivot.saveChanges();");
        }
    }
}
