/*
 * Abstract base for front-end message processors. It keeps the view state handed to its
 * constructor and leaves ProcessEvent to subclasses. GetHandledEvents returns an empty array, so a
 * subclass that does not override it declares no events.
 */
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data.Items;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public abstract class CommandBase : IMessageProcessor
    {
        private System.Web.UI.StateBag _viewState;

        public CommandBase(System.Web.UI.StateBag viewState)
        {
            _viewState = viewState;
        }

        public virtual string[] GetHandledEvents()
        {
            return new string[] {  };
        }

        public abstract void ProcessEvent(FrontEndEvent message);
    }
}
