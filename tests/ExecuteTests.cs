/*
 * Drives the grid's Execute.aspx command endpoint over HTTP and checks the JSON or HTML that each
 * cmd answers. The site is built on first use and shared by every test in the class. Get and Post
 * add the command query and sign each request in as a named user. Row, Revision and RowIDs pull
 * the row markup, its revision stamp and the row IDs out of the answers. Save posts one item's
 * change set to savechanges. Items stay changed between tests, so most tests sign in as a user of
 * their own and work on their own items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avtor.Tests
{
    // Execute.aspx, the grid's AJAX endpoint: tree expansion, rows, saving, versions, locks, gutter,
    // column widths and refreshes, on a site of its own since the tests change items.
    public class ExecuteTests
    {
        /// <summary>
        /// Each request appends the command name and its query string to this prefix, e.g. Execute
        /// + "keepalive".
        /// </summary>
        const string Execute = "/sitecore/shell/Applications/Pivot/Execute.aspx?cmd=";
        const string MainScreen = "/sitecore/shell/Applications/Pivot/Default.aspx";
        /// <summary>
        /// Item IDs in the form the grid writes into row and node ids: 32 hex digits with no braces
        /// or hyphens, so they compare directly with RowIDs output.
        /// </summary>
        const string Home = "5FD90421A10A4E8E8C4E1936307617B8";
        const string About = "93036E8E6E304CD390AF8EFEF75ECCDA";
        const string News = "A79B98F929E0460B8E636BFEA4818B6D";
        const string Products = "43CAECCDABB743DEBC640D708C9FD712";
        const string ProductA = "F18D0413C4B74CD1BD115BDC4FF51DDF";
        const string ProductB = "F60801B6331142AEB06F9A0490E1A544";
        const string Article1 = "D276665F000D4DED866594AD9034E687";
        const string Article2 = "E8393A8D584F46D4A9EA7CC8DBDA72F9";
        const string Article3 = "907EA85708A94202B282A7E5EAE90304";
        /// <summary>
        /// Field and workflow command IDs keep the braced form that the savechanges JSON and
        /// setcolumnwidth take.
        /// </summary>
        const string TitleField = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}";
        const string Submit = "{297A75AE-C48F-42D3-AE19-84BB685B2F27}";

        /// <summary>
        /// Lazy, so the site is built once on first use, and every test instance reuses it along
        /// with whatever earlier tests wrote to it.
        /// </summary>
        static readonly System.Lazy<SiteFixture> Shared = new System.Lazy<SiteFixture>(() => SiteFixture.Fresh("execute"));
        readonly SiteFixture _site = Shared.Value;

        /// <summary>
        /// The user name gets the sitecore domain prefix, so callers pass only the bare account
        /// name.
        /// </summary>
        string Get(string query, string user) => _site.Get(Execute + query, @"sitecore\" + user).Body;

        /// <summary>
        /// The JSON goes in a form field named JSON rather than as the raw request body.
        /// </summary>
        string Post(string query, string json, string user) =>
            _site.Post(Execute + query, new Dictionary<string, string> { ["JSON"] = json }, @"sitecore\" + user).Body;

        /// <summary>
        /// Reads one version's row through getitemversion and returns only its RowHtml; e.g.
        /// Row(ProductA, 2, "reader") sends la=en&amp;ve=2.
        /// </summary>
        string Row(string id, int version, string user, string la = "en") =>
            (string)JObject.Parse(Get("getitemversion&id=" + id + "&la=" + la + "&ve=" + version, user))["RowHtml"];

        /// <summary>
        /// Returns the first data-item-revision attribute, or an empty string when the row has
        /// none, since a failed match's group value is empty.
        /// </summary>
        static string Revision(string rowHtml) => Regex.Match(rowHtml, "data-item-revision=\"([^\"]*)\"").Groups[1].Value;

        /// <summary>
        /// Row IDs come back in document order, so tests check the order of the rows as well as
        /// which rows appear; a bucket row appears as "bucket" plus the item ID.
        /// </summary>
        static string[] RowIDs(string html) => Regex.Matches(html, "<tr id=\"ItemFields_(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Posts a one-element array for a single item version. A null title sends an empty Fields
        /// array, which still carries the revision and any workflow command. The answer is parsed
        /// as an array of per-item results.
        /// </summary>
        JArray Save(string user, string id, int version, string revision, string title, string workflowCommand = null) =>
            JArray.Parse(Post("savechanges&la=en", new JArray(new JObject
            {
                ["ItemID"] = id,
                ["Version"] = version,
                ["Revision"] = revision,
                ["Fields"] = title == null ? new JArray() : new JArray(new JObject { ["FieldID"] = TitleField, ["Value"] = title }),
                ["WorkflowCommandID"] = workflowCommand
            }).ToString(), user));

        [Fact]
        public void GetTreeviewChildren_AnswersChildNodesAndRows_ABucketOnlyItsSearch()
        {
            // Expanding Home answers both the tree nodes and the matching grid rows in one call.
            var children = JObject.Parse(Get("gettreeviewchildren&id=" + Home + "&la=en", "tree"));

            Assert.Contains("id=\"Tree_Node_" + Products + "\"", (string)children["TreeviewChildren"]);
            Assert.Contains("treemenu_collapsed.png", (string)children["TreeviewChildren"]);
            Assert.Equal(new[] { About, News, Products }, RowIDs((string)children["FieldColumns"]));

            // News is a bucket, so its children are not listed; only a notice node and a single
            // bucket row come back.
            var bucket = JObject.Parse(Get("gettreeviewchildren&id=" + News + "&la=en", "tree"));
            Assert.Contains("Items in this bucket container are hidden.", (string)bucket["TreeviewChildren"]);
            Assert.Equal(new[] { "bucket" + News }, RowIDs((string)bucket["FieldColumns"]));
        }

        [Fact]
        public void GetItemVersion_RendersThatVersionsRowWithTheFieldSetsValues()
        {
            // Without a field set holding Title, the row would have no Title input to check.
            _site.SaveFieldSet(@"sitecore\reader", "reader", TitleField);

            var row = Row(ProductA, 2, "reader");

            Assert.Contains("<option selected=\"selected\" value=\"2\">", row);
            Assert.Contains("value=\"Product A v2\"", row);
            // German version 1 carries its own Title value, so the la parameter selects the
            // language version.
            Assert.Contains("value=\"Produkt A\"", Row(ProductA, 1, "reader", "de"));
        }

        [Fact]
        public void LockAndEditItem_LocksForTheUser_OthersSeeTheLockAndCannotTakeIt()
        {
            var row = (string)JObject.Parse(Get("lockandedititem&id=" + ProductA + "&la=en&ve=3", "locker"))["RowHtml"];
            Assert.Contains("title=\"Check in\"", row);

            // A second user asking for the lock does not get it: the answered row has no
            // lock-and-edit control at all.
            var other = (string)JObject.Parse(Get("lockandedititem&id=" + ProductA + "&la=en&ve=3", "other"))["RowHtml"];
            Assert.DoesNotContain("LockAndEdit_", other);
            // The lock still belongs to locker, as both admin's and locker's views show
            // afterwards.
            Assert.Contains("Unlock item locked by &#39;locker&#39;", Row(ProductA, 3, "admin"));
            Assert.Contains("title=\"Check in\"", Row(ProductA, 3, "locker"));
        }

        [Fact]
        public void CheckinItem_ReleasesTheLock()
        {
            // The lock is taken first so that check-in has something to release.
            Get("lockandedititem&id=" + Article2 + "&la=en&ve=1", "checker");

            var row = (string)JObject.Parse(Get("checkinitem&id=" + Article2 + "&la=en&ve=1", "checker"))["RowHtml"];

            Assert.Contains("title=\"Lock and Edit\"", row);
            // Another user also sees the item unlocked, so the release was stored and not only
            // rendered.
            Assert.Contains("title=\"Lock and Edit\"", Row(Article2, 1, "other"));
        }

        [Fact]
        public void SaveChanges_WritesTheFields_ALaterReadShowsValueAndNewRevision()
        {
            _site.SaveFieldSet(@"sitecore\saver", "saver", TitleField);
            // The revision is read before saving because savechanges compares it with the item's
            // current revision.
            var before = Revision(Row(About, 1, "saver"));

            var saved = (JObject)Save("saver", About, 1, before, "About them").Single();

            Assert.True((bool)saved["Success"]);
            // The save answers a new revision, and the read at the end shows that same value was
            // stored.
            Assert.NotEqual(before, (string)saved["NewRevision"]);
            Assert.Contains("value=\"About them\"", (string)saved["SavedRowHtml"]);
            var row = Row(About, 1, "saver");
            Assert.Contains("value=\"About them\"", row);
            Assert.Equal((string)saved["NewRevision"], Revision(row));
        }

        [Fact]
        public void SaveChanges_LosesToAChangedRevision_AndWritesNothing()
        {
            _site.SaveFieldSet(@"sitecore\late", "late", TitleField);
            // Both saves use this revision; the first save changes the item, which makes the
            // revision stale for the second.
            var stale = Revision(Row(Article1, 1, "late"));
            Save("early", Article1, 1, stale, "First");

            // This save carries the stale revision, so it is refused with RevisionDifference set
            // and First stays in place.
            var lost = (JObject)Save("late", Article1, 1, stale, "Second").Single();

            Assert.False((bool)lost["Success"]);
            Assert.True((bool)lost["RevisionDifference"]);
            Assert.Contains("value=\"First\"", Row(Article1, 1, "late"));
        }

        [Fact]
        public void SaveChanges_RunsTheWorkflowCommand_AndChecksInWithCheckInOnSave()
        {
            // Turns on check-in-on-save for editor and sets editor's gutter renderer before
            // rendergutter is asked at the end.
            _site.PostEvent(MainScreen, "CheckInOnSave_Click", null, @"sitecore\editor");
            _site.PostEvent(MainScreen, "SetGutterRenderer(\"{933FC7E9-C580-4D08-BCC9-D2F02B73BD1E}\")", null, @"sitecore\editor");

            // The save carries both a Title change and the Submit command.
            var saved = (JObject)Save("editor", ProductB, 1, Revision(Row(ProductB, 1, "editor")), "B", Submit).Single();

            Assert.True((bool)saved["Success"]);
            // With check-in on save, the answer sets UnlockItem and the saved row offers Lock and
            // Edit again.
            Assert.True((bool)saved["UnlockItem"]);
            Assert.Contains("title=\"Lock and Edit\"", (string)saved["SavedRowHtml"]);
            // Submit moved ProductB into the Awaiting Approval state that the gutter now shows.
            Assert.Contains("Workflow state: Awaiting Approval", Get("rendergutter&id=" + ProductB + "&la=en", "editor"));
        }

        [Fact]
        public void SaveChanges_AWorkflowCommandTheStateLacks_AnswersFailureWithTheMessage()
        {
            // Home version 2 sits in a workflow state that has no Submit command.
            var revision = Revision(Row(Home, 2, "admin"));
            var failed = (JObject)Save("admin", Home, 2, revision, "Not saved", Submit).Single();

            Assert.False((bool)failed["Success"]);
            Assert.Equal("The workflow command is not available in the item's current state.", (string)failed["ErrorMessage"]);
            // A refused command answers no saved row.
            Assert.Null((string)failed["SavedRowHtml"]);
            Assert.True((bool)((JObject)Save("admin", Home, 2, revision, null).Single())["Success"]); // nothing was written, so a retry is not refused
        }

        [Fact]
        public void AddVersion_AddsAVersionInTheLanguage_AndAnswersItsRow()
        {
            // German has no version of Article3 yet, so version 0 renders the no-version row.
            Assert.Contains("Item has no version for", Row(Article3, 0, "adder", "de"));

            var row = (string)JObject.Parse(Get("addversion&id=" + Article3 + "&la=de", "adder"))["RowHtml"];

            Assert.Contains("<option selected=\"selected\" value=\"1\">", row);
            Assert.DoesNotContain("Item has no version for", row);
            // A second addversion by another user adds version 2, so each call adds one version
            // rather than only filling a missing language.
            var second = (string)JObject.Parse(Get("addversion&id=" + Article3 + "&la=de", "admin"))["RowHtml"];
            Assert.Contains("<option selected=\"selected\" value=\"2\">", second);
        }

        [Fact]
        public void GetRowsByID_AnswersNodesAndRowsOfTheListedItemsInTheLanguage_LeavingOutAnIDWithNoItem()
        {
            // The middle ID names no item and is dropped; IDs arrive braced, and the answer keeps
            // the listed order and uses German.
            var rows = JObject.Parse(Post("getrowsbyid&la=de", "[\"{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}\",\"{11111111-2222-3333-4444-555555555555}\",\"" + SiteFixture.Home + "\"]", "lister"));

            Assert.Equal(new[] { About, Home }, RowIDs((string)rows["FieldColumns"]));
            // Home's node shows its German display name because la=de.
            Assert.Contains("<span>Startseite</span>", (string)rows["TreeviewChildren"]);
        }

        [Fact]
        public void SoftRefresh_AnswersHeaderAndTheRowsOfTheRequestedBranches()
        {
            _site.SaveFieldSet(@"sitecore\refresher", "refresher", TitleField);
            // Each entry names a branch to refresh; News also lists the bucket items to show under
            // its bucket row.
            var json = "[{\"ItemID\":\"" + SiteFixture.Home + "\",\"Language\":\"en\"}," +
                "{\"ItemID\":\"{A79B98F9-29E0-460B-8E63-6BFEA4818B6D}\",\"BucketItemIDs\":[\"{907EA857-08A9-4202-B282-A7E5EAE90304}\"]}]";

            var refreshed = JObject.Parse(Post("softrefresh", json, "refresher"));

            // The header has a column for each field in refresher's field set, with the field ID
            // stripped of braces and hyphens.
            Assert.Contains("id=\"FieldName_02C0DE08551144A5B8AA023E0ADB9B5F\"", (string)refreshed["TableHeader"]);
            // Rows come back depth first: Home, then its children, and under News the bucket row
            // followed by the listed bucket item Article3.
            Assert.Equal(new[] { Home, About, News, "bucket" + News, Article3, Products }, RowIDs((string)refreshed["TableRows"]));
        }

        [Fact]
        public void SetColumnWidth_StoresTheFieldColumnsWidthInTheCurrentFieldSet()
        {
            _site.SaveFieldSet(@"sitecore\sizer", "sizer", TitleField);
            var refresh = "[{\"ItemID\":\"" + SiteFixture.Home + "\",\"Language\":\"en\"}]";

            // Setting a width answers an empty body.
            Assert.Equal("", Get("setcolumnwidth&id=" + TitleField + "&cw=123", "sizer"));
            // A non-numeric width is not stored: the header below still shows 123.
            Get("setcolumnwidth&id=" + TitleField + "&cw=wide", "sizer");
            // A splitter width leaves the field's stored width unchanged as well.
            Get("setcolumnwidth&id=splitter&cw=321", "sizer");

            // A soft refresh renders the header, which carries the stored width as data-width.
            var header = (string)JObject.Parse(Post("softrefresh", refresh, "sizer"))["TableHeader"];
            Assert.Contains("id=\"FieldName_02C0DE08551144A5B8AA023E0ADB9B5F\" data-width=\"123\"", header);
        }

        [Fact]
        public void KeepAlive_Answers_AnUnknownCommandAnswersEmpty()
        {
            Assert.Equal("KeepAlive ok", Get("keepalive", "admin"));
            // An unknown cmd gets an empty body rather than an error.
            Assert.Equal("", Get("nosuchcommand", "admin"));
        }
    }
}
