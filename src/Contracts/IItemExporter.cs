/*
 * Contract for writing items as XML: it reads standard and custom field values from a version item
 * and writes them together with a status.
 */
using System.Collections.Generic;
using System.Xml;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{
    internal interface IItemExporter
    {
        void ExportItemAsXml(Item item, List<ExportFieldInfo> customFieldInfos, List<ExportFieldInfo> fieldInfos, XmlWriter writer, string status);
        string[] GetCustomFieldNames(CustomField customField);
        List<ExportFieldInfo> GetFieldValues(Item versionItem, IEnumerable<ID> fieldIDs, bool includeEmptyField);
        List<ExportFieldInfo> GetCustomFieldValues(Item versionItem, ExportOptions options, string requestScheme, string requestHost);
        /// <summary>
        /// Returns null when the name matches no custom field.
        /// </summary>
        CustomField? GetCustomFieldFromName(string fieldName);
    }
}
