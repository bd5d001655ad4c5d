using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Example of creating Pivot Form field editor.
    /// </summary>
    public class MultiLineText : EditorBase
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public MultiLineText(StateBag viewState) : base(viewState)
        {
            // "hhSupportCharCount" marks the textarea for the character count.
            Class = "scContentControlMemo hhSupportCharCount";
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{8477E701-1520-443C-AADD-F09879B0B1E1}") };
        }


        /// <summary>
        /// Returns a list of events that this control subscribes to
        /// </summary>
        /// <returns>String list of events</returns>
        public override string[] GetHandledEvents()
        {
            return new[] { "memo:spellcheck", "hhmemo:undo" };
        }

        /// <summary>
        /// Renders the control to the specified HmtlTextWriter.
        /// </summary>
        /// <param name="writer">The output stream.</param>

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhmemo:undo");
            writer.AddAttribute(HtmlTextWriterAttribute.Wrap, "soft");

            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, Class + " hhTextAreaDisabled");
                writer.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            }

            AddTableEditorEvents(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
            writer.Write(HttpUtility.HtmlEncode(Value));
            writer.RenderEndTag();
        }


        /// <summary>
        /// Handle a client page event
        /// </summary>
        /// <param name="message">The client page event message</param>
        public override void ProcessEvent(FrontEndEvent message)
        {
            //The undo event handler is handled here so our client script has a chance to keep track of field value changes.
            if (message.EventHandler == "hhmemo:undo")
            {
                UndoChanges();
            }
            else if (message.EventHandler == "memo:spellcheck") //This event handler mimics the behavior of the built-in rich text editor spellcheck function
            {
                SpellCheck();
            }
        }

        /// <summary>
        /// Undo restores the stored value in the browser and clears the client-side change flag.
        /// </summary>
        private void UndoChanges()
        {
            SheerResponse.SetAttribute(ID, "value", Value);
            ClearClientFieldChange();
        }
        
        /// <summary>
        /// Spells the check.
        /// </summary>
        private void SpellCheck()
        {
            string dictionaryFile = this.ItemLanguage.GetDictionary(Sitecore.Context.ContentDatabase);
            string dictionaryPath = "/sitecore/shell/controls/rich text editor/Dictionaries/";
            dictionaryPath = Sitecore.IO.FileUtil.MapPath(System.IO.Path.Combine(HttpContext.Current.Request.ApplicationPath, dictionaryPath));
            dictionaryPath = Sitecore.IO.FileUtil.MakePath(dictionaryPath, dictionaryFile);
            // An empty dictionary name or a missing dictionary file ends with an alert before any
            // client script runs.
            if (dictionaryFile.Length == 0 || !Sitecore.IO.FileUtil.Exists(dictionaryPath))
            {
                Sitecore.Context.ClientPage.ClientResponse.Alert("There is no spell checker dictionary for this language.");
                return;
            }

            // The client spell checker gets the textarea ID and the dictionary name without its
            // extension.
            SheerResponse.Eval("StartSpellCheck(\"" + this.ID + "\", \"" + System.IO.Path.GetFileNameWithoutExtension(dictionaryFile) + "\")");
        }
        #endregion

    }
}
