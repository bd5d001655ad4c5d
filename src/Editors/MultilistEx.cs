/*
 * Renders and drives a two-list picker for fields whose value is a ListString of item IDs.
 * RenderControl and UndoChanges both load the candidate items from Source through LookupSources in
 * the item's language. GetSelectedItems then splits them into the stored selection, kept in stored
 * order, and the remaining items, sorted by name key. The markup is a hidden value input plus two
 * select boxes with move and reorder buttons, and all element ids derive from ID: ID_Value,
 * ID_unselected, ID_selected, ID_all_help and ID_selected_help. These suffixes must stay in step
 * across RenderControl, the inline scripts and UndoChanges. ProcessEvent answers select-all and
 * unselect-all by evaluating the same client move scripts, and answers undo by rebuilding both
 * option lists from Value.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
    using Sitecore;
    using Sitecore.Data.Items;
    using Sitecore.Diagnostics;
    using Sitecore.Globalization;
    using Sitecore.Resources;
    using Sitecore.Text;
    using Sitecore.Web.UI.HtmlControls.Data;
    using Sitecore.Web.UI.Pages;
    using Sitecore.Web.UI.Sheer;
    using System;
    using System.Collections;
    using System.Web;
    using System.Web.UI;

    public class MultilistEx : EditorBase
    {
        public MultilistEx(StateBag viewState)
            : base(viewState)
        {
            // Class is written onto the outer table in RenderControl, so changing it here changes
            // the styling hook of the whole control.
            Class = "scContentControlMultilist";
        }

        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            // Field type IDs this editor claims; any type added here gets the same
            // selected/unselected split and rendering.
            return new Sitecore.Data.ID[]
            {
                new Sitecore.Data.ID("{75895043-557E-4E3B-A52F-033791E7B347}"), // multilist
                new Sitecore.Data.ID("{71A08B10-43D2-40DC-AB1A-B9E916FA780A}")  // bucket list
            };
        }

        public override string[] GetHandledEvents()
        {
            // These names are routed to ProcessEvent, and a name added here without a matching
            // branch there is silently ignored; the undo name must equal the one written to
            // UNDO_EVENT_ATTRIBUTE in RenderControl.
            return new string[] { "contentmultilist:selectall", "contentmultilist:unselectall", "bucketsearchlist:selectall", "bucketsearchlist:unselectall", "multilistex:undo" };
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            // The LanguageSwitcher scopes the context language to ItemLanguage while the source is
            // resolved, so the display names in both lists come from the edited language.
            Item item = Context.ContentDatabase.GetItem(ItemID, ItemLanguage);
            Item[] items = null;
            using (new LanguageSwitcher(ItemLanguage))
            {
                items = LookupSources.GetItems(item, Source);
            }

            ArrayList selectedItems;
            IDictionary unselectedItems;
            // selectedItems may hold Item objects or plain ID strings, while unselectedItems holds
            // only source items keyed for sorting.
            GetSelectedItems(items, out selectedItems, out unselectedItems);

            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_Value");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            // The hidden input carries the whole current value with quotes escaped, since the
            // value sits inside an attribute.
            writer.AddAttribute(HtmlTextWriterAttribute.Value, StringUtil.EscapeQuote(Value));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            // The table carries the undo event name handled in ProcessEvent, and data-item names
            // the hidden input that holds the value.
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "multilistex:undo");
            writer.AddAttribute("data-item", ID + "_Value");
            // Three rows of four cells each: a list or help cell, a 20-pixel spacer or button
            // column, the other list or help cell, and another spacer or button column.
            writer.RenderBeginTag(HtmlTextWriterTag.Table); // main container -- render begin
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            #region unselected items header

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistCaption");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "50%");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(Translate.Text("All"));
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "20");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(Images.GetSpacer(20, 1));
            writer.RenderEndTag();

            #endregion

            #region selected items header

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistCaption");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "50%");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(Translate.Text("Selected"));
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "20");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(Images.GetSpacer(20, 1));
            writer.RenderEndTag();

            #endregion

            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            #region unselected items list

            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_unselected");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistBox");
            writer.AddAttribute(HtmlTextWriterAttribute.Multiple, "multiple");
            writer.AddAttribute(HtmlTextWriterAttribute.Size, "10");

            // In read-only mode the select is disabled and no handlers are attached, so neither
            // list can move options.
            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            else
            {
                // Double-click moves the highlighted options to the selected list and then reports
                // the change for the enclosing table, reached by walking up from the select;
                // onchange copies the highlighted option's text into the help div under this list.
                writer.AddAttribute("ondblclick", "javascript:scContent.multilistMoveRight('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
                writer.AddAttribute("onchange", "javascript:document.getElementById('" + ID + "_all_help').innerHTML=this.selectedIndex>=0?this.options[this.selectedIndex].innerHTML:''");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Select); // start

            // BuildUnselectedItemContent is shared with UndoChanges, so the options match between
            // the first render and an undo.
            BuildUnselectedItemContent(writer, unselectedItems);

            writer.RenderEndTag();
            writer.RenderEndTag();

            #endregion

            #region right/left buttons

            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // RenderButton leaves out the click script when ReadOnly, so these arrows only move
            // options in an editable control.
            RenderButton(writer, "Office/16x16/navigate_right.png", "javascript:scContent.multilistMoveRight('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
            writer.WriteBeginTag("br");
            // The line break is written as a raw self-closing tag between the two buttons.
            writer.Write(" />");
            RenderButton(writer, "Office/16x16/navigate_left.png", "javascript:scContent.multilistMoveLeft('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
            writer.RenderEndTag();

            #endregion

            #region selected items list

            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_selected");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistBox");
            writer.AddAttribute(HtmlTextWriterAttribute.Multiple, "multiple");
            writer.AddAttribute(HtmlTextWriterAttribute.Size, "10");

            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            else
            {
                // Mirror of the left list: double-click moves options back to the unselected list.
                writer.AddAttribute("ondblclick", "javascript:scContent.multilistMoveLeft('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
                writer.AddAttribute("onchange", "javascript:document.getElementById('" + ID + "_selected_help').innerHTML=this.selectedIndex>=0?this.options[this.selectedIndex].innerHTML:''");
            }

            writer.RenderBeginTag(HtmlTextWriterTag.Select); // start

            // Options follow the order of the stored value, which is the order the field keeps.
            BuildSelectedItemContent(writer, selectedItems);

            writer.RenderEndTag();
            writer.RenderEndTag();

            #endregion

            #region selected items up/down

            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // Up and down reorder only the selected list, which is the part whose order is saved.
            RenderButton(writer, "Office/16x16/navigate_up.png", "javascript:scContent.multilistMoveUp('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
            writer.WriteBeginTag("br");
            writer.Write(" />");
            RenderButton(writer, "Office/16x16/navigate_down.png", "javascript:scContent.multilistMoveDown('" + ID + "');hhPivot.changed($sc(this).parents('table')[0],event)");
            writer.RenderEndTag();

            #endregion

            writer.RenderEndTag();
            // The third row holds the help divs that the onchange handlers fill; the empty cells
            // keep the four-column layout.
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistHelp");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_all_help");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistHelp");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_selected_help");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag(); // main container -- render end
        }

        /// <summary>
        /// Writes one option per Item in the sorted dictionary, skipping any value that is not an
        /// Item; a SortedList enumerates in key order, so options appear by sort key and then by
        /// ID.
        /// </summary>
        private void BuildUnselectedItemContent(HtmlTextWriter writer, IDictionary unselectedItems)
        {
            foreach (DictionaryEntry pair in unselectedItems)
            {
                var unselectedItem = pair.Value as Item;
                if (unselectedItem != null)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Value, this.GetItemValue(unselectedItem));
                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                    writer.Write(HttpUtility.HtmlEncode(unselectedItem.DisplayName));
                    writer.RenderEndTag();
                }
            }
        }

        /// <summary>
        /// Walks the selection in stored order. An entry that is still a string is an ID with no
        /// matching source item, and it is looked up in the content database. If found, the option
        /// shows the item's display name plus "[Not in the selection List]"; if not, it shows the
        /// raw ID plus "[Item not found]". Either way the option value is the raw reference, so the
        /// ID stays in the field. Example: for Value "{A}|{B}" with only B in the source, option
        /// one reads "A's name [Not in the selection List]" and option two shows B's display name.
        /// </summary>
        private void BuildSelectedItemContent(HtmlTextWriter writer, ArrayList selectedItems)
        {
            for (int i = 0; i < selectedItems.Count; i++)
            {
                var selectedItem = selectedItems[i] as Item;
                if (selectedItem != null)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Value, GetItemValue(selectedItem));
                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                    writer.Write(HttpUtility.HtmlEncode(selectedItem.DisplayName));
                    writer.RenderEndTag();
                }
                else
                {
                    var selectedItemReference = selectedItems[i] as string;

                    if (selectedItemReference != null)
                    {
                        Item item = Context.ContentDatabase.GetItem(selectedItemReference);
                        string text = item != null ? item.DisplayName + " " + Translate.Text("[Not in the selection List]") : selectedItemReference + " " + Translate.Text("[Item not found]");
                        writer.AddAttribute(HtmlTextWriterAttribute.Value, selectedItemReference);
                        writer.RenderBeginTag(HtmlTextWriterTag.Option);
                        writer.Write(HttpUtility.HtmlEncode(text));
                        writer.RenderEndTag();
                    }
                }
            }
        }

        /// <summary>
        /// Writes a 16x16 icon image; when ReadOnly the click script is not attached, so the icon
        /// does nothing.
        /// </summary>
        private void RenderButton(HtmlTextWriter writer, string iconString, string clickEventString)
        {
            Assert.ArgumentNotNull(writer, "output");
            Assert.ArgumentNotNull(iconString, "icon");
            Assert.ArgumentNotNull(clickEventString, "click");

            var imageBuilder = new ImageBuilder
            {
                Src = iconString,
                Class = "scNavButton",
                Width = 16,
                Height = 16,
                Margin = "2px"
            };

            if (!ReadOnly)
            {
                imageBuilder.OnClick = clickEventString;
            }

            writer.Write(imageBuilder.ToString());
        }

        #region EditorBase overrides

        /// <summary>
        /// Option value for an item. GetSelectedItems matches the stored value against
        /// item.ID.ToString(), so an override that returns anything else stops stored entries from
        /// matching their source items.
        /// </summary>
        protected virtual string GetItemValue(Item item)
        {
            return item.ID.ToString();
        }

        /// <summary>
        /// Example: Value "{B}|{X}" with source items A, B and C. selected starts as ["{B}",
        /// "{X}"], B's index 0 is replaced by Item B, and A and C go to unselected under
        /// GetSortKey(name) plus ID. "{X}" stays a string for the fallback in
        /// BuildSelectedItemContent. IndexOf returns the first match, so if an ID appears twice in
        /// Value only the first copy becomes an Item.
        /// </summary>
        protected virtual void GetSelectedItems(Item[] sourceItems, out ArrayList selected, out IDictionary unselected)
        {
            // The lookup result must not be null; an empty array leaves every stored entry as a
            // string.
            Assert.ArgumentNotNull(sourceItems, "sourceItems");

            var list = new ListString(this.Value);
            // The ordinal comparer sorts keys by character code, so the order does not depend on
            // the current culture.
            unselected = new SortedList(StringComparer.Ordinal);
            selected = new ArrayList(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                // Seeding the list with the raw strings keeps one slot per stored entry, so
                // matched items can replace them in place and keep the stored order.
                selected.Add(list[i]);
            }

            foreach (Item item in sourceItems)
            {
                var id = item.ID.ToString();
                int index = list.IndexOf(id);
                if (index >= 0)
                {
                    selected[index] = item;
                }
                else
                {
                    // SortedList.Add throws on a duplicate key, so the item's ID keeps the key of
                    // two source items with the same name unique.
                    unselected.Add(MainUtil.GetSortKey(item.Name) + item.ID, item);
                }
            }
        }

        #endregion

        /// <summary>
        /// The select-all and unselect-all pairs cover both the multilist and the bucket list
        /// command names; any other event name does nothing.
        /// </summary>
        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "contentmultilist:selectall" || message.EventHandler == "bucketsearchlist:selectall")
            {
                // The second argument true moves every option rather than only the highlighted
                // ones, and the change is then reported with a '#ID' selector and no browser
                // event.
                SheerResponse.Eval("scContent.multilistMoveRight('" + ID + "'" + ", true)");
                SheerResponse.Eval("hhPivot.changed('#" + ID + "',null)");
            }
            else if (message.EventHandler == "contentmultilist:unselectall" || message.EventHandler == "bucketsearchlist:unselectall")
            {
                SheerResponse.Eval("scContent.multilistMoveLeft('" + ID + "'" + ", true)");
                SheerResponse.Eval("hhPivot.changed('#" + ID + "',null)");
            }
            else if (message.EventHandler == "multilistex:undo")
            {
                this.UndoChanges();
            }
        }

        /// <summary>
        /// Rebuilds both lists from Value as held on the server, using the same lookup as
        /// RenderControl. It replaces the option markup inside the existing selects and resets the
        /// hidden input, rather than rendering the table again.
        /// </summary>
        private void UndoChanges()
        {
            ArrayList selectedItems;
            IDictionary unselectedItems;
            Item item = Context.ContentDatabase.GetItem(this.ItemID, this.ItemLanguage);
            Item[] items = null;
            using (new LanguageSwitcher(this.ItemLanguage))
            {
                items = LookupSources.GetItems(item, this.Source);
            }

            this.GetSelectedItems(items, out selectedItems, out unselectedItems);

            // Each wrapper call captures one set of option markup as a string for SetInnerHtml.
            var selectedItemsHtml = RenderUtils.HtmlTextWriterWrapper(writer => BuildSelectedItemContent(writer, selectedItems));
            var unselectedItemsHtml = RenderUtils.HtmlTextWriterWrapper(writer => BuildUnselectedItemContent(writer, unselectedItems));

            SheerResponse.SetAttribute(this.ID + "_Value", "value", this.Value);
            SheerResponse.SetInnerHtml(this.ID + "_selected", selectedItemsHtml);
            SheerResponse.SetInnerHtml(this.ID + "_unselected", unselectedItemsHtml);

            this.ClearClientFieldChange();
        }
    }
}
