/*
 * Contract for handlers that process front-end events and report which events they handle.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    public interface IMessageProcessor
    {
        void ProcessEvent(FrontEndEvent message);
        string[] GetHandledEvents();
    }
}
