// Stand-in for Sitecore's identifiers: ID, ShortID, Version and ItemUri.
using System;
using System.ComponentModel;
using System.Globalization;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    [Serializable]
    [TypeConverter(typeof(IDConverter))]
    public class ID : IComparable
    {
        private readonly Guid _guid;

        public static readonly ID Null = new ID(Guid.Empty);

        public ID(Guid guid)
        {
            _guid = guid;
        }

        public ID(string id) : this(Guid.Parse(id))
        {
        }

        public Guid Guid => _guid;

        public bool IsNull => _guid == Guid.Empty;

        public static ID NewID => new ID(Guid.NewGuid());

        public static ID Parse(string value) => new ID(Guid.Parse(value));

        public static bool IsID(string value) => Guid.TryParse(value, out _);

        public static bool IsNullOrEmpty(ID id) => id == (object)null || id.IsNull;

        public Guid ToGuid() => _guid;

        public ShortID ToShortID() => new ShortID(this);

        public override string ToString() => _guid.ToString("B").ToUpperInvariant();

        public override bool Equals(object obj) => obj is ID other && other._guid == _guid;

        public override int GetHashCode() => _guid.GetHashCode();

        public int CompareTo(object obj) => _guid.CompareTo(((ID)obj)._guid);

        public static bool operator ==(ID a, ID b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(ID a, ID b) => !(a == b);
    }

    /// <summary>Reads an ID from its text, so that JSON and markup can carry it.</summary>
    public class IDConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text ? ID.Parse(text) : base.ConvertFrom(context, culture, value);
    }

    public class ShortID
    {
        private readonly ID _id;

        public ShortID(ID id)
        {
            _id = id;
        }

        public ShortID(Guid guid) : this(new ID(guid))
        {
        }

        public static bool IsShortID(string value) => value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out _);

        public static ShortID Parse(string value) => new ShortID(Guid.Parse(value));

        public static string Decode(string value) => Parse(value).ToID().ToString();

        public static ID DecodeID(string value) => Parse(value).ToID();

        public ID ToID() => _id;

        public override string ToString() => _id.Guid.ToString("N").ToUpperInvariant();
    }

    [Serializable]
    public class Version
    {
        public static readonly Version Latest = new Version(0);

        public Version(int number)
        {
            Number = number;
        }

        public int Number { get; }

        public static Version Parse(string value) => new Version(int.Parse(value));

        public static Version Parse(int value) => new Version(value);

        public static bool TryParse(string value, out Version version)
        {
            int number;
            version = int.TryParse(value, out number) ? new Version(number) : null;
            return version != null;
        }

        public override string ToString() => Number.ToString();

        public override bool Equals(object obj) => obj is Version v && v.Number == Number;

        public override int GetHashCode() => Number;

        public static bool operator ==(Version a, Version b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(Version a, Version b) => !(a == b);
    }

    public class ItemUri
    {
        public ItemUri(ID itemID, Language language, Version version, string databaseName)
        {
            ItemID = itemID;
            Language = language;
            Version = version;
            DatabaseName = databaseName;
        }

        public ItemUri(string uri)
        {
            var parsed = Parse(uri);
            ItemID = parsed.ItemID;
            Language = parsed.Language;
            Version = parsed.Version;
            DatabaseName = parsed.DatabaseName;
        }

        public ID ItemID { get; }
        public Language Language { get; }
        public Version Version { get; }
        public string DatabaseName { get; }

        public static ItemUri Parse(string uri)
        {
            // sitecore://master/{ID}?lang=en&ver=1
            var rest = uri.Substring("sitecore://".Length);
            var slash = rest.IndexOf('/');
            var query = rest.IndexOf('?');
            var db = rest.Substring(0, slash);
            var id = rest.Substring(slash + 1, (query < 0 ? rest.Length : query) - slash - 1);
            var lang = Language.Parse(StringUtil.ExtractParameter("lang", query < 0 ? "" : rest.Substring(query + 1)));
            var ver = StringUtil.ExtractParameter("ver", query < 0 ? "" : rest.Substring(query + 1));
            return new ItemUri(ID.Parse(id), lang, ver.Length > 0 ? Version.Parse(ver) : Version.Latest, db);
        }

        public override string ToString() => $"sitecore://{DatabaseName}/{ItemID}?lang={Language}&ver={Version}";
    }
}
