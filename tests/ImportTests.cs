/*
 * Runs the import flow end to end. The hhpivot:importitems command answers an Upload.aspx URL
 * carrying an hdl handle. The Upload2 page's wizard takes the file name, a raw multipart post
 * carries the file, and EndUploading imports it and answers the commands that fill the results
 * page. Export fetches items as XML from the export service, using a field set the helper saves
 * first, so most tests edit a real export and import it back. Counts reads the four totals from
 * the answer, and the import log names each skipped or updated item version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // Import: the command and its pipeline, the upload pages, the PivotUpload wizard and the importer's
    // rules, on a site of its own since imports change items. Each test signs in as a user of its own.
    [Collection("site")]
    public class ImportTests
    {
        /// <summary>
        /// IDs of items under Home, used as roots of the exports.
        /// </summary>
        const string Products = "{43CAECCD-ABB7-43DE-BC64-0D708C9FD712}", News = "{A79B98F9-29E0-460B-8E63-6BFEA4818B6D}";
        const string About = "{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}", ProductB = "{F60801B6-3311-42AE-B06F-9A0490E1A544}";
        const string Dialogs = "/sitecore/shell/Applications/Pivot/Dialogs/ImportUpload/";
        const string Title = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}", Price = "{CED3B483-C3EF-4BDC-BD54-5B688E6307AD}";

        /// <summary>
        /// The fixture is built once, by the first test of the class that runs, and every test of
        /// the class then uses it.
        /// </summary>
        static readonly System.Lazy<SiteFixture> Shared = new System.Lazy<SiteFixture>(() => SiteFixture.Fresh("import"));
        readonly SiteFixture _site = Shared.Value;

        [Fact]
        public void Command_MakesTheUsersFolder_OpensTheUploadWithAHandle_AndActsOnTheDialogsResult()
        {
            const string user = @"sitecore\im-command";
            // The user's folder is deleted first, so the single folder the command makes can be
            // found.
            var folders = UserFolder("im-command");
            // The command makes a folder under the user's import folder and answers the
            // Upload.aspx URL with an hdl made of word characters.
            var opened = Event("hhpivot:importitems", user);
            Assert.Matches("^" + Regex.Escape(Dialogs) + "Upload\\.aspx\\?hdl=\\w+$", Url(opened));
            var made = Assert.Single(Directory.GetDirectories(folders));
            // The folder name begins with 11 characters in the form yyyyMMdd-HH, compared with the
            // folder's last write time formatted the same way.
            Assert.Equal(Directory.GetLastWriteTime(made).ToString("yyyyMMdd-HH"), Path.GetFileName(made).Substring(0, 11)); // a 24-hour clock

            // A dialog result of "download:path" refreshes the page and then asks the client to
            // export that path as xml, in that order; the refresh is the next-to-last command.
            var download = Event("", user, Pipeline(opened), "download:/Temp/x_export.xml");
            Assert.Equal("hhPivot.softRefreshPage()", (string)download[download.Count - 2]["value"]);
            Assert.Equal("hhPivot.exportItems('/Temp/x_export.xml','xml');", (string)download.Last()["value"]);

            // Each result needs a new importitems command, since resuming uses up its pipeline.
            // The wizard's finish and a closed window both end in the soft refresh.
            foreach (var result in new[] { "finish", "undefined" })
            {
                var closed = Event("", user, Pipeline(Event("hhpivot:importitems", user)), result);
                Assert.Equal("hhPivot.softRefreshPage()", (string)closed.Last()["value"]);
            }
        }

        [Fact]
        public void UploadPages_FrameTheInnerPageWithTheHandle_AndAFilePostSavesIntoTheHandlesFolder()
        {
            const string user = @"sitecore\im-upload";
            var folders = UserFolder("im-upload");
            // Split keeps the query after '?', "hdl=...", which is passed unchanged to both pages.
            var hdl = Url(Event("hhpivot:importitems", user)).Split('?')[1];
            // Upload.aspx only frames Upload2.aspx with the same query; the inner page holds the
            // File area.
            Assert.Contains("<iframe id=\"Upload\" width=\"100%\" height=\"100%\" frameborder=\"0\" src=\"" + Dialogs + "Upload2.aspx?" + hdl + "\"",
                _site.Get(Dialogs + "Upload.aspx?" + hdl, user).Body);
            Assert.Contains("<div id=\"File\">", _site.Get(Dialogs + "Upload2.aspx?" + hdl, user).Body);

            // The posted file lands under its own name, content unchanged, in the one folder the
            // command made.
            PostFile(Dialogs + "Upload2.aspx?" + hdl, user, "mine.xml", "<ItemExport />");
            var folder = Directory.GetDirectories(folders).Single();
            Assert.Equal("<ItemExport />", File.ReadAllText(Path.Combine(folder, "mine.xml")));
        }

        [Fact]
        public void Wizard_WantsAnXmlFile_UploadsImportsAndShowsCountsLogAndTheNewExport()
        {
            const string user = @"sitecore\im-wizard";
            var page = Dialogs + "Upload2.aspx?" + Url(Event("hhpivot:importitems", user)).Split('?')[1];
            // The wizard page is rendered once before any event is posted to it.
            _site.Get(page, user);
            // Next refuses a name that does not end in .xml with a single alert. A .xml name
            // answers commands whose last value is StartUploading, and that event answers
            // submit(), which in a browser posts the form with the file.
            Assert.Equal("Please specify a .xml file to upload.", (string)Wizard(page, "Next", user, "importFile", "items.csv").Single()["value"]);
            Assert.Equal("StartUploading", (string)Wizard(page, "Next", user, "importFile", "wizard.xml").Last()["value"]);
            Assert.Equal("submit()", (string)Wizard(page, "StartUploading", user).Single()["value"]);
            // The News export with one Title changed back, so importing it updates one version and
            // leaves two alone.
            PostFile(page, user, "wizard.xml", Export(user, News).Replace("<Title>New store</Title>", "<Title>Old store</Title>"));

            var done = Wizard(page, "EndUploading", user);
            // "3 1 2 0": three item versions found, one updated, two unchanged, none skipped.
            Assert.Equal("3 1 2 0", Counts(done));
            Assert.Contains("Updated: /sitecore/content/Home/News/Article 2, lang: en, ver: 1", Attribute(done, "ImportLog", "value"));
            // The log is a .txt named after the uploaded file, under the user's dated folder, and
            // its link is set as DownloadLog's HRef.
            var log = Attribute(done, "DownloadLog", "HRef");
            Assert.Matches("^/Temp/Avtor-Pivot/Import/im-wizard/[0-9-]+/wizard\\.txt$", log);
            Assert.Contains("Updated 1 items.", _site.Get(log).Body);
            // An empty style attribute shows the results page.
            Assert.Equal("", Attribute(done, "Results", "style")); // the results page is shown

            // With DownloadNewExport set to 1, EndWizard answers a download of the new export,
            // named like the log but ending in _export.xml, and then closes the window. That
            // export marks the item Updated with its imported Title.
            var closed = Wizard(page, "EndWizard", user, "DownloadNewExport", "1");
            Assert.Equal("download:" + log.Replace(".txt", "_export.xml"), (string)closed[0]["value"]);
            Assert.Equal("CloseWindow", (string)closed[1]["command"]);
            Assert.Contains("Path=\"/sitecore/content/Home/News/Article 2\" Status=\"Updated\"><Version>1</Version><Title>Old store</Title>",
                _site.Get(log.Replace(".txt", "_export.xml")).Body);
        }

        [Fact]
        public void AnExportChangedInTwoValues_UpdatesExactlyThoseItems_AndAStaleExportIsSkipped()
        {
            const string user = @"sitecore\im-done";
            // Product A and Product B in en and de. Each item element carries the revision that
            // the importer compares.
            var export = Export(user, Products, "&la=en,de");
            var changed = export.Replace("<Title>Product A v3</Title>", "<Title>Product A new</Title>").Replace("<Title>Produkt A</Title>", "<Title>Produkt A neu</Title>");
            // Two values changed across three item versions: two are updated and one is unchanged.
            Assert.Equal("3 2 1 0", Counts(Import(user, "changed.xml", changed)));
            var now = Export(user, Products, "&la=en,de");
            Assert.Contains("<Language>en</Language><Version>3</Version><Title>Product A new</Title><Price>49.5</Price>", now);
            Assert.Contains("<Language>de</Language><Version>1</Version><Title>Produkt A neu</Title>", now);
            Assert.Equal(Regex.Match(export, "Product B\"").Value, Regex.Match(now, "Product B\"").Value);

            Assert.Equal("3 0 3 0", Counts(Import(user, "again.xml", changed))); // the values already match: nothing to write
            var stale = Import(user, "stale.xml", export); // the export from before the first import
            // "3 0 1 2": since the first import, both Product A versions have been written, so
            // their revisions no longer match and both are skipped; the third version is
            // unchanged. The de value stays as the first import wrote it.
            Assert.Equal("3 0 1 2", Counts(stale));
            Assert.Contains("Item revisions don't match: /sitecore/content/Home/Products/Product A, lang: de, ver: 1", Attribute(stale, "ImportLog", "value"));
            Assert.Contains("<Title>Produkt A neu</Title>", Export(user, Products, "&la=de"));
        }

        [Fact]
        public void Importer_SkipsItemsWithoutUriRevisionOrEditRights_AndNeverWritesCustomFields()
        {
            const string user = @"sitecore\im-skips";
            // '.' does not cross newlines, so each match runs from the first "<Item " to the last
            // "</Item>" on one line of the export.
            var about = Regex.Match(Export(user, About), "<Item .*</Item>").Value;
            var productB = Regex.Match(Export(user, ProductB), "<Item .*</Item>").Value; // locked by sitecore\editor
            // Five variants in one file: About without Uri, About without Revision, an item ID
            // that matches no item, Product B with a changed Title, and About with only its
            // Version element changed. Four are skipped, and only the last counts as unaltered.
            var xml = "<ItemExport>"
                + Regex.Replace(about, " Uri=\"[^\"]*\"", "").Replace("About us", "No uri")
                + Regex.Replace(about, " Revision=\"[^\"]*\"", "").Replace("About us", "No revision")
                + about.Replace("93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}?", "00000000-0000-0000-0000-00000000000A}?")
                + productB.Replace("<Title>Product B</Title>", "<Title>Not mine</Title>")
                + about.Replace("<Version>1</Version>", "<Version>7</Version>")
                + "</ItemExport>";
            var done = Import(user, "skips.xml", xml);
            Assert.Equal("5 0 1 4", Counts(done));
            var log = Attribute(done, "ImportLog", "value");
            Assert.Contains("Item element missing Uri. Can not import.", log);
            Assert.Contains("Item does not have a revision: /sitecore/content/Home/About", log);
            Assert.Contains("Can't find item sitecore://master/{00000000-0000-0000-0000-00000000000A}", log);
            Assert.Contains("User can not edit item: /sitecore/content/Home/Products/Product B", log);
            Assert.Contains("No changes to item: /sitecore/content/Home/About", log); // a changed custom field (Version) is no change
            // None of the variants changed About's stored Title.
            Assert.Contains("<Title>About us</Title>", Export(user, About));
        }

        [Fact]
        public void Importer_ConvertsDatesAndLookupNames_ResetsEmptyElements_AndLeavesUnknownLookupsAlone()
        {
            const string user = @"sitecore\im-values";
            // The About element keeps its exported attributes but gets new children: a date as
            // yyyy-MM-dd HH:mm:ss, a lookup given by item name, and an empty Secret.
            var xml = "<ItemExport>" + Regex.Match(Export(user, About), "<Item [^>]*>").Value
                + "<Date>2024-06-01 12:30:00</Date><Category>Books</Category><Secret /></Item></ItemExport>";
            Assert.Equal("1 1 0 0", Counts(Import(user, "values.xml", xml)));
            // Read back in en, the values come out in the same forms.
            Assert.Contains("<Date>2024-06-01 12:30:00</Date><Category>Books</Category><Secret /></Item>", Values(user, "en"));
            Assert.Contains("<Secret>geheim</Secret>", Values(user, "de")); // the element was for the en version only

            // A lookup name that matches no item leaves the field as it was, and the item counts
            // as unaltered.
            var unknown = "<ItemExport>" + Regex.Match(Export(user, About), "<Item [^>]*>").Value + "<Category>No such category</Category></Item></ItemExport>";
            Assert.Equal("1 0 1 0", Counts(Import(user, "unknown.xml", unknown)));
            Assert.Contains("<Category>Books</Category>", Values(user, "en"));

            // News in en with the Date field only.
            var dated = Export(user, News, "&la=en", "{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}");
            Assert.Equal("3 0 3 0", Counts(Import(user, "dated.xml", dated))); // an unchanged export of dates changes nothing
        }

        /// <summary>
        /// About's export in one language, with Date and two more field IDs, which the Category and
        /// Secret checks read.
        /// </summary>
        string Values(string user, string language) =>
            Export(user, About, "&la=" + language, "{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}", "{C1F658FD-3E5D-4272-81D2-BADDBAAB7FAD}", "{EFF1DD3E-36CF-416D-8F7D-B3FE7D50B62C}");

        /// <summary>
        /// Without a pipeline it posts the message as a new event; with one it resumes that
        /// pipeline with the result, in either case as the given user.
        /// </summary>
        JArray Event(string message, string user, string pipeline = null, string result = null) =>
            SiteFixture.Commands(pipeline == null ? _site.PostEvent(SiteFixture.MainScreen, message, null, user) : _site.Resume(SiteFixture.MainScreen, pipeline, result, null, user));

        /// <summary>
        /// Posts a wizard event to the page, with one form field when field is given.
        /// </summary>
        JArray Wizard(string page, string message, string user, string field = null, string value = null) =>
            SiteFixture.Commands(_site.PostEvent(page, message, field == null ? null : new Dictionary<string, string> { [field] = value }, user));

        // Runs an import as the user does: the command opens the wizard, which takes the file name,
        // the form posts the file, and the end of the upload imports it; answers that last step's commands.
        JArray Import(string user, string name, string xml)
        {
            // Each import starts with a command of its own and so has a handle of its own.
            var page = Dialogs + "Upload2.aspx?" + Url(Event("hhpivot:importitems", user)).Split('?')[1];
            _site.Get(page, user);
            Wizard(page, "Next", user, "importFile", name);
            PostFile(page, user, name, xml);
            return Wizard(page, "EndUploading", user);
        }

        // The user's import folder, emptied: the site folder keeps Temp from earlier runs.
        string UserFolder(string name)
        {
            // The path on disk under the site root matches the /Temp/Avtor-Pivot/Import/user path
            // that the log link shows.
            var folder = Path.Combine(_site.Host.PhysicalPath, "Temp", "Avtor-Pivot", "Import", name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return folder;
        }

        // The form's multipart post of the chosen file.
        void PostFile(string page, string user, string name, string content)
        {
            // The body has one part named importFile and ends with the --b0-- line, matching the
            // boundary b0 given in Content-Type. The content is inserted as UTF-8 text as it
            // stands.
            var body = Encoding.UTF8.GetBytes("--b0\r\nContent-Disposition: form-data; name=\"importFile\"; filename=\"" + name + "\"\r\n"
                + "Content-Type: text/xml\r\n\r\n" + content + "\r\n--b0--\r\n");
            // Host.Process takes raw headers, so Host and the sc_user cookie that identifies the
            // user are set here by hand.
            var headers = new Dictionary<string, string>
            {
                ["Host"] = SiteFixture.HostName, ["Cookie"] = "sc_user=" + user, ["Content-Type"] = "multipart/form-data; boundary=b0"
            };
            Assert.Equal(200, _site.Host.Process("POST", page, headers, body).Status);
        }

        // The item and its descendants as the export service writes them, with the user's set "set" of
        // the given fields (Title and Price when none are given).
        string Export(string user, string id, string languages = "&la=en", params string[] fields)
        {
            // The set named "set" is saved again before each export, so fields from an earlier
            // call do not carry over.
            _site.SaveFieldSet(user, "set", fields.Length == 0 ? new[] { Title, Price } : fields);
            // A leading byte order mark is trimmed, so string matches and re-imports start at the
            // XML itself.
            return _site.Get("/sitecore/shell/Applications/Pivot/Service/ExportItems.aspx?db=master&fs=set&f=xml&id=" + id + languages, user).Body.TrimStart('\uFEFF');
        }

        // "found updated unaltered skipped", as the wizard's results page shows them.
        static string Counts(JArray commands) =>
            string.Join(" ", new[] { "ItemInImport", "ItemUpdated", "UnchangedItems", "SkippedItems" }
                .Select(id => (string)commands.Single(c => (string)c["command"] == "SetInnerHtml" && (string)c["id"] == id)["value"]));
    }
}
