using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Globalization;
using System.Collections.Generic;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    /// <summary>
    /// Search contract behind the grid's result list and the referenced/referring item views.
    /// </summary>
    internal interface IItemSearchService
    {
        /// <summary>
        /// Performs search and formats results
        /// </summary>
        /// <param name="searchRequest">Request that defines search settings</param>
        /// <param name="fieldSet">A fieldset containing the fields to search within</param>
        /// <param name="language">language in which search shoudl be performed</param>
        /// <param name="db">database where search should be performed</param>
        IEnumerable<FoundItemResult> SearchForItems(ItemSearchRequestModel searchRequest, PivotFieldSet fieldSet, Language language, Database db);

        /// <summary>
        /// Gets a list of related items with a given reference
        /// </summary>
        /// <param name="rootID">Starting point</param>
        /// <param name="itemID">Item for which referenced items will be returned</param>
        /// <param name="referenced">True to return a list of items referenced by itemID, false to return a list of items which reference itemID</param>
        /// <param name="currentFieldSet">The currently selected fieldset in Avtor. Items referenced by those searched within this fieldset will only be returned</param>
        /// <param name="language">Contextual language</param>
        /// <param name="contentDatabase">Contextual database</param>
        IEnumerable<FoundItemResult> GetLinkedItems(ID rootID, ID itemID, bool referenced, PivotFieldSet currentFieldSet, Language language, Database contentDatabase);
    }
}
