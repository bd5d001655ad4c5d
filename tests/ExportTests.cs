/*
 * Exercises item export end to end: the ribbon button and the hhpivot:exportitems pipeline on the
 * main screen, the dialog, and the service that sends the CSV or XML download. The dialog turns
 * the chosen format, languages and columns into a query string. The pipeline merges that query
 * string into the download URL. Dialog and pipeline tests use the fixture shared by the "site"
 * collection. Service tests use a site built once, on first use, for this class. Most tests save a
 * field set named set, which the command, the dialog URL and the service refer to by that name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // Export: the ribbon command, its client pipeline, the ExportItems dialog and the CSV/XML service.
    // Each test signs in as a user of its own, so the user's field sets start empty.
    [Collection("site")]
    public class ExportTests
    {
        const string News = "{A79B98F9-29E0-460B-8E63-6BFEA4818B6D}", About = "{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}";
        const string Dialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ExportItems.aspx";
        /// <summary>
        /// fs names the field set whose fields become the columns; the item ID goes last so that
        /// tests append it.
        /// </summary>
        const string Service = "/sitecore/shell/Applications/Pivot/Service/ExportItems.aspx?db=master&fs=set&id=";
        const string Title = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}", Price = "{CED3B483-C3EF-4BDC-BD54-5B688E6307AD}";
        const string Date = "{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}";

        /// <summary>
        /// Built lazily once and shared by the service tests, so their exports read a site of their
        /// own rather than the collection's.
        /// </summary>
        static readonly System.Lazy<SiteFixture> Fresh = new System.Lazy<SiteFixture>(() => SiteFixture.Fresh("export"));

        readonly SiteFixture _site;

        /// <summary>
        /// xUnit creates one instance per test, so the EULA is agreed again before every test.
        /// </summary>
        public ExportTests(SiteFixture site)
        {
            _site = site;
            site.AgreeEula();
        }

        [Fact]
        public void Command_IsDisabledAndIdleWithoutASet_ElseOpensTheDialogForItemLanguageAndSet()
        {
            // ex-noset has no field set, so the button renders disabled and firing the event
            // answers no commands.
            Assert.Contains("scRibbonToolbarButtonDisabled\" href=\"#\" title=\"Export the items\"", Ribbon(@"sitecore\ex-noset"));
            Assert.Empty(_site.Event("hhpivot:exportitems", @"sitecore\ex-noset"));

            const string user = @"sitecore\ex-command";
            _site.SaveFieldSet(user, "set", Title);
            Assert.Contains("postEvent(this,event,&#39;hhpivot:exportitems&#39;)", Ribbon(user));
            var opened = _site.Event("hhpivot:exportitems", user);
            // The dialog URL carries the current item in braced, URL-encoded form, the user's
            // language and the field set name.
            Assert.Equal(Dialog + "?id=%7b5FD90421-A10A-4E8E-8C4E-1936307617B8%7d&db=master&la=en&fs=set", Url(opened));
            // The last command is SetPipeline, which later Resume calls build on.
            Assert.Equal("SetPipeline", (string)opened.Last()["command"]);
        }

        [Fact]
        public void Pipeline_SavesEditsFirst_ThenMergesTheDialogsQueryIntoTheDownload_AndAClosedDialogEndsIt()
        {
            const string user = @"sitecore\ex-pipeline";
            _site.SaveFieldSet(user, "set", Title);
            // __MODIFIED=1 marks the screen as having unsaved edits, so the first step asks the
            // client to save them.
            var asked = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:exportitems", new Dictionary<string, string> { ["__MODIFIED"] = "1" }, user));
            Assert.Equal("hhPivot.saveIfModified(request)", (string)asked[0]["value"]);
            // Answering yes to the save step moves on to opening the dialog.
            var opened = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "yes", null, user));
            Assert.StartsWith(Dialog + "?id=", Url(opened));

            // Resuming with the dialog's result builds the download URL: the chosen la=en%2cde
            // takes the place of the screen's la=en, and f and ex follow __checkmodified=1.
            var download = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "f=xml&la=en%2cde&ex=1", null, user));
            Assert.Equal("hhPivot.exportItems('./Pivot/Service/ExportItems.aspx?db=master&id=%7b5FD90421-A10A-4E8E-8C4E-1936307617B8%7d&la=en%2cde&fs=set&__checkmodified=1&f=xml&ex=1','xml');",
                (string)download.Single()["value"]);

            var closed = _site.Event("hhpivot:exportitems", user);
            // A dialog closed without a choice answers undefined, and the pipeline then sends
            // nothing.
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(closed), "undefined", null, user)));
        }

        [Fact]
        public void Dialog_ShowsRootAndLanguages_RefusesNoLanguage_AndClosesWithTheChosenOptions()
        {
            // Opening with la=de pre-checks only the German box, and CSV is the default format.
            var url = Dialog + "?id=" + SiteFixture.Home + "&db=master&la=de&fs=set";
            var page = _site.Get(url).Body;
            Assert.Contains("<span id=\"ExportItemRoot\">/sitecore/content/Home</span>", page);
            Assert.Contains("id=\"ExportLanguage_en\" type=\"checkbox\" name=\"ExportLanguage_en\" value=\"1\" /><label", page);
            Assert.Contains("id=\"ExportLanguage_de\" type=\"checkbox\" name=\"ExportLanguage_de\" value=\"1\" checked=\"checked\"", page);
            Assert.Contains("type=\"radio\" name=\"FileFormat\" value=\"csv\" checked=\"checked\"", page);

            // Posting with no language checked answers only an alert, with no close command.
            var none = SiteFixture.Commands(_site.PostEvent(url, "OK_Click", new Dictionary<string, string> { ["FileFormat"] = "csv" }));
            Assert.Equal("Please select a language", (string)none.Single()["value"]);

            var form = new Dictionary<string, string> { ["FileFormat"] = "xml", ["ExportLanguage_en"] = "1", ["ExportLanguage_de"] = "1" };
            // Each checked option adds a short key with the value 1; e.g. DisplayName becomes dn=1
            // and ContentEditorUrl becomes ceu=1.
            foreach (var option in new[] { "ExcludeItemsWithNoFields", "LastPublishedVersion", "DisplayName", "TemplateName", "Statistics", "Publishable", "WorkflowState", "PreviewUrl", "ContentEditorUrl" })
            {
                form[option] = "1";
            }
            var closed = SiteFixture.Commands(_site.PostEvent(url, "OK_Click", form));
            // Languages are joined with an encoded comma, and ExcludeItemsWithNoFields becomes
            // ex=1 right after them.
            Assert.Equal("f=xml&la=en%2cde&ex=1&lp=1&dn=1&tn=1&st=1&pb=1&ws=1&pu=1&ceu=1", (string)closed[0]["value"]);
            Assert.Equal("CloseWindow", (string)closed[1]["command"]);
        }

        [Fact]
        public void Service_WritesTheCsvOfTheItemAndItsDescendants_InEachLanguage_WithTheAskedColumns()
        {
            var site = Fresh.Value;
            site.SaveFieldSet(@"sitecore\ex-csv", "set", Title, Price);
            // Every optional column is requested, so the header lists all the fixed columns before
            // the field-set fields Title and Price.
            var csv = site.Get(Service + SiteFixture.Home + "&f=csv&la=en,de&lp=1&dn=1&tn=1&st=1&pb=1&ws=1&pu=1&ceu=1", @"sitecore\ex-csv");
            Assert.Equal("attachment;filename=ItemExport.csv", csv.Header("content-disposition"));
            // The body starts with a byte order mark, which is trimmed; empty entries are dropped
            // before the lines are counted.
            var lines = csv.Body.TrimStart('\uFEFF').Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            // ID, Path and the field names are quoted in the header while the fixed column titles
            // are not; every data value is quoted.
            Assert.Equal("\"ID\",\"Path\",Language,Version,Last Published Version,Display Name,Template Name,Created,Created By,Updated,Updated By,"
                + "Publishable,Workflow State,Preview Url,Content Editor Url,\"Title\",\"Price\"", lines[0]);
            // Row 2 is Home's German version, and rows 3 and 4 are About in English and German, so
            // each item's language versions sit together.
            Assert.Equal("\"" + SiteFixture.Home + "\",\"/sitecore/content/Home\",\"de\",\"1\",\"True\",\"Startseite\",\"Sample Item\",\"2024-01-12 10:00:00\",\"sitecore\\admin\","
                + "\"2024-01-12 10:00:00\",\"sitecore\\admin\",\"True\",\"Approved\",\"\",\"\",\"Willkommen\",\"19.95\"", lines[2]);
            Assert.Contains("\"en\",\"1\",\"True\",\"About\",\"Sample Item\",\"2024-01-11 10:00:00\",\"sitecore\\admin\",\"2024-01-11 10:00:00\",\"sitecore\\admin\",\"True\",\"\","
                + "\"http://127.0.0.2?sc_itemid=93036e8e-6e30-4cd3-90af-8efef75eccda&sc_mode=preview&sc_lang=en\","
                + "\"http://127.0.0.2/sitecore/shell/sitecore/content/Applications/Content%20Editor.aspx?fo=%7b93036e8e-6e30-4cd3-90af-8efef75eccda%7d\",\"About us\",\"0\"", lines[3]);
            Assert.Contains("&sc_mode=preview&sc_lang=de\"", lines[4]); // the German row previews the German version
            Assert.EndsWith("\"en\",\"1\",\"False\",\"Product B\",\"Sample Item\",\"2024-03-05 10:00:00\",\"sitecore\\editor\",\"2024-03-05 10:00:00\",\"sitecore\\editor\","
                + "\"False\",\"Draft\",\"\",\"\",\"Product B\",\"5\"", lines.Last());
            Assert.Equal(13, lines.Length); // the header and 12 language versions; the folders have none and are left out
        }

        [Fact]
        public void Service_WritesXmlWithRevisionAndUri_AndEx1LeavesOutItemsWithNoFieldValues()
        {
            var site = Fresh.Value;
            site.SaveFieldSet(@"sitecore\ex-xml", "set", Date);
            // Without ex, the News branch answers five Item elements across en and de, each with
            // its revision, item URI and path.
            var all = site.Get(Service + News + "&f=xml&la=en,de", @"sitecore\ex-xml");
            Assert.Equal("attachment;filename=ItemExport.xml", all.Header("content-disposition"));
            Assert.Contains("<Item ID=\"{D276665F-000D-4DED-8665-94AD9034E687}\" Revision=\"789e0007-e4e5-5cef-b208-067710e3f1e5\" "
                + "Uri=\"sitecore://master/{D276665F-000D-4DED-8665-94AD9034E687}?lang=en&amp;ver=1\" Path=\"/sitecore/content/Home/News/Article 1\">"
                + "<Language>en</Language><Version>1</Version><Date>2024-03-01 00:00:00</Date></Item>", all.Body);
            Assert.Equal(5, Regex.Matches(all.Body, "<Item ").Count);

            // With ex=1, only versions that have a value in the set's Date field are written,
            // which here leaves three English ones.
            var ex = site.Get(Service + News + "&f=xml&la=en,de&ex=1", @"sitecore\ex-xml").Body;
            Assert.Equal(new[] { "lang=en", "lang=en", "lang=en" }, Regex.Matches(ex, "lang=\\w+").Cast<Match>().Select(m => m.Value));
            Assert.Contains("<Language>en</Language><Version>1</Version><Date>2024-05-01 00:00:00</Date>", ex);

            // Only German is requested for About, and its empty Date is written as an empty
            // element.
            var one = site.Get(Service + About + "&f=xml&la=de", @"sitecore\ex-xml").Body;
            Assert.Contains("<Version>1</Version><Date /></Item>", one); // a single language has no Language column
            Assert.DoesNotContain("<Language>", one);
        }

        /// <summary>
        /// Refreshing the screen returns the ribbon markup as the value of the command whose id is
        /// Ribbon.
        /// </summary>
        string Ribbon(string user) => (string)_site.Event("hhpivot:refreshscreen", user).First(c => (string)c["id"] == "Ribbon")["value"];
    }
}
