/*
 * Contract for finding the ids of items under a bucket root that match a query in a language.
 */
using System.Collections.Generic;
using System.Web;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    internal interface IBucketSearchService
    {
        IList<ID> GetItemsFromBucket(ID bucketRootId, string query, string language, HttpRequest request);
    }
}
