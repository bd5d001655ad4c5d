/*
 * Reads an XML export of Sitecore items, compares each item's field values with the database, and
 * writes changed values back. Each outcome is logged to a text file beside the input, and each
 * item that is found is re-exported to a second XML file. ImportFile drives one forward-only
 * XmlReader. On each Item element it hands that same reader to ImportItem, which uses
 * GetItemFields to consume the item's field elements, so the outer loop resumes after the item.
 * Before comparing, fields are resolved against the item's template and normalised by type, and
 * revision, rights and locking checks gate every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.SecurityModel;
using Sitecore.Web.UI.HtmlControls.Data;
using CustomField = Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models.CustomField;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service
{
    public class ItemImporter : IItemImporter
    {
        /// <summary>
        /// Imports items from an export xml file that was created by the item exporter service.
        /// </summary>
        /// <param name="filename">Path of exported file to import</param>
        /// <param name="updateStats">Instance of an ItemUpdateStats to be filled in</param>
        /// <param name="requestUrl">Request URL of the page, used to show links to images</param>
        public void ImportFile(string filename, ItemUpdateStats updateStats, Uri requestUrl)
        {
            // Both output paths come from the input name: "C:\in\data.xml" gives "C:\in\data.txt"
            // for the log and "C:\in\data_export.xml" for the re-export.
            string logFilePath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".txt");
            string exportFilePath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_export.xml");

            updateStats.LogPath = logFilePath;
            updateStats.ReExportFilename = exportFilePath;

            // Everything before the root ItemExport element is ignored; once the root is seen, the
            // state stays LookingForItem until the end of the file.
            ImportState state = ImportState.LookingForStart;

            Dictionary<string, ID> fieldMap = new Dictionary<string, ID>();

            // The try/catch sits inside these usings, so an exception during import is only
            // logged, and the ItemExport root is still closed below before the writer is disposed.
            using (var xmlWriter = XmlWriter.Create(exportFilePath))
            {
                xmlWriter.WriteStartElement("ItemExport");

                // The log is opened in Append mode, so repeated imports of the same file add to
                // one log. FileShare.Read lets others read it while the import runs.
                using (var logFs = File.Open(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    using (var logSw = new StreamWriter(logFs))
                    {
                        try
                        {
                            WriteLog(logSw, "Starting import of " + Path.GetFileName(filename) + ".");

                            XmlReaderSettings settings = new XmlReaderSettings();

                            // DTDs are skipped instead of raising an error, and entity expansion
                            // is capped at 1024 characters per document.
                            settings.DtdProcessing = DtdProcessing.Ignore;
                            settings.MaxCharactersFromEntities = 1024;

                            using (XmlReader reader = XmlReader.Create(filename, settings))
                            {
                                // The reader is shared with ImportItem, which advances it to the
                                // item's end element, so this loop continues with the nodes after
                                // that item.
                                while (reader.Read())
                                {
                                    switch (state)
                                    {
                                        case ImportState.LookingForStart:
                                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "ItemExport")
                                            {
                                                state = ImportState.LookingForItem;
                                            }
                                            break;

                                        case ImportState.LookingForItem:
                                            // Item elements are matched at any depth once the root
                                            // has been seen.
                                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Item")
                                            {
                                                // Every Item element counts here. Each return path
                                                // in ImportItem then raises exactly one of Updated,
                                                // Unaltered or Skipped, so the three add up to this
                                                // total unless an exception aborts the run.
                                                updateStats.TotalItems++;
                                                ImportItem(fieldMap, logSw, reader, xmlWriter, updateStats, requestUrl);
                                            }
                                            break;
                                    }
                                }
                            }

                            WriteLog(logSw, "Import of " + Path.GetFileName(filename) + " complete.");
                            WriteLog(logSw, "");
                            WriteLog(logSw, $"Found {updateStats.TotalItems} items.");
                            WriteLog(logSw, $"Updated {updateStats.Updated} items.");
                            WriteLog(logSw, $"Unaltered {updateStats.Unaltered} items.");
                            WriteLog(logSw, $"Skipped {updateStats.Skipped} items.");
                        }
                        catch (Exception ex)
                        {
                            // An exception stops the remaining items, and the summary counts above
                            // are not written, only the message and stack trace.
                            WriteLog(logSw,
                                "Failed to import " + filename + ". Exception " + ex.Message + "(" + ex.GetType().Name + ")\r\n" + ex.StackTrace);
                        }
                    }
                }

                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Shared exporter, used to recognise custom field names and to write each item's status
        /// element to the re-export.
        /// </summary>
        IItemExporter _itemExporter = new ItemExporter();

        /// <summary>
        /// Expects the reader to be positioned on an Item element. It reads that item's fields,
        /// decides whether anything changed, and writes the changes if every check passes. Every
        /// outcome after the item is found is logged and re-exported with a status message.
        /// </summary>
        void ImportItem(Dictionary<string, ID> fieldMap, StreamWriter logSw, XmlReader reader, XmlWriter writer, ItemUpdateStats updateStats, Uri requestUrl)
        {
            // Attributes must be read before GetItemFields moves the reader past the Item element.
            Dictionary<string, string> attributes = GetAttributes(reader);

            if (!attributes.ContainsKey("Uri"))
            {
                WriteLog(logSw, "Item element missing Uri. Can not import.");
                updateStats.Skipped++;
                // Returning here skips GetItemFields, so the outer loop walks over this item's
                // field elements itself and ignores them. This item is not re-exported.
                return;
            }

            // The Uri attribute is parsed into an ItemUri, which carries database, ID, language
            // and version, so GetItem returns that specific version.
            ItemUri itemUri = new ItemUri(attributes["Uri"]);
            Item item = Database.GetItem(itemUri);

            if (item == null)
            {
                WriteLog(logSw, $"Can't find item {itemUri}. Can not import.");
                updateStats.Skipped++;
                return;
            }

            // Consumes the field elements up to the Item end element.
            List<ImportFieldInfo> importedFields = GetItemFields(reader);

            // Custom fields must be flagged first, because GetItemField returns null for them.
            // That keeps them out of type processing and out of any update.
            ProcessCustomFields(importedFields);

            // After this call, Value may be rewritten (dates to ISO form, lookup names to item
            // IDs), and UpdatableField says whether the field may be written.
            ProcessFieldValues(item, importedFields);

            // The fields have already been read, so the reader stays in step even though this item
            // is skipped.
            if (!attributes.ContainsKey("Revision"))
            {
                WriteItemImportStatus(item, importedFields, "Item does not have a revision", logSw, writer, requestUrl);
                updateStats.Skipped++;
                return;
            }

            // This pass stops at the first updatable field that differs. An imported null is
            // ignored when the item has no value of its own, but counts as a change when it does.
            // An imported "" against a field with no own value is always a change, because it
            // stores an explicit empty value over any standard value.
            bool updatesMade = false;
            foreach (var importFieldInfo in importedFields)
            {
                if (importFieldInfo.UpdatableField)
                {
                    Field itemField = GetItemField(item, importFieldInfo);
                    if (itemField != null && (importFieldInfo.Value != null || itemField.HasValue))
                    {
                        if (importFieldInfo.Value == "" && !itemField.HasValue)
                        {
                            updatesMade = true;
                            break;
                        }

                        if (itemField.Value != importFieldInfo.Value)
                        {
                            // Values that are both empty count as equal. For example, an imported
                            // null against an own value of "" passes the check above, differs by
                            // reference, and is skipped here.
                            if (string.IsNullOrEmpty(itemField.Value) && string.IsNullOrEmpty(importFieldInfo.Value))
                                continue;

                            updatesMade = true;
                            break;
                        }
                    }
                }
            }

            // Unaltered items are still re-exported so the output file lists every item that was
            // found.
            if (!updatesMade)
            {
                WriteItemImportStatus(item, importedFields, "No changes to item", logSw, writer, requestUrl);
                updateStats.Unaltered++;
                return;
            }

            // Holding the lock already is enough to pass this check even when CanEdit is false.
            if (!item.State.CanEdit() && !item.Locking.HasLock())
            { 
                WriteItemImportStatus(item, importedFields, "User can not edit item", logSw, writer, requestUrl);
                updateStats.Skipped++;
                return;
            }

            if (!item.State.CanSave() && !item.Locking.CanLock() && !item.Locking.HasLock())
            {
                WriteItemImportStatus(item, importedFields, "User can not save item", logSw, writer, requestUrl);
                updateStats.Skipped++;
                return;
            }

            // The revision in the file must equal the item's current revision. If the item was
            // saved after the export, its revision differs and the import is refused so later
            // changes are not overwritten.
            if (item.Statistics.Revision != attributes["Revision"])
            {
                WriteItemImportStatus(item, importedFields, "Item revisions don't match", logSw, writer, requestUrl);
                updateStats.Skipped++;
                return;
            }

            // Administrators write without taking a lock. Other users who do not hold the lock
            // have it taken here.
            if (!Context.IsAdministrator)
            {
                if (!item.Locking.HasLock())
                {
                    if (!item.Locking.CanLock())
                    {
                        WriteItemImportStatus(item, importedFields, "User can not lock item ", logSw, writer, requestUrl);
                        updateStats.Skipped++;
                        return;
                    }

                    WriteLog(logSw, "Locking item " + FormatItem(item));
                    // StartEditing returns the item to edit, and it replaces the local reference,
                    // so the writes below go to whatever item it hands back.
                    item = Context.Workflow.StartEditing(item);
                }
            }

            bool fieldNotWriteable = false;

            // All field writes happen inside one EditContext, so the item is saved once when the
            // context is disposed.
            using (new EditContext(item, true, false))
            {
                foreach (var importFieldInfo in importedFields)
                {
                    if (importFieldInfo.UpdatableField)
                    {
                        // The field is resolved again because item may have been replaced by
                        // StartEditing.
                        Field itemField = GetItemField(item, importFieldInfo);
                        if (itemField != null)
                        {
                            // A read-only field does not stop the other fields from being written.
                            // It only changes the final status message.
                            if (!itemField.CanWrite)
                            {
                                fieldNotWriteable = true;
                                WriteLog(logSw,
                                    "Skipping update of field " + FormatField(itemField) + " on item " + FormatItem(item) +
                                        ". Can not write to field.");
                            }
                            else if (itemField.Value != importFieldInfo.Value)
                            {
                                // A null value came from an empty element. Reset removes the
                                // item's own value so the field falls back to its standard value,
                                // and it is only called when there is a non-empty value to remove.
                                if (importFieldInfo.Value == null)
                                {
                                    if (!string.IsNullOrEmpty(itemField.Value))
                                    {
                                        itemField.Reset();
                                    }
                                }
                                else
                                {
                                    itemField.Value = importFieldInfo.Value;
                                }
                            }
                        }
                    }
                }
            }

            // The item counts as updated even when some fields could not be written.
            updateStats.Updated++;
            // Reloading makes the re-export below show the values as saved.
            item.Reload();

            if (fieldNotWriteable)
            {
                WriteItemImportStatus(item, importedFields, "Not all fields written", logSw, writer, requestUrl);
            }
            else
            {
                WriteItemImportStatus(item, importedFields, "Updated", logSw, writer, requestUrl);
            }

            WriteLog(logSw, "Update complete " + FormatItem(item));
        }

        /// <summary>
        /// UpdatableField defaults to false, so fields that do not resolve (custom or unknown
        /// names) are never written. Multi-value, image and link fields are always set read-only.
        /// </summary>
        private void ProcessFieldValues(Item item, List<ImportFieldInfo> importedFields)
        {
            foreach (ImportFieldInfo importedField in importedFields)
            {
                Field itemField = GetItemField(item, importedField);
                if (itemField != null)
                {
                    switch (itemField.TypeKey)
                    {
                        case "date":
                        case "datetime":
                            // Parses the date into Sitecore's ISO form, or marks the field
                            // read-only if it cannot be parsed.
                            GetDateFieldValue(itemField, importedField);
                            continue;
                        case "checklist":
                        case "treelist":
                        case "multilist":
                        case "multilist with search":
                            importedField.UpdatableField = false;
                            continue;
                        case "image":
                            importedField.UpdatableField = false;
                            continue;
                        case "general link":
                        case "general link with search":
                            importedField.UpdatableField = false;
                            continue;
                        case "droplink":
                        case "droptree":
                        case "reference":
                            // Replaces a display name with the matching source item's ID, or marks
                            // the field read-only when there is no match.
                            GetLookupValue(itemField, importedField);
                            continue;
                        default:
                            importedField.UpdatableField = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the display field value of a drop list or drop tree into oits corresponding item id
        /// </summary>
        /// <param name="field"></param>
        /// <param name="fieldInfo"></param>
        private void GetLookupValue(Field field, ImportFieldInfo fieldInfo)
        {
            // An empty value stays updatable, so a lookup can be cleared.
            if (string.IsNullOrEmpty(fieldInfo.Value))
            {
                fieldInfo.UpdatableField = true;
                return;
            }

            // Source items are scanned in order and the first whose display name equals the value
            // wins. For example, "Red" becomes that item's ID string.
            Item[] sourceItems = LookupSources.GetItems(field.Item, field.Source);
            foreach (Item sourceItem in sourceItems)
            {
                if (sourceItem.DisplayName == fieldInfo.Value)
                {
                    fieldInfo.Value = sourceItem.ID.ToString();
                    fieldInfo.UpdatableField = true;
                    return;
                }
            }

            // An unmatched name leaves the field untouched rather than storing text that is not an
            // ID.
            fieldInfo.UpdatableField = false;
        }

        private void GetDateFieldValue(Field field, ImportFieldInfo fieldInfo)
        {
            // An empty value stays updatable, so the date can be cleared.
            if (string.IsNullOrEmpty(fieldInfo.Value))
            {
                fieldInfo.UpdatableField = true;
                return;
            }

            DateTime date;
            // Parsing uses the current culture. A result of unspecified kind is treated as local
            // time by ToUniversalTime before it is formatted as ISO.
            if (DateTime.TryParse(fieldInfo.Value, out date))
            {
                fieldInfo.Value = DateUtil.ToIsoDate(date.ToUniversalTime());
                fieldInfo.UpdatableField = true;
                return;
            }

            fieldInfo.UpdatableField = false;
        }

        /// <summary>
        /// A non-null result marks the name as a custom field, which holds a value produced by the
        /// exporter rather than a template field of the item.
        /// </summary>
        private void ProcessCustomFields(List<ImportFieldInfo> importedFields)
        {
            foreach (ImportFieldInfo importFieldInfo in importedFields)
            {
                importFieldInfo.CustomField = _itemExporter.GetCustomFieldFromName(importFieldInfo.FieldName);
            }
        }

        /// <summary>
        /// Resolves a name in three steps. It first tries an exact template field name. For a name
        /// with an underscore, it then tries the text after the last underscore as a GUID field ID.
        /// If that text is not a GUID, it compares the name with the XML name of every template
        /// field, inherited ones included. A suffix that parses as a GUID but is not in the
        /// template gives null, with no name scan.
        /// </summary>
        private Field GetItemField(Item item, ImportFieldInfo importFieldInfo)
        {
            if (importFieldInfo.CustomField != null) return null;

            var itemTemplate = TemplateManager.GetTemplate(item);

            var templateField = itemTemplate.GetField(importFieldInfo.FieldName);
            if (templateField != null)
            {
                return item.Fields[templateField.ID];
            }

            // If there are duplicate fields on the item template, the XmlName gets mangled
            // meaning we can not find the field by Name. First we try to extract the guid which
            // would be appended.
            if (importFieldInfo.FieldName.Contains("_"))
            {
                string suffix = importFieldInfo.FieldName.Substring(importFieldInfo.FieldName.LastIndexOf("_") + 1);
                Guid suffixGuid;
                if (Guid.TryParse(suffix, out suffixGuid))
                {
                    ID id = new ID(suffixGuid);
                    if (itemTemplate.ContainsField(id))
                    {
                        return item.Fields[id];
                    }
                }
                else
                {
                    // If we can't get the name from the suffix, go through the template and compare the
                    // XmlName of the field to what we were given.

                    templateField = itemTemplate.GetFields(true)
                        .Where(f => ImportExport.MakeXmlName(f.Name) == importFieldInfo.FieldName)
                        .FirstOrDefault();
                    if (templateField != null)
                    {
                        return item.Fields[templateField.ID];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Logs the message, then writes the item as it now stands to the re-export. Only the
        /// imported fields are written: custom fields through their values and template fields
        /// through their IDs. The request's scheme and host are passed to the exporter for custom
        /// field values.
        /// </summary>
        private void WriteItemImportStatus(Item item, List<ImportFieldInfo> importedFields, string message, StreamWriter logSw,
            XmlWriter writer, Uri requestUrl)
        {
            WriteLog(logSw, message + ": " + FormatItem(item));

            // Only the custom fields named in the import are requested again.
            var customFields = _itemExporter.GetCustomFieldValues(item, new ExportOptions { CustomFields = GetCustomFields(importedFields) }, requestUrl.Scheme, requestUrl.DnsSafeHost);

            var itemFieldValues = _itemExporter.GetFieldValues(item, GetFieldIDs(item, importedFields), false);

            _itemExporter.ExportItemAsXml(item, customFields, itemFieldValues, writer, message);
        }

        private string FormatItem(Item item)
        {
            return $"{item.Paths.FullPath}, lang: {item.Language.Name}, ver: {item.Version.Number}";
        }

        private string FormatField(Field field)
        {
            return field.Name;
        }

        /// <summary>
        /// IDs follow the import order. Two names that resolve to the same field add that ID twice.
        /// </summary>
        private IEnumerable<ID> GetFieldIDs(Item item, List<ImportFieldInfo> importedFields)
        {
            List<ID> ids = new List<ID>();
            foreach (ImportFieldInfo importedField in importedFields)
            {
                Field itemField = GetItemField(item, importedField);
                if (itemField != null)
                {
                    ids.Add(itemField.ID);
                }
            }

            return ids;
        }

        private IList<CustomField> GetCustomFields(List<ImportFieldInfo> importedFields)
        {
            // Keeps only entries flagged as custom fields, in import order.
            return new List<CustomField>(importedFields
                .Where(f => f.CustomField.HasValue)
                .Select(f => f.CustomField.Value));
        }

        /// <summary>
        /// Any element inside the Item starts a field named after the element.
        /// &lt;Title&gt;Hello&lt;/Title&gt; gives "Hello", &lt;Title&gt;&lt;/Title&gt; gives "",
        /// and &lt;Title/&gt; gives null. Only the first text node is kept, after which the parser
        /// waits for the matching end element.
        /// </summary>
        private List<ImportFieldInfo> GetItemFields(XmlReader reader)
        {
            List<ImportFieldInfo> itemFields = new List<ImportFieldInfo>();

            ImportFieldInfo currentImportFieldInfo = null;
            GetItemFieldState currentState = GetItemFieldState.LookingForFieldStart;

            while (reader.Read())
            {
                switch (currentState)
                {
                    case GetItemFieldState.LookingForFieldStart:
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string sFieldId = reader.GetAttribute("ID");

                            ID fieldId = ID.Null;
                            if (!string.IsNullOrEmpty(sFieldId))
                            {
                                try
                                {
                                    fieldId = new ID(sFieldId);
                                }
                                catch (Exception)
                                {
                                    // skip
                                }
                            }

                            currentImportFieldInfo = new ImportFieldInfo
                            {
                                FieldName = reader.Name,
                                Value = ""
                            };

                            currentState = GetItemFieldState.GetFieldValue;
                        }

                        // For non-element nodes IsEmptyElement is false, so this branch only runs
                        // on a self-closing field element.
                        if (reader.IsEmptyElement)
                        {
                            currentImportFieldInfo.Value = null; // empty element indicates a null field value
                            itemFields.Add(currentImportFieldInfo);
                            currentImportFieldInfo = null;
                            currentState = GetItemFieldState.LookingForFieldStart;
                        }

                        break;

                    case GetItemFieldState.GetFieldValue:
                        if (reader.NodeType == XmlNodeType.Text && currentImportFieldInfo != null)
                        {
                            currentImportFieldInfo.Value = reader.Value;
                            itemFields.Add(currentImportFieldInfo);
                            currentState = GetItemFieldState.LookingForFieldEnd;
                        }

                        // An end element with no text before it adds the field with the "" set
                        // when it was created.
                        if (reader.NodeType == XmlNodeType.EndElement && currentImportFieldInfo != null && reader.Name == currentImportFieldInfo.FieldName)
                        {
                            itemFields.Add(currentImportFieldInfo);
                            currentImportFieldInfo = null;
                            currentState = GetItemFieldState.LookingForFieldStart;
                        }
                        break;

                    case GetItemFieldState.LookingForFieldEnd:
                        if (reader.NodeType == XmlNodeType.EndElement && currentImportFieldInfo != null && reader.Name == currentImportFieldInfo.FieldName)
                        {
                            currentImportFieldInfo = null;
                            currentState = GetItemFieldState.LookingForFieldStart;
                        }
                        break;
                }

                // This check runs after every node in any state, so the reader is left on the Item
                // end element for the outer loop.
                if ((reader.NodeType == XmlNodeType.EndElement) && reader.Name == "Item")
                {
                    break;
                }
            }

            return itemFields;
        }

        private enum GetItemFieldState
        {
            LookingForFieldStart,
            GetFieldValue,
            LookingForFieldEnd
        }

        /// <summary>
        /// Value null means the file had an empty element. UpdatableField stays false unless
        /// ProcessFieldValues or a helper sets it.
        /// </summary>
        private class ImportFieldInfo
        {
            public string FieldName { get; set; }
            public string Value { get; set; }
            public CustomField? CustomField { get; set; }
            public bool UpdatableField { get; set; }
        }

        /// <summary>
        /// Leaves the reader on the last attribute. The next Read then continues with the element's
        /// content.
        /// </summary>
        private Dictionary<string, string> GetAttributes(XmlReader rdr)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>();
            if (rdr.HasAttributes)
            {
                while (rdr.MoveToNextAttribute())
                {
                    if (rdr.NodeType == XmlNodeType.Attribute)
                    {
                        attrs.Add(rdr.Name, rdr.Value);
                    }
                }
            }

            return attrs;
        }

        private void WriteLog(StreamWriter logSw, string logMessage)
        {
            // Each line is prefixed with the local time in long time format.
            logSw.WriteLine(DateTime.Now.ToLongTimeString() + ": " + logMessage);
        }

        /// <summary>
        /// The import only moves forward from LookingForStart to LookingForItem and never goes
        /// back.
        /// </summary>
        private enum ImportState
        {
            LookingForStart,
            LookingForItem
        }
    }
}
