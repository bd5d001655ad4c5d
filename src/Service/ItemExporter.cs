/*
 * Turns Sitecore items into export records and writes them out as XML. GetFieldValues reads the
 * requested template fields by ID and converts each stored value into readable text according to
 * its field type. GetCustomFieldValues derives extra columns from the item itself, such as URLs,
 * publishing state, workflow state and statistics. ExportItemAsXml then writes one Item element
 * holding identifying attributes, followed by one child per custom record and one per template
 * record. A static table, filled once by the static constructor and shared by every instance, maps
 * each custom column to its header or headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Links;
using Sitecore.Pipelines.HasPresentation;
using Sitecore.Sites;
using CustomField = Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models.CustomField;
using ImageField = Sitecore.Data.Fields.ImageField;
using LinkField = Sitecore.Data.Fields.LinkField;
using LookupField = Sitecore.Data.Fields.LookupField;
using MultilistField = Sitecore.Data.Fields.MultilistField;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service
{
    class ItemExporter : IItemExporter
    {
        // Custom field name mapping
        private static Dictionary<CustomField, string[]> _customFieldNames = new Dictionary<CustomField, string[]>();

        #region Constructor & Methods

        /// <summary>
        /// Runs once, before the first use of the class. Every CustomField that
        /// GetCustomFieldValues can receive needs an entry here, because it reads this table with
        /// the indexer, which throws KeyNotFoundException for a missing key.
        /// </summary>
        static ItemExporter()
        {
            _customFieldNames.Add(CustomField.Language, new[] { "Language" });
            _customFieldNames.Add(CustomField.Version, new[] { "Version" });
            _customFieldNames.Add(CustomField.IsLastPublishedVersion, new[] { "Last Published Version" });
            _customFieldNames.Add(CustomField.ContentEditorUrl, new[] { "Content Editor Url" });
            _customFieldNames.Add(CustomField.DisplayName, new[] { "Display Name" });
            _customFieldNames.Add(CustomField.PreviewUrl, new[] { "Preview Url" });
            _customFieldNames.Add(CustomField.Publishable, new[] { "Publishable" });
            // The order of these four headers matters: GetCustomFieldValues picks them by position
            // with Skip(0..3) for Created, CreatedBy, Updated and UpdatedBy.
            _customFieldNames.Add(CustomField.Statistics, new[] { "Created", "Created By", "Updated", "Updated By" });
            _customFieldNames.Add(CustomField.TemplateName, new[] { "Template Name" });
            _customFieldNames.Add(CustomField.WorkflowState, new[] { "Workflow State" });
        }

        #endregion

        #region IItemExporter Members

        /// <summary>
        /// Writes a single Item element to a writer the caller has already opened and positioned.
        /// The attributes go first because XmlWriter accepts attributes only before any child
        /// content. A null or empty status leaves out the Status attribute entirely.
        /// </summary>
        public void ExportItemAsXml(Item item, List<ExportFieldInfo> customFieldInfos, List<ExportFieldInfo> fieldInfos, XmlWriter writer, string status)
        {
            writer.WriteStartElement("Item");
            writer.WriteAttributeString("ID", item.ID.ToString());
            writer.WriteAttributeString("Revision", item.Statistics.Revision);
            writer.WriteAttributeString("Uri", item.Uri.ToString());
            writer.WriteAttributeString("Path", item.Paths.FullPath);
            if (!String.IsNullOrEmpty(status))
            {
                writer.WriteAttributeString("Status", status);
            }

            // Custom records are written before template records, so they come first among the
            // Item's children. An empty list would write nothing anyway, so this check only skips
            // the call.
            if (customFieldInfos.Any())
            {
                RenderFieldInfosAsXml(writer, customFieldInfos);
            }

            RenderFieldInfosAsXml(writer, fieldInfos);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Element names come from each record's Name, passed through ImportExport.MakeXmlName, not
        /// from DisplayName. WriteString escapes the text, and a null or empty Value produces an
        /// empty element.
        /// </summary>
        private void RenderFieldInfosAsXml(XmlWriter writer, List<ExportFieldInfo> fieldInfos)
        {
            foreach (var fieldInfo in fieldInfos)
            {
                writer.WriteStartElement(ImportExport.MakeXmlName(fieldInfo.Name));
                writer.WriteString(fieldInfo.Value);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns text for export by dispatching on the field's type key; any type not listed
        /// falls through to the raw stored value. For example, a droplink whose target has the
        /// display name "Home" exports as "Home" instead of the stored ID. A null field or an empty
        /// value gives an empty string before any cast is tried.
        /// </summary>
        private string ConvertFieldValue(Field field)
        {
            if (field == null || string.IsNullOrEmpty(field.Value))
            {
                return string.Empty;
            }

            switch (field.TypeKey)
            {
                case "checklist":
                case "treelist":
                case "multilist":
                case "multilist with search":
                    return GetMultilistField(field);
                case "image":
                    return GetImageTarget(field);
                case "general link":
                case "general link with search":
                    return GetLinkTarget(field);
                case "droplink":
                case "droptree":
                case "reference":
                    return GetLookupValue(field);
                case "date":
                case "datetime":
                    return GetDateFieldValue(field);
                default:
                    return field.Value;
            }
        }

        /// <summary>
        /// Gives the display name of the referenced item, or an empty string when the reference no
        /// longer resolves to an item.
        /// </summary>
        private string GetLookupValue(Field field)
        {
            var lookup = (LookupField)field;
            if (lookup.TargetItem == null)
            {
                return string.Empty;
            }
            return lookup.TargetItem.DisplayName;
        }

        /// <summary>
        /// Maps each link kind to its most readable part. Internal links give the target's content
        /// path and media links give its media path; both give empty when the target is gone.
        /// External, mailto and javascript links give the URL, anchors give the anchor text, and
        /// any other kind returns the field's raw value.
        /// </summary>
        private string GetLinkTarget(Field field)
        {
            var link = (LinkField)field;
            switch (link.LinkType)
            {
                case "internal":
                    if (link.TargetItem != null)
                    {
                        return link.TargetItem.Paths.ContentPath;
                    }
                    return string.Empty;
                case "media":
                    if (link.TargetItem != null)
                    {
                        return link.TargetItem.Paths.MediaPath;
                    }
                    return string.Empty;
                case "external":
                case "mailto":
                case "javascript":
                    return link.Url;
                case "anchor":
                    return link.Anchor;
                default:
                    return link.Value;
            }
        }

        /// <summary>
        /// Exports the media library path of the referenced image, or an empty string when the
        /// media item can't be resolved.
        /// </summary>
        private string GetImageTarget(Field field)
        {
            var image = (ImageField)field;
            if (image.MediaItem == null)
            {
                return string.Empty;
            }

            return image.MediaItem.Paths.MediaPath;
        }

        /// <summary>
        /// Resolves each target ID in the field's own database and joins the display names with
        /// commas. IDs that don't resolve are dropped silently, so three targets with the middle
        /// one deleted export as "A,C".
        /// </summary>
        private string GetMultilistField(Field field)
        {
            var multilist = (MultilistField)field;
            var db = field.Database;
            return string.Join(",", multilist.TargetIDs.Select(id => db.GetItem(id)).Where(i => i != null).Select(i => i.DisplayName));
        }

        /// <summary>
        /// Converts the stored date to the server's time zone before formatting with a 24-hour
        /// clock. For example, 12:00 UTC exports as 14:00:00 on a UTC+2 server. A value that
        /// triggers ArgumentException returns null, which the XML writer renders as an empty
        /// element.
        /// </summary>
        private string GetDateFieldValue(Field field)
        {
            var df = (DateField)field;
            try
            {
                var dateTime = df.DateTime;
                dateTime = dateTime.ToLocalTime();
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (ArgumentException)
            {
                return null;
            }

        }

        /// <summary>
        /// Builds one record per requested field ID, in the order the IDs are given. It returns an
        /// empty list when the item's template is missing.
        /// </summary>
        public List<ExportFieldInfo> GetFieldValues(Item item, IEnumerable<ID> fieldIDs, bool includeEmptyFields)
        {
            var fieldInfos = new List<ExportFieldInfo>();

            var template = Sitecore.Data.Managers.TemplateManager.GetTemplate(item);
            if (template != null)
            {
                // Flags field names that occur more than once across the template, inherited
                // fields included. The first sighting stores false and any later sighting stores
                // true. With two fields both named "Title", each exports as "Title_" plus its
                // short ID, which keeps the XML element names distinct.
                var fieldNameLookup = new Dictionary<string, bool>();
                foreach (var templateField in template.GetFields(true))
                {
                    fieldNameLookup[templateField.Name] = fieldNameLookup.ContainsKey(templateField.Name);
                }

                foreach (var fieldID in fieldIDs)
                {
                    var field = item.Fields[fieldID];
                    var fieldInfo = new ExportFieldInfo
                        {
                            DisplayName = field.DisplayName, 
                            Name = fieldNameLookup.ContainsKey(field.Name) && fieldNameLookup[field.Name] ? field.Name + "_" + field.ID.ToShortID() : field.Name, 
                            FieldID = field.ID
                        };
                    // Fields on the template are always exported. Fields not on it are exported
                    // only when includeEmptyFields is set, and then with a null value, so the
                    // caller still gets a record for that ID.
                    if (template.ContainsField(field.ID))
                    {
                        // A field that reports no value gets null rather than going through
                        // conversion.
                        if (field.HasValue)
                        {
                            fieldInfo.Value = this.ConvertFieldValue(field);
                        }
                        else
                        {
                            fieldInfo.Value = null;
                        }
                        fieldInfos.Add(fieldInfo);
                    }
                    else if(includeEmptyFields)
                    {
                        fieldInfo.Value = null;
                        fieldInfos.Add(fieldInfo);
                    }
                }
            }
            else
            {
                // The item is still exported, but this method returns an empty list, so no
                // template fields are written for it.
                Log.Warn(string.Format("Item {0} is missing the template with the ID {1}.", item.Paths.FullPath, item.TemplateID), this);
            }

            return fieldInfos;
        }

        /// <summary>
        /// Produces one record per requested custom field, in the order of options.CustomFields;
        /// Statistics is the exception and produces four. Name is the enum member's name, which
        /// GetCustomFieldFromName parses back, and DisplayName is the first header in the static
        /// table.
        /// </summary>
        public List<ExportFieldInfo> GetCustomFieldValues(Item item, ExportOptions options, string requestScheme, string requestHost)
        {
            var fieldInfos = new List<ExportFieldInfo>();

            foreach (var customField in options.CustomFields)
            {
                var fieldInfo = new ExportFieldInfo
                    {
                        Name = customField.ToString(), 
                        DisplayName = _customFieldNames[customField].FirstOrDefault(), 
                        FieldID = ID.Null
                    };

                switch (customField)
                {
                    // Only items that pass HasPresentationPipeline get a link. The GUID is
                    // formatted as "D", which has hyphens and no braces, so the braces come from
                    // the encoded %7b and %7d around it.
                    case CustomField.ContentEditorUrl:
                        if (HasPresentationPipeline.Run(item))
                        {
                            fieldInfo.Value = string.Concat(requestScheme, "://", requestHost,
                                                               "/sitecore/shell/sitecore/content/Applications/Content%20Editor.aspx?fo=%7b",
                                                               item.ID.ToGuid().ToString("D"), "%7d");
                        }
                        else
                        {
                            fieldInfo.Value = string.Empty;
                        }
                        break;
                    case CustomField.DisplayName:
                        fieldInfo.Value = item.DisplayName;
                        break;
                    // When no version is valid at this moment, the null-conditional gives null,
                    // the comparison is false, and the value exported is "False".
                    case CustomField.IsLastPublishedVersion:
                        // True only when the item is the version publishing would pick at this
                        // moment; that is another Item object, so their version numbers are compared.
                        fieldInfo.Value = (item.Version == item.Publishing.GetValidVersion(DateTime.Now, true)?.Version).ToString();
                        break;
                    case CustomField.Language:
                        fieldInfo.Value = item.Language.Name;
                        break;
                    case CustomField.PreviewUrl:
                        // Note: that we don't use the LinkManager.GetItemUrl() here because we need to specify the query string to force it into "preview" mode.
                        if (HasPresentationPipeline.Run(item))
                        {
                            // Preview mode is fixed in the query string; the language is the item's own.
                            fieldInfo.Value = string.Concat(requestScheme, "://", requestHost, "?sc_itemid=", item.ID.ToGuid().ToString("D"), "&sc_mode=preview&sc_lang=", item.Language.Name);
                        }
                        else
                        {
                            // Items without presentation get an empty preview URL rather than a
                            // link.
                            fieldInfo.Value = string.Empty;
                        }
                        break;
                    case CustomField.Publishable:
                        // Evaluated against the current time and stored as "True" or "False".
                        fieldInfo.Value = item.Publishing.IsPublishable(DateTime.Now, true).ToString();
                        break;
                    case CustomField.Statistics:
                        // Adds four records directly, and the continue skips the shared Add below,
                        // so the record prepared above is discarded. The timestamps use the same
                        // pattern as date fields but are not converted with ToLocalTime.
                        var names = _customFieldNames[CustomField.Statistics];
                        fieldInfos.Add(new ExportFieldInfo { Value = item.Statistics.Created.ToString("yyyy-MM-dd HH:mm:ss"), Name = "Created", DisplayName = names.FirstOrDefault(), FieldID = ID.Null });
                        fieldInfos.Add(new ExportFieldInfo { Value = item.Statistics.CreatedBy, Name = "CreatedBy", DisplayName = names.Skip(1).FirstOrDefault(), FieldID = ID.Null });
                        fieldInfos.Add(new ExportFieldInfo { Value = item.Statistics.Updated.ToString("yyyy-MM-dd HH:mm:ss"), Name = "Updated", DisplayName = names.Skip(2).FirstOrDefault(), FieldID = ID.Null });
                        fieldInfos.Add(new ExportFieldInfo { Value = item.Statistics.UpdatedBy, Name = "UpdatedBy", DisplayName = names.Skip(3).FirstOrDefault(), FieldID = ID.Null });
                        continue;
                    case CustomField.TemplateName:
                        fieldInfo.Value = item.TemplateName;
                        break;
                    case CustomField.Version:
                        // Only the version number is exported, as in "3".
                        fieldInfo.Value = item.Version.Number.ToString();
                        break;
                    case CustomField.WorkflowState:
                        // Walks provider, then workflow, then state. The break inside the
                        // innermost check leaves the switch with the state's display name. Any
                        // missing step falls through to an empty string.
                        var workflowProvider = item.Database.WorkflowProvider;
                        if (workflowProvider != null)
                        {
                            var workflow = workflowProvider.GetWorkflow(item);
                            if (workflow != null)
                            {
                                var workflowState = workflow.GetState(item);
                                if (workflowState != null)
                                {
                                    fieldInfo.Value = workflowState.DisplayName;
                                    break;
                                }
                            }
                        }
                        fieldInfo.Value = string.Empty;
                        break;
                }
                fieldInfos.Add(fieldInfo);
            }

            return fieldInfos;
        }

        /// <summary>
        /// Returns the table's own header array, not a copy, so changing it would change headers
        /// for later exports. It returns null for a field that has no entry.
        /// </summary>
        public string[] GetCustomFieldNames(CustomField customField)
        {
            string[] customFieldNames = null;
            _customFieldNames.TryGetValue(customField, out customFieldNames);
            return customFieldNames;
        }

        /// <summary>
        /// Reverses the enum name used as Name in GetCustomFieldValues. Enum.TryParse is
        /// case-sensitive here and also accepts numeric strings, so a number parses even when no
        /// member has that value.
        /// </summary>
        public CustomField? GetCustomFieldFromName(string fieldName)
        {
            CustomField customField;
            if (Enum.TryParse(fieldName, out customField))
            {
                return customField;
            }

            return null;
        }

        #endregion
    }
}
