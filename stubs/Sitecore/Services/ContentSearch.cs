// Stand-in for Sitecore's content search (Sitecore.ContentSearch): an index "sitecore_<db>_index"
// is the database's item versions, read afresh for each search context, one document per
// version. Queries are LINQ to objects; string Contains/StartsWith/EndsWith ignore case, as a
// search engine's analysed text does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Web;
using Sitecore.ContentSearch.SearchTypes;
using Sitecore.ContentSearch.Utilities;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore.ContentSearch
{
    public static class ContentSearchManager
    {
        public static ContentSearchLocator Locator { get; } = new ContentSearchLocator();

        public static ISearchIndex GetIndex(string name)
        {
            var match = Regex.Match(name ?? string.Empty, "^sitecore_(.+)_index$", RegexOptions.IgnoreCase);
            var database = match.Success ? Database.GetDatabase(match.Groups[1].Value) : null;
            if (database == null)
            {
                throw new ArgumentException("Index not found: " + name, nameof(name));
            }
            return new DatabaseIndex(name, database);
        }
    }

    public class ContentSearchLocator
    {
        public T GetInstance<T>()
        {
            if (typeof(T) == typeof(IContentSearchConfigurationSettings))
            {
                return (T)(object)new ContentSearchConfigurationSettings();
            }
            throw new InvalidOperationException("No content search service " + typeof(T).FullName);
        }
    }

    public interface IContentSearchConfigurationSettings
    {
        bool ItemBucketsEnabled();
    }

    public interface ISearchIndex
    {
        string Name { get; }
        IProviderSearchContext CreateSearchContext();
    }

    public interface IProviderSearchContext : IDisposable
    {
        ISearchIndex Index { get; }
        IQueryable<T> GetQueryable<T>() where T : SearchResultItem, new();
    }

    internal class DatabaseIndex : ISearchIndex, IProviderSearchContext
    {
        private static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "single-line text", "multi-line text", "rich text", "text", "memo", "html"
        };

        public DatabaseIndex(string name, Database database)
        {
            Name = name;
            Database = database;
        }

        public string Name { get; }
        public Database Database { get; }
        public ISearchIndex Index => this;

        /// <summary>
        /// The same object serves as both the index and its search context, and Dispose does
        /// nothing. Sitecore creates a new search context for each CreateSearchContext call.
        /// </summary>
        public IProviderSearchContext CreateSearchContext() => this;

        public void Dispose()
        {
        }

        /// <summary>
        /// Each call builds the documents again from the database's current item versions, so an
        /// edit shows up in the next query. Sitecore's index providers instead query a separately
        /// built index, which holds only what indexing last wrote.
        /// </summary>
        public IQueryable<T> GetQueryable<T>() where T : SearchResultItem, new()
        {
            var documents = Database.GetAllItems().SelectMany(i => i.Versions.GetVersions(true)).Select(ToDocument<T>).ToList();
            return new SearchQuery<T>(documents.AsQueryable());
        }

        private T ToDocument<T>(Item version) where T : SearchResultItem, new()
        {
            var texts = version.Fields.Where(f => TextTypes.Contains(f.Type)).Select(f => f.GetValue(false)).Where(v => !string.IsNullOrEmpty(v));
            var content = string.Join(" ", new[] { version.Name }.Concat(texts));
            return new T
            {
                ItemId = version.ID,
                Name = version.Name,
                Language = version.Language.Name,
                Version = version.Version.Number.ToString(),
                Path = version.Paths.FullPath.ToLowerInvariant(),
                Paths = version.Axes.GetAncestors().Select(a => a.ID).Concat(new[] { version.ID }).ToList(),
                TemplateName = version.TemplateName,
                DatabaseName = Database.Name,
                Content = HttpUtility.HtmlDecode(Regex.Replace(content, "<[^>]*>", " ")),
                CreatedBy = version.Statistics.CreatedBy,
                UpdatedBy = version.Statistics.UpdatedBy,
                CreatedDate = version.Statistics.Created,
                Updated = version.Statistics.Updated,
            };
        }
    }

    /// <summary>LINQ to objects over the documents, with string matching made case-insensitive and null-safe.</summary>
    internal class SearchQuery<T> : IOrderedQueryable<T>, IQueryProvider
    {
        private readonly IQueryable<T> _inner;

        public SearchQuery(IQueryable<T> inner)
        {
            _inner = inner;
        }

        public Type ElementType => typeof(T);
        public Expression Expression => _inner.Expression;
        public IQueryProvider Provider => this;

        public IEnumerator<T> GetEnumerator() => _inner.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) =>
            new SearchQuery<TElement>(_inner.Provider.CreateQuery<TElement>(TextMatch.Rewrite(expression)));

        public IQueryable CreateQuery(Expression expression)
        {
            var query = _inner.Provider.CreateQuery(TextMatch.Rewrite(expression));
            return (IQueryable)Activator.CreateInstance(typeof(SearchQuery<>).MakeGenericType(query.ElementType), query);
        }

        public TResult Execute<TResult>(Expression expression) => _inner.Provider.Execute<TResult>(TextMatch.Rewrite(expression));

        public object Execute(Expression expression) => _inner.Provider.Execute(TextMatch.Rewrite(expression));
    }

    internal class TextMatch : ExpressionVisitor
    {
        private static readonly string[] Methods = { "Contains", "StartsWith", "EndsWith" };

        public static Expression Rewrite(Expression expression) => new TextMatch().Visit(expression);

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var method = node.Method;
            if (method.DeclaringType == typeof(string) && !method.IsStatic && Methods.Contains(method.Name)
                && node.Arguments.Count == 1 && node.Arguments[0].Type == typeof(string))
            {
                return Expression.Call(typeof(TextMatch).GetMethod(nameof(Match)), Visit(node.Object), Visit(node.Arguments[0]), Expression.Constant(method.Name));
            }
            return base.VisitMethodCall(node);
        }

        public static bool Match(string text, string value, string how)
        {
            if (text == null || value == null) return false;
            switch (how)
            {
                case "StartsWith": return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case "EndsWith": return text.EndsWith(value, StringComparison.OrdinalIgnoreCase);
                default: return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }
}

namespace Sitecore.ContentSearch.SearchTypes
{
    public class SearchResultItem
    {
        public ID ItemId { get; set; }
        public string Name { get; set; }
        public string Language { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public List<ID> Paths { get; set; }
        public string TemplateName { get; set; }
        public string DatabaseName { get; set; }
        public string Content { get; set; }
        public string CreatedBy { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime Updated { get; set; }

        public Item GetItem() => Database.GetDatabase(DatabaseName)?.GetItem(ItemId, Globalization.Language.Parse(Language), Data.Version.Parse(Version));
    }
}

namespace Sitecore.ContentSearch.Utilities
{
    public class ContentSearchConfigurationSettings : IContentSearchConfigurationSettings
    {
        public bool ItemBucketsEnabled() => Configuration.Settings.GetBoolSetting("BucketConfiguration.ItemBucketsEnabled", true);
    }
}
