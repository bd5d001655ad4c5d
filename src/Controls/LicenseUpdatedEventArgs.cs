/*
 * Event arguments carrying a LicenseDetails value to the handlers that receive them.
 */
using System;

using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public class LicenseUpdatedEventArgs : EventArgs
    {
        public LicenseDetails LicenseDetails { get; set; }
    }
}
