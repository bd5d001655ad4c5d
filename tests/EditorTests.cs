/*
 * Drives the grid's field editors through the running site. Most tests post a Sheer event to the
 * main screen as a fixed user and check the JSON commands that come back. The render tests instead
 * save a field set, refresh, and search the grid HTML, cutting out one field's cell where needed.
 * The helpers at the end build control ids from item and field IDs and Base64-encode entered
 * values. Tests that rename, duplicate, save values or edit configuration work on a site of their
 * own from SiteFixture.Fresh; the rest use the shared fixture of the "site" collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // The grid's field editors: each renders in a refresh of the main screen and answers its events,
    // posted to Default.aspx with the control id FieldEditor_<item>_<field> and the page's "la".
    [Collection("site")]
    public class EditorTests
    {
        /// <summary>
        /// Item IDs are written as 32 hex digits, the form the control ids use. Field IDs keep the
        /// braced, dashed form and go through S before they join an id.
        /// </summary>
        const string Home = "5FD90421A10A4E8E8C4E1936307617B8", About = "93036E8E6E304CD390AF8EFEF75ECCDA";
        const string ProductA = "F18D0413C4B74CD1BD115BDC4FF51DDF", ProductB = "F60801B6331142AEB06F9A0490E1A544";
        const string Title = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}", Text = "{27A07BC3-EEAF-4FCB-AA79-11D83E2F7041}";
        const string Summary = "{B5D6ACEE-E48C-460B-8434-4153D50C0827}", Icon = "{8FD6513E-CEA9-4A19-8ED5-835281C9887C}";
        const string Link = "{CA7086EE-6C7E-4D61-8395-838E3A66BBFD}", Attachment = "{E6ED8C15-7727-4B91-8957-22366F6CA1AB}";
        const string Count = "{AB3F43F4-344F-4879-94B0-515354009B82}", Price = "{CED3B483-C3EF-4BDC-BD54-5B688E6307AD}";
        const string Published = "{F3FDEAFB-0738-4BC5-ABA5-349E194E288A}", Date = "{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}";
        const string Start = "{C613AEEF-544D-4FCC-806A-6F04B3190BC7}", Category = "{C1F658FD-3E5D-4272-81D2-BADDBAAB7FAD}";
        const string Color = "{E39CBC9D-AEE4-48E4-949E-C8173A7B84B1}", Features = "{F0043635-0B4F-46C1-A091-5B45917A3D2E}";
        const string Tags = "{D07447ED-EC6A-4371-AA89-E63C7C8FEF92}", Related = "{09E59592-5142-4EC4-8895-DAFDB77795DF}";
        const string ParentPage = "{B87A5189-BDA2-4001-A118-7F8B6C151BD8}", Group = "{24158720-29F5-4565-B009-80BE93849E62}";
        const string Secret = "{EFF1DD3E-36CF-416D-8F7D-B3FE7D50B62C}", Produce = "{0D6BDA3A-6A5F-42CE-818F-550D8CD2995E}";
        /// <summary>
        /// This is the default user for Event and for the markup test. The render test gives each
        /// of its Table calls a user of its own.
        /// </summary>
        const string User = @"sitecore\ed-events";

        readonly SiteFixture _site;

        public EditorTests(SiteFixture site)
        {
            _site = site;
            // Without the agreement, the main screen shows the licence agreement notice instead of
            // the grid, so each test needs it first.
            site.AgreeEula();
        }

        [Fact]
        public void Refresh_RendersEachFieldTypeInItsEditor_WithTheStoredValue_ReadOnlyWhereTheUserCannotWrite()
        {
            // Each Table call saves a field set as its user's selected set. The three calls
            // therefore use three users, so that no call replaces another's set.
            var table = Table(_site, @"sitecore\ed-render1", Title, Text, Summary, Icon, Link, Attachment, Count);
            Assert.Matches("<input class=\"scContentControl hhSupportCharCount\" id=\"" + Id(Home, Title) + "\"[^>]*value=\"Welcome home\"", table);
            Assert.Matches("id=\"" + Id(ProductB, Title) + "\"[^>]*disabled=\"disabled\"", table); // locked by another user
            // The stored HTML goes into a hidden input, with < written as &lt; and > left as is. A
            // separate _frame element holds the preview.
            Assert.Contains("id=\"" + Id(Home, Text) + "\" type=\"hidden\" value=\"&lt;p>Welcome to the &lt;b>sample&lt;/b> site, version two.&lt;/p>\"", table);
            Assert.Contains("id=\"" + Id(Home, Text) + "_frame\" class=\"hhPivotRichTextPreview\"", table);
            // The pattern accepts either line ending between the two lines of the stored text.
            Assert.Matches("<textarea id=\"" + Id(Home, Summary) + "\"[^>]*>The start page.\r?\nSecond line.</textarea>", table);
            Assert.Matches("id=\"" + Id(Home, Icon) + "\" data-undo-event=\"icon:undo\"[^>]*value=\"Applications/16x16/home.png\"", table);
            // The visible box shows the link's url. The _xml hidden input holds the whole link
            // XML, Base64-encoded.
            Assert.Matches("id=\"" + Id(Home, Link) + "\"[^>]*value=\"/Home/About\" /><input id=\"" + Id(Home, Link) + "_xml\" type=\"hidden\" value=\""
                + B64("<link text=\"About us\" linktype=\"internal\" id=\"{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}\" />") + "\"", table);
            Assert.Contains("Missing editor for field type File", Cell(table, Home, Attachment)); // no editor: the default one
            // The editor's change event name appears in the input's markup, ahead of the stored
            // count.
            Assert.Matches("id=\"" + Id(Home, Count) + "\"[^>]*hhinteger:changed[^>]*value=\"3\"", table);

            table = Table(_site, @"sitecore\ed-render2", Price, Published, Date, Start, Category, Color, Features);
            Assert.Matches("id=\"" + Id(Home, Price) + "\"[^>]*hhnumber:changed[^>]*value=\"19.95\"", table);
            Assert.Matches("id=\"" + Id(Home, Published) + "\"[^>]*checked=\"checked\" type=\"Checkbox\"", table);
            // The date shows as M/d/yyyy text, while the hidden _date box holds Sitecore's
            // yyyyMMddTHHmmss form, so 20 Feb 2024 becomes 20240220T000000.
            Assert.Matches("id=\"" + Id(ProductA, Date) + "_date_text\"[^>]*value=\"2/20/2024\" /><input id=\"" + Id(ProductA, Date) + "_date\" type=\"hidden\" value=\"20240220T000000\"", table);
            Assert.Contains("id=\"" + Id(Home, Start) + "_time_text\"", table);
            // A date field gets only a date part; the Start field also gets a _time part.
            Assert.DoesNotContain("_time", Cell(table, Home, Date));
            // The braces of the ID are escaped so that the pattern reads them as plain characters.
            Assert.Matches("<option selected=\"selected\" value=\"\\{4E4C9643-A2B5-4DF5-A4E9-AF731F194940\\}\">\\s*Books", Cell(table, Home, Category));
            Assert.Matches("<option selected=\"selected\" value=\"Green\">", Cell(table, Home, Color));
            // The check-list labels must come out in this order.
            Assert.Equal(new[] { "New", "Popular", "Sale" }, Regex.Matches(Cell(table, Home, Features), "<label[^>]*>(\\w+)</label>").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("disabled=\"disabled\"", Cell(table, ProductB, Category));

            table = Table(_site, @"sitecore\ed-render3", Tags, Related, ParentPage, Group, Secret, Produce);
            // Multilist and treelist editors list their chosen items in a _selected box, by braced
            // ID and display name.
            Assert.Matches("id=\"" + Id(Home, Tags) + "_selected\"[^<]*<option value=\"\\{A06DF1E2-841B-42B9-A4BA-5558D5FB2FF2\\}\">\\s*New", table);
            Assert.Matches("id=\"" + Id(Home, Related) + "_selected\"[^<]*<option value=\"\\{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA\\}\">\\s*About", table);
            // The droptree shows the path from content in its _text box and keeps the braced item
            // ID in a hidden input.
            Assert.Matches("id=\"" + Id(About, ParentPage) + "_text\"[^>]*value=\"content/Home\" /><input id=\"" + Id(About, ParentPage) + "\" type=\"hidden\" value=\"\\{5FD90421", table);
            Assert.Matches("<input readonly=\"readonly\" onclick=\"[^\"]*hhtree:click[^>]*id=\"" + Id(About, ParentPage) + "_text\"", table); // clickable, not disabled
            // Product B's group is stored as the option item's long ID path.
            Assert.Matches("<option selected=\"selected\" value=\"\\{674F5825-AC27-495E-A74F-33DCFAF3942D\\}\">\\s*Pear", Cell(table, ProductB, Group));
            Assert.DoesNotContain("not in the selection list", Cell(table, ProductB, Group));
            // The password editor renders its stored value in the value attribute.
            Assert.Matches("type=\"password\" value=\"s3cret\"", Cell(table, About, Secret));
            Assert.Matches("<option selected=\"selected\" value=\"Carrot\">", Cell(table, ProductB, Produce));
        }

        [Fact]
        public void Refresh_ShowsMarkupInStoredValuesAndDisplayNamesAsText()
        {
            // This runs on a site of its own because it saves new values to Home and About.
            var site = SiteFixture.Fresh("markup");
            site.AgreeEula();
            var table = Table(site, User, Summary, Category, Group, Tags, Related);
            // Each change record carries the revision the grid rendered for that item, read from
            // the data-item-revision attribute near ItemFields_<item>. If the pattern finds
            // nothing, the revision is an empty string.
            Func<string, int, JArray, JObject> change = (item, version, fields) => new JObject
            {
                ["ItemID"] = item, ["Version"] = version, ["Fields"] = fields,
                ["Revision"] = Regex.Match(table, "ItemFields_" + item + "\"[^>]*data-item-revision=\"([^\"]*)\"").Groups[1].Value,
            };
            // Home's values match no option; About's display name shows in Home's tree of related
            // items and, as an item outside the tags' source, in its tags.
            var values = new JArray(new[] { Summary, Category, Group }.Select(f => new JObject { ["FieldID"] = f, ["Value"] = "A & <b>B</b>" }));
            values.Add(new JObject { ["FieldID"] = Tags, ["Value"] = "{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}" });
            var name = new JArray(new JObject { ["FieldID"] = "{E28AC064-5756-4B21-9DF6-74AB23FDF66D}", ["Value"] = "A & <b>B</b>" });
            // Both changes go in one JSON array to Execute.aspx's savechanges command, Home at
            // version 2 and About at version 1, posted as User.
            site.Post("/sitecore/shell/Applications/Pivot/Execute.aspx?cmd=savechanges&la=en",
                new Dictionary<string, string> { ["JSON"] = new JArray(change(Home, 2, values), change(About, 1, name)).ToString() }, User);

            // The same field set is saved again and the grid is re-read, now holding the saved
            // values.
            table = Table(site, User, Summary, Category, Group, Tags, Related);
            Assert.Matches(">A &amp; &lt;b&gt;B&lt;/b&gt;</textarea>", Cell(table, Home, Summary));
            // In the option's value attribute only & and < are escaped, while its text escapes >
            // as well. A value matching no option still shows as a selected option.
            Assert.Matches("<option value=\"A &amp; &lt;b>B&lt;/b>\" selected=\"selected\">\\s*A &amp; &lt;b&gt;B&lt;/b&gt;\\s*</option>", Cell(table, Home, Category));
            Assert.Matches("<option value=\"A &amp; &lt;b>B&lt;/b>\" selected=\"selected\">\\s*A &amp; &lt;b&gt;B&lt;/b&gt;\\s*</option>", Cell(table, Home, Group));
            // About's escaped display name carries the "[Not in" suffix because About lies outside
            // the tags' source.
            Assert.Matches("id=\"" + Id(Home, Tags) + "_selected\"[^<]*<option value=\"\\{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA\\}\">\\s*A &amp; &lt;b&gt;B&lt;/b&gt; \\[Not in", table);
            Assert.Matches("scContentTreeNodeTitle[^>]*>A &amp; &lt;b&gt;B&lt;/b&gt;</span>", Cell(table, Home, Related));
            // No unescaped markup remains anywhere in the grid.
            Assert.DoesNotContain("<b>B</b>", table);
        }

        [Fact]
        public void Undo_PutsTheStoredValueBackInEveryEditor_AndClearsTheChangeMark()
        {
            // Each case holds the undo event, the control id it names, and a piece of the stored
            // value expected in the answer. The date and time editors name their _date or _time
            // box rather than the bare id.
            var cases = new[]
            {
                new[] { "hhEditBox:undo", Id(Home, Title), "Welcome home" },
                new[] { "hhmemo:undo", Id(Home, Summary), "Second line." },
                new[] { "hhcheckbox:undo", Id(Home, Published), "', '1')" },
                new[] { "hhlookupex:undo", Id(Home, Category), "{4E4C9643-A2B5-4DF5-A4E9-AF731F194940}" },
                new[] { "hhgroupedDropLink:undo", Id(ProductB, Produce), "Carrot" },
                new[] { "multilistex:undo", Id(Home, Tags), "New" },
                new[] { "hhTreeList:undo", Id(Home, Related), "About" },
                new[] { "hhtree:undo", Id(About, ParentPage), "content/Home" },
                new[] { "icon:undo", Id(Home, Icon), "Applications/16x16/home.png" },
                new[] { "contentlink:undo", Id(Home, Link), "/Home/About" },
                new[] { "hhrichtext:undo", Id(Home, Text), "site, version two." },
                new[] { "hhdate:undo", Id(ProductA, Date) + "_date", "20240220T000000" },
                new[] { "hhtime:undo", Id(Home, Start) + "_time,ver=1", "093000" },
            };
            foreach (var c in cases)
            {
                // Each undo is posted alone, and its whole answer is searched as JSON text.
                var answer = Event(c[0] + "(id=" + c[1] + ")").ToString();
                Assert.Contains(c[2], answer);
                // The time case passes ",ver=1" after its id, and Split(',')[0] drops it. The mark
                // is therefore cleared on FieldEditor_<Home>_<Start>_time, not on the text posted.
                Assert.Contains("hhPivot.clearFieldChange('" + c[1].Split(',')[0] + "')", answer);
            }
            // The checklist's undo answers exactly two script commands: a reset of the boxes with
            // an empty second argument, then clearing the mark.
            Assert.Equal(new[] { "hhPivot.resetCheckList('" + Id(Home, Features) + "', '')", "hhPivot.clearFieldChange('" + Id(Home, Features) + "')" },
                Event("hhchecklist:undo(id=" + Id(Home, Features) + ")").Select(c => (string)c["value"]));
        }

        [Fact]
        public void IntegerAndNumber_FormatTheEnteredValue_AndAnInvalidOneAlertsAndPutsTheStoredValueBack()
        {
            // A valid entry answers SetAttribute with the formatted value, then SetModified, then
            // an Eval calling hhPivot.changed with null. "0" counts as valid and stays "0".
            var zero = Event("hhinteger:changed(id=" + Id(Home, Count) + ",value=" + B64("0") + ")");
            Assert.Equal(new[] { "SetAttribute", "SetModified", "Eval" }, Commands(zero));
            Assert.Equal("0", (string)zero[0]["value"]);
            Assert.Equal("hhPivot.changed('#" + Id(Home, Count) + "', null)", (string)zero[2]["value"]);

            // An invalid entry answers only a SetAttribute that puts back the stored 3, and an
            // Alert quoting the input. No SetModified or Eval follows.
            var invalid = Event("hhinteger:changed(id=" + Id(Home, Count) + ",value=" + B64("1.5") + ")");
            Assert.Equal(new[] { "SetAttribute", "Alert" }, Commands(invalid)); // not marked changed
            Assert.Equal("3", (string)invalid[0]["value"]);
            Assert.Equal("\"1.5\" is not a valid number", (string)invalid[1]["value"]);
            // Grouping commas are dropped, so "1,234" comes back as "1234".
            Assert.Equal("1234", (string)Event("hhinteger:changed(id=" + Id(Home, Count) + ",value=" + B64("1,234") + ")")[0]["value"]);

            // The number editor keeps the decimal the integer editor refused. Given letters, it
            // puts back the stored 19.95.
            Assert.Equal("1.5", (string)Event("hhnumber:changed(id=" + Id(Home, Price) + ",value=" + B64("1.5") + ")")[0]["value"]);
            invalid = Event("hhnumber:changed(id=" + Id(Home, Price) + ",value=" + B64("abc") + ")");
            Assert.Equal(new[] { "SetAttribute", "Alert" }, Commands(invalid));
            Assert.Equal("19.95", (string)invalid[0]["value"]);
        }

        [Fact]
        public void Checklist_CheckAllUncheckAllAndInvert_RunOnTheClient()
        {
            // Each menu command answers one script call to its client function, naming the check
            // list.
            foreach (var c in new Dictionary<string, string> { ["checkall"] = "checklistSelectAll", ["uncheckall"] = "checklistDeselectAll", ["invert"] = "checklistInvertSelection" })
            {
                var answer = Assert.Single(Event("checklist:" + c.Key + "(id=" + Id(Home, Features) + ")"));
                Assert.Equal("hhPivot." + c.Value + "('" + Id(Home, Features) + "')", (string)answer["value"]);
            }
        }

        [Fact]
        public void DateEditors_TodayAndClearFillBothBoxes_AndThePopupsPickADateAndATime()
        {
            var start = Id(Home, Start);
            // Today fills the date part with the current date at midnight and the time part with
            // six digits, HHmmss. The change mark goes on the _time box.
            var today = Event("contentdate:today(id=" + start + ")");
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + "T000000", Attribute(today, start + "_date"));
            Assert.Matches("^\\d{6}$", Attribute(today, start + "_time"));
            Assert.Contains("hhPivot.changed('#" + start + "_time')", today.ToString());
            var clear = Event("contentdate:clear(id=" + start + ")");
            // Clear empties the hidden and text boxes of both parts.
            Assert.Equal(new[] { "", "", "", "" }, new[] { "_date", "_date_text", "_time", "_time_text" }.Select(s => Attribute(clear, start + s)));

            var date = Id(ProductA, Date) + "_date";
            // The first click carries the stored value and answers a single ShowPopup. Its
            // calendar, with id <date>_calendar, opens on February 2024 with the 20th marked.
            var popup = Assert.Single(Event("hhdate:click(id=" + date + ",value=20240220T000000)"));
            Assert.Equal("ShowPopup", (string)popup["command"]);
            Assert.Contains("id=\"" + date + "_calendar\"", (string)popup["value"]);
            Assert.Contains(">February 2024<", (string)popup["value"]);
            Assert.Contains("class=\"scCalendarSelected\">20<", (string)popup["value"]);
            // The second argument becomes __SOURCE, the control clicked inside the popup.
            // NextMonth answers a SetOuterHtml that redraws the calendar on March 2024.
            var next = Event("hhdate:click(id=" + date + "_calendar,value=20240220T000000)", date + "_calendar_NextMonth");
            Assert.Equal("SetOuterHtml", (string)next[0]["command"]);
            Assert.Contains(">March 2024<", (string)next[0]["value"]);
            // The message still carries the February value, yet Cell7 gives 20240307T000000
            // because the calendar shows March after NextMonth. The text box then gets 3/7/2024,
            // and the last command closes the popup.
            var picked = Event("hhdate:click(id=" + date + "_calendar,value=20240220T000000)", date + "_calendar_Cell7");
            Assert.Equal("20240307T000000", Attribute(picked, date)); // the month on display is kept between clicks
            Assert.Equal("3/7/2024", Attribute(picked, date + "_text"));
            Assert.Equal("ClosePopups", (string)picked.Last()["command"]);

            var time = start + "_time";
            // The time list holds 48 entries. Each anchor's id is "#" plus an HHmmss value and its
            // text is the 12-hour form, so "#133000" shows 1:30 PM.
            var list = (string)Assert.Single(Event("hhtime:click(id=" + time + ",value=093000)"))["value"];
            Assert.Equal(48, Regex.Matches(list, "<li>").Count);
            Assert.Contains("<a id=\"#133000\" onclick=\"javascript:return false\" href=\"#\">1:30 PM</a>", list);
            // Choosing an entry passes its anchor id as the source. The hidden box gets 133000 and
            // the text box 1:30 PM.
            var chosen = Event("hhtime:click(id=" + time + "_times,value=093000)", "#133000");
            Assert.Equal("133000", Attribute(chosen, time));
            Assert.Equal("1:30 PM", Attribute(chosen, time + "_text"));
            Assert.Empty(Event("hhtime:click(id=" + time + "_times,value=093000)", time + "_times")); // a click between entries

            // A server time zone other than the machine's: today is the server's date and hour.
            var site = SiteFixture.Fresh("servertime");
            // The fresh site's Avtor.config lives under the bin directory, in that site's own
            // folder. It is edited in place, with a ServerTimeZone setting inserted right after
            // the opening settings tag.
            var config = System.IO.Path.Combine(Avtor.Host.Site.BinDir, "avtor-tests-servertime", "App_Config", "Include", "Avtor.config");
            System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config).Replace("<settings>", "<settings><setting name=\"ServerTimeZone\" value=\"Pacific/Kiritimati\" />"));
            // The event goes straight to the fresh site with La and User, because Event posts only
            // to the shared one.
            today = SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "contentdate:today(id=" + start + ")", La, User));
            // The expected date is UTC now converted to Kiritimati time, a zone at UTC+14, so it
            // can differ from the machine's date.
            var server = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Pacific/Kiritimati"));
            Assert.Equal(server.ToString("yyyyMMdd") + "T000000", Attribute(today, start + "_date"));
            // Only the hour is compared, so minutes that pass between the request and this check
            // don't matter.
            Assert.StartsWith(server.ToString("HH"), Attribute(today, start + "_time"));
        }

        [Fact]
        public void Droptree_OpensItsTree_ExpandsAndCollapsesANode_AndSelectsAnItemOrNone()
        {
            var tree = Id(About, ParentPage);
            // The first click answers one command whose value is the popup HTML. It holds a "none"
            // row, Home's node marked nodeSelected, and no row yet for the Products node below
            // Home.
            var popup = (string)Assert.Single(Event("hhtree:click(id=" + tree + ",value=" + SiteFixture.Home + ")"))["value"];
            Assert.Contains("id=\"" + tree + "_none_header\"", popup);
            Assert.Matches("class=\"nodeSelected\" id=\"T" + Home + "_header\"", popup);
            Assert.DoesNotContain("T43CAECCDABB743DEBC640D708C9FD712", popup); // Products, below Home, is not open yet

            // A toggle source expands Home. Posting the same message again collapses it, so the
            // open state is kept between the two requests.
            var expanded = Event("hhtree:select(id=" + tree + ",value=" + SiteFixture.Home + ")", "T" + Home + "_toggle").ToString();
            Assert.Contains("treemenu_expanded.png", expanded);
            Assert.Contains("T43CAECCDABB743DEBC640D708C9FD712_header", expanded);
            var collapsed = Event("hhtree:select(id=" + tree + ",value=" + SiteFixture.Home + ")", "T" + Home + "_toggle").ToString();
            Assert.Contains("treemenu_collapsed.png", collapsed);
            Assert.DoesNotContain("T43CAECCDABB743DEBC640D708C9FD712_header", collapsed);

            var selected = Event("hhtree:select(id=" + tree + ",value=" + SiteFixture.Home + ")", "T43CAECCDABB743DEBC640D708C9FD712_header");
            // Selecting a node writes its ID to the hidden box in braced, lower-case, dashed form,
            // and its path from content to the text box. The popup then closes.
            Assert.Equal("{43caeccd-abb7-43de-bc64-0d708c9fd712}", Attribute(selected, tree));
            Assert.Equal("content/Home/Products", Attribute(selected, tree + "_text"));
            Assert.Equal("ClosePopups", (string)selected.Last()["command"]);
            // Choosing the none row empties the hidden value.
            Assert.Equal("", Attribute(Event("hhtree:select(id=" + tree + ",value=" + SiteFixture.Home + ")", tree + "_none_header"), tree));

            // Its source, /sitecore/content, renamed away: the tree neither opens nor toggles.
            var site = SiteFixture.Fresh("droptree");
            site.AgreeEula();
            // Renaming runs a pipeline that first asks for the new name. Resume answers that
            // question with "site", renaming the item the comment above names.
            var asked = SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhpivot:rename(id={0DE95AE4-41AB-4D01-9EB0-67441B7C2450})"));
            site.Resume(SiteFixture.MainScreen, Pipeline(asked), "site");
            Assert.Empty(SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhtree:click(id=" + tree + ",value=" + SiteFixture.Home + ")", La, User)));
            // A copy of La gets __SOURCE, leaving the shared static dictionary unchanged.
            Assert.Empty(SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhtree:select(id=" + tree + ",value=" + SiteFixture.Home + ")",
                new Dictionary<string, string>(La) { ["__SOURCE"] = "T" + Home + "_toggle" }, User)));
        }

        [Fact]
        public void TreeList_ExpandsANode_AndAddsAnItemOfItsSourcesTemplatesOnlyOnce()
        {
            var list = Id(Home, Related);
            // selectedItemId is the 32-digit form of the node to open, the Products folder. Its
            // children Product A and Product B appear in the answer.
            var expanded = Event("hhTreeList:expand(id=" + list + ",selectedItemId=43CAECCDABB743DEBC640D708C9FD712)").ToString();
            Assert.Contains("Product A", expanded);
            Assert.Contains("Product B", expanded);

            // Adding Product A while About is selected answers one script call. It inserts Product
            // A's display name and braced ID into the selected list.
            var added = Assert.Single(Event("hhTreeList:add(id=" + list + ",selectedValues={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA},valuesToAdd={F18D0413-C4B7-4CD1-BD11-5BDC4FF51DDF})"));
            Assert.Equal("hhPivot.Treeview.insertSelected('" + list + "', 'Product A', '{F18D0413-C4B7-4CD1-BD11-5BDC4FF51DDF}')", (string)added["value"]);
            Assert.Empty(Event("hhTreeList:add(id=" + list + ",selectedValues={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA},valuesToAdd={43CAECCD-ABB7-43DE-BC64-0D708C9FD712})")); // a folder: its source selects sample items
            // Adding a value already in selectedValues answers a single alert instead of an
            // insert.
            var twice = Assert.Single(Event("hhTreeList:add(id=" + list + ",selectedValues={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA},valuesToAdd={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA})"));
            Assert.Equal("You cannot select the same item twice.", (string)twice["value"]);
        }

        [Fact]
        public void Multilist_SelectAllAndUnselectAll_MoveEveryOptionAndMarkTheFieldChanged()
        {
            var list = Id(Home, Tags);
            // Select all answers two script calls: moving every option right, then marking the
            // field changed.
            Assert.Equal(new[] { "scContent.multilistMoveRight('" + list + "', true)", "hhPivot.changed('#" + list + "',null)" },
                Event("contentmultilist:selectall(id=" + list + ")").Select(c => (string)c["value"]));
            Assert.Equal("scContent.multilistMoveLeft('" + list + "', true)", (string)Event("contentmultilist:unselectall(id=" + list + ")")[0]["value"]);

            // Two source items of the same name, Tags/Sale and its duplicate "sale", both show.
            var site = SiteFixture.Fresh("multilist");
            site.AgreeEula();
            // Duplicating Tags/Sale asks for a name, and Resume answers "sale", so the copy
            // differs from the original only in letter case. The grid then lists both.
            var asked = SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhpivot:duplicate(id={6A759C61-A83D-44D2-BF89-9FA60FA108A4})"));
            site.Resume(SiteFixture.MainScreen, Pipeline(asked), "sale");
            var table = Table(site, User, Tags);
            Assert.Matches(">\\s*Sale\\s*</option>", table);
            Assert.Matches(">\\s*sale\\s*</option>", table);
        }

        [Fact]
        public void MultiLineText_Spellcheck_AlertsWhenTheLanguageHasNoDictionary()
        {
            // The answer is a single alert, because "en" has no spell checker dictionary here.
            var answer = Assert.Single(Event("memo:spellcheck(id=" + Id(Home, Summary) + ")"));
            Assert.Equal("There is no spell checker dictionary for this language.", (string)answer["value"]);
        }

        [Fact]
        public void Link_DialogsOpen_AndTheLinkTheyReturnBecomesTheValue()
        {
            var link = Id(Home, Link);
            var dialogs = new Dictionary<string, string>
            {
                ["internallink"] = "Internal link.aspx", ["media"] = "Media link.aspx", ["externallink"] = "External link.aspx",
                ["anchorlink"] = "Anchor link.aspx", ["mailto"] = "Mail link.aspx", ["javascript"] = "Javascript link.aspx",
            };
            // After the loop, opened holds the answer of the last dialog, the javascript one,
            // which the resume below continues.
            JArray opened = null;
            foreach (var dialog in dialogs)
            {
                // Each dialog answers ShowModalDialog with its url, then SetPipeline. The url
                // starts with the dialog page and an hdl= handle and carries la=en.
                opened = Event("contentlink:" + dialog.Key + "(id=" + link + ")");
                Assert.Equal(new[] { "ShowModalDialog", "SetPipeline" }, Commands(opened));
                Assert.StartsWith("/sitecore/shell/Applications/Dialogs/" + dialog.Value + "?hdl=", (string)opened[0]["url"]);
                Assert.Contains("&la=en", (string)opened[0]["url"]);
            }

            const string external = "<link text=\"Shop\" linktype=\"external\" url=\"http://shop.example/\" />";
            // Resuming with an external link's XML sets the box to its url and the _xml box to the
            // XML in Base64, then marks the field changed. This holds even though the pipeline
            // came from the javascript dialog.
            var result = _site.Resume(SiteFixture.MainScreen, Pipeline(opened), external, La, User);
            var answer = SiteFixture.Commands(result);
            Assert.Equal("http://shop.example/", Attribute(answer, link));
            Assert.Equal(B64(external), Attribute(answer, link + "_xml"));
            Assert.Contains("hhPivot.changed('#" + link + "')", answer.ToString());

            opened = Event("contentlink:externallink(id=" + link + ")");
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(opened), "undefined", La, User))); // cancelled

            // Following an internal link opens the Content Editor on the linked item, About.
            Assert.Equal("/sitecore/shell/Applications/Content Manager/default.aspx?fo={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}", (string)Assert.Single(Event("contentlink:follow(id=" + link + ")"))["value"]);
            // Product A holds an external link, which opens in a new window.
            Assert.Equal("window.open('http://example.com/', '_blank')", (string)Assert.Single(Event("contentlink:follow(id=" + Id(ProductA, Link) + ")"))["value"]);
            var cleared = Event("contentlink:clear(id=" + link + ")");
            Assert.Equal("", Attribute(cleared, link));
            Assert.Equal("", Attribute(cleared, link + "_xml"));
        }

        [Fact]
        public void Icon_BrowseOpensTheIconDialog_ItsResultBecomesTheValue_AndClearEmptiesIt()
        {
            var icon = Id(Home, Icon);
            // Browse opens the desktop's SetIcon control, with the item's braced ID URL-encoded in
            // the query.
            var opened = Event("icon:browse(id=" + icon + ")");
            Assert.StartsWith("/sitecore/shell/default.aspx?xmlcontrol=SetIcon&id=%7b5FD90421-A10A-4E8E-8C4E-1936307617B8%7d", (string)opened[0]["url"]);
            // Resuming with an icon path sets the box, and the last command is the change mark.
            var chosen = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(opened), "Applications/16x16/star.png", La, User));
            Assert.Equal("Applications/16x16/star.png", Attribute(chosen, icon));
            Assert.Equal("hhPivot.changed('#" + icon + "')", (string)chosen.Last()["value"]);

            // Clearing uses the contentserverfile prefix, not icon, and ends with the same change
            // mark.
            var cleared = Event("contentserverfile:clear(id=" + icon + ")");
            Assert.Equal("", Attribute(cleared, icon));
            Assert.Equal("hhPivot.changed('#" + icon + "')", (string)cleared.Last()["value"]);
        }

        [Fact]
        public void RichText_EditorDialogsOpen_AndTheirResultUpdatesValueAndPreview()
        {
            var text = Id(Home, Text);
            var dialogs = new Dictionary<string, string>
            {
                ["edit"] = "/sitecore/shell/Controls/Rich Text Editor/EditorPage.aspx?",
                ["fix"] = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.ContentEditor.Dialogs.FixHtml.aspx?hdl=",
                ["edithtml"] = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.ContentEditor.Dialogs.EditHtml.aspx?hdl=",
            };
            foreach (var dialog in dialogs)
            {
                var opened = Event("richtext:" + dialog.Key + "(id=" + text + ")");
                Assert.Equal(new[] { "ShowModalDialog", "SetPipeline" }, Commands(opened));
                Assert.StartsWith(dialog.Value, (string)opened[0]["url"]);

                // Resuming with HTML sets the hidden value to it unchanged. The field is then
                // marked through hhPivot.changed with double quotes, unlike the single quotes of
                // the other editors.
                var edited = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(opened), "<p>New " + dialog.Key + "</p>", La, User));
                Assert.Equal("<p>New " + dialog.Key + "</p>", Attribute(edited, text));
                Assert.Contains("hhPivot.changed(\"#" + text + "\")", edited.Select(c => (string)c["value"]));
                Assert.Contains(".contentWindow.scSetText(\"\\u003cp\\u003eNew " + dialog.Key + "\\u003c/p\\u003e\")", (string)edited.Single(c => ((string)c["value"]).Contains("scSetText"))["value"]);
            }
            // An "undefined" answer counts as a cancel here too and answers no commands.
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(Event("richtext:fix(id=" + text + ")")), "undefined", La, User)));
        }

        [Fact]
        public void Events_NeedAFieldEditorIdAndBase64Values_AndUnknownOnesAreIgnored()
        {
            // An event whose prefix no editor handles answers an empty command list.
            Assert.Empty(Event("hhnothing:undo(id=" + Id(Home, Title) + ")"));
            // An id with an item but no field part fails, and the page body carries the error
            // text.
            Assert.Contains("Invalid field id", _site.PostEvent(SiteFixture.MainScreen, "hhEditBox:undo(id=FieldEditor_" + Home + ")", La, User).Body);
            // Values must be Base64. Plain text makes the decoding throw, and the body shows
            // FormatException.
            Assert.Contains("FormatException", _site.PostEvent(SiteFixture.MainScreen, "hhinteger:changed(id=" + Id(Home, Count) + ",value=not base64!)", La, User).Body);
            // A missing item leaves the value unset, so undo sends an empty value.
            Assert.Null((string)Event("hhEditBox:undo(id=FieldEditor_00000000000000000000000000000001_" + S(Title) + ")")[0]["value"]);
        }

        /// <summary>
        /// This is posted with every event as the page's la field, here en.
        /// </summary>
        static readonly Dictionary<string, string> La = new Dictionary<string, string> { ["la"] = "en" };

        /// <summary>
        /// S turns "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}" into "02C0DE08551144A5B8AA023E0ADB9B5F"
        /// by trimming the braces and dropping the dashes.
        /// </summary>
        static string S(string id) => id.Trim('{', '}').Replace("-", "");

        /// <summary>
        /// Id(Home, Title) gives
        /// "FieldEditor_5FD90421A10A4E8E8C4E1936307617B8_02C0DE08551144A5B8AA023E0ADB9B5F", the
        /// control id the editors answer to.
        /// </summary>
        static string Id(string item, string field) => "FieldEditor_" + item + "_" + S(field);

        /// <summary>
        /// Values are encoded from their UTF-8 bytes.
        /// </summary>
        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        JArray Event(string message, string source = null)
        {
            // A new dictionary is built on each call, so adding __SOURCE never alters La.
            var fields = new Dictionary<string, string>(La);
            if (source != null)
            {
                fields["__SOURCE"] = source;
            }
            // Every event goes to the shared site's main screen as User, and its commands come
            // back as a JArray.
            return SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, message, fields, User));
        }

        static string[] Commands(JArray answer) => answer.Select(c => (string)c["command"]).ToArray();

        /// <summary>
        /// The match runs from the cell's td to the next field's td or the end of the row. It is
        /// lazy and Singleline so that it spans newlines and stops at the first boundary. If the
        /// cell is absent, it gives an empty string.
        /// </summary>
        static string Cell(string table, string item, string field) =>
            Regex.Match(table, "<td id=\"Field_" + item + "_" + S(field) + "\".*?(?=<td id=\"Field_|</tr>)", RegexOptions.Singleline).Value;

        // Saves a field set in the ManageFieldSet dialog (it becomes the user's selected set) and
        // answers the grid of a refresh.
        static string Table(SiteFixture site, string user, params string[] fields)
        {
            site.SaveFieldSet(user, user, fields);
            // The refresh posts no form fields, not even la, unlike Event.
            return Html(SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhpivot:refreshscreen", null, user)), "FieldTable");
        }
    }
}
