/*
 * Runs a Sheer dialog that shows and changes licenses and users. OnInit connects the button clicks
 * and the child controls' events to handlers. OnLoad updates the status labels, registers scripts
 * on the first request, and on event requests dispatches messages to the handlers. Each Add
 * handler runs twice: the first pass prompts for input, and the postback pass acts on the answer.
 * Changes end in Refresh, which redraws the license list, user list and status labels in the
 * browser.
 */
using System;
using System.Linq;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Controls;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs
{
    public class ManageLicenses : DialogPage
    {
        protected Tabstrip TabStrip { get; set; }
        protected Button AddLicense { get; set; }
        protected Button AddUser { get; set; }
        protected UpdateLicense LicenseUpdater { get; set; }
        protected Label LicenseStatus { get; set; }
        protected Label UserStatus { get; set; }
        protected InstalledLicenses InstalledLicenses { get; set; }
        protected UserList UserList { get; set; }

        protected void ClickTab(string id)
        {
            // Takes the tab index from the text after "_tabdiv"; for example, "Tabs_tabdiv2" gives
            // SetActive(2).
            this.TabStrip.SetActive(int.Parse(id.Substring(id.LastIndexOf("_tabdiv", StringComparison.Ordinal) + "_tabdiv".Length)));
        }

        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached in OnInit so they are in place before OnLoad dispatches client
            // messages.
            this.AddLicense.OnClick += this.AddLicense_OnClick;
            this.AddUser.OnClick += this.AddUser_OnClick;

            this.LicenseUpdater.OnLicenseUpdated += this.LicenseUpdater_OnLicenseUpdated;
            this.InstalledLicenses.LicenseListUpdated += this.InstalledLicenses_LicenseListUpdated;
            this.InstalledLicenses.RequestRefreshLicense += this.InstalledLicenses_RequestRefreshLicense;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.Cancel.Visible = false;

            // Counts are recomputed on every request, so the labels are current before any handler
            // calls Refresh.
            this.UpdateLicenseStatus();

            // The first request only needs the client scripts, and there are no messages to
            // dispatch yet.
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                this.LoadClientScripts();
                return;
            }

            // Only requests that name no client pipeline are sent to message handlers here, with
            // output enabled for the response.
            if (string.IsNullOrEmpty(Sitecore.Context.ClientPage.ClientRequest.Pipeline))
            {
                SheerResponse.EnableOutput();
                MessageProcessor.DispatchMessage(Sitecore.Context.ClientPage.ClientRequest, this.ViewState);
            }
        }

        private void UpdateLicenseStatus()
        {
            var licenses = LicenseManager.GetTotalLicenses();

            this.LicenseStatus.Header = $"Total licenses: {licenses}";

            var users = UserManager.GetAllUsers().Count();

            this.UserStatus.Header = $"Total users: {users}";
        }

        protected override void OK_Click()
        {
            base.OK_Click();
        }

        private void LicenseUpdater_OnLicenseUpdated(object sender, LicenseUpdatedEventArgs e)
        {
            this.Refresh();
        }

        private void AddUser_OnClick(object sender, EventArgs e)
        {
            // The first pass shows the input prompt and waits, and the postback pass reads what
            // the user entered from args.Result.
            var args = ContinuationManager.Current.CurrentArgs as ClientPipelineArgs;

            if (args.IsPostBack)
            {
                // A cancelled or empty prompt comes back as null, "undefined" or empty text, and
                // none of these changes anything.
                if (args.Result == null || args.Result == "undefined" || string.IsNullOrEmpty(args.Result))
                {
                    return;
                }

                // Names without a backslash are refused; for example, "admin" gets the alert and
                // "domain\admin" is added.
                if (args.Result.IndexOf(@"\", StringComparison.Ordinal) == -1)
                {
                    SheerResponse.Alert("Please specify a fully qualified username. i.e. [domain]\\[username]");
                    return;
                }

                UserManager.AddUser(args.Result);

                this.Refresh();
            }
            else
            {
                SheerResponse.Input("Please enter a fully qualified username. i.e. [domain]\\[username]", "", "Add username");
                args.WaitForPostBack();
            }
        }

        private void AddLicense_OnClick(object sender, EventArgs e)
        {
            var args = ContinuationManager.Current.CurrentArgs as ClientPipelineArgs;

            if (args.IsPostBack)
            {
                if (args.Result == null ||
                    args.Result == "undefined" ||
                    string.IsNullOrEmpty(args.Result))
                {
                    return;
                }

                // The key is trimmed and lowercased, so " AB-12 " becomes "ab-12"; the dialog
                // redraws when LicenseUpdater raises OnLicenseUpdated.
                this.LicenseUpdater.RequestLicenseRefresh(args.Result.Trim().ToLower());
            }
            else
            {
                SheerResponse.Input("Please enter a license key", "", "Add a license");
                args.WaitForPostBack();
            }
        }

        private void LoadClientScripts()
        {
            var sitecoreClientPath = "/sitecore/shell/Applications/";

            // The jQuery script should be loaded before all other js files
            this.Page.ClientScript.RegisterClientScriptInclude("Jquery", "/sitecore/shell/Controls/Lib/jQuery/jquery-1.10.2.min.js");
            // Keeps jQuery from taking over the $ name and exposes it as $sc, assigned only if $sc
            // does not exist yet.
            this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "JQueryNoConflict", "<script>if (!window.$sc) $sc = jQuery.noConflict();</script>");

            this.Page.ClientScript.RegisterClientScriptInclude("ManageLicenses", sitecoreClientPath + "Pivot/Dialogs/ManageLicenses.js");
        }

        /// <summary>
        /// Renders each control on the server and replaces the element with the same id in the
        /// browser; the status labels are recomputed first so their text is current.
        /// </summary>
        internal void Refresh()
        {
            this.UpdateLicenseStatus();

            SheerResponse.SetOuterHtml("InstalledLicenses", RenderUtils.HtmlTextWriterWrapper(writer =>
            {
                this.InstalledLicenses.RenderControl(writer);
            }));

            SheerResponse.SetOuterHtml("UserList", RenderUtils.HtmlTextWriterWrapper(writer =>
            {
                this.UserList.RenderControl(writer);
            }));

            SheerResponse.SetOuterHtml("LicenseStatus", this.LicenseStatus.RenderAsText());
            SheerResponse.SetOuterHtml("UserStatus", this.UserStatus.RenderAsText());
        }

        private void InstalledLicenses_RequestRefreshLicense(object sender, RequestRefreshLicenseEventArgs e)
        {
            // A refresh asked for by a license row goes through LicenseUpdater, the same path used
            // when adding a key.
            this.LicenseUpdater.RequestLicenseRefresh(e.LicenseKey);
        }

        private void InstalledLicenses_LicenseListUpdated(object sender, EventArgs e)
        {
            this.Refresh();
        }
    }
}
