/*
 * Rich text editor that keeps the HTML in a hidden input and shows it in an iframe preview built
 * from a RichTextEditorUrl in ContentEditor mode. The edit, fix and edit-HTML commands each start
 * a Sheer client pipeline on a private method, which runs twice. The first pass opens a modal
 * dialog and waits; the postback pass takes the dialog result, filters scripts when the setting is
 * on, stores it in Value, notifies hhPivot and pushes the text into the preview frame. Undo
 * instead reloads the stored field from the exact item version. All three dialog handlers return
 * at once when ReadOnly.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    using Sitecore;
    using Sitecore.Configuration;
    using Sitecore.Diagnostics;
    using Sitecore.Globalization;
    using Sitecore.Pipelines;
    using Sitecore.Shell.Applications.ContentEditor.RichTextEditor;
    using Sitecore.Text;
    using Sitecore.Web;
    using Sitecore.Web.UI.Pages;
    using Sitecore.Web.UI.Sheer;
    using Telerik.Web.UI;
    using System.Web;
    using System.Web.UI;

    public class RichText : EditBox
    {
        public RichText(StateBag viewState)
            : base(viewState)
        {
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            Pipeline pipeline = null;
            // An unknown event name, or the undo case, leaves pipeline null, so no pipeline is
            // attached to the response.
            switch (message.EventHandler)
            {
                case "richtext:edit":
                    // Start takes a method name as a string, so renaming ShowEditor, FixHtml or
                    // ShowEditHtml requires changing the matching string here.
                    pipeline = Context.ClientPage.Start(this, "ShowEditor");
                    break;
                case "richtext:fix":
                    pipeline = Context.ClientPage.Start(this, "FixHtml");
                    break;
                case "richtext:edithtml":
                    pipeline = Context.ClientPage.Start(this, "ShowEditHtml");
                    break;
                case "hhrichtext:undo":
                    this.UndoChanges();
                    break;
            }

            if (pipeline != null)
            {
                SheerResponse.SetPipeline(pipeline.ID);
            }
        }

        private void UndoChanges()
        {
            // Undo reads the saved field of this exact version, not Value, so it discards every
            // change made since the item was saved.
            var item = Context.ContentDatabase.GetItem(ItemID, ItemLanguage, ItemVersion);
            var originalText = item[this.FieldID];

            // The hidden input has ID itself as its id, so this attribute set replaces the edited
            // HTML.
            SheerResponse.SetAttribute(this.ID, "value", originalText);
            this.ClearClientFieldChange();
            this.UpdateClientPreviewText(originalText);
        }

        #region EditBox overrides

        protected override bool SupportCharCount
        {
            get { return false; }
        }

        /// <summary>
        /// The same name is written to the hidden input's undo attribute and listed in
        /// GetHandledEvents, so the three places must stay in step.
        /// </summary>
        public override string UndoEventName
        {
            get { return "hhrichtext:undo"; }
        }

        public override string[] GetHandledEvents()
        {
            return new[] { "richtext:edit", "richtext:fix", "richtext:edithtml", "hhrichtext:undo" };
        }

        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[]
            {
                new Sitecore.Data.ID("{52E0A4C2-A339-40E7-B7DC-5E69FCFE937C}") // rich text
            };
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            // Unlike the multilist, the value input takes the bare ID, and the preview frame uses
            // ID_frame, the name UpdateClientPreviewText looks up.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Value, this.Value);
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, this.UndoEventName);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.AddAttribute("frameborder", "no");
            writer.AddAttribute("marginwidth", "0");
            writer.AddAttribute("marginheight", "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_frame");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhPivotRichTextPreview");
            writer.AddAttribute("src", this.getPreviewUrl());
            writer.RenderBeginTag(HtmlTextWriterTag.Iframe);
            writer.RenderEndTag();
        }

        #endregion

        /// <summary>
        /// Builds the preview frame URL from the same field, item, language, version and source as
        /// the editor dialog; Disabled follows ReadOnly, and Url stays empty so the default page is
        /// used.
        /// </summary>
        private string getPreviewUrl()
        {
            var urlString = new RichTextEditorUrl()
            {
                Conversion = RichTextEditorUrl.HtmlConversion.None,
                Disabled = ReadOnly,
                FieldID = this.FieldID.ToString(),
                ID = this.ID,
                ItemID = this.ItemID.ToString(),
                Language = this.ItemLanguage.Name,
                Mode = "ContentEditor",
                ShowInFrameBasedDialog = true,
                Source = this.Source,
                Url = string.Empty,
                Value = this.Value,
                Version = this.ItemVersion.ToString()
            };

            return urlString.GetUrl().ToString();
        }

        #region Message handlers

        /// <summary>
        /// Called when the Fix HTML button is clicked.
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        private void FixHtml(ClientPipelineArgs args)
        {
            // Runs once to open the dialog and again on postback; args.IsPostBack tells the two
            // passes apart.
            Assert.ArgumentNotNull(args, "args");

            if (ReadOnly)
            {
                return;
            }

            if (args.IsPostBack)
            {
                // A null result or the literal string "undefined" means the dialog closed without
                // a value, so the field is left unchanged.
                if (args.Result != null && args.Result != "undefined")
                {
                    this.UpdateClientControlValue(args);
                }
            }
            else
            {
                var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.ContentEditor.Dialogs.FixHtml.aspx");
                var handle = new UrlHandle();
                var value = Value;
                if (value == "__#!$No value$!#__")
                {
                    // Empty value cannot be marked as an interesting to update
                    // Thus, we pass the value as empty string if it is empty
                    value = string.Empty;
                }

                // The HTML travels through a UrlHandle that handle.Add attaches to the dialog URL,
                // rather than being put in the query string.
                handle["html"] = value;
                handle.Add(url);

                SheerResponse.ShowModalDialog(url.ToString(), "800px", "500px", string.Empty, true);
                // WaitForPostBack ends this pass, and the pipeline calls the method again when the
                // dialog closes.
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// Shows the editor.
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        private void ShowEditor(ClientPipelineArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            if (ReadOnly)
            {
                return;
            }

            if (args.IsPostBack)
            {
                if (args.Result != null && args.Result != "undefined")
                {
                    this.UpdateClientControlValue(args);
                }
            }
            else
            {
                var urlString = new RichTextEditorUrl
                {
                    Conversion = RichTextEditorUrl.HtmlConversion.None,
                    Disabled = ReadOnly,
                    FieldID = this.FieldID.ToString(),
                    ID = this.ID,
                    ItemID = this.ItemID.ToString(),
                    Language = this.ItemLanguage.Name,
                    Mode = string.Empty,
                    ShowInFrameBasedDialog = true,
                    Source = this.Source,
                    Url = "/sitecore/shell/Controls/Rich Text Editor/EditorPage.aspx",
                    Value = this.Value,
                    Version = this.ItemVersion.Number.ToString()
                };

                var url = urlString.GetUrl();
                // Only this dialog puts the value in Session under the URL handle and records the
                // handle in CustomData; UpdateClientControlValue later clears that Session entry.
                // FixHtml and ShowEditHtml set no handle, so there is nothing to clear for them.
                HttpContext.Current.Session[urlString.Handle] = this.Value;
                args.CustomData["Handle"] = urlString.Handle;

                var options = new ModalDialogOptions(url.ToString())
                {
                    Width = "1200",
                    Height = "700px",
                    Response = true,
                    Header = Translate.Text("Rich Text Editor")
                };

                SheerResponse.ShowModalDialog(options);
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// Shows the edit HTML.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        private void ShowEditHtml(ClientPipelineArgs args)
        {
            // Same two-pass flow as FixHtml, but it opens the HTML editor dialog with a header and
            // a fixed size.
            Assert.ArgumentNotNull(args, "args");

            if (ReadOnly)
            {
                return;
            }

            if (args.IsPostBack)
            {
                if (args.Result != null && args.Result != "undefined")
                {
                    this.UpdateClientControlValue(args);
                }
            }
            else
            {
                var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.ContentEditor.Dialogs.EditHtml.aspx");
                var handle = new UrlHandle();
                var value = Value;
                if (value == "__#!$No value$!#__")
                {
                    // Empty value cannot be marked as an interesting to update
                    // Thus, we pass the value as empty string if it is empty
                    value = string.Empty;
                }

                handle["html"] = value;
                handle.Add(url);

                var options = new ModalDialogOptions(url.ToString())
                {
                    Width = "1000",
                    Height = "500",
                    Response = true,
                    Header = Translate.Text("HTML Editor")
                };

                SheerResponse.ShowModalDialog(options);
                args.WaitForPostBack();
            }
        }

        /// <summary>
        /// Updates the client control value.
        /// </summary>
        /// <param name="args">The arguments.</param>
        private void UpdateClientControlValue(ClientPipelineArgs args)
        {
            // Order: filter the result, store it in Value, drop the Session copy, tell hhPivot the
            // field changed, then refresh the preview.
            string result = args.Result;

            result = this.ProcessUpdatedText(result);
            this.Value = result;

            if (args.CustomData["Handle"] != null)
            {
                HttpContext.Current.Session[args.CustomData["Handle"].ToString()] = null;
            }

            SheerResponse.Eval("hhPivot.changed(\"#" + this.ID + "\")");
            this.UpdateClientPreviewText(result);
        }

        /// <summary>
        /// Updates the client preview text.
        /// </summary>
        /// <param name="updatedText">The updated text.</param>
        private void UpdateClientPreviewText(string updatedText)
        {
            // put the content into the correct frame
            SheerResponse.Eval("scForm.browser.getControl('" + ID + "_frame').contentWindow.scSetText(" + StringUtil.EscapeJavascriptString(updatedText) + ")");

            // start the form validators for valid/valid activity test
            SheerResponse.Eval("scContent.startValidators()");
        }

        #endregion

        /// <summary>
        /// When Settings.HtmlEditor.RemoveScripts is on, the text is run through the RemoveScripts
        /// filter of a RadEditor and read back from Content; otherwise it is returned unchanged.
        /// </summary>
        private string ProcessUpdatedText(string updatedText)
        {
            if (Settings.HtmlEditor.RemoveScripts)
            {
                var radEditor = new RadEditor();
                radEditor.Content = updatedText;
                radEditor.EnableFilter(EditorFilters.RemoveScripts);
                updatedText = radEditor.Content;
            }

            return updatedText;
        }
    }
}
