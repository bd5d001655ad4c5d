/*
 * Handles the hhpivot:refreshscreen front-end event by calling RefreshPage on the current Default
 * page. Requests not served by that page type are ignored.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class Refresh : CommandBase
    {
        public Refresh(StateBag viewState) : base(viewState)
        {
        }

        public override string[] GetHandledEvents()
        {
            return new[] { "hhpivot:refreshscreen" };
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            // GetHandledEvents lists only this event, but the name is checked again before acting.
            if (message.EventHandler == "hhpivot:refreshscreen")
            {
                var p = Sitecore.Context.Page.Page as Default;
                if (p == null)
                    return;
                p.RefreshPage();
            }
        }

    }
}
