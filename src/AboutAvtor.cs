/*
 * Fills an about dialog with this assembly's file version and the total license count from
 * LicenseManager, and closes the window when OK is clicked.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Cyrebex.LicensingV3.Contracts.Models;
using Sitecore.Diagnostics;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot
{
    public class AboutAvtor : BaseForm
    {
        protected Literal AvtorVersion;
        protected Literal NumberOfLicenses;
        protected Button OK;

        protected override void OnLoad(EventArgs e)
        {
            Assert.ArgumentNotNull(e, "e");
            base.OnLoad(e);
            // The click handler is attached on every load, event requests included, so the OK
            // click posted back can reach OnOK.
            this.OK.OnClick += new EventHandler(this.OnOK);
            // The version and license count are looked up only on the first load, not again on
            // later Sheer event requests.
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                // Reads the file version resource of the file at the executing assembly's
                // Location, which can differ from the assembly version attribute.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                this.AvtorVersion.Text = versionInfo.FileVersion;

                this.NumberOfLicenses.Text = LicenseManager.GetTotalLicenses().ToString();
            }
        }

        private void OnOK(object sender, EventArgs e)
        {
            Assert.ArgumentNotNull(sender, "sender");
            Assert.ArgumentNotNull(e, "e");
            Sitecore.Shell.Framework.Windows.Close();
        }
    }
}
