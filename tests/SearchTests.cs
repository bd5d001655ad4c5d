/*
 * Checks the pivot's search endpoints on Execute.aspx, which answer with JSON, along with the
 * Sheer events that start searches from the main screen. Query posts the request object as a JSON
 * form field to queryitems, Linked calls findlinkitems, and Found reduces results to the 32-digit
 * IDs held in the constants. Guid turns those short IDs into the dashed form the requests take.
 * Most tests read the shared site. The one that duplicates an item uses a fresh site, so the copy
 * cannot change other tests' results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avtor.Tests
{
    // The three searches that feed the grid: the ribbon search (and its date popups), linked items,
    // and the bucket search, which calls the site's Search.ashx over HTTP on port 80.
    [Collection("site")]
    public class SearchTests
    {
        /// <summary>
        /// Base URL for command endpoints. The command name and its query parameters are appended
        /// to it.
        /// </summary>
        const string Execute = "/sitecore/shell/Applications/Pivot/Execute.aspx?cmd=";
        /// <summary>
        /// Item IDs in 32-hex-digit form, matching how results report FoundID and the parent chain.
        /// </summary>
        const string Root = "11111111111111111111111111111111", Content = "0DE95AE441AB4D019EB067441B7C2450";
        const string Home = "5FD90421A10A4E8E8C4E1936307617B8";
        const string About = "93036E8E6E304CD390AF8EFEF75ECCDA";
        const string News = "A79B98F929E0460B8E636BFEA4818B6D";
        const string Products = "43CAECCDABB743DEBC640D708C9FD712";
        const string ProductA = "F18D0413C4B74CD1BD115BDC4FF51DDF";
        const string ProductB = "F60801B6331142AEB06F9A0490E1A544";
        const string Article2 = "E8393A8D584F46D4A9EA7CC8DBDA72F9";
        const string Article3 = "907EA85708A94202B282A7E5EAE90304";

        readonly SiteFixture _site;

        public SearchTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Serializes an anonymous object into the JSON form field. la picks the language, and site
        /// defaults to the shared one.
        /// </summary>
        JArray Query(object request, string la = "en", SiteFixture site = null) =>
            JArray.Parse((site ?? _site).Post(Execute + "queryitems&la=" + la, new Dictionary<string, string> { ["JSON"] = JObject.FromObject(request).ToString() }).Body);

        /// <summary>
        /// The referenced flag switches between items that link to id (false) and items that id
        /// links to (true), limited to root's branch.
        /// </summary>
        JArray Linked(string id, string root, bool referenced) =>
            JArray.Parse(_site.Get(Execute + "findlinkitems&id=" + id + "&root=" + root + "&referenced=" + (referenced ? "true" : "false") + "&la=en").Body);

        static string[] Found(JArray results) => results.Select(r => (string)r["FoundID"]).ToArray();

        /// <summary>
        /// Converts a 32-digit ID to the dashed lower-case form that RootID and bucketID take.
        /// </summary>
        static string Guid(string shortId) => System.Guid.ParseExact(shortId, "N").ToString();

        /// <summary>
        /// Posts to the main screen, optionally naming the clicked control in __SOURCE. The
        /// calendar uses it to tell a next-month click from a day click.
        /// </summary>
        JArray Event(string message, string source = null) =>
            SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, message, source == null ? null : new Dictionary<string, string> { ["__SOURCE"] = source }));

        [Fact]
        public void QueryItems_FindsEveryItemWhoseTextMatches_WithItsParents_IgnoringFiltersShorterThanThree()
        {
            // 'new' matches both articles. Each result lists its ancestors from the root down,
            // ending with the item itself.
            var found = Query(new { SearchByContents = "new", RootID = Guid(Home) });

            Assert.Equal(new[] { Article2, Article3 }, Found(found));
            Assert.Equal(new[] { Root, Content, Home, News, Article2 }, found[0]["FoundItemParents"].Select(p => (string)p));
            // Filters shorter than three characters are ignored. When none remain, the query
            // returns nothing, even with two short filters.
            Assert.Empty(Query(new { SearchByContents = "ne", RootID = Guid(Home) }));
            Assert.Empty(Query(new { SearchByContents = "ne", SearchEditedBy = "ad", RootID = Guid(Home) }));
        }

        [Fact]
        public void QueryItems_MatchesOnlyTheLatestVersionInTheLanguage_UnderTheRoot()
        {
            Assert.Empty(Query(new { SearchByContents = "A v2", RootID = Guid(Home) })); // version 3 is the latest
            Assert.Equal(new[] { ProductA }, Found(Query(new { SearchByContents = "A v3", RootID = Guid(Home) })));
            // Products is not an ancestor of the articles, so nothing under it matches.
            Assert.Empty(Query(new { SearchByContents = "new", RootID = Guid(Products) }));
            Assert.Empty(Query(new { SearchByContents = "Willkommen", RootID = Guid(Home) }));
            // The same text is found only when la asks for the language it is written in.
            Assert.Equal(new[] { Home }, Found(Query(new { SearchByContents = "Willkommen", RootID = Guid(Home) }, "de")));
            // A root with no item gives an empty result rather than an error.
            Assert.Empty(Query(new { SearchByContents = "new", RootID = System.Guid.NewGuid() }));

            var site = SiteFixture.Fresh("search-root"); // Home's copy "Homestead" is not under Home
            // Duplicating Home through its prompt adds only an item outside Home, so the single
            // result is unchanged.
            site.Resume(SiteFixture.MainScreen, SiteFixture.Pipeline(site.Event("hhpivot:duplicate(id=" + SiteFixture.Home + ")")), "Homestead");
            Assert.Equal(new[] { ProductA }, Found(Query(new { SearchByContents = "A v3", RootID = Guid(Home) }, "en", site)));
        }

        [Fact]
        public void QueryItems_FiltersByEditorAndByEditedDates_IgnoringDatesThatDoNotParse()
        {
            Assert.Equal(new[] { ProductA, ProductB }, Found(Query(new { SearchEditedBy = "editor", RootID = Guid(Home) })));
            // The edited-after and edited-before filters compare against edit dates, and a
            // combined filter keeps only items that pass every part.
            Assert.Equal(new[] { Article3 }, Found(Query(new { SearchEditedAfter = "2024-04-15", RootID = Guid(Home) })));
            Assert.Equal(new[] { About }, Found(Query(new { SearchEditedBefore = "2024-01-12", RootID = Guid(Home) })));
            Assert.Equal(new[] { Article2 }, Found(Query(new { SearchByContents = "new", SearchEditedBefore = "2024-04-15", RootID = Guid(Home) })));
            // A date that does not parse is dropped. With no filter left, the result is empty.
            Assert.Empty(Query(new { SearchEditedAfter = "soon", RootID = Guid(Home) }));
        }

        [Fact]
        public void SearchPanel_DatePopup_OpensOnTheGivenDate_TurnsMonths_AndAChosenDaySetsBothInputs()
        {
            // The refreshed ribbon carries the four search inputs and a click handler for the date
            // popup.
            var ribbon = (string)Event("hhpivot:refreshscreen").Single(c => (string)c["id"] == "Ribbon")["value"];
            foreach (var box in new[] { "hhSearchByContents", "hhSearchEditedBy", "hhSearchEditedAfter_text", "hhSearchEditedBefore_text" })
            {
                Assert.Contains("id=\"" + box + "\"", ribbon);
            }
            Assert.Contains("hhpivotsearch:click(id=hhSearchEditedAfter,", ribbon);

            // The popup opens on the month of the given value, with the cell numbered by that day
            // selected.
            var popup = Event("hhpivotsearch:click(id=hhSearchEditedAfter,value=2024-02-10)").Single();
            Assert.Equal("ShowPopup", (string)popup["command"]);
            Assert.Equal("hhSearchEditedAfter_text", (string)popup["id"]);
            Assert.Contains(">February 2024<", (string)popup["value"]);
            Assert.Contains("id=\"hhSearchEditedAfter_calendar_Cell10\" class=\"scCalendarSelected\"", (string)popup["value"]);

            // The value stays the same on each NextMonth click, yet the month advances twice. The
            // shown month is therefore kept between events rather than read from value.
            const string click = "hhpivotsearchdate:click(id=hhSearchEditedAfter_calendar,value=2024-02-10)";
            Assert.Contains(">March 2024<", (string)Event(click, "hhSearchEditedAfter_calendar_NextMonth")[0]["value"]);
            Assert.Contains(">April 2024<", (string)Event(click, "hhSearchEditedAfter_calendar_NextMonth")[0]["value"]);

            // Choosing Cell5 closes the popups and writes day 5 of the displayed month, as
            // month/day/year, into both the visible text and the hidden input.
            var chosen = Event(click, "hhSearchEditedAfter_calendar_Cell5");
            Assert.Equal("ClosePopups", (string)chosen[0]["command"]);
            Assert.Equal(new[] { "hhSearchEditedAfter_text", "hhSearchEditedAfter" }, chosen.Skip(1).Select(c => (string)c["id"]));
            Assert.All(chosen.Skip(1), c => Assert.Equal("4/5/2024", (string)c["value"]));
        }

        [Fact]
        public void LinkedItems_ContextMenuAsksTheGrid_AndFindLinkItemsListsReferrersOrReferencesOnce()
        {
            // Both menu commands answer with a single grid script that takes the short item ID.
            Assert.Equal("hhPivot.getReferringItems('" + Home + "');", (string)Event("hhpivot:referringitems(id={" + Guid(Home) + "})").Single()["value"]);
            Assert.Equal("hhPivot.getReferencedItems('" + Home + "');", (string)Event("hhpivot:referenceditems(id={" + Guid(Home) + "})").Single()["value"]);

            // With referenced false, the call lists the items that link to Home within Home's
            // branch.
            var referrers = Linked(Home, Home, false);
            Assert.Equal(new[] { About, Article2, Article3 }, Found(referrers));
            // Parent chains in link results start at Content, while queryitems results also
            // include Root.
            Assert.Equal(new[] { Content, Home, News, Article2 }, referrers[1]["FoundItemParents"].Select(p => (string)p));
            Assert.Equal(new[] { About, ProductA }, Found(Linked(Home, Home, true))); // About is linked from several fields and versions
        }

        [Fact]
        public void LinkedItems_KeepOnlyTheRootBranch_RootIncluded()
        {
            // Limiting the root to News keeps only the referrers under it.
            Assert.Equal(new[] { Article2, Article3 }, Found(Linked(Home, News, false)));
            // The root itself counts as inside its branch, so Home is found when root is Home.
            Assert.Equal(new[] { Home }, Found(Linked(About, Home, true)));
            Assert.Empty(Linked(About, News, true));
            // An unknown item ID returns an empty list.
            Assert.Empty(Linked(System.Guid.NewGuid().ToString("N"), Home, true));
        }

        [Fact]
        public void QueryBucket_FindsTheMatchingItemsInTheBucket_AsTreeNodesAndRows()
        {
            // The bucket search answers with tree node HTML and table rows for the items it finds.
            var found = JObject.Parse(_site.Get(Execute + "querybucket&bucketID={" + Guid(News) + "}&q=new&la=en").Body);

            Assert.Equal(new[] { "Article 2", "Article 3" }, Regex.Matches((string)found["TreeviewChildren"], "<span>([^<]*)</span>").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Equal(new[] { Article2, Article3 }, Regex.Matches((string)found["FieldColumns"], "<tr id=\"ItemFields_(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value));

            // The search asks this site, not the host that the request names.
            found = JObject.Parse(_site.Host.Get(Execute + "querybucket&bucketID={" + Guid(News) + "}&q=new&la=en", new Dictionary<string, string> { ["Host"] = "127.0.0.3" }).Body);
            // Even with a different Host header, the results still come back.
            Assert.Contains("<span>Article 2</span>", (string)found["TreeviewChildren"]);
        }
    }
}
