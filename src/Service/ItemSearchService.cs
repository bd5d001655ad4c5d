/*
 * Finds items in the branch under a root item and returns each as a short ID plus the short IDs of
 * its ancestry. SearchForItems queries the database's content search index with language, text,
 * author and date filters. It keeps only hits whose indexed version matches the item's current
 * one, then builds each ancestry from indexed path IDs or from the database. GetLinkedItems
 * follows the link database in either direction from one item and keeps the linked items inside
 * the branch, removing duplicates by FoundID.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service
{
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    using Sitecore.ContentSearch;
    using Sitecore.Data;
    using Sitecore.Data.Items;
    using Sitecore.Globalization;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ItemSearchService : IItemSearchService
    {
        public IEnumerable<FoundItemResult> SearchForItems(ItemSearchRequestModel searchRequest, PivotFieldSet fieldSet, Language language, Database db)
        {
            // The index name is built from the database name, so a database named master is
            // searched in sitecore_master_index.
            string indexName = string.Format("sitecore_{0}_index", db.Name);

            Item rootItem = db.GetItem(new ID(searchRequest.RootID));

            List<FoundItemResult> outcome = new List<FoundItemResult>();

            if (rootItem != null)
            {
                using (var ctx = ContentSearchManager.GetIndex(indexName).CreateSearchContext())
                {
                    var queryable = ctx.GetQueryable<ItemQueryResultModel>()
                        .Where(x => x.Language == language.Name);

                    bool hasWordFilter = false;

                    // Text filters need at least three characters. Shorter input is ignored rather
                    // than rejected.
                    if (!string.IsNullOrEmpty(searchRequest.SearchByContents) && searchRequest.SearchByContents.Length >= 3)
                    {
                        queryable = queryable.Where(x => x.Content.Contains(searchRequest.SearchByContents));
                        hasWordFilter = true;
                    }

                    if (!string.IsNullOrEmpty(searchRequest.SearchEditedBy) && searchRequest.SearchEditedBy.Length >= 3)
                    {
                        queryable = queryable.Where(x => x.CreatedBy.Contains(searchRequest.SearchEditedBy) || x.UpdatedBy.Contains(searchRequest.SearchEditedBy));
                        hasWordFilter = true;
                    }

                    if (!string.IsNullOrEmpty(searchRequest.SearchEditedBefore))
                    {
                        DateTime searchBeforeDate;
                        if (DateTime.TryParse(searchRequest.SearchEditedBefore, out searchBeforeDate))
                        {
                            // The parsed value is cut to midnight, so any time of day in the input
                            // is dropped. An item matches if either its created or its updated
                            // date is on or before that midnight.
                            queryable = queryable.Where(x => (x.CreatedDate <= searchBeforeDate.Date || x.Updated <= searchBeforeDate.Date));
                            hasWordFilter = true;
                        }
                    }

                    if (!string.IsNullOrEmpty(searchRequest.SearchEditedAfter))
                    {
                        DateTime searchAfterDate;
                        if (DateTime.TryParse(searchRequest.SearchEditedAfter, out searchAfterDate))
                        {
                            queryable = queryable.Where(x => (x.CreatedDate >= searchAfterDate.Date || x.Updated >= searchAfterDate.Date));
                            hasWordFilter = true;
                        }
                    }

                    // With no usable criterion, the query never runs and the result is empty.
                    if (hasWordFilter)
                    {
                        var items = queryable.ToList();
                        // Path comparison is case-insensitive; a hit is the root or below it.
                        string rootPath = rootItem.Paths.FullPath.ToLower();

                        // Appending a slash to both sides lets the root itself match, while a
                        // sibling that shares the prefix does not. For example, root
                        // /sitecore/content/home rejects /sitecore/content/homepage/x.
                        var hitsInBranch = items.Where(r => r.Path != null && (r.Path.ToLower() + "/").StartsWith(rootPath + "/"));

                        outcome.AddRange(
                            FilterLatestVersion(hitsInBranch, db, language).Select(r => {
                                FoundItemResult itemResult = new FoundItemResult();
                                itemResult.FoundID = r.ItemId.ToShortID().ToString();
                                // Uses the path IDs stored in the index when present. Otherwise it
                                // loads the item's ancestors from the database and unions in the
                                // item's own ID.
                                itemResult.FoundItemParents = r.Paths != null ?
                                        r.Paths.Select(id => id.ToShortID().ToString()).ToArray() :
                                        db.GetItem(r.ItemId).Axes.GetAncestors().Select(i => i.ID.ToShortID().ToString()).Union(new string[] { r.ItemId.ToShortID().ToString() }).ToArray();
                                return itemResult;
                            }));
                    }
                }
            }
            return outcome;
        }

        public IEnumerable<FoundItemResult> GetLinkedItems(ID rootID, ID itemID, bool referenced, PivotFieldSet currentFieldSet, Language language, Database db)
        {
            List<FoundItemResult> itemResultsLst = new List<FoundItemResult>();

            Item item = db.GetItem(itemID, language);

            Item rootItem = db.GetItem(rootID);

            if (item != null && rootItem != null)
            {
                Sitecore.Links.ItemLink[] links;

                IEnumerable<Item> itemsEnum;

                if (referenced)
                {
                    links = Sitecore.Globals.LinkDatabase.GetItemReferences(item, true);

                    // Both directions filter on the link's target database. "referenced" collects
                    // the items this item links to; otherwise the method collects the items that
                    // link to it.
                    itemsEnum = links.Where(il => il.TargetDatabaseName == db.Name)
                        .Select(il => db.GetItem(il.TargetItemID, language));
                    
                }
                else
                {
                    links = Sitecore.Globals.LinkDatabase.GetItemReferrers(item, true);

                    itemsEnum = links.Where(il => il.TargetDatabaseName == db.Name)
                        .Select(il => db.GetItem(il.SourceItemID, language));
                    
                }

                // Keeps only the root and its descendants. GetItemParents runs upward, so Reverse
                // makes the chain top-down.
                var linkedItems = from i in itemsEnum
                                  where i != null && (i.Paths.IsDescendantOf(rootItem) || i.ID == rootItem.ID)
                                  select new FoundItemResult
                                  {
                                      FoundID = i.ID.ToShortID().ToString(),
                                      FoundItemParents = GetItemParents(i).Reverse().ToArray()
                                  };

                itemResultsLst.AddRange(linkedItems.Distinct(new FoundItemResultComparer()));
            }

            return itemResultsLst;
        }

        /// <summary>
        /// Yields the item's own short ID, then each ancestor's, stopping before the topmost item,
        /// whose Parent is null. For /sitecore/content/home/a it yields a, home, content.
        /// </summary>
        private IEnumerable<string> GetItemParents(Item item)
        {
            while (item.Parent != null)
            {
                yield return item.ID.ToShortID().ToString();
                item = item.Parent;
            }
        }

        /// <summary>
        /// Keeps a hit only when its indexed version string equals the version number of the item
        /// that db.GetItem returns for that language. Hits whose item or either version is missing
        /// are dropped.
        /// </summary>
        private IEnumerable<ItemQueryResultModel> FilterLatestVersion(IEnumerable<ItemQueryResultModel> itemResults, Database db, Language language)
        {
            foreach(var r in itemResults)
            {
                var i = db.GetItem(r.ItemId, language);
                if (i != null && r.Version != null && i.Version != null)
                {
                    if (r.Version == i.Version.Number.ToString())
                    {
                        yield return r;
                    }
                }
            }
        }

        /// <summary>
        /// Treats two results as equal when their FoundID strings match, regardless of their parent
        /// lists.
        /// </summary>
        private class FoundItemResultComparer : IEqualityComparer<FoundItemResult>
        {
            public bool Equals(FoundItemResult x, FoundItemResult y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                else if (x != null && y != null)
                {
                    return x.FoundID == y.FoundID;
                }
                else
                {
                    return false;
                }
            }

            public int GetHashCode(FoundItemResult obj)
            {
                return obj.FoundID.GetHashCode();
            }
        }
    }
}
