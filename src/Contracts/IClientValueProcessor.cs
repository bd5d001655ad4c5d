/*
 * Contract for objects that take a value sent from the client.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    internal interface IClientValueProcessor
    {
        void SetValueFromClient(string clientValue);
    }
}
