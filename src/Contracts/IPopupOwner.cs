/*
 * Contract for owners of a popup that receive a value sent back to the client.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    public interface IPopupOwner
    {
        void UpdateClientValue(string value);
    }
}
