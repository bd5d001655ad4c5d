/*
 * Renders a single HTML input element for a field editor and restores the server-held value when
 * the client asks for an undo. RenderControl writes the class, id and undo event name, then the
 * focus, blur and change handlers from EditorBase, then the placeholder, input type, value and
 * read-only flags, before it emits the input tag. Values coming from the browser pass through
 * SetValueFromClient into the base Value setter. Subclasses decide whether the character counter
 * is supported, and they may change the displayed value or the undo event name.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Web.UI.Sheer;
using System;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public abstract class EditBox : EditorBase, IClientValueProcessor
    {
        /// <summary>
        /// When true, RenderControl appends the hhSupportCharCount class to the input's class
        /// attribute.
        /// </summary>
        protected abstract bool SupportCharCount { get; }

        public EditBox(StateBag viewState) : base(viewState)
        {
            // Default class; RenderControl writes Class as the input's class attribute.
            Class = "scContentControl";
        }

        public string Placeholder { get; set; }

        public bool Hidden { get; set; }

        public bool Password { get; set; }

        /// <summary>
        /// A subclass that overrides this should also override GetHandledEvents, because the base
        /// list below hard-codes the default name (Icon does both).
        /// </summary>
        public virtual string UndoEventName
        {
            get { return "hhEditBox:undo"; }
        }

        public override string[] GetHandledEvents()
        {
            return new[] {"hhEditBox:undo"};
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, Class + (SupportCharCount ? " hhSupportCharCount" : ""));
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            // Tells the client which event to raise to undo this control's edits.
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, UndoEventName);

            AddTableEditorEvents(writer);
            
            writer.AddAttribute("placeholder", Placeholder);

            // Password takes precedence over Hidden when both are set. With neither set, no type
            // attribute is written and the browser renders a text input.
            if (Password)
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "password");
            else if (Hidden)
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");

            writer.AddAttribute(HtmlTextWriterAttribute.Value, GetDisplayValue());            

            // Both readonly and disabled are written, so the browser neither edits nor focuses the
            // input.
            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            // Every AddAttribute call above is consumed by this RenderBeginTag, so the attributes
            // must be queued before it.
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }

        protected virtual string GetDisplayValue()
        {
            return Value;
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "hhEditBox:undo")
            {
                UndoChange();
                return;
            }
        }

        /// <summary>
        /// Pushes the stored Value back into the browser input and clears the client's change
        /// marker; Value itself is untouched, so the page is not flagged as modified.
        /// </summary>
        protected virtual void UndoChange()
        {
            SheerResponse.SetAttribute(ID, "value", Value);
            ClearClientFieldChange();
        }
        
        public virtual void SetValueFromClient(string clientValue)
        {
            // Goes through the base setter, so during a Sheer event a differing value is echoed to
            // the client and the page is marked modified.
            Value = clientValue;
        }
    }
}
