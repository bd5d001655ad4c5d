using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Globalization;
using System.Collections.Generic;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    /// <summary>
    ///     A class that is turned into JSON for sending over the wire
    /// </summary>
    internal class ExportOptions
    {
        /// <summary>
        /// When true, items with none of the exported fields are left out of the export.
        /// </summary>
        public bool ExcludeItemsWithNoFields { get; set; }
        public IEnumerable<Language> Languages { get; set; }
        public IList<CustomField> CustomFields { get; set; }

        /// <summary>
        ///     Should the last published version of an item be included in the export?
        /// </summary>
        public bool IncludeLastPublishedVersion { get; set; }
    }
}
