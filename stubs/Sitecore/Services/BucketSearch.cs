// Stand-in for Sitecore's bucket search service
// (/sitecore/shell/Applications/Buckets/Services/Search.ashx): searches the content search index
// for the versions under the bucket item ("id") that hold the text terms (q[n][type]=text,
// q[n][value], q[n][operation] should/must/not), in the language and database named by the
// query or the referring page (db, la), and answers one page of results wrapped in "(...)";
// pages count from 0 (pageNumber), as the caller's loop does.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Sitecore.ContentSearch;
using Sitecore.ContentSearch.SearchTypes;
using Sitecore.Data;

namespace Sitecore.Buckets
{
    public class SearchHandler : IHttpHandler
    {
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var referrer = request.UrlReferrer == null ? null : HttpUtility.ParseQueryString(request.UrlReferrer.Query);
            string Parameter(string name) => !string.IsNullOrEmpty(request.QueryString[name]) ? request.QueryString[name] : referrer?[name];

            var database = Database.GetDatabase(Parameter("db")) ?? Context.ContentDatabase;
            var language = Parameter("la") ?? Context.Language.Name;
            var root = ID.IsID(Parameter("id")) ? database.GetItem(ID.Parse(Parameter("id"))) : null;
            if (root == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            var rootPath = root.Paths.FullPath.ToLowerInvariant() + "/";
            using (var search = ContentSearchManager.GetIndex("sitecore_" + database.Name + "_index").CreateSearchContext())
            {
                var query = search.GetQueryable<SearchResultItem>().Where(r => r.Language == language && r.Path.StartsWith(rootPath));
                foreach (var key in request.QueryString.AllKeys.Where(k => k != null))
                {
                    var term = Regex.Match(HttpUtility.UrlDecode(key), @"^q\[(\d+)\]\[value\]$");
                    var prefix = term.Success ? "q[" + term.Groups[1].Value + "]" : null;
                    var value = request.QueryString[key];
                    // Terms whose type is not text are skipped here. Sitecore's bucket search also
                    // filters on other term types, such as templates.
                    if (prefix == null || string.IsNullOrEmpty(value) || (QueryValue(request, prefix + "[type]") ?? "text") != "text")
                    {
                        continue;
                    }
                    // Every term except "not" is required here, so a "should" term narrows the
                    // results just as "must" does. In Sitecore's bucket search, "should" terms are
                    // alternatives.
                    query = QueryValue(request, prefix + "[operation]") == "not"
                        ? query.Where(r => !r.Content.Contains(value))
                        : query.Where(r => r.Content.Contains(value));
                }

                // One result per item: its latest version in the language.
                var found = query.ToList().GroupBy(r => r.ItemId).Select(g => g.OrderByDescending(r => int.Parse(r.Version)).First())
                    .OrderBy(r => r.Path, StringComparer.Ordinal).ToList();
                int pageSize, page;
                pageSize = int.TryParse(request.QueryString["pageSize"], out pageSize) && pageSize > 0 ? pageSize : 10;
                page = Math.Max(0, int.TryParse(request.QueryString["pageNumber"], out page) ? page : 0);
                var results = new
                {
                    CurrentPage = page,
                    SearchCount = found.Count,
                    PageNumbers = (found.Count + pageSize - 1) / pageSize,
                    Items = found.Skip(page * pageSize).Take(pageSize).Select(r => new
                    {
                        Id = r.ItemId.ToString(),
                        DisplayName = r.GetItem()?.DisplayName ?? r.Name,
                        r.TemplateName,
                    }),
                };
                context.Response.ContentType = "application/json";
                context.Response.Write("(" + JsonConvert.SerializeObject(results) + ")");
            }
        }

        private static string QueryValue(HttpRequest request, string name)
        {
            var key = request.QueryString.AllKeys.FirstOrDefault(k => k != null && HttpUtility.UrlDecode(k) == name);
            return key == null ? null : request.QueryString[key];
        }
    }
}
