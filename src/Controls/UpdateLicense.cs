/*
 * Refreshes license details through hidden form fields that a client script fills and a Sheer
 * event posts back. A first page load registers the client script, plus a timer that posts
 * avtor:autorefreshlicense when no automatic check has run in the last two hours. That handler
 * picks one expiring, invalid or stale license and sends its key and an encrypted workstation
 * profile to the client. On an avtor:refreshlicense event, RefreshLicense reads the filled fields,
 * stores the details through LicenseManager and raises OnLicenseUpdated.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Cyrebex.LicensingV3.Contracts.Models;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public class UpdateLicense : Sitecore.Web.UI.HtmlControls.Control, IPostBackDataHandler
    {
        /// <summary>
        /// Static, so shared by every instance and request in the application domain. MinValue
        /// makes the first page load schedule a check. The value is set only in AutoRefreshLicense,
        /// so pages loaded before that event arrives schedule the timer too.
        /// </summary>
        private static DateTime _lastAutomaticLicenseCheck = DateTime.MinValue;

        public bool ShowMessages { get; set; }

        /// <summary>
        /// Raised only after a response that carries an activation key has been stored; an empty
        /// activation key returns before this.
        /// </summary>
        public event LicenseUpdatedEventHandler OnLicenseUpdated;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // First requests only register scripts. Event requests are dispatched only when their
            // parameters start with avtor:, and other Sheer events are left alone.
            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                this.LoadClientScripts();
            }
            else
            {
                var message = Sitecore.Context.ClientPage.ClientRequest;
                if (message.Parameters.StartsWith("avtor:"))
                {
                    this.ProcessPostEvent(new FrontEndEvent(message));
                }
            }
        }

        private void LoadClientScripts()
    {
        this.Page.ClientScript.RegisterClientScriptInclude("UpdateLicense", "/sitecore/shell/Applications/Pivot/Controls/UpdateLicense.js");

        // Example: after a check at 09:00, a page loaded at 10:59 skips the timer and one loaded
        // at 11:01 schedules it. The 1 ms timeout defers the call until the current script has
        // run.
        if (_lastAutomaticLicenseCheck.AddHours(2) < DateTime.Now)
        {
            this.Page.ClientScript.RegisterClientScriptBlock(
                this.GetType(),
                "AutoRefreshLicense",
                $"<script>window.setTimeout(hhLicenseUpdate.automaticLicenseRefresh, 1);</script>");
        }
    }

    protected override void Render(HtmlTextWriter writer)
        {
            // Six empty hidden inputs, each named with this control's ID plus a suffix, so they
            // post back under the same keys RefreshLicense reads. RequestLicenseRefresh passes the
            // ID plus an underscore to the client script as that prefix.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_LicenseKey");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_LicenseKey");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_ActivationKey");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_ActivationKey");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_ExpireDate");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_ExpireDate");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_ActivationKeyExpireDate");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_ActivationKeyExpireDate");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_LicenseType");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_LicenseType");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_LicenseCount");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, this.ID + "_LicenseCount");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLicenseInfo");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Handler names other than these two are ignored.
        /// </summary>
        public void ProcessPostEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "avtor:refreshlicense")
            {
                this.RefreshLicense();
            }
            else if (message.EventHandler == "avtor:autorefreshlicense")
            {
                this.AutoRefreshLicense();
            }
        }

        private void AutoRefreshLicense()
        {
            var licenseToRefresh = this.FindLicenseToRefresh();

            // The timestamp is set even when no license qualifies, so an empty result still
            // suppresses the timer for the next two hours.
            _lastAutomaticLicenseCheck = DateTime.Now;

            if (licenseToRefresh != null)
            {
                this.RequestLicenseRefresh(licenseToRefresh.LicenseKey);
            }
        }

        /// <summary>
        /// Returns the first license of the first tier that matches, or null. A license expiring
        /// within a day wins over an invalid one, and a merely stale one comes last. Example: with
        /// LastRefresh three days ago, a license expiring in 12 hours matches the first tier. A
        /// valid one expiring next month matches none until its LastRefresh is more than five days
        /// old.
        /// </summary>
        private LicenseDetails FindLicenseToRefresh()
        {
            // Materialised once so all three tier queries run over the same list.
            var licenses = LicenseManager.GetLicenses().ToList();

            // licenses that expire in a day and haven't been refreshed in a day
            var license = licenses.Where(ld => ld.ExpireDate < DateTime.Now.AddDays(1) && ld.LastRefresh.AddDays(1) < DateTime.Now).FirstOrDefault();
            if (license != null) return license;

            // licenses that aren't valid and haven't been refreshed in a day
            license = licenses.Where(ld => ld.IsValid == false && ld.LastRefresh.AddDays(1) < DateTime.Now).FirstOrDefault();
            if (license != null) return license;

            // license that hasn't been refreshed in 5 days
            license = licenses.Where(ld => ld.LastRefresh.AddDays(5) < DateTime.Now).FirstOrDefault();

            return license;
        }

        /// <summary>
        /// Logs the workstation profile built for the key, then hands the client script the field
        /// prefix, the key and the encrypted profile.
        /// </summary>
        public void RequestLicenseRefresh(string licenseKey)
        {
            var workStationProfile = LicenseManager.CreateWorkstationProfile(licenseKey);
            Sitecore.Diagnostics.Log.Info($"Updating license with profile {workStationProfile}", this);

            var encodedProfile = Convert.ToBase64String(LicenseManager.EncryptProfile(workStationProfile));
            // The key is JavaScript-escaped for the single-quoted literal. The profile needs no
            // escaping, since base64 text contains no quotes.
            SheerResponse.Eval($"hhLicenseUpdate.getLicenseDetails('{this.ID}_', '{HttpUtility.JavaScriptStringEncode(licenseKey)}', '{encodedProfile}');");
        }

        private void RefreshLicense()
        {
            var message = Sitecore.Context.ClientPage.ClientRequest;

            // Both values come from the hidden inputs posted with the event; an empty activation
            // key is taken as the server not validating the license.
            var activationKey = message.Form[this.ID + "_ActivationKey"];
            var licenseKey = message.Form[this.ID + "_LicenseKey"];
            if (string.IsNullOrEmpty(activationKey))
            {
                if (this.ShowMessages)
                {
                    SheerResponse.Alert($"The license '{licenseKey}' could not be validated by the server.\n\nPlease contact support@vendor.example for assistance.");
                }

                // The stored license with this key keeps its other details but gets its activation
                // key cleared; if no stored license has that key, nothing is updated.
                var expiredLicense = LicenseManager.GetLicenses().Where(l => l.LicenseKey == licenseKey).FirstOrDefault();

                if (expiredLicense != null)
                {
                    expiredLicense.ActivationKey = "";
                    LicenseManager.UpdateLicense(expiredLicense);
                }
                Sitecore.Diagnostics.Log.Warn($"The license '{licenseKey}' could not be verified by the server.", this);

                return;
            }

            // IsValid is always stored as false here. Unparsable dates become DateTime.MinValue
            // and an unparsable count becomes 0.
            var licenseDetails = new LicenseDetails
            {
                ActivationKey = activationKey,
                ActivationKeyExpireDate = this.ParseDate(message.Form[this.ID + "_ActivationKeyExpireDate"]),
                ExpireDate = this.ParseDate(message.Form[this.ID + "_ExpireDate"]),
                IsValid = false,
                LicenseCount = this.ParseInt(message.Form[this.ID + "_LicenseCount"]),
                LicenseKey = licenseKey,
                LicenseType = message.Form[this.ID + "_LicenseType"],
            };

            Sitecore.Diagnostics.Log.Info($"Server license response: {licenseDetails.ActivationKeyExpireDate}, {licenseDetails.LicenseType}, {licenseDetails.ExpireDate}", this);

            // An expired license is still stored and the event still raised; expiry only adds an
            // alert, when ShowMessages is set, and a log warning.
            if (licenseDetails.ExpireDate < DateTime.Now && this.ShowMessages)
            {
                SheerResponse.Alert($"The license '{licenseKey}' is expired.\n\nPlease contact sales@vendor.example for assistance.");
            }

            if (licenseDetails.ExpireDate < DateTime.Now)
            {
                Sitecore.Diagnostics.Log.Warn($"The license '{licenseKey}' is expired.", this);
            }

            LicenseManager.UpdateLicense(licenseDetails);

            this.RaiseLicenseUpdated(licenseDetails);
        }

        private void RaiseLicenseUpdated(LicenseDetails licenseDetails)
        {
            // Copying the delegate to a local before the null check keeps a handler removed
            // between the check and the call from causing a null invocation.
            LicenseUpdatedEventHandler evt = OnLicenseUpdated;           
            if (evt != null)
            {
                evt(this, new LicenseUpdatedEventArgs { LicenseDetails = licenseDetails });
            }
        }

        private int ParseInt(string numberString)
        {
            int parsedInt;

            // Example: '25' gives 25, while null, an empty string or 'ten' give 0.
            return int.TryParse(numberString, out parsedInt) ? parsedInt : 0;
        }

        private DateTime ParseDate(string dateString)
        {
            DateTime parsedDate;

            // A Z is appended so a value without a zone is read as UTC; TryParse then returns it
            // converted to local time. Text that does not parse gives MinValue.
            return (DateTime.TryParse(dateString + "Z", out parsedDate)) ? parsedDate : DateTime.MinValue;
        }
    }
}
