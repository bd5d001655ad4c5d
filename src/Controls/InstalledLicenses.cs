/*
 * Shows the installed licenses from LicenseManager as a table, one row per license, with refresh
 * and delete buttons that post "avtor:" client events carrying the license key. During a client
 * event whose parameters start with "avtor:", OnLoad parses the request into a FrontEndEvent and
 * dispatches it. A download request only raises RequestRefreshLicense with the key. A removal
 * calls LicenseManager first, then raises LicenseListUpdated.
 */
using System;
using System.Net.Http;
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Data.Managers;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;
using Sitecore.Resources;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public class InstalledLicenses :
        Control, System.Web.UI.IPostBackDataHandler
    {
        /// <summary>
        /// Only client events whose parameters begin with "avtor:" are handled; other events and
        /// normal page loads pass through.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (Sitecore.Context.ClientPage.IsEvent)
            {
                ClientRequest request = Sitecore.Context.ClientPage.ClientRequest;
                if (request.Parameters.StartsWith("avtor:"))
                {
                    ProcessPostEvent(new FrontEndEvent(request));
                }
            }
        }

        /// <summary>
        /// The header row's fifth cell is empty and sits above the buttons column of each row.
        /// </summary>
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhLicenseTableContainer");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, ID);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);

            var licenses = LicenseManager.GetLicenses();
            
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhLicenseTable scListControl");
            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Width, "100%");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellspacing, "0");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Table);

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write("License Key");
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write("User Count");
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write("Type");
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write("Expires");
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.RenderEndTag();

            writer.RenderEndTag();
 
            // No licenses gives a table with only the header row.
            foreach (var license in licenses)
            {
                RenderLicenseRow(writer, license);
            }

            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Warnings are written as divs inside the key and expiry cells rather than as separate
        /// columns.
        /// </summary>
        private void RenderLicenseRow(System.Web.UI.HtmlTextWriter writer, LicenseDetails license)
        {
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "Row");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write(HttpUtility.HtmlEncode(license.LicenseKey));

            if (!license.IsValid)
            {
                writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhAlert");
                writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);
                writer.Write("** Invalid License **");
                writer.RenderEndTag();
            }

            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write(license.LicenseCount);
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write(license.LicenseType);
            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
            writer.Write(license.ExpireDate.ToString("d MMMM yyyy"));

            // Comparing with now plus one day also flags a license that expires within the next 24
            // hours.
            if (license.ExpireDate < DateTime.Now.AddDays(1))
            {
                writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhAlert");
                writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);
                writer.Write("** Expired License **");
                writer.RenderEndTag();
            }

            writer.RenderEndTag();

            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

            // The key is built into the handler text as key=...; ProcessPostEvent later reads it
            // back through HandlerParameters["key"].
            RenderUtils.RenderButton(
                writer,
                "Office/16x16/refresh.png",
                "javascript:scForm.postEvent(this, event, 'avtor:downloadlicense(key=" + license.LicenseKey + ")')");

            RenderUtils.RenderButton(
                writer,
                "Office/16x16/delete.png",
                "javascript:scForm.postEvent(this, event, 'avtor:removelicense(key=" + license.LicenseKey + ")')");

            writer.RenderEndTag();

            writer.RenderEndTag();

        }

        /// <summary>
        /// Handler names other than the two shown are ignored.
        /// </summary>
        public void ProcessPostEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "avtor:downloadlicense")
            {
                DownloadLicense(message);
                return;
            }

            if (message.EventHandler == "avtor:removelicense")
            {
                RemoveLicense(message);
            }
        }

        /// <summary>
        /// Raised with the key when the refresh button is clicked; the control does no refreshing
        /// itself.
        /// </summary>
        public event RequestRefreshLicenseEventHandler RequestRefreshLicense;

        private void DownloadLicense(FrontEndEvent message)
        {
            OnRefreshLicense(message.HandlerParameters["key"]);
        }

        private void OnRefreshLicense(string key)
        {
            // Copying the delegate to a local before the null check means it cannot become null
            // between the check and the call.
            RequestRefreshLicenseEventHandler handler = RequestRefreshLicense;
            if (handler != null)
            {
                handler(this, new RequestRefreshLicenseEventArgs()
                {
                    LicenseKey = key
                });
            }
        }

        /// <summary>
        /// The removal runs before the event, so subscribers see the updated license list.
        /// </summary>
        private void RemoveLicense(FrontEndEvent message)
        {
            LicenseManager.RemoveLicense(message.HandlerParameters["key"]);
            this.OnLicenseListUpdate();
        }

        /// <summary>
        /// Raised with empty EventArgs after each removal.
        /// </summary>
        public event EventHandler LicenseListUpdated;

        private void OnLicenseListUpdate()
        {
            EventHandler handler = LicenseListUpdated;
            if (handler != null)
            {
                handler(
                    this, 
                    new EventArgs());
            }
        }
    }

    /// <summary>
    /// Carries the license key from a refresh button to RequestRefreshLicense subscribers.
    /// </summary>
    public class RequestRefreshLicenseEventArgs : EventArgs
    {
        public string LicenseKey { get; set; }
    }
}
