/*
 * Renders a content tree as nested HTML, starting from the root item and depth set by Initialize,
 * which must run before RenderTree. Each level first renders its children into a string and then
 * wraps that string in the parent's node markup, so the HTML nests bottom-up. RenderChildNodes and
 * RenderItemList render one flat level with no inner markup, leaving each glyph to show only
 * whether the item has children. A bucket item is replaced by a placeholder node unless the user
 * setting shows bucket items. Element ids join _baseId with "_Node_" or "_Glyph_" and the item's
 * short ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Resources;
using Sitecore.SecurityModel;
using Sitecore.Shell;
using Sitecore.Text;
using Sitecore.Web.UI.HtmlControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    public class ContentTree
    {
        /// <summary>
        /// Root item for the public RenderTree; stays null until Initialize runs.
        /// </summary>
        private Item _treeRoot;
        /// <summary>
        /// Depth handed to the recursive RenderTree; a negative value never reaches 0 by
        /// decrementing, so the whole subtree is rendered.
        /// </summary>
        private int _defaultLevels;
        /// <summary>
        /// Prefix for node and glyph element ids.
        /// </summary>
        private string _baseId;

        public ContentTree()
        {
        }

        public void Initialize(Item rootItem, int defaultLevels, string baseId)
        {
            _treeRoot = rootItem;
            _defaultLevels = defaultLevels;
            _baseId = baseId;
        }

        /// <summary>
        /// The empty background div is written after the whole tree, as a sibling of the root node.
        /// </summary>
        public void RenderTree(System.Web.UI.HtmlTextWriter writer)
        {
            RenderTree(_treeRoot, writer, _defaultLevels);

            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "hhTreeBackground");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Recursion stops when levelsToRender hits 0, and that item is drawn with no inner markup.
        /// With a depth of 2, the root renders its children at 1 and each child renders its
        /// children at 0, so three levels of nodes appear and the deepest is collapsed.
        /// </summary>
        private void RenderTree(Item currentItem,
                                System.Web.UI.HtmlTextWriter writer,
                                int levelsToRender)
        {
            string innerTreeHtml = String.Empty;

            if (levelsToRender != 0)
            {
                innerTreeHtml =
                    RenderUtils.HtmlTextWriterWrapper(output =>
                        {

                            // Returning from the lambda skips the children, so the bucket
                            // placeholder alone becomes the inner markup and the bucket node is
                            // drawn expanded.
                            if (((CheckboxField)currentItem.Fields[Constants.IS_BUCKET_FIELD_ID]).Checked
                                && !UserSettingsManager.ShowBucketItems)
                            {
                                RenderBucketSearch(currentItem, output);
                                return;
                            }

                            foreach (var item in RenderUtils.FilterHiddenItems(currentItem.GetChildren()))
                            {
                                RenderTree(item, output, levelsToRender - 1);
                            }
                        });
            }

            // The node is written only after its children, because it wraps their captured markup.
            RenderTreeNode(currentItem, writer, innerTreeHtml);
        }
       
        /// <summary>
        /// Renders only the immediate children, each with empty inner markup, under the same bucket
        /// rule as the recursive RenderTree.
        /// </summary>
        internal string RenderChildNodes(Item currentItem)
        {
            return RenderUtils.HtmlTextWriterWrapper(writer =>
                {
                    if (((CheckboxField)currentItem.Fields[Constants.IS_BUCKET_FIELD_ID]).Checked
                        && !UserSettingsManager.ShowBucketItems)
                    {
                        RenderBucketSearch(currentItem, writer);
                        return;
                    }

                    foreach (var item in RenderUtils.FilterHiddenItems(currentItem.GetChildren()))
                    {
                        RenderTreeNode(item, writer, "");
                    }
                });
        }

        /// <summary>
        /// Items are looked up in the given language; an ID that does not resolve, such as a stale
        /// search hit, is left out.
        /// </summary>
        internal string RenderItemList(Database db, IEnumerable<ID> itemIDs, Language language)
        {
            return RenderUtils.HtmlTextWriterWrapper(writer =>
                {
                    // Nodes come out in the order of itemIDs.
                    foreach (var item in itemIDs.Select(i => db.GetItem(i, language)).Where(i => i != null))
                    {
                        RenderTreeNode(item, writer, "");
                    }
                });
        }

        /// <summary>
        /// Follows the layout of a normal node: splitter, zero-sized gutter, then anchor. The
        /// "bucket" prefix on the short ID keeps these ids apart from those of the bucket item's
        /// own node.
        /// </summary>
        private void RenderBucketSearch(Item currentItem, System.Web.UI.HtmlTextWriter writer)
        {
            var shortID = "bucket" + currentItem.ID.ToShortID();

            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "scContentTreeNode");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div); // Node div

            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhTreeNodeSplitter");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "treeNodeSplitter_" + shortID);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div); // Splitter div
            writer.RenderEndTag();

            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Width, "0px");
            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Height, "0px");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "Gutter" + shortID);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div); // Gutter div
            writer.RenderEndTag();

            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhPivotTreeBucket");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, _baseId + "_Node_" + shortID);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.A);
            writer.Write("Items in this bucket container are hidden.");
            writer.RenderEndTag();

            writer.RenderEndTag(); // Node div
        }

        private void RenderTreeNode(Item item, System.Web.UI.HtmlTextWriter output, string innerTreeHtml)
        {
            // The short ID makes every element id for this node; the anchor id is _baseId +
            // "_Node_" + this value.
            var shortID = item.ID.ToShortID().ToString();

            output.Write("<div class=\"scContentTreeNode\">");

            output.Write("<div class=\"hhTreeNodeSplitter\" id=\"treeNodeSplitter_" + shortID + "\"></div>");

            // The glyph is passed innerTreeHtml so it can show the expanded image when children
            // were rendered.
            RenderTreeNodeGlyph(output, shortID, innerTreeHtml, item);

            RenderGutter(output, item);

            string nodeID = _baseId + "_Node_" + shortID;
            string className = GetClassName(item, false);

            // The anchor holds both the icon and the display name, so either one can be clicked.
            output.Write("<a hidefocus=\"true\" id=\"" + nodeID + "\" href=\"#\" class=\"" + className + "\"");
            if (!string.IsNullOrEmpty(item.Help.Text))
            {
                output.Write("title=\"" + HttpUtility.HtmlAttributeEncode(item.Help.Text) + "\"");
            }

            output.Write(">");

            // style for item text
            string style = GetStyle(item);

            output.Write(RenderIcon(item));

            // Render item text
            output.Write("<span" + style + ">");
            // The display name is HTML-encoded; the style from GetStyle already carries its own
            // leading space.
            output.Write(HttpUtility.HtmlEncode(item.Appearance.DisplayName));
            output.Write("</span>");

            // close anchor
            output.Write("</a>");

            // The children's wrapper div is written only when there is inner markup, so collapsed
            // nodes have no empty container.
            if (innerTreeHtml.Length > 0)
            {
                output.Write("<div>");
                output.Write(innerTreeHtml);
                output.Write("</div>");
            }


            output.Write("</div>");
        }

        /// <summary>
        /// Builds a 16x16 icon tag. For media items, revision and language are added to the URL, so
        /// it differs per revision and language.
        /// </summary>
        private string RenderIcon(Item item)
        {
            Assert.ArgumentNotNull(item, "item");

            var urlString = new UrlBuilder(item.Appearance.Icon);
            if (item.Paths.IsMediaItem)
            {
           
                urlString["rev"] = item.Statistics.Revision;
                urlString["la"] = item.Language.ToString();
            }

            var builder = new ImageBuilder();
            builder.Src = urlString.ToString();
            builder.Width = 16;
            builder.Height = 16;
            builder.Class = "scContentTreeNodeIcon";
            if (!String.IsNullOrEmpty(item.Help.Text))
            {
                builder.Alt = item.Help.Text;
            }

            return builder.ToString();
        }

        /// <summary>
        /// An element with id "Gutter" + short ID is written in both branches: a styled gutter div
        /// when the user option shows the gutter, otherwise a zero-sized, absolutely positioned
        /// div.
        /// </summary>
        private void RenderGutter(System.Web.UI.HtmlTextWriter writer, Item currentItem)
        {
            Assert.ArgumentNotNull(writer, "output");
            Assert.ArgumentNotNull(currentItem, "item");

            if (UserOptions.ContentEditor.ShowGutter)
            {
                writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "Gutter" + (currentItem.ID).ToShortID());
                writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "scContentTreeNodeGutter");
                writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div); // Gutter div
                writer.RenderEndTag();
                return;
            }

            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Position, "absolute");
            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Width, "0px");
            writer.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Height, "0px");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "Gutter" + (currentItem.ID).ToShortID());
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div); // Gutter div
            writer.RenderEndTag();

        }

        /// <summary>
        /// With inner markup the glyph is the expanded image with the extra hhTreeNodeExpanded
        /// class. Otherwise the item is asked whether it has children, with security checked only
        /// if the content editor setting turns it on, choosing between the collapsed image and the
        /// no-expand image.
        /// </summary>
        private void RenderTreeNodeGlyph(System.Web.UI.HtmlTextWriter output, string id, string inner, Item item)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNullOrEmpty(id, "id");
            Assert.ArgumentNotNull(inner, "inner");
            Assert.ArgumentNotNull(item, "item");

            var image = new ImageBuilder();

            if (inner.Length > 0)
            {
                image.Src = "images/treemenu_expanded.png";
            }
            else
            {
                var securityCheck =
                    !Sitecore.Configuration.Settings.ContentEditor.CheckSecurityOnTreeNodes
                        ? SecurityCheck.Disable
                        : SecurityCheck.Enable;

                bool hasChildren = Sitecore.Data.Managers.ItemManager.HasChildren(item, securityCheck);

                image.Src = hasChildren ? "images/treemenu_collapsed.png" : "images/noexpand15x15.gif";
            }

            image.Class = "scContentTreeNodeGlyph" + (inner.Length > 0 ? " hhTreeNodeExpanded" : "");
            image.ID = _baseId + "_Glyph_" + id;

            output.Write(image.ToString());
        }

        /// <summary>
        /// Every call in this file passes false for active, so the result is the static class or
        /// the normal class.
        /// </summary>
        private string GetClassName(Item item, bool active)
        {
            if (active)
            {
                return "scContentTreeNodeActive";
            }

            // Items whose UIStaticItem field holds "1" get the static class.
            if (item[FieldIDs.UIStaticItem] == "1")
            {
                return "scContentTreeNodeStatic";
            }

            return "scContentTreeNodeNormal";
        }

        /// <summary>
        /// Returns an empty string or a ready attribute with a leading space; for a hidden, virtual
        /// or cloned item with no style, that gives ` style="color:#666666"`. Template field items
        /// get no style at all.
        /// </summary>
        private string GetStyle(Item item)
        {
            Assert.ArgumentNotNull(item, "item");

            if (item.TemplateID == TemplateIDs.TemplateField)
            {
                return string.Empty;
            }

            string style = item.Appearance.Style;

            if (string.IsNullOrEmpty(style))
            {
                if (item.Appearance.Hidden || item.RuntimeSettings.IsVirtual || item.IsItemClone)
                {
                    style = "color:#666666";
                }
            }

            if (!string.IsNullOrEmpty(style))
            {
                style = " style=\"" + HttpUtility.HtmlAttributeEncode(style) + "\"";
            }

            return style;
        }
    }
}
