/*
 * Data holder for a current page, a search count, result items and a page-number count.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class BucketSearchResults
    {
        public int CurrentPage { get; set; }
        public int SearchCount { get; set; }
        public BucketSearchResultItem[] Items { get; set; }
        public int PageNumbers { get; set; }
    }
}
