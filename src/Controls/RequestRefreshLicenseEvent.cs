/*
 * Delegate for handlers raised when a license refresh is requested.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public delegate void RequestRefreshLicenseEventHandler(object sender, RequestRefreshLicenseEventArgs e);
}
