/*
 * Icon field editor: an EditBox without a character counter that serves one template ID and adds
 * browse and clear events along with its own undo event name. Browse starts a Sheer client
 * pipeline that calls BrowseIcon twice. The first call opens the icon dialog with the item's
 * context, and the postback stores the chosen result in Value and notifies the client. Clear
 * empties the value, and undo goes to the inherited restore logic.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using System;
using System.Web;
using System.Web.UI;
using UIUtil = Sitecore.UIUtil;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public class Icon : EditBox
    {
        public Icon(StateBag viewState) : base(viewState)
        {
        }

        protected override bool SupportCharCount
        {
            get { return false; }
        }

        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{91357F95-8FCC-4F31-8F25-E3D3AC28FFDB}") };
        }

        /// <summary>
        /// Written to the data-undo-event attribute by EditBox.RenderControl, so the list below
        /// includes it too.
        /// </summary>
        public override string UndoEventName
        {
            get { return "icon:undo"; }
        }

        public override string[] GetHandledEvents()
        {
            return new[] {"contentserverfile:clear", "icon:browse", "icon:undo"};
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "icon:browse")
            {
                // Runs BrowseIcon by name on this instance; the pipeline ID is handed to the
                // response so the dialog's postback resumes the same pipeline.
                var pipeline = Sitecore.Context.ClientPage.Start(this, "BrowseIcon");
                SheerResponse.SetPipeline(pipeline.ID);
                return;
            }

            if (message.EventHandler == "contentserverfile:clear")
            {
                // The setter echoes the empty value to the browser during the event, then the
                // client is told the field changed.
                Value = string.Empty;
                NotifyClientOfChange();
                return;
            }

            if (message.EventHandler == "icon:undo")
            {
                UndoChange();
                return;
            }
        }

        protected void BrowseIcon(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // On postback without a result, the value is left unchanged.
            if (args.IsPostBack)
            {
                if (args.HasResult)
                {
                    // Output is re-enabled so that the setter's attribute update and the change
                    // notice reach the client.
                    SheerResponse.EnableOutput();
                    Value = args.Result;
                    NotifyClientOfChange();
                }
            }
            else
            {
                // The dialog URL carries the item ID (as both id and fo), language, version, the
                // current sc_content query value and the field ID.
                var urlString = new UrlString(UIUtil.GetUri("control:SetIcon"));
                urlString.Append("id", ItemID.ToString());
                urlString.Append("fo", ItemID.ToString());
                urlString.Append("la", ItemLanguage.ToString());
                urlString.Append("vs", ItemVersion.ToString());
                urlString.Append("sc_content", WebUtil.GetQueryString("sc_content"));
                urlString.Append("fld_id", FieldID.ToString());
                // Modal dialog of 1120 by 600; the pipeline then waits for its postback.
                SheerResponse.ShowModalDialog(urlString.ToString(), @"1120", @"600", string.Empty, true);
                args.WaitForPostBack();
            }
        }
    }
}
