/*
 * Serves a pivot-grid client as a single command endpoint: Page_Load reads the cmd query value and
 * writes the matching handler's result straight to the response, but only when a shell user is
 * logged in. Most handlers resolve an item in the content database from the id (a short ID), la
 * and ve query values. They act on that item and render its tree node or table row through a
 * FieldTable, which NewFieldTable builds from the user's current field set. Results go back as
 * JSON, except the gutter HTML, the keep-alive text and an empty body for unknown commands. User
 * settings are loaded before dispatch because SaveChanges reads CheckInOnSave from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Newtonsoft.Json;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.SecurityModel;
using Sitecore.Shell.Applications.ContentEditor.Gutters;
using Sitecore.Shell.Web;
using Sitecore.Web;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot
{
    public partial class Execute : System.Web.UI.Page
    {
        /// <summary>
        /// Filled at the start of every request by LoadUserSettings; SaveChanges relies on it being
        /// set before the command runs.
        /// </summary>
        private UserSettings _userSettings;
        /// <summary>
        /// Backing cache for the GutterRenderers property, null until that property is first read
        /// on this page instance.
        /// </summary>
        private List<GutterRenderer> _gutterRenderers;

        protected void Page_Load(object sender, EventArgs e)
        {
            LoadUserSettings();
            Assert.ArgumentNotNull(sender, "sender");
            Assert.ArgumentNotNull(e, "e");
            // When no shell user is logged in nothing is written, so the client gets an empty body
            // whatever the command.
            if (ShellPage.IsLoggedIn())
            {
                // Command names are matched case-insensitively by lowering the query value, e.g.
                // cmd=SaveChanges selects the savechanges case.
                switch (Sitecore.Web.WebUtil.GetQueryString("cmd").ToLowerInvariant())
                {
                    case "gettreeviewchildren":
                        Response.Write(GetTreeviewChildren());
                        break;
                    case "getitemversion":
                        Response.Write(GetItemVersion());
                        break;
                    case "lockandedititem":
                        Response.Write(LockAndEditItem());
                        break;
                    case "checkinitem":
                        Response.Write(CheckinItem());
                        break;
                    case "savechanges":
                        Response.Write(SaveChanges());
                        break;
                    case "setcolumnwidth":
                        // This command writes nothing back; the client gets an empty body whether
                        // or not a width was stored.
                        SetColumnWidth();
                        break;
                    case "addversion":
                        Response.Write(AddVersion());
                        break;
                    case "rendergutter":
                        Response.Write(RenderGutter());
                        break;
                    case "querybucket":
                        Response.Write(QueryBucket());
                        break;
                    case "queryitems":
                        Response.Write(QueryItems());
                        break;
                    case "getrowsbyid":
                        Response.Write(GetRowsByID());
                        break;
                    case "findlinkitems":
                        Response.Write(FindLinkedItems());
                        break;
                    case "softrefresh":
                        Response.Write(SoftRefresh());
                        break;
                    case "keepalive":
                        // Answers with fixed text and touches no item or setting.
                        Response.Write("KeepAlive ok");
                        break;
                    default:
                        Response.Write(string.Empty);
                        break;
                }
            }
        }

        //fetch current user settings
        private void LoadUserSettings()
        {
            _userSettings = UserSettingsManager.LoadUserSettings();
        }

        /// <summary>
        /// Legacy saving for the global splitter use that can also be used to save field column defs
        /// </summary>
        private void SetColumnWidth()
        {
            // id is either the literal "splitter" or a field GUID; cw must parse as an integer,
            // otherwise nothing at all is saved.
            var source = WebUtil.GetQueryString("id");
            var columnWidth = WebUtil.GetQueryString("cw");
            int width;
            if (int.TryParse(columnWidth, out width))
            {
                if (source == "splitter")
                {
                    // Loads the settings again, changes only SplitterWidth and saves the whole
                    // object back.
                    UserSettings userSettings = UserSettingsManager.LoadUserSettings();
                    userSettings.SplitterWidth = width;
                    UserSettingsManager.SaveUserSettings(userSettings);
                }
                else
                {
                    Guid fieldID;
                    // A non-GUID id, a missing current field set or a field ID not in that set are
                    // all ignored without error.
                    if (Guid.TryParse(source, out fieldID))
                    {
                        var fieldSet = FieldSetManager.GetCurrentFieldSet();
                        if (fieldSet != null)
                        {
                            var field = fieldSet.Fields.Where(f => f.FieldID == fieldID).FirstOrDefault();
                            if (field != null)
                            {
                                field.ColumnWidth = width;
                                // Saved under the set's own name; SaveFieldSet replaces the stored
                                // set with that name, ignoring case, and moves it to the front of
                                // the list.
                                FieldSetManager.SaveFieldSet(fieldSet.FieldSetName, fieldSet);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CheckIns the specified item.
        /// </summary>
        /// <returns></returns>
        private string CheckinItem()
        {
            // Stays empty when the request names no item or the item is not found, so the JSON
            // then carries an empty RowHtml.
            var rowHtml = string.Empty;

            BuildItemFromRequest(changedItem =>
              {
                  using (new SecurityDisabler())
                  {
                      // Unlock runs with security disabled, so the caller's rights do not block
                      // it; the row is then re-rendered to show the unlocked state.
                      changedItem.Locking.Unlock();
                  }

                  var table = NewFieldTable();
                  rowHtml = table.RenderRow(writer => { table.RenderTableRow(changedItem, writer); });
              });

            var returnValue = new UpdateRowStateResponse
            {
                RowHtml = rowHtml
            };

            return JsonConvert.SerializeObject(returnValue);
        }

        //Locks the item and begins editing.
        private string LockAndEditItem()
        {
            var rowHtml = string.Empty;
            BuildItemFromRequest(item =>
            {
                // Only a writable, lockable item is put into editing; otherwise the row is
                // rendered unchanged, as GetItemVersion would render it.
                if (item.Access.CanWrite() && item.Locking.CanLock())
                {
                    using (new SecurityDisabler())
                    {
                        // StartEditing returns an item that replaces the captured variable, so the
                        // row rendered below shows that returned item.
                        item = Sitecore.Context.Workflow.StartEditing(item);
                    }
                }
                var table = NewFieldTable();
                rowHtml = table.RenderRow(writer => table.RenderTableRow(item, writer));

            });
            var returnValue = new UpdateRowStateResponse
            {
                RowHtml = rowHtml
            };
            return JsonConvert.SerializeObject(returnValue);
        }

        //Renders the row of the requested item version
        private string GetItemVersion()
        {
            var rowHtml = string.Empty;
            BuildItemFromRequest(item =>
            {

                var table = NewFieldTable();
                // Only re-renders; which version is shown comes from the ve query value through
                // BuildItemFromRequest.
                rowHtml = table.RenderRow(writer => table.RenderTableRow(item, writer));

            });
            var returnValue = new UpdateRowStateResponse
            {
                RowHtml = rowHtml
            };
            return JsonConvert.SerializeObject(returnValue);
        }

        //Renders the child tree nodes of the requested item and their rows
        private string GetTreeviewChildren()
        {
            var returnValue = new GetTreeviewChildrenResponse();
            // id is a short ID decoded by ShortID.DecodeID and la a language name; no version is
            // passed here.
            var item = Sitecore.Client.ContentDatabase.GetItem(ShortID.DecodeID(WebUtil.GetQueryString("id")), Language.Parse(WebUtil.GetQueryString("la")));
            // An unknown item yields a response with both TreeviewChildren and FieldColumns left
            // unset.
            if (item != null)
            {
                var tree = new ContentTree();
                // The tree nodes and the field rows are both rendered for the children of the same
                // parent item, in the same request.
                tree.Initialize(item, 1, "Tree");
                returnValue.TreeviewChildren = tree.RenderChildNodes(item);
                returnValue.FieldColumns = NewFieldTable().RenderChildRows(item);
            }
            return JsonConvert.SerializeObject(returnValue);
        }

        //Adds a version in the requested language and renders its row
        private string AddVersion()
        {
            var rowHtml = string.Empty;
            var item = Sitecore.Client.ContentDatabase.GetItem(ShortID.DecodeID(WebUtil.GetQueryString("id")), Language.Parse(WebUtil.GetQueryString("la")));
            if (item != null)
            {
                // The version is added in the language the item was fetched in, and the returned
                // new version, not the original item, is rendered.
                var newVersion = item.Versions.AddVersion();
                var table = NewFieldTable();
                rowHtml = table.RenderRow(writer => table.RenderTableRow(newVersion, writer));
            }
            var returnValue = new UpdateRowStateResponse
            {
                RowHtml = rowHtml
            };
            return JsonConvert.SerializeObject(returnValue);
        }

        //Saves the posted fields of each item version unless its revision changed meanwhile
        private string SaveChanges()
        {
            var language = Language.Parse(WebUtil.GetQueryString("la"));
            // The JSON form field holds an array of ChangedItemInfo, each with item ID, version,
            // revision, optional workflow command and field values; all share the la language.
            var changedItems = JsonConvert.DeserializeObject<ChangedItemInfo[]>(WebUtil.GetFormValue("JSON"));
            var returnValue = new List<SaveChangesResponse>();
            // Each item is handled in its own try block, so a failure is reported in that item's
            // response while the remaining items are still processed.
            foreach (var changedItem in changedItems)
            {
                var response = new SaveChangesResponse { SavedItemID = changedItem.ItemID };
                try
                {
                    var item = Sitecore.Client.ContentDatabase.GetItem(new ID(changedItem.ItemID), language, Sitecore.Data.Version.Parse(changedItem.Version));
                    // Revision check: if the stored revision differs from the one the client sent,
                    // nothing is written and only RevisionDifference is set, leaving Success
                    // unset.
                    if (item.Statistics.Revision != changedItem.Revision)
                    {
                        response.RevisionDifference = true;
                    }
                    else
                    {
                        // Nothing is written when the workflow command cannot run on the item.
                        if (!string.IsNullOrEmpty(changedItem.WorkflowCommandID) && !(item.Database.WorkflowProvider.GetWorkflow(item)?.GetCommands(item).Any(c => c.CommandID == changedItem.WorkflowCommandID) ?? false))
                        {
                            // Thrown before BeginEdit, so no field is changed; an item with no
                            // workflow also lands here, because the null result falls through ??
                            // to false.
                            throw new InvalidOperationException("The workflow command is not available in the item's current state.");
                        }
                        // Field writes happen between BeginEdit and EndEdit; posted fields the
                        // user cannot write are skipped without any error.
                        item.Editing.BeginEdit();
                        foreach (var field in changedItem.Fields.Where(f => item.Fields[new ID(f.FieldID)].CanWrite))
                        {
                            item[new ID(field.FieldID)] = field.Value;
                        }
                        item.Editing.EndEdit();

                        if (!string.IsNullOrEmpty(changedItem.WorkflowCommandID))
                        {
                            // Runs after EndEdit, so if the command fails the field values are
                            // already stored and only the command's message is returned as
                            // ErrorMessage.
                            var result = item.Database.WorkflowProvider.GetWorkflow(item).Execute(changedItem.WorkflowCommandID, item, string.Empty, false);
                            if (!result.Succeeded)
                            {
                                throw new InvalidOperationException(result.Message);
                            }
                        }

                        // Unlocks only when the user's CheckInOnSave setting is on and the item
                        // holds a lock; UnlockItem tells the client the row is no longer locked.
                        if (_userSettings.CheckInOnSave && item.Locking.HasLock())
                        {
                            item.Locking.Unlock();
                            response.UnlockItem = true;
                        }

                        var table = NewFieldTable();
                        response.SavedRowHtml = table.RenderRow(writer => table.RenderTableRow(item, writer));
                        // The new revision is returned so the client can send it on its next save
                        // and pass the revision check above.
                        response.NewRevision = item.Statistics.Revision;
                        response.Success = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception raised while handling this item ends up here; its message is
                    // returned in the response instead of failing the whole request.
                    response.ErrorMessage = ex.Message;
                }
                returnValue.Add(response);
            }
            return JsonConvert.SerializeObject(returnValue);
        }

        //A field table for the current field set
        private FieldTable NewFieldTable()
        {
            // When no field set is selected, an empty field list is used instead of null, so the
            // table renders without field columns.
            var fieldSet = FieldSetManager.GetCurrentFieldSet();
            var table = new FieldTable();
            // Rows use the "Fields_" id prefix, and the page's ViewState is handed to the table.
            table.Initialize("Fields_", fieldSet == null ? new List<PivotFieldSet.PivotField>() : fieldSet.Fields, ViewState);
            return table;
        }

        /// <summary>
        /// Builds the item from request.
        /// </summary>
        /// <param name="op">The op.</param>
        private void BuildItemFromRequest(Action<Item> op)
        {
            var id = WebUtil.GetQueryString("id");
            var language = WebUtil.GetQueryString("la");
            var version = WebUtil.GetQueryString("ve");


            // Without an id, op never runs; otherwise la and ve are parsed and op runs only if the
            // item exists in that language and version.
            if (!string.IsNullOrEmpty(id))
            {
                var currentLanguage = Language.Parse(language);
                var currentVersion = Sitecore.Data.Version.Parse(version);

                var item = Sitecore.Client.ContentDatabase.GetItem(ShortID.DecodeID(id), currentLanguage, currentVersion);

                if (item != null)
                {
                    op(item);
                }
            }
        }


        /// <summary>
        /// The renderers are fetched once per page instance and the same list is reused on later
        /// reads.
        /// </summary>
        private List<GutterRenderer> GutterRenderers
        {
            get
            {
                if (this._gutterRenderers == null)
                {
                    this._gutterRenderers = GutterManager.GetRenderers();
                }
                return this._gutterRenderers;
            }
        }

        //Renders the gutter for the requested item
        private string RenderGutter()
        {
            var id = WebUtil.GetQueryString("id");
            var language = WebUtil.GetQueryString("la");

            // Unlike the row handlers, no version is read; an empty string is returned when the id
            // is missing, the item is not found or no renderers exist.
            if (!string.IsNullOrEmpty(id))
            {
                var currentLanguage = Language.Parse(language);
                var item = Sitecore.Client.ContentDatabase.GetItem(ShortID.DecodeID(id), currentLanguage);
                if (item != null)
                {
                    var gutterRenderers = GutterRenderers;
                    if (gutterRenderers != null)
                    {
                        return GutterManager.Render(gutterRenderers, item);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Performs a search on a bucket providing optional query string (from an item query object)
        /// </summary>
        /// <returns>A list of item and row html</returns>
        private string QueryBucket()
        {
            // bucketID is parsed with new ID, which expects a GUID string; q is passed on
            // unchanged as the search query.
            var bucketId = WebUtil.GetQueryString("bucketID");
            var language = WebUtil.GetQueryString("la");
            var query = WebUtil.GetQueryString("q");

            var currentLanguage = Language.Parse(language);

            var id = new ID(bucketId);

            IBucketSearchService searchProvider = new BucketSearchService();
            // The search service receives the raw la string and the current request, while
            // rendering below uses the parsed language.
            var itemList = searchProvider.GetItemsFromBucket(id, query, language, Request);

            return RenderItemIDList(itemList, currentLanguage);
        }

        /// <summary>
        /// Gets the rows of data from an array of item ids in Json
        /// </summary>
        /// <returns></returns>
        private string GetRowsByID()
        {
            var json = WebUtil.GetFormValue("JSON");
            var language = WebUtil.GetQueryString("la");

            var currentLanguage = Language.Parse(language);
            // The JSON form field is an array deserialized straight into ID values; rendering is
            // shared with QueryBucket.
            var IDs = JsonConvert.DeserializeObject<ID[]>(json);

            return RenderItemIDList(IDs, currentLanguage);
        }

        /// <summary>
        /// Deserializes an ItemSearchRequestModel from the JSON form field and passes it to
        /// ItemSearchService with the current field set (which may be null), the la language and
        /// the content database, returning the service result as JSON.
        /// </summary>
        private string QueryItems()
        {
            var json = WebUtil.GetFormValue("JSON");
            var language = WebUtil.GetQueryString("la");

            var currentLanguage = Language.Parse(language);
            var request = JsonConvert.DeserializeObject<Models.ItemSearchRequestModel>(json);

            IItemSearchService searchProvider = new Service.ItemSearchService();

            var fieldSet = FieldSetManager.GetCurrentFieldSet();

            var result = searchProvider.SearchForItems(request, fieldSet, currentLanguage, Sitecore.Client.ContentDatabase);
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Searches for items linked to id under root; both are parsed as GUID-style IDs, and
        /// referenced is on only for the exact lowercase string "true".
        /// </summary>
        private string FindLinkedItems()
        {
            var itemId = WebUtil.GetQueryString("id");
            var rootId = WebUtil.GetQueryString("root");
            var referencedOnly = WebUtil.GetQueryString("referenced") == "true";
            var language = WebUtil.GetQueryString("la");

            var currentLanguage = Language.Parse(language);

            var itemIdObj = new ID(itemId);
            var rootIdObj = new ID(rootId);

            IItemSearchService searchProvider = new Service.ItemSearchService();

            var fieldSet = FieldSetManager.GetCurrentFieldSet();

            var result = searchProvider.GetLinkedItems(rootIdObj, itemIdObj, referencedOnly, fieldSet, currentLanguage, Sitecore.Client.ContentDatabase);
            return JsonConvert.SerializeObject(result);
        }

        //Renders the tree nodes and the rows of the listed items
        private string RenderItemIDList(IEnumerable<ID> itemIDs, Language language)
        {
            // The tree has no root item here, so the nodes and the rows are rendered for the
            // listed IDs in the given language.
            var tree = new ContentTree();
            tree.Initialize(null, 0, "Tree");
            var returnValue = new GetTreeviewChildrenResponse
            {
                TreeviewChildren = tree.RenderItemList(Sitecore.Client.ContentDatabase, itemIDs, language),
                FieldColumns = NewFieldTable().RenderItemListRows(Sitecore.Client.ContentDatabase, itemIDs, language)
            };
            return JsonConvert.SerializeObject(returnValue);
        }

        //Renders the table header and the rows below the first requested item, opening the requested branches
        private string RenderItemIDList(IEnumerable<ID> itemIDs, Language language, IEnumerable<SoftRefreshRequest> requests)
        {
            var table = NewFieldTable();
            // Only the first ID is passed as the starting row, and the requests are keyed by
            // ItemID, so a duplicate ItemID makes ToDictionary throw.
            var returnValue = new SoftRefreshResponse
            {
                TableHeader = table.RenderTableHeader(),
                TableRows = table.RenderRowsByIDList(Sitecore.Client.ContentDatabase, itemIDs.FirstOrDefault(), language, requests.ToDictionary(r => r.ItemID))
            };
            return JsonConvert.SerializeObject(returnValue);
        }

        private string SoftRefresh()
        {
            // The JSON form field is a list of SoftRefreshRequest; the language comes from the
            // first request, or the context language when the list is empty or its language is
            // null.
            var json = WebUtil.GetFormValue("JSON");
            var requests = JsonConvert.DeserializeObject<IEnumerable<SoftRefreshRequest>>(json);
            // Select is deferred, so the ID sequence is read from requests only when the overload
            // takes its first element.
            var itemIDs = requests.Select(k => k.ItemID);
            return RenderItemIDList(itemIDs, Language.Parse(requests.FirstOrDefault()?.Language ?? Sitecore.Context.Language.Name), requests);
        }
    }
}
