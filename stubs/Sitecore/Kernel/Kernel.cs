// Stand-in for Sitecore's kernel helpers: the request context, utilities, diagnostics and text lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;

namespace Sitecore
{
    public static partial class Context
    {
        /// <summary>From the sc_user cookie, else the Avtor.DefaultUser setting, else sitecore\admin.</summary>
        public static User User
        {
            get
            {
                var name = HttpContext.Current?.Request.Cookies["sc_user"]?.Value;
                if (string.IsNullOrEmpty(name)) name = System.Configuration.ConfigurationManager.AppSettings["Avtor.DefaultUser"];
                return User.FromName(string.IsNullOrEmpty(name) ? "sitecore\\admin" : name, true);
            }
        }

        public static bool IsAdministrator => User.IsAdministrator;

        /// <summary>
        /// This is fixed to master here. In Sitecore, the context site's configuration decides the
        /// content database, and it can be null.
        /// </summary>
        public static Database ContentDatabase => Database.GetDatabase("master");

        [ThreadStatic]
        internal static Language SwitchedLanguage;

        public static Language Language
        {
            get
            {
                if (SwitchedLanguage != null) return SwitchedLanguage;
                var la = HttpContext.Current?.Request.Params["la"];
                return string.IsNullOrEmpty(la) || !Sitecore.Data.Managers.LanguageManager.IsLanguageNameDefined(ContentDatabase, la) ? Language.Parse("en") : Language.Parse(la);
            }
        }

        public static CultureInfo Culture => Language.CultureInfo;

        /// <summary>
        /// Every read returns a new SiteContext named shell, whatever the request. Sitecore returns
        /// the site resolved for the current request.
        /// </summary>
        public static Sitecore.Sites.SiteContext Site => new Sitecore.Sites.SiteContext("shell");
    }

    public static partial class Client
    {
        public static Database ContentDatabase => Context.ContentDatabase;

        public static Database CoreDatabase => Database.GetDatabase("core");

        public static Item GetItemNotNull(string path, Database database)
        {
            var item = database.GetItem(path);
            if (item == null) throw new InvalidOperationException("Item not found: " + path);
            return item;
        }
    }

    public static class UIUtil
    {
        /// <summary>"control:NAME" is the add-on's or Sitecore's control NAME, loaded by the shell page.</summary>
        public static string GetUri(string uri) =>
            uri.StartsWith("control:") ? "/sitecore/shell/default.aspx?xmlcontrol=" + uri.Substring("control:".Length) : uri;

        public static string GetBrowserClassString()
        {
            var agent = HttpContext.Current?.Request.UserAgent ?? string.Empty;
            return agent.Contains("Firefox") ? "ff" : agent.Contains("Chrome") ? "chrome" : "ie";
        }

        public static string GetLanguageCssClassString() => "lang_" + Context.Language.Name.Replace("-", "_");
    }

    public static class MainUtil
    {
        public static string GetMachineName() => Environment.MachineName;

        public static int GetInt(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, out result) ? result : defaultValue;
        }

