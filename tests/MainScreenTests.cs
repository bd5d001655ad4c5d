/*
 * Drives the pivot main screen through Sheer events on the shared site and inspects the returned
 * commands. Most checks pull one element's HTML out with Html and scan it with regular
 * expressions. SaveFieldSet stores a field set for a user, and later refreshes render one column
 * per saved field. Flows that ask the client first go through PostEvent, then Resume with the
 * pipeline ID. Columns and Buttons turn table and ribbon markup into a list and a lookup that the
 * assertions compare.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // The main screen's Sheer events: full refresh, ribbon, view toggles, help commands, tree context
    // menu and gutter. Each test signs in as a user of its own, so profile settings start empty.
    [Collection("site")]
    public class MainScreenTests
    {
        /// <summary>
        /// The Home item ID as 32 hex digits without braces or dashes, the form used in tree node
        /// IDs.
        /// </summary>
        const string HomeShort = "5FD90421A10A4E8E8C4E1936307617B8";
        /// <summary>
        /// Field IDs passed to SaveFieldSet. The order they are given in sets the column order of
        /// the table.
        /// </summary>
        const string Title = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}", Published = "{F3FDEAFB-0738-4BC5-ABA5-349E194E288A}";
        const string Tags = "{D07447ED-EC6A-4371-AA89-E63C7C8FEF92}", Renderings = "{3BDF95CB-4C77-4128-8B21-62070598F632}";
        /// <summary>
        /// The gutter renderer ID that SetGutterRenderer toggles on and off.
        /// </summary>
        const string LockStatus = "{DD170F1E-B69D-4F1A-8F5E-C5D7B2C364F3}";

        readonly SiteFixture _site;

        public MainScreenTests(SiteFixture site)
        {
            _site = site;
            // Agreed for every test instance, since ribbon commands render disabled until the EULA
            // is agreed.
            site.AgreeEula();
        }

        [Fact]
        public void Refresh_RendersTreeTableAndRibbon_WithOneEditorPerFieldOfTheSelectedSet()
        {
            const string user = @"sitecore\ms-refresh";
            // With no field set, the refresh sends seven commands. Three of them are SetInnerHtml
            // for Ribbon, ContentTree and FieldTable, in that order, and the last one runs the
            // reload script.
            var empty = _site.Event("hhpivot:refreshscreen", user);
            Assert.Equal(new[] { "Eval", "Redraw", "SetInnerHtml", "Eval", "SetInnerHtml", "SetInnerHtml", "Eval" }, empty.Select(c => (string)c["command"]));
            Assert.Equal(new[] { "Ribbon", "ContentTree", "FieldTable" }, empty.Where(c => (string)c["command"] == "SetInnerHtml").Select(c => (string)c["id"]));
            Assert.Equal("hhPivot.onReload()", (string)empty.Last()["value"]);
            var tree = Html(empty, "ContentTree");
            Assert.Contains("<span>Home</span>", tree);
            Assert.Contains("<span>Product A</span>", tree); // Home > Products > Product A: two levels deep
            // With no field set selected, the table holds only a placeholder.
            Assert.Contains("id=\"noFieldSet\"", Html(empty, "FieldTable"));

            // Saves four fields: a text field, a checkbox, a list field, and the layout field.
            _site.SaveFieldSet(user, "ms-main", Title, Published, Tags, Renderings);
            var table = Html(_site.Event("hhpivot:refreshscreen", user), "FieldTable");
            Assert.DoesNotContain("noFieldSet", table);
            // Column headers read as section.field, in the order the fields were saved.
            Assert.Equal(new[] { "Content.Title", "Data.Published", "Data.Tags", "Layout.__Renderings" }, Columns(table));
            // Editor IDs are FieldEditor_, then Product A's item ID without braces, then an
            // underscore and the field ID.
            var product = "FieldEditor_F18D0413C4B74CD1BD115BDC4FF51DDF_";
            // Title gets a text input with character-count support, Published gets a checkbox, and
            // a multilist appears among the editors.
            Assert.Matches("<input class=\"scContentControl hhSupportCharCount\" id=\"" + product + "02C0DE08", table);
            Assert.Matches("<input class=\"scContentControlCheckbox\"[^>]*id=\"" + product + "F3FDEAFB", table);
            Assert.Contains("scContentControlMultilist", table);
        }

        [Fact]
        public void Screen_WithARootThatHasNoItem_RendersAndRefreshesWithoutIt()
        {
            // The root GUID names no item in master.
            const string screen = "/sitecore/shell/Applications/Pivot/Default.aspx?root={11111111-2222-3333-4444-555555555555}&db=master&la=en";
            var page = _site.Get(screen, @"sitecore\ms-noroot");
            Assert.Equal(200, page.Status);
            // The page still loads, and no root element is rendered.
            Assert.DoesNotContain("id=\"root\"", page.Body);

            // The refresh replaces the tree with a not-found notice and leaves the table empty.
            var refreshed = SiteFixture.Commands(_site.PostEvent(screen, "hhpivot:refreshscreen", null, @"sitecore\ms-noroot"));
            Assert.Equal("<div>Tree root not found</div>", Html(refreshed, "ContentTree"));
            Assert.Equal("", Html(refreshed, "FieldTable"));
        }

        [Fact]
        public void Ribbon_ShowsEachCommandWithItsState_DisabledUntilTheEulaIsAgreed()
        {
            // A fresh site has no EULA agreement, so its ribbon shows these commands disabled.
            var fresh = SiteFixture.Fresh("ribbon");
            var before = Buttons(Html(SiteFixture.Commands(fresh.PostEvent(SiteFixture.MainScreen, "hhpivot:refreshscreen")), "Ribbon"));
            Assert.Equal("disabled", before["Add a field set"]);
            Assert.Equal("disabled", before["About Avtor Pivot"]);
            Assert.Equal("ShowWorkflow_Click", before["Show workflow commands"]); // its state skips the EULA check

            const string user = @"sitecore\ms-ribbon";
            var ribbon = Html(_site.Event("hhpivot:refreshscreen", user), "Ribbon");
            var buttons = Buttons(ribbon);
            // A user of its own sees exactly these buttons in this order. Manage licences is not
            // among them.
            Assert.Equal(new[]
            {
                "Add a field set", "Edit the current field set", "Copy the current field set", "Remove the current field set",
                "Check items in when saving", "Show workflow commands", "Show character counts", "Show raw values",
                "Search the items", "Clear the search", "Export the items", "Import items",
                "About Avtor Pivot", "Open the documentation", "Contact us"
            }, buttons.Keys);
            Assert.Equal("hhpivot:addfieldset", buttons["Add a field set"]);
            // The three field-set buttons stay disabled until the user has a current field set.
            Assert.Equal(new[] { "disabled", "disabled", "disabled" }, new[] { "Edit the current field set", "Copy the current field set", "Remove the current field set" }.Select(b => buttons[b]));
            // View toggles post their click handlers rather than hhpivot commands, and all four
            // start up.
            Assert.Equal(new[] { "CheckInOnSave_Click", "ShowWorkflow_Click", "ShowCharacterCount_Click", "ShowRawValues_Click" },
                new[] { "Check items in when saving", "Show workflow commands", "Show character counts", "Show raw values" }.Select(b => buttons[b]));
            Assert.Equal("hhpivot:contactus", buttons["Contact us"]);
            Assert.Contains("id=\"FieldSetsHolder\"", ribbon);
            Assert.Contains("class=\"hhPivotSelectLanguage\"", ribbon);
            Assert.Contains("hhSearchRibbonGallery", ribbon);
            // Manage licences appears only in the admin's ribbon.
            Assert.Equal("hhpivot:licensemanager", Buttons(Html(_site.Event("hhpivot:refreshscreen", SiteFixture.Admin), "Ribbon"))["Manage licences"]);
            Assert.DoesNotContain("Show raw values", Buttons(Html(_site.Event("hhpivot:refreshscreen", SiteFixture.Editor), "Ribbon")).Keys); // denied in its core item's __Security

            _site.SaveFieldSet(user, "ms-ribbon", Title);
            // Once the user has a field set, Edit is enabled and posts managefieldset.
            Assert.Equal("hhpivot:managefieldset", Buttons(Html(_site.Event("hhpivot:refreshscreen", user), "Ribbon"))["Edit the current field set"]);
        }

        [Fact]
        public void ViewToggles_PersistForTheUser_AndTheRefreshShowsThem()
        {
            const string user = @"sitecore\ms-toggles";
            // A field set is saved so that refreshes render a table to show the settings in.
            _site.SaveFieldSet(user, "ms-toggles", Title, Published);

            // Each toggle answers with a redrawn ribbon in which its button is down. The setting
            // is stored for this user.
            Assert.Equal("down", Buttons(Html(_site.Event("CheckInOnSave_Click", user), "Ribbon"))["Check items in when saving"]);
            var count = _site.Event("ShowCharacterCount_Click", user);
            // Turning on character counts also sends a script, with true, to show them.
            Assert.Equal("hhPivot.showCharacterCount(true)", (string)count.Last()["value"]);
            Assert.Equal("down", Buttons(Html(count, "Ribbon"))["Show character counts"]);

            // Unsaved edits: the toggle first asks the client to save, and "cancel" leaves it off.
            var modified = new Dictionary<string, string> { ["__MODIFIED"] = "1" };
            var asked = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "ShowWorkflow_Click", modified, user));
            Assert.Equal("hhPivot.saveIfModified(request)", (string)asked[0]["value"]);
            // Resuming with 'cancel' returns nothing, so the workflow setting stays off.
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "cancel", modified, user)));
            asked = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "ShowWorkflow_Click", modified, user));
            // Resuming with 'no' applies the toggle. The reply ends with a soft refresh and then
            // hides the busy indicator.
            var saved = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "no", modified, user));
            Assert.Equal(new[] { "hhPivot.softRefreshPage()", "hhPivot.hideBusyIndicator();" }, saved.Skip(saved.Count - 2).Select(c => (string)c["value"]));

            // Raw values is turned on last, so the refresh below shows every setting on at once.
            var raw = _site.Event("ShowRawValues_Click", user);
            Assert.Equal("down", Buttons(Html(raw, "Ribbon"))["Show raw values"]);
            // The full refresh shows all four settings at once: the workflow column, a workflow
            // command field per item, text inputs in place of checkboxes, and all four buttons
            // down.
            var refreshed = _site.Event("hhpivot:refreshscreen", user);
            var table = Html(refreshed, "FieldTable");
            Assert.Contains("<th id=\"FieldTable_Workflow\"", table);
            Assert.Contains("name=\"WF_F60801B6331142AEB06F9A0490E1A544\"", table); // Product B's workflow command
            Assert.DoesNotContain("scContentControlCheckbox", table); // every field in the plain text editor
            // With raw values on, Published is a character-counted text input instead of a
            // checkbox.
            Assert.Matches("<input class=\"scContentControl hhSupportCharCount\" id=\"FieldEditor_F18D0413C4B74CD1BD115BDC4FF51DDF_F3FDEAFB", table);
            Assert.Equal(new[] { "down", "down", "down", "down" }, new[] { "Check items in when saving", "Show workflow commands", "Show character counts", "Show raw values" }
                .Select(b => Buttons(Html(refreshed, "Ribbon"))[b]));

            // A second click turns workflow off again, and the next refresh drops its column.
            _site.Event("ShowWorkflow_Click", user);
            Assert.DoesNotContain("FieldTable_Workflow", Html(_site.Event("hhpivot:refreshscreen", user), "FieldTable"));
        }

        [Fact]
        public void HelpCommands_AnswerWithTheirScripts()
        {
            // Each help command is expected to answer with exactly one Eval running a fixed client
            // script.
            var expected = new Dictionary<string, string>
            {
                ["hhpivot:about"] = "hhPivot.showAboutWindow();",
                ["hhpivot:documentation"] = "hhPivot.openNewWindow('https://docs.vendor.example/avtor');",
                ["hhpivot:contactus"] = "hhPivot.openNewWindow('https://www.vendor.example/Contact-Us');",
                ["hhpivot:itemsearch"] = "hhPivot.searchRibbonDoSearch();",
                ["hhpivot:clearsearch"] = "hhPivot.searchRibbonClearResults();",
                ["hhpivot:save"] = "hhPivot.saveChanges();",
            };
            foreach (var message in expected)
            {
                // Assert.Single fails the test if a command answers with more than one command.
                var command = Assert.Single(_site.Event(message.Key, @"sitecore\ms-help"));
                Assert.Equal("Eval", (string)command["command"]);
                Assert.Equal(message.Value, (string)command["value"]);
            }
        }

        [Fact]
        public void TreeContextMenu_KeepsTheServedCommandsAsPivotOnes_AndAddsFieldSetsAndLinks()
        {
            // Tree nodes are addressed as Tree_Node_ followed by the short item ID.
            var command = Assert.Single(_site.Event("Tree_ContextMenu(\"Tree_Node_" + HomeShort + "\")", @"sitecore\ms-menu"));
            Assert.Equal("ShowContextMenu", (string)command["command"]);
            var menu = (string)command["value"];
            // Each caption becomes an entry and each divider becomes '-', keeping menu order, so
            // the comparison covers both grouping and order.
            var entries = Regex.Matches(menu, "scMenuItemCaption\">([^<]*)<|class=\"scMenuDivider\"").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : "-").ToArray();
            Assert.Equal(new[]
            {
                "Insert", "Insert Item", "Insert from Template", "-", "Add Field Set", "Edit Field Set", "-",
                "Item Links", "Items linked to this", "Items this links to", "Duplicate", "-", "Delete", "Rename",
                "Copying", "Copy To", "Move To", "Transfer to Database"
            }, entries);
            // Each clickable entry posts an hhpivot: command with the item's braced ID, with the
            // quote escaped as &#39;. Insert, Item Links and Copying post none of these, so 15
            // captions give 12 clicks.
            var clicks = Regex.Matches(menu, "postEvent\\(this,event,&#39;([a-z:]+)\\(id=" + Regex.Escape(SiteFixture.Home) + "\\)").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(new[]
            {
                "hhpivot:new", "hhpivot:addfromtemplate", "hhpivot:addfieldset", "hhpivot:managefieldset", "hhpivot:referringitems",
                "hhpivot:referenceditems", "hhpivot:duplicate", "hhpivot:delete", "hhpivot:rename", "hhpivot:copyto", "hhpivot:moveto",
                "hhpivot:transfertodatabase"
            }, clicks);
            // No command in the menu keeps the item: prefix.
            Assert.DoesNotContain("item:", menu);

            Assert.Empty(_site.Event("Tree_ContextMenu(\"Tree_Node_00000000000000000000000000000001\")", @"sitecore\ms-menu")); // no such item
        }

        [Fact]
        public void Gutter_ListsTheRenderers_AndTogglesOneForTheUser()
        {
            const string user = @"sitecore\ms-gutter";
            // The gutter menu lists the available renderers and a refresh entry.
            var menu = (string)Assert.Single(_site.Event("Gutter_ContextMenu", user))["value"];
            Assert.Contains("<span class=\"scMenuItemCaption\">Lock Status</span>", menu);
            Assert.Contains("<span class=\"scMenuItemCaption\">Workflow State</span>", menu);
            Assert.Contains("postEvent(this,event,&#39;Gutter_Refresh&#39;)", menu);
            // A new user has no renderer switched on.
            Assert.DoesNotContain("scMenuItemChecked", menu);

            // Switching a renderer on answers only with a gutter redraw.
            var toggled = Assert.Single(_site.Event("SetGutterRenderer(\"" + LockStatus + "\")", user));
            Assert.Equal("hhPivot.redrawGutters()", (string)toggled["value"]);
            // Captures the caption of the one menu entry marked as checked.
            var checkedItem = Regex.Match((string)_site.Event("Gutter_ContextMenu", user)[0]["value"], "<li id=\"M[0-9A-F]+\" class=\"scMenuItem scMenuItemChecked\"[^>]*>.*?Caption\">([^<]*)");
            Assert.Equal("Lock Status", checkedItem.Groups[1].Value);
            // Another user's menu is unaffected, so the choice is stored per user.
            Assert.DoesNotContain("scMenuItemChecked", (string)_site.Event("Gutter_ContextMenu", @"sitecore\ms-gutter-other")[0]["value"]);

            // Toggling the same renderer again switches it off.
            _site.Event("SetGutterRenderer(\"" + LockStatus + "\")", user);
            Assert.DoesNotContain("scMenuItemChecked", (string)_site.Event("Gutter_ContextMenu", user)[0]["value"]);
            // Gutter_Refresh answers only with a gutter redraw.
            Assert.Equal("hhPivot.redrawGutters()", (string)Assert.Single(_site.Event("Gutter_Refresh", user))["value"]);
        }

        /// <summary>
        /// Captures the text of each header cell whose id starts with FieldName_, in table order.
        /// </summary>
        static string[] Columns(string table) =>
            Regex.Matches(table, "<th id=\"FieldName_[^>]*>([^<]*)</th>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        // Each visible ribbon button by its tooltip: "disabled", "down", or else the message it posts.
        static Dictionary<string, string> Buttons(string ribbon) =>
            Regex.Matches(ribbon, "<a id=\"B\\w+\" class=\"([^\"]*)\" href=\"#\" title=\"([^\"]*)\"(?: onclick=\"[^\"]*postEvent\\(this,event,&#39;([^&]*)&#39;\\)\")?")
                .Cast<Match>().ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value.Contains("Disabled") ? "disabled"
                    : m.Groups[1].Value.Contains("ButtonDown") ? "down" : m.Groups[3].Value);
    }
}
