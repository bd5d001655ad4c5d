/*
 * Delegate for handlers raised when license details have been updated.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public delegate void LicenseUpdatedEventHandler(object sender, LicenseUpdatedEventArgs e);
}
