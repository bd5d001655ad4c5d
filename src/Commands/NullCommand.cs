/*
 * Swallows the contenteditor:showworkflowcommands event by ending the HTTP response, so the event
 * produces no output and no further processing in this request.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class NullCommand : CommandBase
    {
        public NullCommand(StateBag viewState) : base(viewState)
        {

        }

        public override string[] GetHandledEvents()
        {
            return new[] { "contenteditor:showworkflowcommands" };
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            HttpContext.Current.Response.End();
        }

    }
}
