/*
 * License record data: an ID, a count, license and activation key strings, an expiry date for
 * each, a type, a validity flag and a last-refresh time.
 */
using Sitecore.Data;
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class LicenseDetails
    {
        public ID LicenseID { get; set; }
        public int LicenseCount { get; set; }
        public string LicenseKey { get; set; }
        public string ActivationKey { get; set; }
        public DateTime ExpireDate { get; set; }
        public DateTime ActivationKeyExpireDate { get; set; }
        public string LicenseType { get; set; }
        public bool IsValid { get; set; }

        public DateTime LastRefresh { get; set; }
    }
}
