// Stand-in for Sitecore's templates and managers: templates are read from the template, section
// and field items of the in-memory databases.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Text;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data.Items
{
    public class CustomItem
    {
        public CustomItem(Item innerItem)
        {
            InnerItem = innerItem;
        }

        public Item InnerItem { get; }
        public ID ID => InnerItem.ID;
        public string Name => InnerItem.Name;
        public string DisplayName => InnerItem.DisplayName;
        public Database Database => InnerItem.Database;
    }

    public class TemplateItem : CustomItem
    {
        public TemplateItem(Item innerItem) : base(innerItem)
        {
        }

        public Template Template => TemplateManager.GetTemplate(ID, Database);
        public TemplateSectionItem[] GetSections() => InnerItem.Children.Where(c => c.TemplateID == TemplateIDs.TemplateSection).Select(c => new TemplateSectionItem(c)).ToArray();
        public Item StandardValues => InnerItem.Children["__Standard Values"];

        public static implicit operator TemplateItem(Item item) => item == null ? null : new TemplateItem(item);
    }

    public class TemplateSectionItem : CustomItem
    {
        public TemplateSectionItem(Item innerItem) : base(innerItem)
        {
        }

        public int Sortorder => MainUtil.GetInt(InnerItem[FieldIDs.Sortorder], 0);
        public TemplateFieldItem[] GetFields() => InnerItem.Children.Where(c => c.TemplateID == TemplateIDs.TemplateField).Select(c => new TemplateFieldItem(c)).ToArray();
    }

    public class TemplateFieldItem : CustomItem
    {
        public TemplateFieldItem(Item innerItem) : base(innerItem)
        {
        }

        public string Type => InnerItem["Type"];
        public string Source => InnerItem["Source"];
        public string Title => StringUtil.GetString(InnerItem["Title"], Name);
        public bool IsShared => InnerItem["Shared"] == "1";
        public bool IsUnversioned => InnerItem["Unversioned"] == "1";
        public int Sortorder => MainUtil.GetInt(InnerItem[FieldIDs.Sortorder], 0);
    }
}

namespace Sitecore.Data.Templates
{
    public class Template
    {
        private readonly TemplateItem _item;

        internal Template(TemplateItem item)
        {
            _item = item;
        }

        public ID ID => _item.ID;
        public string Name => _item.Name;
        public Database Database => _item.Database;

        public ID[] BaseIDs
        {
            get
            {
                var ids = new ListString(_item.InnerItem.GetValue(FieldIDs.BaseTemplate, false)).Where(ID.IsID).Select(ID.Parse).ToList();
                if (ID != TemplateIDs.StandardTemplate && !ids.Contains(TemplateIDs.StandardTemplate)) ids.Add(TemplateIDs.StandardTemplate);
                return ids.ToArray();
            }
        }

        public Template[] GetBaseTemplates() => BaseIDs.Select(id => TemplateManager.GetTemplate(id, Database)).Where(t => t != null).ToArray();

        public TemplateSection[] GetSections() => _item.GetSections().Select(s => new TemplateSection(s, this)).ToArray();

        public TemplateField[] GetFields() => GetSections().SelectMany(s => s.GetFields()).ToArray();

        /// <summary>Own fields first, then those of the base templates, each field once.</summary>
        public TemplateField[] GetFields(bool includeInherited)
        {
            if (!includeInherited) return GetFields();
            var result = new List<TemplateField>();
            var seen = new HashSet<ID>();
            Collect(this, result, seen, new HashSet<ID>());
            return result.ToArray();
        }

        private static void Collect(Template template, List<TemplateField> result, HashSet<ID> seen, HashSet<ID> visited)
        {
            if (!visited.Add(template.ID)) return;
            result.AddRange(template.GetFields().Where(f => seen.Add(f.ID)));
            foreach (var baseTemplate in template.GetBaseTemplates()) Collect(baseTemplate, result, seen, visited);
        }

        public TemplateField GetField(ID fieldID) => GetFields(true).FirstOrDefault(f => f.ID == fieldID);

        public TemplateField GetField(string name) =>
            ID.IsID(name) ? GetField(ID.Parse(name)) : GetFields(true).FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public bool ContainsField(ID fieldID) => GetField(fieldID) != null;

        public bool InheritsFrom(ID templateID) => ID == templateID || GetBaseTemplates().Any(t => t.InheritsFrom(templateID));
    }

    public class TemplateSection
    {
        private readonly TemplateSectionItem _item;

        internal TemplateSection(TemplateSectionItem item, Template template)
        {
            _item = item;
            Template = template;
        }

        public string Name => _item.Name;
        public int Sortorder => _item.Sortorder;
        public Template Template { get; }

        public TemplateField[] GetFields() => _item.GetFields().Select(f => new TemplateField(f, this)).ToArray();
    }

    public class TemplateField
    {
        private readonly TemplateFieldItem _item;

        internal TemplateField(TemplateFieldItem item, TemplateSection section)
        {
            _item = item;
            Section = section;
        }

