/*
 * Tree-list field editor that renders two panes: a content tree of candidate items and a
 * multi-select list of the items currently chosen, with add, remove, up and down buttons. Value is
 * a pipe-separated list of item IDs. SetTreeProperties derives the tree's root, database and
 * template and item filters from Source, and it runs before both rendering and event handling, so
 * each instance configures its tree from the current Source. Expand opens a tree node, add checks
 * the candidate items on the server and inserts them by client script, and undo rebuilds the
 * selected list from Value.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls.Data;
using Sitecore.Web.UI.Sheer;
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using StringUtil = Sitecore.StringUtil;
using UIUtil = Sitecore.UIUtil;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public class TreeList : EditorBase
    {
        /// <summary>
        /// Created in the constructor and reconfigured by SetTreeProperties on each render or
        /// event.
        /// </summary>
        private EditorContentTree _contentTree;

        public TreeList(StateBag viewState) : base(viewState)
        {
            Class = "scContentControl scContentControlTreelist";
            _contentTree = new EditorContentTree();
        }

        public override ID[] GetTypesForControl()
        {
            return new[] {new ID("{B63DF884-D710-4850-84B0-9B983ADD8BEB}")};
        }

        public override string[] GetHandledEvents()
        {
            return new[] {"hhTreeList:remove", "hhTreeList:expand", "hhTreeList:add", "hhTreeList:undo"};
        }
        
        public override void RenderControl(HtmlTextWriter writer)
        {
            // The tree must be configured before it renders, since its id, root and filters come
            // from Source.
            SetTreeProperties();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scEditorFieldMarkerInputCell");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Outer container: carries the control ID and the undo event, and its data-item
            // attribute points at the selected list's element id.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhTreeList:undo");
            writer.AddAttribute("data-item", ID + "_selected");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTreeListHalfPart");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistCaption");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("All");
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scScrollbox scContentControlTree");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            _contentTree.RenderTree(writer, 1);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlNavigation");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Each nav button gets a click handler only when the editor is editable; read-only
            // buttons render without one.
            var image = new ImageBuilder();
            image.Src = "Office/16x16/navigate_right.png";
            image.Class = "scNavButton";
            image.ID = ID + "_right";
            if (!ReadOnly)
                image.OnClick = "javascript:return hhPivot.Treeview.addClick(this, event)";
            writer.Write(image.ToString());

            image = new ImageBuilder();
            image.Src = "Office/16x16/navigate_left.png";
            image.Class = "scNavButton";
            image.ID = ID + "_left";
            if (!ReadOnly)
                image.OnClick = "javascript:return hhPivot.Treeview.removeClick(this, event)";
            writer.Write(image.ToString());

            writer.RenderEndTag();
            writer.RenderEndTag();
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scTreeListHalfPart");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scFlexColumnContainerWithoutFlexie");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistCaption");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("Selected");
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlSelectedList");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // This id matches the data-item attribute above and the target that UndoChanges
            // rewrites.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_selected");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlMultilistBox scFlexContentWithoutFlexie");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            writer.AddAttribute(HtmlTextWriterAttribute.Multiple, "multiple");
            writer.AddAttribute(HtmlTextWriterAttribute.Size, "10");
            if (!ReadOnly)
            {
                // Double-click removes an option. On change, the selected option's text is copied
                // into the ID + "_help" div, or the div is emptied when nothing is selected.
                writer.AddAttribute("ondblclick", "javascript:return hhPivot.Treeview.removeClick(this, event)");
                writer.AddAttribute("onchange", "javascript:document.getElementById('" + ID +
                                                "_help').innerHTML=this.selectedIndex>=0?this.options[this.selectedIndex].innerHTML:''");
            }
            else
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Select);

            // Options are built from the stored Value, so the list shows the saved selection.
            WriteCurrentOptions(writer, Value);

            writer.RenderEndTag();
            writer.RenderEndTag();
            
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_help");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlTreeListHelp");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderEndTag();
            writer.RenderEndTag();
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentControlNavigation");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            image = new ImageBuilder();
            image.Src = "Office/16x16/navigate_up.png";
            image.Class = "scNavButton";
            image.ID = ID + "_up";
            if (!ReadOnly)
                image.OnClick = "javascript:return hhPivot.Treeview.upClick(this, event)";
            writer.Write(image.ToString());

            image = new ImageBuilder();
            image.Src = "Office/16x16/navigate_down.png";
            image.Class = "scNavButton";
            image.ID = ID + "_down";
            if (!ReadOnly)
                image.OnClick = "javascript:return hhPivot.Treeview.downClick(this, event)";
            writer.Write(image.ToString());

            writer.RenderEndTag();

            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Splits on '|' and skips empty entries, so "{A}||{B}|" yields two options. IDs that do
        /// not resolve stay in the list, showing the raw ID and a translated "[Item not found]".
        /// Found items use the item's own ID string and its HTML-encoded display name.
        /// </summary>
        private void WriteCurrentOptions(HtmlTextWriter writer, string valueList)
        {
            Database database = GetContentDatabase();
            foreach (var itemId in valueList.Split('|').Where(v => !string.IsNullOrEmpty(v)))
            {
                var item = database.GetItem(itemId);

                if (item == null)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Value, itemId);
                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                    writer.Write(HttpUtility.HtmlEncode(itemId + " " + Translate.Text("[Item not found]")));
                    writer.RenderEndTag();
                    continue;
                }

                writer.AddAttribute(HtmlTextWriterAttribute.Value, item.ID.ToString());
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.Write(HttpUtility.HtmlEncode(item.DisplayName));
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// A database name parsed from Source wins; otherwise the context content database is used.
        /// </summary>
        private Database GetContentDatabase()
        {
            if (!string.IsNullOrEmpty(_contentTree.DatabaseName))
            {
                return Database.GetDatabase(_contentTree.DatabaseName);
            }

            return Sitecore.Context.ContentDatabase;
        }

        /// <summary>
        /// Source takes one of four forms. A "query:" form is evaluated against the edited item,
        /// and the first result's full path becomes the tree root. A bare ID becomes the root as it
        /// is. A value starting with "/" after trimming is used as a root path. Any other value is
        /// read as a parameter string.
        /// </summary>
        private void SetTreeProperties()
        {
            // The tree's element id is derived from the control ID.
            _contentTree.TreeID = ID + "_all";
            
            if (Source.StartsWith("query:"))
            {
                if (Sitecore.Context.ContentDatabase != null && ItemID != null)
                {
                    var targetItem = Sitecore.Context.ContentDatabase.GetItem(ItemID);
                    if (targetItem != null)
                    {
                        Item rootItem = null;
                        try
                        {
                            // A failing query is logged and the root is left unset rather than
                            // aborting the render.
                            rootItem = LookupSources.GetItems(targetItem, Source).FirstOrDefault();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Treelist field failed to execute query.", ex, this);
                        }

                        if (rootItem != null)
                        {
                            _contentTree.DataSource = rootItem.Paths.FullPath;
                        }
                    }
                }
            }
            else if (Sitecore.Data.ID.IsID(Source))
            {
                _contentTree.DataSource = Source;
            }
            else
            {
                // Parameter form: each setting is pulled out by name with
                // StringUtil.ExtractParameter, and a key that is absent yields an empty filter.
                if (Source != null && !Source.Trim().StartsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    _contentTree.ExcludeTemplatesForSelection = StringUtil.ExtractParameter("ExcludeTemplatesForSelection", Source).Trim();
                    _contentTree.IncludeTemplatesForSelection = StringUtil.ExtractParameter("IncludeTemplatesForSelection", Source).Trim();
                    _contentTree.IncludeTemplatesForDisplay = StringUtil.ExtractParameter("IncludeTemplatesForDisplay", Source).Trim();
                    _contentTree.ExcludeTemplatesForDisplay = StringUtil.ExtractParameter("ExcludeTemplatesForDisplay", Source).Trim();
                    _contentTree.ExcludeItemsForDisplay = StringUtil.ExtractParameter("ExcludeItemsForDisplay", Source).Trim();
                    _contentTree.IncludeItemsForDisplay = StringUtil.ExtractParameter("IncludeItemsForDisplay", Source).Trim();
                    string allowMultipleSelection = StringUtil.ExtractParameter("AllowMultipleSelection", Source).Trim().ToLowerInvariant();
                    // Multiple selection is on only when the parameter equals "yes", ignoring
                    // case.
                    _contentTree.AllowMultipleSelection = string.Compare(allowMultipleSelection, "yes", StringComparison.InvariantCultureIgnoreCase) == 0;
                    // DataSource and the database name are lower-cased before use.
                    _contentTree.DataSource = StringUtil.ExtractParameter("DataSource", Source).Trim().ToLowerInvariant();
                    _contentTree.DatabaseName = StringUtil.ExtractParameter("databasename", Source).Trim().ToLowerInvariant();
                }
                else
                {
                    _contentTree.DataSource = Source;
                }
            }
        }
        
        public override void ProcessEvent(FrontEndEvent message)
        {
            // The handlers rely on these settings; DoAddSelected reads AllowMultipleSelection and
            // the template filters.
            SetTreeProperties();

            if (message.EventHandler == "hhTreeList:expand")
            {
                DoExpandTreeItem(message);
                return;
            }

            if (message.EventHandler == "hhTreeList:add")
            {
                DoAddSelected(message);
                return;
            }

            if (message.EventHandler == "hhTreeList:undo")
            {
                UndoChanges();
                return;
            }
        }

        /// <summary>
        /// Renders the options for the stored Value into a string, swaps them into the select
        /// element and clears the change marker; Value itself is not changed.
        /// </summary>
        private void UndoChanges()
        {
            string html =
                RenderUtils.HtmlTextWriterWrapper(
                    writer =>
                    {
                        WriteCurrentOptions(writer, Value);
                    });

            SheerResponse.SetInnerHtml(ID + "_selected", html);
            ClearClientFieldChange();
        }
        
        /// <summary>
        /// For each ID in valuesToAdd: a duplicate of selectedValues (a substring test on the ID
        /// string) alerts and stops the loop when multiple selection is off. Missing items or
        /// excluded templates are skipped, and the rest are inserted by the client when the include
        /// list is empty or matches. Example: with "{A}|{B}" and {B} already selected, A is
        /// inserted and the alert stops at B.
        /// </summary>
        private void DoAddSelected(FrontEndEvent message)
        {
            Database database = GetContentDatabase();
            string existingItemsValue = message.HandlerParameters["selectedValues"];
            string newValue = message.HandlerParameters["valuesToAdd"];

            foreach (string itemId in newValue.Split('|'))
            {
                var id = new ID(itemId);
                if (existingItemsValue.Contains(id.ToString()) && !_contentTree.AllowMultipleSelection)
                {
                    SheerResponse.Alert("You cannot select the same item twice.");
                    return;
                }

                var item = database.GetItem(id);
                if (item == null || EditorContentTree.IsItemTemplateInList(item, _contentTree.ExcludeTemplatesForSelection))
                    continue;

                // The display name is HTML-encoded before it is embedded in the script string.
                if (string.IsNullOrEmpty(_contentTree.IncludeTemplatesForSelection) || EditorContentTree.IsItemTemplateInList(item, _contentTree.IncludeTemplatesForSelection)) 
                    SheerResponse.Eval("hhPivot.Treeview.insertSelected('" + ID + "', '" + HttpUtility.HtmlEncode(item.DisplayName) + "', '" + item.ID.ToString() + "')");
            }
        }

        /// <summary>
        /// Passes the clicked node's item ID to the content tree to expand.
        /// </summary>
        private void DoExpandTreeItem(FrontEndEvent message)
        {
            string id = message.HandlerParameters["selectedItemId"];
            _contentTree.ExpandNode(id);
        }
    }
}
