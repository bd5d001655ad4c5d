// Stand-in for Sitecore's databases: core, master and web live in memory, loaded from the
// item XML files when first used and changed by the program's own calls for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    /// <summary>One item as stored: shared values and, per language, the numbered versions.</summary>
    internal class ItemData
    {
        public ID ID;
        public string Name;
        public ID TemplateID;
        public ID ParentID;
        public Dictionary<ID, string> Shared = new Dictionary<ID, string>();
        public Dictionary<string, SortedDictionary<int, Dictionary<ID, string>>> Versions =
            new Dictionary<string, SortedDictionary<int, Dictionary<ID, string>>>(StringComparer.OrdinalIgnoreCase);

        public SortedDictionary<int, Dictionary<ID, string>> GetVersions(string language)
        {
            SortedDictionary<int, Dictionary<ID, string>> versions;
            if (!Versions.TryGetValue(language, out versions))
            {
                Versions[language] = versions = new SortedDictionary<int, Dictionary<ID, string>>();
            }
            return versions;
        }
    }

    public class Database
    {
        private static Dictionary<string, Database> _databases;
        private static readonly object _loadLock = new object();

        internal readonly Dictionary<ID, ItemData> Store = new Dictionary<ID, ItemData>();

        private Database(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public DataManager DataManager => new DataManager();

        public Sitecore.Workflows.IWorkflowProvider WorkflowProvider => new Sitecore.Workflows.Simple.WorkflowProvider(this);

        public static Database GetDatabase(string name)
        {
            Database db;
            return Databases.TryGetValue(name ?? string.Empty, out db) ? db : null;
        }

        private static Dictionary<string, Database> Databases
        {
            get
            {
                lock (_loadLock)
                {
                    if (_databases == null)
                    {
                        var all = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
                        foreach (var name in new[] { "core", "master", "web" })
                        {
                            all[name] = new Database(name);
                        }
                        _databases = all;
                        ItemLoader.Load(all, ItemsFolder);
                    }
                    return _databases;
                }
            }
        }

        private static string ItemsFolder
        {
            get
            {
                var setting = System.Configuration.ConfigurationManager.AppSettings["Avtor.ItemsFolder"];
                if (!string.IsNullOrEmpty(setting)) return setting;
                return Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "items");
            }
        }

        public Item GetItem(ID id) => GetItem(id, Context.Language);

        public Item GetItem(ID id, Language language) => GetItem(id, language, Version.Latest);

        public Item GetItem(ID id, Language language, Version version)
        {
            ItemData data;
            if (id == (object)null || !Store.TryGetValue(id, out data)) return null;
            language = language ?? Context.Language;
            var versions = data.GetVersions(language.Name);
            int number = version == (object)null || version.Number == 0 ? (versions.Count > 0 ? versions.Keys.Max() : 0) : version.Number;
            if (number != 0 && !versions.ContainsKey(number)) return null;
            return new Item(data, this, language, new Version(number));
        }

        public Item GetItem(string path) => GetItem(path, Context.Language);

        public Item GetItem(string path, Language language)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (ID.IsID(path)) return GetItem(ID.Parse(path), language);
            var current = Store.Values.FirstOrDefault(d => d.ParentID == ID.Null || d.ParentID == (object)null);
            var parts = path.Trim('/').Split('/');
            if (current == null || !parts[0].Equals(current.Name, StringComparison.OrdinalIgnoreCase)) return null;
            foreach (var part in parts.Skip(1))
            {
                current = ChildData(current.ID).FirstOrDefault(d => d.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (current == null) return null;
            }
            return GetItem(current.ID, language);
        }

        /// <summary>The item the URI names, in the URI's database.</summary>
        public static Item GetItem(ItemUri uri) => GetDatabase(uri.DatabaseName)?.GetItem(uri.ItemID, uri.Language, uri.Version);

        public Item GetRootItem() => GetRootItem(Context.Language);

        public Item GetRootItem(Language language) => GetItem("/sitecore", language);

        public TemplateItem GetTemplate(ID templateID)
        {
            var item = GetItem(templateID, Language.Parse("en"));
            return item == null ? null : new TemplateItem(item);
        }

        /// <summary>Every item of the database, in the given language.</summary>
        public IEnumerable<Item> GetAllItems(Language language) => Store.Keys.ToList().Select(id => GetItem(id, language)).Where(i => i != null);

        public IEnumerable<Item> GetAllItems() => GetAllItems(Context.Language);

        internal IEnumerable<ItemData> ChildData(ID parentID)
        {
            return Store.Values.Where(d => d.ParentID == parentID)
                .OrderBy(d => SortOrder(d)).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static int SortOrder(ItemData data)
        {
            string value;
            int order;
            return data.Shared.TryGetValue(FieldIDs.Sortorder, out value) && int.TryParse(value, out order) ? order : 0;
        }

        internal ItemData CreateData(string name, ID parentID, ID templateID, ID newID)
        {
            var data = new ItemData { ID = newID ?? ID.NewID, Name = name, ParentID = parentID, TemplateID = templateID };
            Store[data.ID] = data;
            return data;
        }

        internal void RemoveData(ID id)
        {
            foreach (var child in ChildData(id))
            {
                RemoveData(child.ID);
            }
            Store.Remove(id);
        }

        public override string ToString() => Name;
    }

    public class DataManager
    {
        public bool HasShadows(Item item) => false;
    }

    /// <summary>Reads the plain item XML files into the databases.</summary>
    internal static class ItemLoader
    {
        public static void Load(Dictionary<string, Database> databases, string folder)
        {
            if (!Directory.Exists(folder)) return;
            var pending = new List<Tuple<Database, ItemData, XElement>>();
            foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f))
            {
                var root = XDocument.Load(file).Root;
                if (root.Name.LocalName != "items") continue;
                var db = databases[(string)root.Attribute("database")];
                foreach (var element in root.Elements("item"))
                {
                    var data = new ItemData
                    {
                        ID = ID.Parse((string)element.Attribute("id")),
                        Name = (string)element.Attribute("name"),
                        TemplateID = ID.Parse((string)element.Attribute("template")),
                        ParentID = element.Attribute("parent") == null ? ID.Null : ID.Parse((string)element.Attribute("parent")),
                    };
                    db.Store[data.ID] = data;
                    pending.Add(Tuple.Create(db, data, element));
                }
            }
            // Field names resolve through the templates, so values are read once every item is in.
            foreach (var entry in pending)
            {
                var template = TemplateManager.GetTemplate(entry.Item2.TemplateID, entry.Item1);
                foreach (var field in entry.Item3.Elements("field"))
                {
                    entry.Item2.Shared[FieldID(template, field)] = field.Value;
                }
                foreach (var version in entry.Item3.Elements("version"))
                {
                    var values = new Dictionary<ID, string>();
                    foreach (var field in version.Elements("field"))
                    {
                        values[FieldID(template, field)] = field.Value;
                    }
                    entry.Item2.GetVersions((string)version.Attribute("language"))[(int?)version.Attribute("number") ?? 1] = values;
                }
            }
        }

        private static ID FieldID(Sitecore.Data.Templates.Template template, XElement field)
        {
            if (field.Attribute("id") != null) return ID.Parse((string)field.Attribute("id"));
            var name = (string)field.Attribute("name");
            var templateField = template.GetField(name);
            if (templateField == null) throw new InvalidDataException($"Field '{name}' is not on template '{template.Name}'.");
            return templateField.ID;
        }
    }
}
