/*
 * Request data: an item ID, an array of bucket item IDs and a language string.
 */
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class SoftRefreshRequest
    {
        public ID ItemID { get; set; }

        public ID[] BucketItemIDs { get; set; }

        public string Language { get; set; }
    }
}
