/*
 * Offers a dropdown tree for picking one item below a datasource root resolved by
 * GetDatasourceRoot. A click opens a popup rendered by TreeDropdown. Select events are told apart
 * by the suffix of the source element id: "_toggle" expands or collapses a node, "_none_" clears
 * the value, and "_header" or "_icon" picks that item's GUID. GetDisplayValue turns the stored ID
 * into a path starting from the root's parent. Every event, handled here or not, is also passed to
 * the base class.
 */
using System.Linq;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Dropdown Tree.
    /// </summary>
    public class Tree : ComboBoxBase
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public Tree(StateBag viewState) : base(viewState)
        {
            SelectOnly = true;
            // The prefix matches the "hhtree:" event names in GetHandledEvents.
            ClientCommandPrefix = "hhtree";
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the undo event.
        /// </summary>
        /// <value>The name of the undo event.</value>
        public override string UndoEventName
        {
            get
            {
                return "hhtree:undo";
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            return new[] {new ID("{FE0B66DB-96B8-4590-A40A-2961CBE75676}"), new ID("{B5CBF638-3D89-4909-9CCC-A1C5EB4BE5C8}"),};
        }

        /// <summary>
        /// Returns a list of events that this control subscribes to
        /// </summary>
        /// <returns>String list of events</returns>
        public override string[] GetHandledEvents()
        {
            return new[] { "hhtree:click", "hhtree:select", "hhtree:dblclick", "hhtree:undo" };
        }

        /// <summary>
        /// Handle a client page event
        /// </summary>
        /// <param name="message">The client page event message</param>
        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "hhtree:click")
            {
                DoOpenDropdown(message);
            }
            else if (message.EventHandler == "hhtree:select")
            {
                //if toggle clicked
                if (message.Source.EndsWith("_toggle"))
                {
                    HandleToggleMessage(message);
                }
                // if none/clear/reset selected
                else if (message.Source.Contains("_none_"))
                {
                    UpdateClientValue(string.Empty);
                    SheerResponse.ClosePopups(true);
                }
                else if (message.Source.EndsWith("_header") || message.Source.EndsWith("_icon"))
                {
                    HandleItemSelectMessage(message);
                }
            }
            else if (message.EventHandler == "hhtree:undo")
            {
                UndoChanges();
            }

            // Runs for every event, after any handling above.
            base.ProcessEvent(message);
        }

        private void HandleItemSelectMessage(FrontEndEvent message)
        {
            // Skips the first character of the source and takes everything up to the first
            // underscore. For "x" followed by a GUID and "_header", guidText is the GUID; if it
            // does not parse, nothing changes and the popup stays open.
            var guidText = message.Source.Substring(1, message.Source.IndexOf("_", System.StringComparison.Ordinal) - 1);

            System.Guid guid;
            if (System.Guid.TryParse(guidText, out guid))
            {
                // Format "B" yields the braced form, such as "{...}", that GetDisplayValue later
                // resolves.
                UpdateClientValue(guid.ToString("B"));
                SheerResponse.ClosePopups(true);
            }
        }

        /// <summary>
        /// If user clicks the toggle (caret/arrow) for a child
        /// Expand/collapse the item's children
        /// </summary>
        /// <param name="message">The client page event message</param>
        private void HandleToggleMessage(FrontEndEvent message)
        {
            Item rootItem = GetDatasourceRoot();
            if (rootItem == null)
            {
                return;
            }
            // The "value" parameter is the field's current client value; when it does not resolve,
            // ID.Null means no node is marked selected.
            Item selectedChildItem = rootItem.Database.GetItem(message.HandlerParameters["value"]);
            var treeDropdown = new TreeDropdown(rootItem.Database, rootItem.ID, ID, selectedChildItem == null ? Sitecore.Data.ID.Null : selectedChildItem.ID, true);
            // Drops "_toggle" from the end, leaving the id that ExpandCollapseItem works on, with
            // the shared view state.
            var sourceItemId = message.Source.Substring(0, message.Source.Length - 7);
            treeDropdown.ExpandCollapseItem(_viewState, sourceItemId);
        }

        private void DoOpenDropdown(FrontEndEvent message)
        {
            Item rootItem = GetDatasourceRoot();
            if (rootItem == null)
            {
                return;
            }
            Item selectedChildItem = rootItem.Database.GetItem(message.HandlerParameters["value"]);

            var treeDropdown = new TreeDropdown(rootItem.Database, rootItem.ID, ID, selectedChildItem == null ? Sitecore.Data.ID.Null : selectedChildItem.ID, true);

            // The popup is anchored below-right of the element ID + "_text", and its HTML is
            // rendered into a string by the wrapper.
            SheerResponse.ShowPopup(ID + "_text", "below-right",
                RenderUtils.HtmlTextWriterWrapper(writer => treeDropdown.RenderTree(writer, rootItem, _viewState)));
        }

        /// <summary>
        /// Returns an item's display value. Shows a breadcrumb for items that don't have 
        /// from the datasource root
        /// </summary>
        /// <returns>The breadcrumb</returns>
        protected override string GetDisplayValue()
        {
            // An empty Value, a missing root or an unresolvable item all fall back to showing the
            // raw Value.
            if (string.IsNullOrEmpty(Value))
            {
                return Value;
            }

            Item rootItem = GetDatasourceRoot();

            if (rootItem == null)
            {
                return Value;
            }

            var selectedChildItem = rootItem.Database.GetItem(Value);

            if (selectedChildItem == null)
            {
                return Value;
            }

            var pathToDisplay = Value;
            var parentItem = rootItem.Parent;

            // The path is built from the root's parent so the root's own name starts the
            // breadcrumb; a root with no parent shows the full path.
            if (parentItem != null)
            {
                rootItem = parentItem;
                pathToDisplay = selectedChildItem.Paths.GetPath(rootItem.Paths.Path, "/");
            }
            else
            {
                pathToDisplay = selectedChildItem.Paths.Path;
            }

            // Worked case: "/Home/About" becomes "Home/About".
            if (pathToDisplay.StartsWith("/"))
            {
                pathToDisplay = pathToDisplay.Substring(1);
            }

            return pathToDisplay;
        }

        private Item GetDatasourceRoot()
        {
            var databaseName = string.Empty;

            var currentSource = Source;

            // A Source such as "datasource=/sitecore/content/Home&databasename=master" is read as
            // a query string; any other Source is used whole as the item path.
            if (currentSource.IndexOf("datasource=", System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                var source = new UrlString(currentSource);
                databaseName = source["databasename"];
                currentSource = source["datasource"];
            }

            var database = Sitecore.Context.ContentDatabase;
            if (!string.IsNullOrEmpty(databaseName))
            {
                database = Database.GetDatabase(databaseName);
            }

            // Returns null when the path does not resolve, and every caller checks for that.
            return database.GetItem(currentSource);
        }

        #endregion
    }
}
