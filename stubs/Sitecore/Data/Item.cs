// Stand-in for Sitecore's Item and its helper views (paths, versions, locking, statistics ...),
// working on the in-memory databases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Fields;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data.Items
{
    public class Item
    {
        internal readonly ItemData Data;
        private bool _editing;

        internal Item(ItemData data, Database database, Language language, Version version)
        {
            Data = data;
            Database = database;
            Language = language;
            Version = version;
        }

        public ID ID => Data.ID;
        public string Name { get => Data.Name; set => Data.Name = value; }
        public Database Database { get; }
        public Language Language { get; }
        public Version Version { get; }
        public ID TemplateID => Data.TemplateID;
        public TemplateItem Template => Database.GetTemplate(TemplateID);
        public string TemplateName => Template?.Name ?? string.Empty;
        public ID ParentID => Data.ParentID;
        public Item Parent => Database.GetItem(ParentID, Language);
        public string DisplayName => StringUtil.GetString(this[FieldIDs.DisplayName], Name);
        public ItemUri Uri => new ItemUri(ID, Language, Version, Database.Name);
        public FieldCollection Fields => new FieldCollection(this);
        public ChildList Children => new ChildList(Database.ChildData(ID).Select(d => Database.GetItem(d.ID, Language)));
        public ChildList GetChildren() => Children;
        public bool HasChildren => Database.ChildData(ID).Any();
        public bool IsItemClone => false;
        public bool IsClone => false;
        public ItemPath Paths => new ItemPath(this);
        public ItemVersions Versions => new ItemVersions(this);
        public ItemAxes Axes => new ItemAxes(this);
        public ItemStatistics Statistics => new ItemStatistics(this);
        public ItemLocking Locking => new ItemLocking(this);
        public ItemAppearance Appearance => new ItemAppearance(this);
        public ItemEditing Editing => new ItemEditing(this);
        public ItemAccess Access => new ItemAccess(this);
        public ItemState State => new ItemState(this);
        public ItemHelp Help => new ItemHelp(this);
        public ItemPublishing Publishing => new ItemPublishing(this);
        public ItemRuntimeSettings RuntimeSettings => new ItemRuntimeSettings(this);

        internal Dictionary<ID, string> VersionValues
        {
            get
            {
                Dictionary<ID, string> values = null;
                return Version.Number > 0 && Data.GetVersions(Language.Name).TryGetValue(Version.Number, out values) ? values : null;
            }
        }

        public string this[string fieldName]
        {
            get => Fields[fieldName]?.Value ?? string.Empty;
            set => Fields[fieldName].Value = value;
        }

        public string this[ID fieldID]
        {
            get => GetValue(fieldID) ?? string.Empty;
            set => SetValue(fieldID, value);
        }

        internal string GetValue(ID fieldID, bool standardValue = true)
        {
            string value;
            var versionValues = VersionValues;
            if (versionValues != null && versionValues.TryGetValue(fieldID, out value)) return value;
            if (Data.Shared.TryGetValue(fieldID, out value)) return value;
            if (!standardValue) return null;
            var standardValues = Template?.StandardValues;
            return standardValues != null && standardValues.ID != ID ? standardValues.GetValue(fieldID, false) : null;
        }

        internal void SetValue(ID fieldID, string value)
        {
            var templateField = TemplateManager.GetTemplate(TemplateID, Database)?.GetField(fieldID);
            var shared = templateField == null || templateField.IsShared || VersionValues == null;
            // An unversioned field keeps one value per language: the language's other versions get it too.
            if (!shared && templateField.IsUnversioned) foreach (var values in Data.GetVersions(Language.Name).Values) values[fieldID] = value;
            (shared ? Data.Shared : VersionValues)[fieldID] = value;
        }

        internal void BeginEdit() => _editing = true;

        internal bool EndEdit(bool updateStatistics, bool silent)
        {
            if (!_editing) return false;
            _editing = false;
            if (updateStatistics && !StatisticDisabler.Active)
            {
                SetValue(FieldIDs.Updated, DateUtil.IsoNow);
                SetValue(FieldIDs.UpdatedBy, Context.User.Name);
                SetValue(FieldIDs.Revision, Guid.NewGuid().ToString("D"));
            }
            if (!silent) Sitecore.Events.Event.RaiseEvent("item:saved", this);
            return true;
        }

        public Item Add(string name, TemplateItem template) => ItemManager.CreateItem(name, this, template.ID);

        public void Delete()
        {
            Database.RemoveData(ID);
            Sitecore.Events.Event.RaiseEvent("item:deleted", this, ParentID);
        }

        /// <summary>
        /// Recycle deletes the item through Delete and returns a fresh random Guid that no archive
        /// records, unlike Sitecore, where Recycle moves the item to the recycle bin so it can be
        /// restored.
        /// </summary>
        public Guid Recycle()
        {
            Delete();
            return Guid.NewGuid();
        }

        public Item CopyTo(Item destination, string copyName) => CopyTo(destination, copyName, ID.NewID, true);

        public Item CopyTo(Item destination, string copyName, ID copyID, bool deep)
        {
            var copy = destination.Database.CreateData(copyName, destination.ID, TemplateID, copyID);
            foreach (var pair in Data.Shared) copy.Shared[pair.Key] = pair.Value;
            foreach (var language in Data.Versions)
            {
                var versions = copy.GetVersions(language.Key);
                foreach (var version in language.Value) versions[version.Key] = new Dictionary<ID, string>(version.Value);
            }
            if (deep)
            {
                foreach (var child in Database.ChildData(ID)) Database.GetItem(child.ID, Language).CopyTo(destination.Database.GetItem(copy.ID, Language), child.Name, ID.NewID, true);
            }
            return destination.Database.GetItem(copy.ID, Language);
        }

        public Item Duplicate(string copyName) => CopyTo(Parent, copyName);

        public void MoveTo(Item destination)
        {
            Data.ParentID = destination.ID;
            Sitecore.Events.Event.RaiseEvent("item:moved", this);
        }

        /// <summary>
        /// Reload does nothing in this stub, unlike Sitecore, which reloads the item's data from
        /// its database. Values read here always come straight from the in-memory data anyway.
        /// </summary>
        public void Reload()
        {
        }

        // As in Sitecore, an Item has no equality of its own: two objects of one version are not ==.
        public override string ToString() => Paths.FullPath;
    }

    /// <summary>The stand-in has no clones, so there is nothing to unclone.</summary>
    public class CloneItem
    {
        public CloneItem(Item item)
        {
        }

        public Item Unclone() => null;
    }

    public class ChildList : IEnumerable<Item>
    {
        private readonly List<Item> _items;

        public ChildList(IEnumerable<Item> items)
        {
            _items = items.Where(i => i != null).ToList();
        }

        public Item this[string name] => _items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public Item this[ID id] => _items.FirstOrDefault(i => i.ID == id);

        public Item[] ToArray() => _items.ToArray();

        public IEnumerator<Item> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class ItemPath
    {
        private readonly Item _item;

        public ItemPath(Item item)
        {
            _item = item;
        }

        public string FullPath => _item.Parent == null ? "/" + _item.Name : _item.Parent.Paths.FullPath + "/" + _item.Name;
        public string Path => FullPath;
        public string LongID => string.Join("/", _item.Axes.GetAncestors().Concat(new[] { _item }).Select(i => i.ID.ToString())).Insert(0, "/");
        public bool IsMediaItem => FullPath.StartsWith("/sitecore/media library/", StringComparison.OrdinalIgnoreCase);
        public bool IsContentItem => FullPath.StartsWith("/sitecore/content/", StringComparison.OrdinalIgnoreCase);
        public string MediaPath => IsMediaItem ? FullPath.Substring("/sitecore/media library".Length) : string.Empty;
        public string ContentPath => IsContentItem ? FullPath.Substring("/sitecore/content".Length) : FullPath;

        public bool IsDescendantOf(Item item) => _item.Axes.GetAncestors().Any(a => a.ID == item.ID);

        public string GetPath(string rootPath, string separator)
        {
            var path = FullPath;
            if (!string.IsNullOrEmpty(rootPath) && path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(rootPath.Length);
            }
            return path.Trim('/').Replace("/", separator);
        }
    }

    public class ItemVersions
    {
        private readonly Item _item;

        public ItemVersions(Item item)
        {
            _item = item;
        }

        private SortedDictionary<int, Dictionary<ID, string>> Stored => _item.Data.GetVersions(_item.Language.Name);

        public int Count => Stored.Count;

        public Version[] GetVersionNumbers() => Stored.Keys.Select(n => new Version(n)).ToArray();

        public Item[] GetVersions() => Stored.Keys.Select(n => _item.Database.GetItem(_item.ID, _item.Language, new Version(n))).ToArray();

        public Item[] GetVersions(bool includeAllLanguages) => includeAllLanguages
            ? _item.Data.Versions.SelectMany(l => l.Value.Keys.Select(n => _item.Database.GetItem(_item.ID, Language.Parse(l.Key), new Version(n)))).ToArray()
            : GetVersions();

        public Item AddVersion()
        {
            var number = Count == 0 ? 1 : Stored.Keys.Max() + 1;
            var current = _item.VersionValues;
            Stored[number] = current == null ? new Dictionary<ID, string>() : new Dictionary<ID, string>(current);
            var added = _item.Database.GetItem(_item.ID, _item.Language, new Version(number));
            added.SetValue(FieldIDs.Created, DateUtil.IsoNow);
            added.SetValue(FieldIDs.CreatedBy, Context.User.Name);
            added.SetValue(FieldIDs.Revision, Guid.NewGuid().ToString("D"));
            added.SetValue(FieldIDs.Lock, string.Empty);
            return added;
        }
    }

    public class ItemAxes
    {
        private readonly Item _item;

        public ItemAxes(Item item)
        {
            _item = item;
        }

        /// <summary>From the root down to the parent.</summary>
        public Item[] GetAncestors()
        {
            var result = new List<Item>();
            for (var parent = _item.Parent; parent != null; parent = parent.Parent) result.Insert(0, parent);
            return result.ToArray();
        }

        public Item[] GetDescendants() => _item.Children.SelectMany(c => new[] { c }.Concat(c.Axes.GetDescendants())).ToArray();
    }

    public class ItemStatistics
    {
        private readonly Item _item;

        public ItemStatistics(Item item)
        {
            _item = item;
        }

        public DateTime Created => DateUtil.IsoDateToDateTime(_item[FieldIDs.Created], DateTime.MinValue);
        public string CreatedBy => _item[FieldIDs.CreatedBy];
        public DateTime Updated => DateUtil.IsoDateToDateTime(_item[FieldIDs.Updated], DateTime.MinValue);
        public string UpdatedBy => _item[FieldIDs.UpdatedBy];
        public string Revision => _item[FieldIDs.Revision];
    }

    /// <summary>The lock is kept in the __Lock field as &lt;r owner="..." date="..." /&gt;.</summary>
    public class ItemLocking
    {
        private readonly Item _item;

        public ItemLocking(Item item)
        {
            _item = item;
        }

        public string GetOwner()
        {
            var value = _item[FieldIDs.Lock];
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return (string)System.Xml.Linq.XElement.Parse(value).Attribute("owner") ?? string.Empty;
        }

        public string GetOwnerWithoutDomain()
        {
            var owner = GetOwner();
            return owner.Substring(owner.IndexOf('\\') + 1);
        }

        public bool IsLocked() => GetOwner().Length > 0;

        public bool HasLock() => IsLocked() && GetOwner().Equals(Context.User.Name, StringComparison.OrdinalIgnoreCase);

        public bool CanLock() => !IsLocked() && _item.Access.CanWrite();

        public bool Lock()
        {
            if (!CanLock()) return false;
            Write($"<r owner=\"{Context.User.Name}\" date=\"{DateUtil.IsoNow}\" />");
            return true;
        }

        public bool Unlock()
        {
            Write(string.Empty);
            return true;
        }

        private void Write(string value)
        {
            using (new EditContext(_item, false, true))
            {
                _item[FieldIDs.Lock] = value;
            }
        }
    }

    public class ItemAppearance
    {
        private readonly Item _item;

        public ItemAppearance(Item item)
        {
            _item = item;
        }

        public string DisplayName => _item.DisplayName;
        public string Icon => StringUtil.GetString(_item[FieldIDs.Icon], _item.Template?.InnerItem[FieldIDs.Icon], Sitecore.Configuration.Settings.DefaultIcon);
        public bool Hidden => _item[FieldIDs.Hidden] == "1";
        public bool ReadOnly => _item[FieldIDs.ReadOnly] == "1";
        public string Style => _item[FieldIDs.Style];
    }

    public class ItemEditing
    {
        private readonly Item _item;

        public ItemEditing(Item item)
        {
            _item = item;
        }

        public void BeginEdit() => _item.BeginEdit();

        public bool EndEdit() => _item.EndEdit(true, false);

        public bool EndEdit(bool updateStatistics, bool silent) => _item.EndEdit(updateStatistics, silent);
    }

    /// <summary>The user's rights on the item, from its __Security field.</summary>
    public class ItemAccess
    {
        private readonly Item _item;

        public ItemAccess(Item item)
        {
            _item = item;
        }

        public bool CanRead() => Can("item:read");
        public bool CanWrite() => Can("item:write");
        /// <summary>
        /// CanWriteLanguage always gives true in this stub, unlike Sitecore, which checks the
        /// user's language write right.
        /// </summary>
        public bool CanWriteLanguage() => true;
        public bool CanCreate() => Can("item:create");
        public bool CanDelete() => Can("item:delete");
        public bool CanRename() => Can("item:rename");

        // The item's own __Security field denies rights to a user ("au|sitecore\editor|pe|-item:delete|");
        // administrators have every right, and so has everyone while a SecurityDisabler is active.
        private bool Can(string right) => Sitecore.SecurityModel.SecurityDisabler.Active || Context.User.IsAdministrator || !(_item["__Security"] ?? string.Empty)
            .Split(new[] { "au|" }, StringSplitOptions.RemoveEmptyEntries)
            .Any(e => e.StartsWith(Context.User.Name + "|", StringComparison.OrdinalIgnoreCase) && e.Contains("|-" + right + "|"));
    }

    public class ItemState
    {
        private readonly Item _item;

        public ItemState(Item item)
        {
            _item = item;
        }

        public bool CanEdit() => !_item.Appearance.ReadOnly && (!_item.Locking.IsLocked() || _item.Locking.HasLock());

        public bool CanSave() => CanEdit();
    }

    public class ItemHelp
    {
        private readonly Item _item;

        public ItemHelp(Item item)
        {
            _item = item;
        }

        public string Text => _item["__Long description"];
    }

    public class ItemPublishing
    {
        private readonly Item _item;

        public ItemPublishing(Item item)
        {
            _item = item;
        }

        public bool NeverPublish => _item[FieldIDs.NeverPublish] == "1";

        /// <summary>
        /// The date argument is ignored in this stub, unlike Sitecore, where publishing date
        /// restrictions also decide whether the item is publishable at that date.
        /// </summary>
        public bool IsPublishable(DateTime date, bool checkWorkflow) =>
            !NeverPublish && (!checkWorkflow || IsApproved(_item));

        /// <summary>The latest version in the item's language that is approved by its workflow.</summary>
        public Item GetValidVersion(DateTime date, bool requireApproved)
        {
            // The date argument is ignored here as well, unlike Sitecore, which also applies the
            // versions' publishing date restrictions at that date. Only NeverPublish and workflow
            // approval are checked.
            if (NeverPublish) return null;
            return _item.Versions.GetVersions().Reverse().FirstOrDefault(v => !requireApproved || IsApproved(v));
        }

        private static bool IsApproved(Item version)
        {
            var state = version[FieldIDs.WorkflowState];
            if (string.IsNullOrEmpty(state)) return true;
            var stateItem = version.Database.GetItem(state);
            return stateItem != null && stateItem["Final"] == "1";
        }
    }

    public class ItemRuntimeSettings
    {
        private readonly Item _item;

        public ItemRuntimeSettings(Item item)
        {
            _item = item;
        }

        public bool IsVirtual => false;
        public Database OwnerDatabase => _item.Database;
    }
}
