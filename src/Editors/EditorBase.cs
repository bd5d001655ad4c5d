/*
 * Shared base for field editors: it holds the identity of the edited field (control id, item,
 * version, language, field), its value and its source, and it emits the client attributes and
 * script the editors share. PopulateEditorFromDatabase fills that identity and the value from a
 * client event's "id" and "ver" parameters; rendering and event handling then read these
 * properties. The Value setter mirrors changes to the browser while a Sheer event is running.
 * Subclasses supply the markup, the template IDs they serve and their events through
 * GetHandledEvents and ProcessEvent.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Jobs.AsyncUI;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Sites;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using System;
using System.Web;
using System.Web.UI;
using UIUtil = Sitecore.UIUtil;
using Version = Sitecore.Data.Version;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public abstract class EditorBase : IMessageProcessor
    {
        /// <summary>
        /// Attribute on the rendered element that names the event the client raises to restore the
        /// saved value.
        /// </summary>
        protected const string UNDO_EVENT_ATTRIBUTE = "data-undo-event";

        private string _value;
        protected StateBag _viewState;
        
        /// <summary>
        /// Client element id; PopulateEditorFromDatabase expects it to carry the item and field IDs
        /// as underscore-separated parts.
        /// </summary>
        public string ID { get; set; }

        public ID ItemID { get; set; }

        public Version ItemVersion { get; set; }

        public Language ItemLanguage { get; set; }

        public ID FieldID { get; set; }

        public string FieldName { get; set; }

        public string Source { get; set; }

        /// <summary>
        /// The setter acts only on a real change. Setting "a" when the value is already "a" does
        /// nothing, and outside a Sheer event only the field is updated.
        /// </summary>
        public virtual string Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {
                    // During a client event, the browser element's value attribute is kept in step
                    // and the page is flagged as modified.
                    if (Sitecore.Context.ClientPage.IsEvent)
                    {
                        SheerResponse.SetAttribute(ID, "value", value);
                        SheerResponse.SetModified(true);
                    }

                    _value = value;
                }
            }
        }

        protected string Class { get; set; }
        
        /// <summary>
        /// Writable only inside this assembly.
        /// </summary>
        public bool ReadOnly { get; internal set; }

        public EditorBase(StateBag viewState)
        {
            _viewState = viewState;
        }
        
        /// <summary>
        /// Default: the editor handles no events.
        /// </summary>
        public virtual string[] GetHandledEvents()
        {
            return new string[0];
        }
        
        public virtual void ProcessEvent(FrontEndEvent message)
        {}

        public abstract void RenderControl(HtmlTextWriter writer);
        public abstract ID[] GetTypesForControl();
        
        /// <summary>
        /// Output is suppressed while loading, so the Value assignment below sends nothing to the
        /// client; the finally block turns output back on even when an exception is thrown.
        /// </summary>
        public void PopulateEditorFromDatabase(FrontEndEvent message, string languageName)
        {
            SheerResponse.DisableOutput();

            try
            {
                string id = message.HandlerParameters["id"];
                // For example, "fld_{A}_{B}" gives three parts: part 1 is the item ID and part 2
                // is the field ID, and part 0 is not read. RemoveEmptyEntries drops the empty
                // parts that doubled underscores would create, and fewer than three parts throws.
                string[] ids = id.Split( new char[]{'_'}, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length < 3)
                {
                    throw new ApplicationException("Invalid field id");
                }
                // The whole unsplit id is kept as the client element id.
                ID = id;
                ItemID = new ID(ids[1]);
                // An unknown language name falls back to the context language.
                ItemLanguage = Sitecore.Data.Managers.LanguageManager.GetLanguage(languageName) ?? Sitecore.Context.Language;
                FieldID = new ID(ids[2]);
                Version version;

                var versionStr = message.HandlerParameters["ver"];
                // A missing or unparsable "ver" loads the latest version.
                if (!Version.TryParse(versionStr, out version))
                {
                    version = Version.Latest;
                }

                var item = Sitecore.Context.ContentDatabase.GetItem(ItemID, ItemLanguage, version);

                // When the item is not found, Value and Source keep whatever they held before, and
                // the version is recorded as Latest.
                if (item != null)
                {
                    ItemVersion = item.Version;
                    Value = item[FieldID];
                    var field = item.Fields[FieldID];
                    Source = field.Source;
                }
                else
                {
                    ItemVersion = Version.Latest;
                }
            }
            finally
            {
                SheerResponse.EnableOutput();
            }
        }
        
        /// <summary>
        /// Virtual, so a subclass can replace the change handler.
        /// </summary>
        protected virtual void AddChangedEvent( HtmlTextWriter writer )
        {
            writer.AddAttribute( "onchange", "javascript:return hhPivot.changed(this,event)" );
        }
        
        /// <summary>
        /// The focus and blur handlers receive the item URI, the field ID and the control ID in a
        /// query-style string. The change handler is added only when the editor is editable.
        /// </summary>
        protected void AddTableEditorEvents(HtmlTextWriter writer)
        {
            var item = Sitecore.Context.ContentDatabase.GetItem(ItemID);
            writer.AddAttribute("onfocus", string.Format("javascript:return hhPivot.activate(this,event,'{0}&fld={1}&ctl={2}')", item.Uri, FieldID, ID));
            writer.AddAttribute("onblur", string.Format("javascript:return hhPivot.deactivate(this,event,'{0}&fld={1}&ctl={2}')", item.Uri, FieldID, ID));
            if (!ReadOnly)
            {
                AddChangedEvent(writer);
            }
        }

        protected void ClearClientFieldChange()
        {
            SheerResponse.Eval($"hhPivot.clearFieldChange('{ID}')");
        }

        protected void NotifyClientOfChange()
        {
            // The client receives the ID with a leading '#', unlike the clear call above.
            SheerResponse.Eval($"hhPivot.changed('#{ID}')");
        }
    }
}
