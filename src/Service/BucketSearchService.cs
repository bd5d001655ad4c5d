/*
 * Collects the IDs of items under a bucket root that match a text query by calling the bucket
 * search handler on this same server over HTTP, one page at a time. Each page gets a new
 * HttpClient that sends the caller's Referer and copies up to four of the caller's cookies, so the
 * handler sees the same user session. Each response is parsed into BucketSearchResults and its new
 * IDs are appended. This goes on until 100 or more IDs are gathered or the reported page count is
 * reached. A non-success status raises an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Newtonsoft.Json;
using Sitecore.Data;
using Sitecore.Web;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Service
{
  public class BucketSearchService : IBucketSearchService
  {
    private const string BUCKET_SEARCH_URL = "/sitecore/shell/Applications/Buckets/Services/Search.ashx";
    private const string BUCKET_SEARCH_REFERER = "/sitecore/shell/Applications/Buckets/ShowResult.aspx";

    public IList<ID> GetItemsFromBucket(ID bucketRootId, string query, string language, HttpRequest request)
    {
      var foundIDs = new List<ID>();
      var db = Sitecore.Context.ContentDatabase.Name;
      var pageNumber = 0;

      // The count is checked only before a page is fetched, so a page that takes the total from 60
      // to 160 is kept whole and the list ends above 100.
      while (foundIDs.Count < 100)
      {
        // This server, at the address the request came in on, not at the host that the request names.
        var requestUrl = request.Url.Scheme + "://" + request.ServerVariables["LOCAL_ADDR"] + BUCKET_SEARCH_URL;

        // pageNumber is sent before it is incremented: the first request carries 0 and leaves
        // pageNumber at 1, ready for the completion check below.
        requestUrl += WebUtil.AddQueryString(string.Empty,
          "q%5b0%5d%5btype%5d", "text",
          "q%5b0%5d%5bvalue%5d", query,
          "q%5b0%5d%5boperation%5d", "should",
          "pageNumber", (pageNumber++).ToString(),
          "type", "Query",
          "pageSize", "100",
          "version", "1",
          "id", bucketRootId.ToString(),
          "indexName", "",
          "db", "");

        var referer = request.Url.Scheme + "://" + request.Url.DnsSafeHost + BUCKET_SEARCH_REFERER;
        referer = WebUtil.AddQueryString(referer, "id", bucketRootId.ToString(), "db", db, "la", language);

        var cookies = new CookieContainer();

        // Redirects are not followed, so a 3xx reply reaches the status check as a non-success
        // code and raises the exception instead of being read as results.
        using (var handler = new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false })
        using (var client = new HttpClient(handler))
        {
          var uri = new Uri(requestUrl);

          client.DefaultRequestHeaders.Referrer = new Uri(referer);
          
          if (request.Cookies[".ASPXAUTH"] != null)
          {
            cookies.Add(uri, new Cookie(".ASPXAUTH", request.Cookies[".ASPXAUTH"].Value));
          }

          if (request.Cookies["shell#lang"] != null)
          {
            cookies.Add(uri, new Cookie("shell#lang", request.Cookies["shell#lang"].Value));
          }

          if (request.Cookies["sitecore_userticket"] != null)
          {
            cookies.Add(uri, new Cookie("sitecore_userticket", request.Cookies["sitecore_userticket"].Value));
          }

          if (request.Cookies["sc_pview_shuser"] != null)
          {
            cookies.Add(uri, new Cookie("sc_pview_shuser", request.Cookies["sc_pview_shuser"].Value));
          }

          var complete = false;
          ThreadWrapper.WrapOperation(() =>
          {
            var serverResponse = client.GetAsync(requestUrl).Result;

            if (serverResponse.IsSuccessStatusCode)
            {
              var resultContent = serverResponse.Content.ReadAsStringAsync().Result;
              // The first and last characters of the body are removed before parsing, so only the
              // text between them has to be the JSON object.
              var searchResults = JsonConvert.DeserializeObject<BucketSearchResults>(resultContent.Substring(1, resultContent.Length - 2));

              var idIndex = new HashSet<ID>(foundIDs);
              foundIDs.AddRange(searchResults.Items.Where(i => !idIndex.Contains(i.Id)).Select(i => i.Id));

              // pageNumber already holds the next page to request: with PageNumbers 3, pages 0, 1
              // and 2 are fetched, and after page 2 the check sees 3 == 3. A page count of 0 means
              // there are no results and stops the loop at once.
              if (pageNumber == searchResults.PageNumbers || searchResults.PageNumbers == 0)
              {
                complete = true;
              }
            }
            else
            {
              throw new Exception(string.Format("Bucket search API responded with {0}", serverResponse.StatusCode));
            }
          });

          if (complete)
          {
            break;
          }
        }
      }

      return foundIDs;
    }
  }
}
