// Stand-in for Sitecore's link database (Sitecore.Links): links are not stored but found on each
// call by scanning the field values of every item version for item IDs ({GUID} text, also inside
// |-separated lists), plus each item's link to its template.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Sitecore
{
    public static partial class Globals
    {
        public static Links.LinkDatabase LinkDatabase { get; } = new Links.LinkDatabase();
    }
}

namespace Sitecore.Links
{
    public class ItemLink
    {
        public ItemLink(string sourceDatabase, ID sourceItemID, Language sourceLanguage, Data.Version sourceVersion, ID sourceFieldID, string targetDatabase, ID targetItemID)
        {
            SourceDatabaseName = sourceDatabase;
            SourceItemID = sourceItemID;
            SourceItemLanguage = sourceLanguage;
            SourceItemVersion = sourceVersion;
            SourceFieldID = sourceFieldID;
            TargetDatabaseName = targetDatabase;
            TargetItemID = targetItemID;
        }

        public string SourceDatabaseName { get; }
        public ID SourceItemID { get; }
        public Language SourceItemLanguage { get; }
        public Data.Version SourceItemVersion { get; }
        public ID SourceFieldID { get; }
        public string TargetDatabaseName { get; }
        public ID TargetItemID { get; }

        public Item GetSourceItem() => Database.GetDatabase(SourceDatabaseName)?.GetItem(SourceItemID, SourceItemLanguage, SourceItemVersion);

        internal string Key => string.Join("|", SourceItemID, SourceItemLanguage?.Name, SourceItemVersion?.Number, SourceFieldID, TargetItemID);
    }

    public class LinkDatabase
    {
        private static readonly Regex IdPattern = new Regex(@"\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}");

        /// <summary>Links from any item of the item's database to the item.</summary>
        public ItemLink[] GetReferrers(Item item) => GetItemReferrers(item, true);

        public ItemLink[] GetItemReferrers(Item item, bool includeStandardValuesLinks)
        {
            // A null item gives an empty array in this stub, whereas Sitecore's link database
            // rejects a null item argument with an exception.
            if (item == null) return new ItemLink[0];
            var target = item.ID.ToString();
            return item.Database.GetAllItems()
                .SelectMany(source => Scan(source, false, value => value.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(l => l.TargetItemID == item.ID)
                .Where(l => includeStandardValuesLinks || !IsStandardValues(l.SourceItemID, item.Database))
                .ToArray();
        }

        /// <summary>Links from the item's versions (all languages) to other items.</summary>
        public ItemLink[] GetItemReferences(Item item, bool includeStandardValuesLinks)
        {
            return item == null ? new ItemLink[0] : Scan(item, includeStandardValuesLinks, value => true).ToArray();
        }

        private static bool IsStandardValues(ID id, Database database)
        {
            var source = database.GetItem(id);
            return source != null && source.Name == "__Standard Values";
        }

        private static IEnumerable<ItemLink> Scan(Item item, bool withStandardValues, Func<string, bool> mayHold)
        {
            var db = item.Database.Name;
            var versions = item.Versions.GetVersions(true);
            if (versions.Length == 0) versions = new[] { item };
            var seen = new HashSet<string>();
            var first = versions[0];
            var links = new List<ItemLink>();
            if (!ID.IsNullOrEmpty(item.TemplateID))
            {
                links.Add(new ItemLink(db, item.ID, first.Language, first.Version, ID.Null, db, item.TemplateID));
            }
            foreach (var version in versions)
            {
                foreach (var field in version.Fields)
                {
                    var value = field.GetValue(withStandardValues);
                    if (string.IsNullOrEmpty(value) || value.IndexOf('{') < 0 || !mayHold(value)) continue;
                    foreach (Match match in IdPattern.Matches(value))
                    {
                        links.Add(new ItemLink(db, item.ID, version.Language, version.Version, field.ID, db, ID.Parse(match.Value)));
                    }
                }
            }
            // Shared values show up in every version; keep one link per source version, field and target.
            return links.Where(l => seen.Add(l.Key));
        }
    }

    public static class LinkManager
    {
        /// <summary>
        /// This stub reads the value from an app setting that defaults to false. Sitecore's
        /// LinkManager takes it from its configured link provider instead.
        /// </summary>
        public static bool AddAspxExtension => Configuration.Settings.GetBoolSetting("Avtor.Links.AddAspxExtension", false);
    }

    /// <summary>
    /// Run after an item moved: the IDs in referring fields stay valid, so what is repaired is the
    /// path kept in the url attribute of link XML (&lt;link ... id="{ID}" url="/path" /&gt;) that
    /// points at the item or one of its descendants.
    /// </summary>
    public class LinkUpdaterJob
    {
        private static readonly Regex LinkElement = new Regex(@"<link\b[^>]*>", RegexOptions.IgnoreCase);
        private readonly Item _item;

        public LinkUpdaterJob(Item item)
        {
            _item = item;
        }

        public void Update()
        {
            foreach (var target in new[] { _item }.Concat(_item.Axes.GetDescendants()))
            {
                foreach (var link in Globals.LinkDatabase.GetReferrers(target).Where(l => !ID.IsNullOrEmpty(l.SourceFieldID)))
                {
                    var source = link.GetSourceItem();
                    if (source == null) continue;
                    var value = source[link.SourceFieldID];
                    var updated = LinkElement.Replace(value, m => Repoint(m.Value, target));
                    if (updated == value) continue;
                    source.Editing.BeginEdit();
                    source[link.SourceFieldID] = updated;
                    source.Editing.EndEdit();
                }
            }
        }

        private static string Repoint(string element, Item target)
        {
            var id = Regex.Match(element, "\\bid=\"([^\"]*)\"");
            var url = Regex.Match(element, "\\burl=\"([^\"]*)\"");
            if (!id.Success || !url.Success || !ID.IsID(id.Groups[1].Value) || ID.Parse(id.Groups[1].Value) != target.ID) return element;
            var path = url.Groups[1].Value.StartsWith("/sitecore/", StringComparison.OrdinalIgnoreCase) ? target.Paths.FullPath : target.Paths.ContentPath;
            return element.Substring(0, url.Groups[1].Index) + path + element.Substring(url.Groups[1].Index + url.Groups[1].Length);
        }
    }
}
