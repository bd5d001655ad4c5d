/*
 * Search request data: a contents filter, edited-after, edited-by and edited-before strings, and a
 * root GUID.
 */
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class ItemSearchRequestModel
    {
        public string SearchByContents { get; set; }

        public string SearchEditedAfter { get; set; }
        public string SearchEditedBy { get; set; }
        public string SearchEditedBefore { get; set; }

        public Guid RootID { get; set; }
    }
}