        public static string GetSortKey(string value) => (value ?? string.Empty).ToLowerInvariant();
    }

    /// <summary>Dates are kept as ISO strings, yyyyMMddTHHmmss, with a Z when universal.</summary>
    public static class DateUtil
    {
        public static string IsoNow => ToIsoDate(DateTime.UtcNow);

        public static string IsoNowDate => ToIsoDate(DateTime.UtcNow.Date);

        public static string ToIsoDate(DateTime date) =>
            date.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + (date.Kind == DateTimeKind.Utc ? "Z" : string.Empty);

        public static string ToIsoTime(DateTime time) => time.ToString("HHmmss", CultureInfo.InvariantCulture);

        public static DateTime IsoDateToDateTime(string value) => IsoDateToDateTime(value, DateTime.MinValue);

        public static DateTime IsoDateToDateTime(string value, DateTime defaultValue)
        {
            DateTime result;
            if (string.IsNullOrEmpty(value)) return defaultValue;
            var utc = value.EndsWith("Z");
            var formats = new[] { "yyyyMMddTHHmmss", "yyyyMMddTHHmm", "yyyyMMdd", "yyyyMMddTHHmmss.fff" };
            if (!DateTime.TryParseExact(value.TrimEnd('Z').Split(':')[0], formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return defaultValue;
            return utc ? DateTime.SpecifyKind(result, DateTimeKind.Utc).ToLocalTime() : result;
        }

        public static DateTime ToUniversalTime(DateTime date) => date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();

        public static DateTime ToServerTime(DateTime date) => date.Kind == DateTimeKind.Utc ? TimeZoneInfo.ConvertTimeFromUtc(date, Configuration.Settings.ServerTimeZone) : date;

        public static string FormatDateTime(DateTime date, string format, CultureInfo culture) => date.ToString(format, culture);

        public static string FormatTime(TimeSpan time, string format, CultureInfo culture) => DateTime.Today.Add(time).ToString(format, culture);
    }

    public static class StringUtil
    {
        public static string GetString(params object[] values) =>
            values.Select(v => v?.ToString()).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? string.Empty;

        /// <summary>The value of NAME in a "k=v&amp;k2=v2" list (a field source, a query string).</summary>
        public static string ExtractParameter(string name, string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            foreach (var pair in text.Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return pair.Substring(eq + 1).Trim();
            }
            return string.Empty;
        }

        public static string EscapeQuote(string text) => (text ?? string.Empty).Replace("\"", "\\\"");

        public static string EscapeJavascriptString(string text) => HttpUtility.JavaScriptStringEncode(text ?? string.Empty, true);

        public static string Mid(string text, int start) => start >= text.Length ? string.Empty : text.Substring(start);

        public static string Clip(string text, int length, bool ellipsis) =>
            text == null || text.Length <= length ? text : text.Substring(0, length) + (ellipsis ? "..." : string.Empty);
    }
}

namespace Sitecore.Globalization
{
    [Serializable]
    public class Language
    {
        private Language(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public CultureInfo CultureInfo => CreateCultureInfo(Name);

        public static Language Parse(string name) => new Language(name ?? string.Empty);

        public static CultureInfo CreateCultureInfo(string name) => CultureInfo.GetCultureInfo(name);

        public static CultureInfo CreateSpecificCulture(string name) => CultureInfo.CreateSpecificCulture(name);

        /// <summary>The spell-check dictionary file named on the language's item.</summary>
        public string GetDictionary(Database database) =>
            database.GetItem("/sitecore/system/Languages/" + Name, this)?["Dictionary"] ?? string.Empty;

        public override string ToString() => Name;

        public override bool Equals(object obj) => obj is Language other && other.Name.Equals(Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => Name.ToLowerInvariant().GetHashCode();

        public static bool operator ==(Language a, Language b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(Language a, Language b) => !(a == b);
    }

    public static class LanguageUtil
    {
        /// <summary>The user's culture, else the context language's.</summary>
        public static CultureInfo GetCultureInfo() =>
            Context.User.Profile.Culture ?? Context.Language.CultureInfo;
    }

    public class LanguageSwitcher : IDisposable
    {
        private readonly Language _previous = Context.SwitchedLanguage;

        public LanguageSwitcher(Language language)
        {
            Context.SwitchedLanguage = language;
        }

        public void Dispose() => Context.SwitchedLanguage = _previous;
    }

    public class LanguageCollection : List<Language>
    {
        public LanguageCollection(IEnumerable<Language> languages) : base(languages)
        {
        }
    }

    /// <summary>No dictionary items here: texts are shown as written, with their {0} parameters filled.</summary>
    public static class Translate
    {
        public static string Text(string text, params object[] parameters) =>
            parameters == null || parameters.Length == 0 ? text : string.Format(text, parameters);
    }
}

namespace Sitecore.Diagnostics
{
    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string name)
        {
            if (argument == null) throw new ArgumentNullException(name);
        }

        public static void ArgumentNotNullOrEmpty(string argument, string name)
        {
            if (string.IsNullOrEmpty(argument)) throw new ArgumentException("Empty strings are not allowed.", name);
        }

        public static void IsNotNull(object value, string message)
        {
            if (value == null) throw new InvalidOperationException(message);
        }

        public static void IsNotNull(object value, Type type, string format, params object[] args) => IsNotNull(value, type.Name + ": " + string.Format(format, args));

        /// <summary>Throws unless the application item exists in core and a user is signed in.</summary>
        public static void CanRunApplication(string application)
        {
            if (!Sitecore.Security.SecurityHelper.CanRunApplication(application))
            {
                throw new System.Security.SecurityException("Application access denied: " + application);
            }
        }
    }

    /// <summary>Writes to the process's standard error.</summary>
    public static class Log
    {
        private static void Write(string level, string message, Exception ex = null) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}{(ex == null ? string.Empty : " " + ex)}");

        /// <summary>
        /// The owner argument is dropped in every overload here. Sitecore's Log uses the owner to
        /// choose the logger that the message is written to.
        /// </summary>
        public static void Info(string message, object owner) => Write("INFO", message);
        public static void Warn(string message, object owner) => Write("WARN", message);
        public static void Error(string message, object owner) => Write("ERROR", message);
        public static void Error(string message, Exception ex, object owner) => Write("ERROR", message, ex);
        public static void Fatal(string message, Exception ex, object owner) => Write("FATAL", message, ex);
        public static void Audit(object owner, string format, params string[] parameters) => Write("AUDIT", string.Format(format, parameters));
        public static void Audit(Type owner, string format, params string[] parameters) => Write("AUDIT", string.Format(format, parameters));
    }

    public static class AuditFormatter
    {
        public static string FormatItem(Item item) => item == null ? "(null)" : $"{item.Database.Name}:{item.Paths.FullPath}, language: {item.Language}, version: {item.Version}, id: {item.ID}";
    }
}

namespace Sitecore.Text
{
    /// <summary>A "|"-separated list.</summary>
    public class ListString : List<string>
    {
        public ListString(string value) : this(value, '|')
        {
        }

        public ListString(string value, char separator) : base((value ?? string.Empty).Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
        {
            Separator = separator;
        }

        public char Separator { get; }

        public override string ToString() => string.Join(Separator.ToString(), this);
    }

    public class UrlBuilder : UrlString
    {
        public UrlBuilder(string url) : base(url)
        {
        }
    }

    /// <summary>A URL whose query string parameters can be read and set by name.</summary>
    public class UrlString
    {
        private readonly System.Collections.Specialized.NameValueCollection _parameters = new System.Collections.Specialized.NameValueCollection();

        public UrlString() : this(string.Empty)
        {
        }

        public UrlString(string url)
        {
            url = url ?? string.Empty;
            var query = url.IndexOf('?');
            Path = query < 0 ? url : url.Substring(0, query);
            if (query >= 0) Parse(url.Substring(query + 1));
        }

        public string Path { get; set; }

        public System.Collections.Specialized.NameValueCollection Parameters => _parameters;

        public string this[string key]
        {
            get => _parameters[key];
            set => _parameters[key] = value;
        }

        public string Add(string key, string value)
        {
            _parameters[key] = value;
            return ToString();
        }

        public void Append(string key, string value) => _parameters[key] = value;

        private void Parse(string query)
        {
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                _parameters[HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        public override string ToString()
        {
            var query = string.Join("&", _parameters.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(_parameters[k])));
            return query.Length == 0 ? Path : Path + "?" + query;
        }
    }
}

namespace Sitecore.StringExtensions
{
    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
    }
}

namespace Sitecore.Collections
{
    /// <summary>
    /// Only the case-insensitive key comparison is added here. Reading a missing key through the
    /// indexer throws KeyNotFoundException, as with Dictionary, whereas Sitecore's SafeDictionary
    /// returns the default value.
    /// </summary>
    public class SafeDictionary<TValue> : Dictionary<string, TValue>
    {
        public SafeDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class StringDictionary : SafeDictionary<string>
    {
    }
}

namespace Sitecore.Tasks
{
    public class TaskContext : IDisposable
    {
        public TaskContext(string name)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Sitecore.Sites
{
    public class SiteContext
    {
        public SiteContext(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
