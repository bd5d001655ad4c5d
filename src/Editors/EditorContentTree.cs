/*
 * Renders a browsable tree of content items as nested divs; their click, double-click and key
 * handlers call hhPivot.Treeview in the browser. The tree starts at the DataSource item in the
 * named database, or in the context content database, and goes down a given number of levels. Each
 * item is shown unless an exclude list hides it, and the include lists take precedence. ExpandNode
 * later fills in one more level under a node, and because it rewrites DataSource, any render after
 * it starts from that node.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using System;
    using System.Web.Caching;
    using System.Web.UI;

    using Sitecore.Collections;
    using Sitecore.Configuration;
    using Sitecore.Data;
    using Sitecore.Data.Items;
    using Sitecore.Diagnostics;
    using Sitecore.Globalization;
    using Sitecore.IO;
    using Sitecore.Resources;
    using Sitecore.Text;
    using Sitecore.Web.UI.HtmlControls;
    using Sitecore.Web.UI.Sheer;
    using Sitecore;
    using System.Web;
    /// <summary>
    /// The include and exclude properties are comma-separated lists; an empty list has no effect.
    /// </summary>
    public class EditorContentTree
    {
        public string TreeID { get; set; }
        public string DataSource { get; set; }
        public string ExcludeTemplatesForSelection { get; internal set; }
        public string IncludeTemplatesForSelection { get; internal set; }
        public string IncludeTemplatesForDisplay { get; internal set; }
        public string ExcludeTemplatesForDisplay { get; internal set; }
        public string ExcludeItemsForDisplay { get; internal set; }
        public string DatabaseName { get; internal set; }
        public string IncludeItemsForDisplay { get; internal set; }
        public bool AllowMultipleSelection { get; internal set; }

        /// <summary>
        /// Renders the tree.
        /// </summary>
        /// <param name="writer">Writer.</param>
        internal void RenderTree(HtmlTextWriter writer, int depth)
        {
            // Writes the outer div, a hidden input with the id TreeID_Selected, then the data
            // source item and its children to the given depth. The node div that RenderTreeItem
            // leaves open is closed only after its children, so each child nests inside its
            // parent's div. If the lists hide the data source item, the tree stays empty.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.TreeID);

            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return hhPivot.Treeview.onTreeClick(this,event)");
            writer.AddAttribute("onkeydown", "javascript:return hhPivot.Treeview.onKeyDown(this,event)");
            writer.AddAttribute("ondblclick", "javascript:return hhPivot.Treeview.onTreeDblClick(this,event)");

            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            //Selected HTML element
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.TreeID + "_Selected");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();


            //DataSource element
            Item datasourceItem = getItemFromDatasource();

            if (IsItemRenderable(datasourceItem))
            {
                RenderTreeItem(datasourceItem, writer, datasourceItem.HasChildren);
                RenderTreeNodes(null, writer, depth);
                writer.RenderEndTag();                
            }
          
            writer.RenderEndTag();


        }

        /// <summary>
        /// Iterate through sub items that are of interest for selection
        /// </summary>
        /// <param name="currentItem"></param>
        /// <param name="writer"></param>
        /// <param name="depth"></param>
        public void RenderTreeNodes(Item currentItem, HtmlTextWriter writer, int depth)
        {

            // A null item means the walk starts again from the data source item.
            if (currentItem == null)
                currentItem = getItemFromDatasource();


            // Depth counts the levels still to draw. Depth 0 draws nothing, and each child is
            // drawn with depth - 1. With depth 2, children of the start item show the expanded
            // glyph when they have children, and those children are drawn too. The grandchildren
            // get the collapsed glyph and no further levels.
            if (depth > 0 && currentItem.HasChildren)
            {

                foreach (Item child in currentItem.Children)
                {
                    if (IsItemRenderable(child))
                    {
                        RenderTreeItem(child, writer, (depth > 1 && child.HasChildren));
                        this.RenderTreeNodes(child, writer, depth - 1);
                        // Closes the child's node div after its descendants.
                        writer.RenderEndTag();
                    }

                }



            }
  
        }

        /// <summary>
        /// Include lists are checked first, so an item that is both included and excluded is shown.
        /// An item in no list is shown as well, so the include lists never hide anything. Templates
        /// allowed for selection always count as included.
        /// </summary>
        private bool IsItemRenderable(Item currentItem)
        {

            if (IsItemInList(currentItem, this.IncludeItemsForDisplay))
                return true;
            if (IsItemTemplateInList(currentItem, this.IncludeTemplatesForDisplay))
                return true;
            if (IsItemTemplateInList(currentItem, this.IncludeTemplatesForSelection))
                return true;

            if (IsItemInList(currentItem, this.ExcludeItemsForDisplay))
                return false;
            if (IsItemTemplateInList(currentItem, this.ExcludeTemplatesForDisplay))
                return false;



            return true;

        }

        /// <summary>
        /// Only the item's template name is compared, with the list entries trimmed, in lower case.
        /// </summary>
        internal static bool IsItemTemplateInList(Item currentItem, string templateNameList)
        {
            // A null or empty list matches nothing. For example, the list " Folder , Page" matches
            // an item whose template is folder or page.
            if (string.IsNullOrEmpty(templateNameList))
                return false;

            foreach (string templateNameOrId in templateNameList.ToLower().Split(','))
            {
                if (currentItem.TemplateName.ToLower() == templateNameOrId.Trim())
                    return true;
            }
            return false;
        }

        internal static bool IsItemInList(Item currentItem, string itemNameOrIdList)
        {
            // For example, with the list "home, /sitecore/content/news", an item named Home
            // matches, and so does the item at that full path. A GUID entry matches only the item
            // with that ID.
            if (string.IsNullOrEmpty(itemNameOrIdList))
                return false;

            foreach (string itemNameOrId in itemNameOrIdList.ToLower().Split(','))
            {
                // IDs are compared as IDs. Any other entry, trimmed, must match the item name or
                // full path in lower case.
                if (ID.IsID(itemNameOrId.Trim()))
                {
                    ID itemId = new ID(itemNameOrId.Trim());
                    if (currentItem.ID == itemId)
                        return true;
                }
                else
                {
                    if (currentItem.Name.ToLower() == itemNameOrId.Trim() || currentItem.Paths.FullPath.ToLower() == itemNameOrId.Trim())
                        return true;

                }
            }
            return false;
        }

        /// <summary>
        /// Renders the node.
        /// </summary>
        /// <param name="currentItem">Item.</param>
        /// <param name="writer">Writer.</param>
        /// <param name="expanded">If set to <c>true</c> expanded.</param>
        private void RenderTreeItem(Item currentItem, HtmlTextWriter writer, bool expanded)
        {
            // A leaf gets the no-expand glyph whatever expanded says; otherwise expanded picks the
            // open or the closed arrow.
            string imagePath = "images/" + (currentItem.HasChildren ? (expanded ? "treemenu_expanded.png" : "treemenu_collapsed.png") : "noexpand9x9.gif");

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentTreeNode");
            // Node ids are TreeID, an underscore and the item's short ID. The empty div ending in
            // _ch is where ExpandNode later puts the children.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, TreeID + "_" + currentItem.ID.ToShortID());

            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            var img = new ImageBuilder();
            img.Alt = currentItem.Name;
            img.Class = "scContentTreeNodeGlyph";
            img.Src = imagePath;
            img.Border = "0";
            writer.Write(img.ToString());

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentTreeNodeNormal");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
            writer.RenderBeginTag(HtmlTextWriterTag.A);

            img = new ImageBuilder();
            img.Class = "scContentTreeNodeIcon";
            img.Alt = currentItem.Name;
            img.Width = 16;
            img.Height = 16;
            img.Border = "0";
            // When the item has no icon of its own, items with children fall back to a folder icon
            // and leaves fall back to the configured default icon.
            img.Src = string.IsNullOrEmpty(currentItem.Appearance.Icon) ? (currentItem.HasChildren ? "Applications/16x16/folder.png" : Settings.DefaultIcon) : currentItem.Appearance.Icon;

            writer.Write(img.ToString());

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentTreeNodeTitle");
            writer.AddAttribute("hidefocus", "true");
            writer.AddAttribute(HtmlTextWriterAttribute.Tabindex, "0");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);

            writer.Write(HttpUtility.HtmlEncode(currentItem.DisplayName));

            writer.RenderEndTag();
            // The link and its title span are closed here, but the node div stays open for the
            // caller to close after any children.
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.TreeID + "_" + currentItem.ID.ToShortID() + "_ch");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Initializes the tree from the specified database and source.
        /// </summary>
        /// <returns>The item from datasource.</returns>
        private Item getItemFromDatasource()
        {

            Database database;
            Item dataSourceItem;
            // An empty DatabaseName means the context content database. A DataSource that finds no
            // item falls back to the database root item.
            database = string.IsNullOrEmpty(DatabaseName) ? Context.ContentDatabase : Database.GetDatabase(DatabaseName);
            dataSourceItem = database.GetItem(DataSource);
            if (dataSourceItem == null)
            {
                return database.GetRootItem();
            }
            else
            {
                return dataSourceItem;
            }

        }

        internal void ExpandNode(string selectedItemIDString)
        {
            // Sets DataSource to the clicked node, then renders only its direct children; at depth
            // 1 each child shows the collapsed glyph. The element ids are built from
            // selectedItemIDString as given, so it must be in the short ID form that
            // RenderTreeItem used.
            this.DataSource = new ID(selectedItemIDString).ToString();
            string subItems = Utility.RenderUtils.HtmlTextWriterWrapper(writer =>
            {
                RenderTreeNodes(null, writer, 1);
            });

            // The client marks the node as expanded, and then its _ch div receives the children's
            // markup.
            SheerResponse.Eval("hhPivot.Treeview.expandTreeNode('" + this.TreeID + "_" + selectedItemIDString + "')");
            SheerResponse.SetInnerHtml(this.TreeID + "_" + selectedItemIDString + "_ch", subItems);
        }
    }
}
