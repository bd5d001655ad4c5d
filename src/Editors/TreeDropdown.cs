/*
 * Renders a popup tree of database items as nested HTML and handles expand/collapse clicks by
 * sending Sheer insert, remove and attribute commands. Each node's element ID is "T" plus the
 * item's short ID. The IDs of expanded nodes are kept in view state under
 * "TreeDropdown.ExpandedItems", and RenderTree resets that list before rebuilding it. The first
 * render opens the root and the selected item's ancestors. ExpandCollapseItem then toggles one
 * node at a time, either inserting its children after it or removing every rendered descendant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;
using System;
using Sitecore;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public class TreeDropdown
    {
        /// <summary>
        /// Adds a leading "[none]" node whose value is "none".
        /// </summary>
        private bool _allowNone;
        /// <summary>
        /// Client element ID used in the click messages and in the "[none]" node's element ID.
        /// </summary>
        private string _parentID;
        private ID _selectedID;
        private Database _db;
        /// <summary>
        /// Expand counts ancestors up to this item to work out the indentation of inserted
        /// children.
        /// </summary>
        private ID _rootID;

        public TreeDropdown(Database db, ID rootID, string parentID, ID selectedID, bool allowNone)
        {
            _db = db;
            _rootID = rootID;
            _allowNone = allowNone;
            _selectedID = selectedID;
            _parentID = parentID;
        }

        public void RenderTree(HtmlTextWriter writer, Item rootItem, StateBag viewState)
        {
            // Clearing the list first means the state holds only the nodes this render marks as
            // expanded.
            SetExpandedItems(viewState, new List<string>());

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scScrollbox");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "300px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "400px");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTreeview scPopupTree");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.AddAttribute("onkeydown", "javascript:scForm.handleKey(this, event, null, '37,38,39,40')");
            // The click and double-click messages carry _parentID, and the client appends the
            // current value of the element with that ID.
            writer.AddAttribute("onclick", Context.ClientPage.GetClientEvent("hhtree:select(id=" + _parentID + ",value=' + $sc('#" + _parentID + "').val() +')"));
            writer.AddAttribute("ondblclick", Context.ClientPage.GetClientEvent("hhtree:dblclick(id=" + _parentID + ",value=' + $sc('#" + _parentID + "').val() +')"));
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTreeHeader");
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);
            writer.RenderEndTag();
            

            // Rendered at depth 0 and never expandable, with an element ID such as "Picker_none".
            if (_allowNone)
                RenderTreeItem(writer, new TreeItem { ID = _parentID + "_none", 
                    Header = Sitecore.Globalization.Translate.Text("[none]"), Expandable = false, Expanded = false,
                    Depth = 0, Value = "none", Icon = "Applications/16x16/forbidden.png"});

            List<ID> ancestorIDs;
            Item selectedItem = _db.GetItem(_selectedID);

            if (selectedItem != null)
            {
                // Ancestors of the selected item are opened so it is visible; if the selected item
                // is missing, only the root opens.
                ancestorIDs = selectedItem.Axes.GetAncestors().Select(i => i.ID).ToList();
            }
            else
            {
                ancestorIDs = new List<ID>();
            }

            RenderItemAndChildren(viewState, writer, rootItem, 0, 1, ancestorIDs);

            writer.RenderEndTag();

            writer.RenderEndTag();

        }

        /// <summary>
        /// Builds one node, records it in view state if it is expanded, renders it, and recurses
        /// into its children only when it is expanded.
        /// </summary>
        private void RenderItemAndChildren(StateBag viewState, HtmlTextWriter writer, Item currentItem, int depth, int maxDepth, List<ID> ancestorIDs )
        {
            // The root (depth 0) is expanded when it has children; deeper nodes open only when
            // they are ancestors of the selected item. For a selection at root/a/b, the root and a
            // open and b is listed. The "T" prefix on the ID is stripped again by
            // ExpandCollapseItem.
            var treeItem = new TreeItem
            {
                Depth = depth,
                Expandable = currentItem.HasChildren,
                Expanded = (depth < 1 && currentItem.HasChildren) || ancestorIDs.Contains(currentItem.ID),
                Header = currentItem.DisplayName,
                Icon = currentItem.Appearance.Icon,
                ID = "T" + currentItem.ID.ToShortID(),
                Selected = currentItem.ID == _selectedID,
                Value = currentItem.ID.ToString()
            };

            // View state holds a string array, so the list is read, extended and written back.
            if (treeItem.Expanded)
            {
                var expandedItems = GetExpandedItems(viewState);
                expandedItems.Add(treeItem.ID);
                SetExpandedItems(viewState, expandedItems);
            }

            RenderTreeItem(writer, treeItem);

            // Children of a collapsed node are not rendered now; Expand inserts them later.
            if (!treeItem.Expanded)
                return;

            foreach (Item child in currentItem.Children)
            {
                RenderItemAndChildren(viewState, writer, child, depth + 1, maxDepth, ancestorIDs);
            }
        }


        /// <summary>
        /// Emits ul#ID.hhTreeItem &gt; li &gt; indented div, containing the glyph and a header div
        /// with ID "&lt;ID&gt;_header" that holds the icon and the text.
        /// </summary>
        private void RenderTreeItem(HtmlTextWriter writer, TreeItem treeItem)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhTreeItem");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, treeItem.ID);
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Li);
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "cell text");
                    // 18px per level, so depth 2 is indented 36px.
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, string.Format("{0}px", treeItem.Depth * 18));
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    {
                        RenderGlyph(writer, treeItem);
                        if (treeItem.Selected)
                        {
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "nodeSelected");
                        }
                        else
                        {
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "nodeNormal");
                        }

                        writer.AddAttribute(HtmlTextWriterAttribute.Id, treeItem.ID + "_header");
                        writer.AddAttribute("onblur", "javascript: return scForm.rollOver(this, event)");
                        writer.AddAttribute("onfocus", "javascript: return scForm.rollOver(this, event)");
                        // Key code 32 is the space bar, which triggers the header's click.
                        writer.AddAttribute("onkeydown", "javascript: if (event.keyCode == 32) this.click()");
                        writer.AddAttribute("onmouseover", "javascript: return scForm.rollOver(this, event)");
                        writer.AddAttribute("onmouseout", "javascript: return scForm.rollOver(this, event)");
                        writer.RenderBeginTag(HtmlTextWriterTag.Div);
                        {
                            RenderIcon(writer, treeItem);
                            RenderHeader(writer, treeItem); 
                        }
                        writer.RenderEndTag();
                    }
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }


        private void RenderHeader(HtmlTextWriter writer, TreeItem treeItem)
        {
            // The header is HTML-encoded; an empty or null header writes nothing.
            if (!string.IsNullOrEmpty(treeItem.Header))
                writer.WriteEncodedText(treeItem.Header);
        }

        private void RenderIcon(HtmlTextWriter writer, TreeItem treeItem)
        {
            // Uses the item's own icon; without one, expandable nodes get a folder icon and the
            // rest get the configured default icon.
            string iconSrc = (string.IsNullOrEmpty(treeItem.Icon) ? 
                                    (treeItem.Expandable ? "Applications/16x16/folder.png" : Settings.DefaultIcon) :
                                    treeItem.Icon);

            ImageBuilder imageBuilder = new ImageBuilder
            {
                Alt = treeItem.Header,
                Class = "icon",
                Height = 16,
                ID = treeItem.ID + "_icon",
                Src = iconSrc,
                Width = 16
            };

            writer.Write(imageBuilder.ToString());
        }

        private void RenderGlyph(HtmlTextWriter writer, TreeItem treeItem)
        {
            // Shows an expanded or collapsed arrow for nodes with children and a blank glyph
            // otherwise. The "_toggle" ID matches what Expand and Collapse update.
            string glyphSrc = treeItem.Expandable ? (treeItem.Expanded ? "images/treemenu_expanded.png" : "images/treemenu_collapsed.png") : "images/noexpand9x9.gif";

            ImageBuilder imageBuilder = new ImageBuilder { Class = "glyph", ID = treeItem.ID + "_toggle", Src = glyphSrc };

            writer.Write(imageBuilder.ToString());
        }

        private class TreeItem
        {
            public string ID { get; set; }
            public string Header { get; set; }
            public bool Expandable { get; set; }
            public bool Expanded { get; set; }
            public string Value { get; set; }
            public string Icon { get; set; }
            public bool Selected { get; set; }
            public int Depth { get; set; }
        }


        /// <summary>
        /// Toggles the node whose element ID is given, e.g. "T" plus a short ID. Removing the "T"
        /// leaves the short ID, which is parsed back into an item ID; the node's presence in the
        /// view-state list decides whether to expand or collapse it.
        /// </summary>
        public void ExpandCollapseItem(StateBag viewState, string itemPageID)
        {
            var itemID = new ID(itemPageID.Substring(1));
            Item item = _db.GetItem(itemID);
            var expandedItems = GetExpandedItems(viewState);

            if (expandedItems.Contains(itemPageID))
            {
                // Descendants are removed before the node itself leaves the expanded list.
                Collapse(expandedItems, item);
                expandedItems.Remove(itemPageID);
            }
            else
            {
                Expand(item);
                expandedItems.Add(itemPageID);
            }

            // GetExpandedItems returns a copy, so the changes must be written back.
            SetExpandedItems(viewState, expandedItems);

        }

        private void Expand(Item currentItem)
        {
            string glyphImageID = string.Format("T{0}_toggle", currentItem.ID.ToShortID());

            // The glyph switches only for items that have children.
            if (currentItem.HasChildren)
            {
                string glyphSrc = Images.GetThemedImageSource("images/treemenu_expanded.png");
                SheerResponse.SetAttribute(glyphImageID, "src", glyphSrc);
            }


            Item parentPage = currentItem;
            int depth = 0;

            // Counts levels up to _rootID, so a child of the root gets depth 1 and its children
            // get depth 2, matching the first render. If _rootID is not an ancestor, the walk goes
            // all the way to the top of the tree.
            while (parentPage != null && parentPage.ID != _rootID)
            {
                parentPage = parentPage.Parent;
                depth++;
            }

            // Children are inserted right after the node's own ul and rendered collapsed; their
            // own children are not loaded until they are expanded.
            SheerResponse.Insert(string.Format("T{0}", currentItem.ID.ToShortID()), "afterend",
                                 Utility.RenderUtils.HtmlTextWriterWrapper(writer =>
                                 {
                                     foreach (Item childPageItem in currentItem.Children)
                                     {

                                         var treeItem = new TreeItem
                                                            {
                                                                Depth = depth + 1,
                                                                Expandable = childPageItem.HasChildren,
                                                                Expanded = false,
                                                                Header = childPageItem.DisplayName,
                                                                Icon = childPageItem.Appearance.Icon,
                                                                ID = "T" + childPageItem.ID.ToShortID(),
                                                                Selected = childPageItem.ID == _selectedID,
                                                                Value = childPageItem.ID.ToString()
                                                            };

                                         RenderTreeItem(writer, treeItem);

                                     }

                                 }));
        }

        private void Collapse(List<string> expandedItems, Item currentItem)
        {
            string toggleImageID = string.Format("T{0}_toggle", currentItem.ID.ToShortID());
            if (currentItem.HasChildren)
            {
                string glyphSrc = Images.GetThemedImageSource("images/treemenu_collapsed.png");
                SheerResponse.SetAttribute(toggleImageID, "src", glyphSrc);
            }

            List<string> itemsToRemove = new List<string>();

            // Collects the IDs of every rendered descendant: all children of this node, plus the
            // children of any of them that are also expanded.
            GetExpandedItems(expandedItems, itemsToRemove, currentItem);

            itemsToRemove.ForEach(i =>
                                      {
                                          // Each removed element is also dropped from the expanded
                                          // list, so expanding it again re-inserts its children.
                                          SheerResponse.Remove(i);

                                          if (expandedItems.Contains(i))
                                              expandedItems.Remove(i);

                                      });


        }

        /// <summary>
        /// Recursive helper that adds the "T" element ID of each child, descending only into
        /// children recorded as expanded, because only those have rendered children.
        /// </summary>
        private void GetExpandedItems(List<string> expandedItems, List<string> expandedItemsUnderCurrentItem,
                                      Item currentItem)
        {
            foreach (Item childItem in currentItem.Children)
            {
                string itemId = string.Format("T{0}", childItem.ID.ToShortID());
                expandedItemsUnderCurrentItem.Add(itemId);
                if (expandedItems.Contains(itemId))
                    GetExpandedItems(expandedItems, expandedItemsUnderCurrentItem, childItem);
            }
        }


        private void SetExpandedItems(StateBag viewState, List<string> expandedItems)
        {
            // Stored as a string array.
            viewState["TreeDropdown.ExpandedItems"] = expandedItems.ToArray();
        }

        private List<string> GetExpandedItems(StateBag viewState)
        {
            // A missing or non-array entry yields an empty list; otherwise a new list copies the
            // stored array.
            var expandedItems = viewState["TreeDropdown.ExpandedItems"] as string[];
            if (expandedItems == null)
                return new List<string>();

            return new List<string>(expandedItems);
        }
    }
}
