/*
 * Renders a drop-down list for a link field whose options are grouped. Each item returned by the
 * field Source becomes an optgroup labelled with its display name, and that item's children become
 * the options. The option whose value, or whose item long ID path, equals the field Value is
 * selected. A non-empty Value that matches no option is still kept: it appears in an extra group,
 * with a note below the list. The undo event puts the stored value back on the client.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Web.UI.HtmlControls.Data;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.XmlControls;
using System;
using System.Net.Http;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Defines a GroupedDroplink.
    /// </summary>
    public class GroupedDroplink : LookupEx
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupedDroplink"/> class.
        /// </summary>
        public GroupedDroplink(StateBag viewState) : base(viewState)
        {
            

        }

        /// <summary>
        /// Returns an array of type IDs that this control is compatible with.
        /// </summary>
        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[] { new Sitecore.Data.ID("{8D2BEAFD-163B-40AE-A961-EEE64D035311}") };
        }

        public override string[] GetHandledEvents()
        {
            return new string[] { "hhgroupedDropLink:undo" };
        }

        /// <summary>
        /// Renders the control.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            // The source query runs inside a language switcher, so the items resolve in the field
            // item's language.
            Item item = Sitecore.Context.ContentDatabase.GetItem(this.ItemID, this.ItemLanguage);
            Item[] items;

            using (new Sitecore.Globalization.LanguageSwitcher(this.ItemLanguage))
            {
                items = LookupSources.GetItems(item, this.Source);
            }

            writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID);
            // The undo attribute carries the same event name that GetHandledEvents lists and
            // ProcessEvent handles.
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhgroupedDropLink:undo");
            AddTableEditorEvents(writer);

            if (this.ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Select);

            // write an empty item
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Option);
            writer.RenderEndTag();

            bool selectionWasFound = false;

            foreach (Item rootItem in items)
            {
                string optionText = GetItemDisplayName(rootItem);
                string optionValue = GetItemValue(rootItem);

                writer.AddAttribute("label", optionText);
                writer.RenderBeginTag("optgroup");

                foreach (Item groupItem in rootItem.Children)
                {
                    optionText = GetItemDisplayName(groupItem);
                    // The option value comes from GetItemValue, which GroupedDroplist overrides to
                    // store the item name instead.
                    optionValue = GetItemValue(groupItem);

                    // An option is also selected when the value equals the option item's long path.
                    bool isSelected = (optionValue == this.Value) || (groupItem.Paths.LongID == Value);

                    // More than one option can be marked selected if several match. Any match
                    // suppresses the extra group below.
                    if (isSelected)
                    {
                        selectionWasFound = true;
                        writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                    }

                    writer.AddAttribute(HtmlTextWriterAttribute.Value, optionValue);
                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                    writer.Write(HttpUtility.HtmlEncode(optionText));
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }

            // For example, if Value is the ID of an item outside the source groups, no option
            // matches. The raw value then appears as a selected option under its own label, and a
            // grey note follows the select.
            bool valueItemWasNotInTheList = !string.IsNullOrEmpty(this.Value) && !selectionWasFound;

            if (valueItemWasNotInTheList)
            {
                writer.AddAttribute("label", Translate.Text("Value not in the selection list."));
                writer.RenderBeginTag("optgroup");
                writer.AddAttribute(HtmlTextWriterAttribute.Value, Value);
                writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.Write(HttpUtility.HtmlEncode(Value));
                writer.RenderEndTag();
                writer.RenderEndTag();

            }

            writer.RenderEndTag();

            if (valueItemWasNotInTheList)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#999999");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px 0px 0px 0px");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.Write(Translate.Text("The field contains a value that is not in the selection list."));
                writer.RenderEndTag();
            }

        }


        public override void ProcessEvent(FrontEndEvent message)
        {

            // Undo resets the control's value attribute to Value and clears the pending change.
            // Other messages are not passed to the base class.
            if (message.EventHandler == "hhgroupedDropLink:undo")
            {
                SheerResponse.SetAttribute(ID, "value", this.Value);
                ClearClientFieldChange();
            }

        }
    }

}
