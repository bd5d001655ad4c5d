using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.HtmlControls.Data;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Example of creating Pivot Form field editor.
    /// </summary>
    public class LookupEx : EditorBase
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public LookupEx(StateBag viewState) : base(viewState)
        {
            // Renders a select whose options come from the field source; values are item IDs
            // unless GetItemValue is overridden.
            Class = "scContentControl scCombobox";
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{066F3E0C-E467-4A40-922E-CE6433CA22FE}") };
        }

        /// <summary>
        /// Returns a list of events that this control subscribes to
        /// </summary>
        /// <returns>String list of events</returns>
        public override string[] GetHandledEvents()
        {
            return new[] { "hhlookupex:undo" };
        }

        /// <summary>
        /// Renders the control to the specified HmtlTextWriter.
        /// </summary>
        /// <param name="writer">The output stream.</param>

        public override void RenderControl(HtmlTextWriter writer)
        {
            var item = Sitecore.Context.ContentDatabase.GetItem(ItemID, ItemLanguage);
            Item[] items;

            // Looked up in the edited item's language, so display names and field values match
            // that language.
            using (new LanguageSwitcher(ItemLanguage))
            {
                items = LookupSources.GetItems(item, Source);
            }

            writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhlookupex:undo");
            AddTableEditorEvents(writer);

            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Select);
            // An empty first option lets the field be cleared.
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Option);
            writer.RenderEndTag();
            bool itemIsInLookupEx = false;

            foreach (Item dataSourceItem in items)
            {
                string itemDisplayName = GetItemDisplayName(dataSourceItem);
                string itemValue = GetItemValue(dataSourceItem);

                // A stored value matches either the option value or the item's long ID path.
                var isSelected = itemValue == Value || dataSourceItem.Paths.LongID == Value;

                if (isSelected)
                {
                    itemIsInLookupEx = true;
                    writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                }

                writer.AddAttribute(HtmlTextWriterAttribute.Value, itemValue);
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.Write(HttpUtility.HtmlEncode(itemDisplayName));
                writer.RenderEndTag();
            }

            // A stored value not found among the options is still shown, selected in its own
            // group, so saving does not lose it.
            bool renderValue = !string.IsNullOrEmpty(Value) && !itemIsInLookupEx;

            if (renderValue)
            {
                writer.AddAttribute("label", Sitecore.Globalization.Translate.Text("Value not in the selection list."));
                writer.RenderBeginTag("optgroup");
                writer.AddAttribute(HtmlTextWriterAttribute.Value, Value);
                writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.Write(HttpUtility.HtmlEncode(Value));
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            writer.RenderEndTag();

            if (renderValue)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#999999");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px 0px 0px 0px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.Write(Sitecore.Globalization.Translate.Text("The field contains a value that is not in the selection list."));
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Gets the value of the dropdown item
        /// </summary>
        /// <param name="dataSourceItem">The Sitecore.Data.Items.Item instance</param>
        /// <returns>ID of the Sitecore.Data.Items.Item instance</returns>
        protected virtual string GetItemValue(Item dataSourceItem)
        {
            return dataSourceItem.ID.ToString();
        }

        /// <summary>
        /// Gets the text displayed for an item.
        /// </summary>
        /// <param name="dataSourceItem">The item.</param>
        /// <returns>Name of the Sitecore.Data.Items.Item instance</returns>
        protected string GetItemDisplayName(Item dataSourceItem)
        {
            Assert.ArgumentNotNull(dataSourceItem, "item");
            string fieldName = FieldName ?? string.Empty;

            // "@name" and a plain name both read that field of the source item; with no field
            // name, the display name is used.
            if (fieldName.StartsWith("@", StringComparison.InvariantCulture))
            {
                return dataSourceItem[fieldName.Substring(1)];
            }

            if (fieldName.Length > 0)
            {
                return dataSourceItem[FieldName];
            }
            
            return dataSourceItem.DisplayName;
        }
        
        /// <summary>
        /// Handle a client page event
        /// </summary>
        /// <param name="message">The client page event message</param>
        public override void ProcessEvent(FrontEndEvent message)
        {
            //The undo event handler is handled here so our client script has a chance to keep track of field value changes.
            if (message.EventHandler == "hhlookupex:undo")
            {
                // The stored value is pushed back to the select and the client change flag is
                // cleared.
                SheerResponse.SetAttribute(ID, "value", Value);
                ClearClientFieldChange();
            }
        }
        #endregion
    }
}