        public ID ID => _item.ID;
        public string Name => _item.Name;
        public string DisplayName => _item.DisplayName;
        public string Title => _item.Title;
        public string Type => _item.Type;
        public string Source => _item.Source;
        public bool IsShared => _item.IsShared;
        public bool IsUnversioned => _item.IsUnversioned;
        public int Sortorder => _item.Sortorder;
        public TemplateSection Section { get; }
        public Template Template => Section.Template;
    }
}

namespace Sitecore.Data.Managers
{
    public static class TemplateManager
    {
        public static Template GetTemplate(ID templateID, Database database)
        {
            // Every call reads the template item in English and builds a new Template from it.
            // Sitecore serves templates from its template engine's cache instead.
            var item = database?.GetItem(templateID, Language.Parse("en"));
            return item == null ? null : new Template(new TemplateItem(item));
        }

        public static Template GetTemplate(Item item) => GetTemplate(item.TemplateID, item.Database);
    }

    public static class ItemManager
    {
        public static Item CreateItem(string name, Item destination, ID templateID) => CreateItem(name, destination, templateID, ID.NewID);

        /// <summary>Creates the item with version 1 in the destination's language, stamped with the current user and time.</summary>
        public static Item CreateItem(string name, Item destination, ID templateID, ID newID)
        {
            var data = destination.Database.CreateData(name, destination.ID, templateID, newID);
            data.Shared[FieldIDs.Created] = DateUtil.IsoNow;
            data.Shared[FieldIDs.CreatedBy] = Context.User.Name;
            data.GetVersions(destination.Language.Name)[1] = new Dictionary<ID, string>
            {
                { FieldIDs.Created, DateUtil.IsoNow },
                { FieldIDs.CreatedBy, Context.User.Name },
                { FieldIDs.Revision, Guid.NewGuid().ToString("D") },
            };
            var item = destination.Database.GetItem(data.ID, destination.Language);
            Sitecore.Events.Event.RaiseEvent("item:created", item);
            return item;
        }

        /// <summary>
        /// The securityCheck argument is ignored, so children the current user cannot read still
        /// count. Sitecore takes access rights into account when the check is enabled.
        /// </summary>
        public static bool HasChildren(Item item, Sitecore.SecurityModel.SecurityCheck securityCheck) => item.HasChildren;
    }

    public static class LanguageManager
    {
        public static Language DefaultLanguage => Language.Parse("en");

        /// <summary>A language defined under /sitecore/system/Languages of the content database, else null.</summary>
        public static Language GetLanguage(string name) => GetLanguage(name, Context.ContentDatabase);

        public static Language GetLanguage(string name, Database database) =>
            IsLanguageNameDefined(database, name) ? Language.Parse(name) : null;

        public static bool IsLanguageNameDefined(Database database, string name) =>
            !string.IsNullOrEmpty(name) && GetLanguages(database).Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public static LanguageCollection GetLanguages(Database database)
        {
            var folder = database.GetItem("/sitecore/system/Languages", Language.Parse("en"));
            return new LanguageCollection(folder == null ? new Language[0] : folder.Children.Where(i => i.TemplateID == TemplateIDs.Language).Select(i => Language.Parse(i.Name)));
        }
    }
}

namespace Sitecore.Data
{
    public class EditContext : IDisposable
    {
        private readonly Item _item;
        private readonly bool _updateStatistics;
        private readonly bool _silent;

        public EditContext(Item item) : this(item, true, false)
        {
        }

        public EditContext(Item item, bool updateStatistics, bool silent)
        {
            _item = item;
            _updateStatistics = updateStatistics;
            _silent = silent;
            item.Editing.BeginEdit();
        }

        public void Dispose() => _item.Editing.EndEdit(_updateStatistics, _silent);
    }

    public enum StatisticDisablerState
    {
        Normal,
        ForceDisabled
    }

    /// <summary>While alive, ended edits leave the items' statistics as they were.</summary>
    public class StatisticDisabler : IDisposable
    {
        [ThreadStatic]
        internal static bool Active;

        private readonly bool _previous = Active;

        public StatisticDisabler(StatisticDisablerState state)
        {
            Active = state == StatisticDisablerState.ForceDisabled;
        }

        public void Dispose() => Active = _previous;
    }

    public static class ItemUtil
    {
        /// <summary>"Copy of NAME", numbered when the destination already has such a child.</summary>
        public static string GetCopyOfName(Item destination, string name)
        {
            var copyName = "Copy of " + name;
            for (var i = 1; destination.Children[copyName] != null; i++) copyName = "Copy of " + name + " " + i;
            return copyName;
        }
    }
}

namespace Sitecore.Data.Proxies
{
    public static class ProxyManager
    {
        /// <summary>
        /// The item comes back exactly as given, and throwOnError is ignored. Sitecore's
        /// ProxyManager resolves a proxy item to its source item.
        /// </summary>
        public static Item GetRealItem(Item item, bool throwOnError) => item;
    }
}
