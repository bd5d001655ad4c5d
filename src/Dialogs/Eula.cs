/*
 * Shows the licence agreement dialog. OK closes it only when the agreement box is ticked; it then
 * records acceptance in SettingsManager and returns "agreed" as the dialog value.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Controls;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs
{
    public class Eula : DialogPage
    {
        protected Checkbox EulaAgree { get; set; }

        protected override void OK_Click()
        {
            if (EulaAgree.Checked)
            {
                SettingsManager.EulaAgree = true;
                SheerResponse.SetDialogValue("agreed");
            }
            else
            {
                SheerResponse.Alert("Please agree to the EULA before using closing this dialog.");
                // Returning here skips base.OK_Click, so the dialog stays open.
                return;
            }

            base.OK_Click();
        }
    }
}
