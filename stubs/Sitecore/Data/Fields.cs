// Stand-in for Sitecore's fields: Field, the field collection and the typed field views.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;

namespace Sitecore.Data.Fields
{
    public class Field
    {
        public Field(ID fieldID, Item item)
        {
            ID = fieldID;
            Item = item;
        }

        public ID ID { get; }
        public Item Item { get; }
        public Database Database => Item.Database;
        public Globalization.Language Language => Item.Language;
        public TemplateField Definition => TemplateManager.GetTemplate(Item.TemplateID, Item.Database)?.GetField(ID);
        public string Name => Definition?.Name ?? string.Empty;
        public string DisplayName => Definition?.DisplayName ?? Name;
        public string Type => Definition?.Type ?? string.Empty;
        public string TypeKey => Type.ToLowerInvariant();
        public string Source => Definition?.Source ?? string.Empty;
        public bool Shared => Definition?.IsShared ?? false;
        public bool Unversioned => Definition?.IsUnversioned ?? false;
        public bool CanWrite => Item.Access.CanWrite();
        public bool HasValue => Item.GetValue(ID, false) != null;
        public bool ContainsStandardValue => !HasValue && Item.GetValue(ID) != null;
        public bool InheritsValueFromOtherItem => ContainsStandardValue;

        public string Value
        {
            get => Item.GetValue(ID) ?? string.Empty;
            set => Item.SetValue(ID, value);
        }

        public string GetValue(bool allowStandardValue) => Item.GetValue(ID, allowStandardValue);

        public void Reset()
        {
            Item.Data.Shared.Remove(ID);
            Item.VersionValues?.Remove(ID);
            if (Unversioned) foreach (var values in Item.Data.GetVersions(Item.Language.Name).Values) values.Remove(ID);
        }

        public override string ToString() => Value;
    }

    public class FieldCollection : IEnumerable<Field>
    {
        private readonly Item _item;

        public FieldCollection(Item item)
        {
            _item = item;
        }

        private Template Template => TemplateManager.GetTemplate(_item.TemplateID, _item.Database);

        public Field this[string name]
        {
            get
            {
                if (ID.IsID(name)) return this[ID.Parse(name)];
                var field = Template?.GetField(name);
                return field == null ? null : new Field(field.ID, _item);
            }
        }

        public Field this[ID id] => new Field(id, _item);

        public IEnumerator<Field> GetEnumerator() =>
            (Template?.GetFields(true) ?? new TemplateField[0]).Select(f => new Field(f.ID, _item)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CustomFieldBase
    {
        protected CustomFieldBase(Field innerField)
        {
            InnerField = innerField;
        }

        public Field InnerField { get; }

        public string Value
        {
            get => InnerField.Value;
            set => InnerField.Value = value;
        }

        public override string ToString() => Value;
    }

    public class CheckboxField : CustomFieldBase
    {
        public CheckboxField(Field field) : base(field)
        {
        }

        public bool Checked
        {
            get => Value == "1";
            set => Value = value ? "1" : string.Empty;
        }

        public static implicit operator CheckboxField(Field field) => field == null ? null : new CheckboxField(field);
    }

    public class DateField : CustomFieldBase
    {
        public DateField(Field field) : base(field)
        {
        }

        public DateTime DateTime => DateUtil.IsoDateToDateTime(Value, DateTime.MinValue);

        public static implicit operator DateField(Field field) => field == null ? null : new DateField(field);
    }

    public class LookupField : CustomFieldBase
    {
        public LookupField(Field field) : base(field)
        {
        }

        public Item TargetItem => ID.IsID(Value) ? InnerField.Database.GetItem(ID.Parse(Value), InnerField.Language) : null;

        public static implicit operator LookupField(Field field) => field == null ? null : new LookupField(field);
    }

    public class MultilistField : CustomFieldBase
    {
        public MultilistField(Field field) : base(field)
        {
        }

        public string[] Items => Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        public ID[] TargetIDs => Items.Where(ID.IsID).Select(ID.Parse).ToArray();

        public static implicit operator MultilistField(Field field) => field == null ? null : new MultilistField(field);
    }

    /// <summary>A general link value: &lt;link linktype="internal|external|media|mailto|anchor|javascript" url="" id="" text="" target="" /&gt;.</summary>
    public class LinkField : CustomFieldBase
    {
        public LinkField(Field field) : base(field)
        {
        }

        private string Attribute(string name)
        {
            if (string.IsNullOrEmpty(Value)) return string.Empty;
            try
            {
                return (string)System.Xml.Linq.XElement.Parse(Value).Attribute(name) ?? string.Empty;
            }
            catch (System.Xml.XmlException)
            {
                return string.Empty;
            }
        }

        public string LinkType => Attribute("linktype");
        public string Url => Attribute("url");
        public string Anchor => Attribute("anchor");
        public ID TargetID => ID.IsID(Attribute("id")) ? ID.Parse(Attribute("id")) : ID.Null;
        public Item TargetItem => TargetID.IsNull ? null : InnerField.Database.GetItem(TargetID, InnerField.Language);

        public static implicit operator LinkField(Field field) => field == null ? null : new LinkField(field);
    }

    /// <summary>An image value: &lt;image mediaid="" alt="" /&gt;.</summary>
    public class ImageField : CustomFieldBase
    {
        public ImageField(Field field) : base(field)
        {
        }

        private string Attribute(string name)
        {
            if (string.IsNullOrEmpty(Value)) return string.Empty;
            return (string)System.Xml.Linq.XElement.Parse(Value).Attribute(name) ?? string.Empty;
        }

        public ID MediaID => ID.IsID(Attribute("mediaid")) ? ID.Parse(Attribute("mediaid")) : ID.Null;
        public Item MediaItem => MediaID.IsNull ? null : InnerField.Database.GetItem(MediaID);

        public static implicit operator ImageField(Field field) => field == null ? null : new ImageField(field);
    }

    public static class FieldTypeManager
    {
        /// <summary>The field type item of that name under /sitecore/system/Field types in core.</summary>
        public static Item GetFieldTypeItem(string type)
        {
            var root = Client.CoreDatabase.GetItem("/sitecore/system/Field types");
            return root?.Axes.GetDescendants().FirstOrDefault(i => i.Name.Equals(type, StringComparison.OrdinalIgnoreCase));
        }
    }
}
