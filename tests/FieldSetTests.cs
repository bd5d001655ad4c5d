/*
 * Drives the field-set features of the Pivot screen end to end over HTTP through the shared
 * SiteFixture. Each test posts a client event such as hhpivot:addfieldset to the main screen,
 * reads the list of commands the server answers, and resumes the pipeline that answer leaves
 * waiting with a dialog result. Add and Save replay what the browser does: open the dialog by
 * command, post its OK with the view state of its first render, then resume the command's
 * pipeline. Columns and Ribbon read the state back from a refresh of the main screen, so they
 * always show whichever set was saved or selected last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // Field sets: add, edit, copy, remove and select, through the commands, the ManageFieldSet dialog
    // with its field picker, the ribbon panel and the gallery.
    [Collection("site")]
    public class FieldSetTests
    {
        /// <summary>
        /// The dialog URL for the Home item with no name or mode, which opens it on a new set.
        /// </summary>
        const string HomeDialog = SiteFixture.FieldSetDialog + "?cid=" + SiteFixture.Home;
        const string Gallery = "/sitecore/shell/default.aspx?xmlcontrol=Gallery.FieldSets";
        /// <summary>
        /// Field IDs on the Home item's template. The dialog's hidden hhSelectedFields takes them
        /// joined by '|', and Columns shows them as Section.Name; for example, Text then Title
        /// gives Content.Text, Content.Title.
        /// </summary>
        const string Title = "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}", Text = "{27A07BC3-EEAF-4FCB-AA79-11D83E2F7041}";
        const string Date = "{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}", Price = "{CED3B483-C3EF-4BDC-BD54-5B688E6307AD}";
        /// <summary>
        /// The field definition item that SavingAFieldDefinition_ClearsThePickersCache renames; its
        /// ID goes to hhpivot:rename, not into a field set.
        /// </summary>
        const string Summary = "{B5D6ACEE-E48C-460B-8434-4153D50C0827}";

        readonly SiteFixture _site;

        public FieldSetTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void Add_OpensDialogForTheItem_AndSoftRefreshesOnItsPostBack()
        {
            var opened = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:addfieldset(id=" + SiteFixture.Home + ")"));
            // The opened URL is compared after unescaping and without regard to case, so neither
            // escaping nor the case of the item ID changes the result.
            Assert.Equal(HomeDialog, System.Uri.UnescapeDataString(Url(opened)), ignoreCase: true);

            // Resuming with "undefined", the result a closed dialog sends, still refreshes: the
            // last command is the soft page refresh, and a Ribbon update is among the commands.
            var closed = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(opened), "undefined"));
            Assert.Equal("hhPivot.softRefreshPage()", (string)closed.Last()["value"]);
            Assert.Contains(closed, c => (string)c["id"] == "Ribbon");
        }

        [Fact]
        public void Dialog_ListsTheTemplatesFieldsBySection_AndSavesThePickedOnesInOrder()
        {
            var page = _site.Get(HomeDialog).Body;
            // Section names are read from the picker markup in page order. The group stops at the
            // first '<' or whitespace, so a section name of several words would be cut after its
            // first word.
            var sections = Regex.Matches(page, "hhFieldPickerSectionName\">\\s*([^<\\s]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "Content", "Data" }, sections.Take(2)); // the template's own sections, then the inherited ones
            Assert.Contains("Appearance", sections);
            // A new set starts with no picked fields.
            Assert.Contains("<input type=\"hidden\" id=\"hhSelectedFields\" name=\"hhSelectedFields\" value=\"\" />", page);

            // Text is posted before Title, and the columns keep that order rather than the
            // template's.
            var saved = Save(HomeDialog, "fs-dialog", Text, Title);
            Assert.Equal("CloseWindow", (string)saved.Single()["command"]);
            Assert.Equal(new[] { "Content.Text", "Content.Title" }, Columns());
        }

        [Fact]
        public void EditAndCopy_OpenTheDialogOnTheSelectedSet_EditReplacesItsOwnEntry()
        {
            // Add leaves fs-edit selected, so managefieldset opens the dialog on it.
            Add("fs-edit", Date);

            var edit = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:managefieldset(id=" + SiteFixture.Home + ")"));
            Assert.StartsWith(SiteFixture.FieldSetDialog + "?name=fs-edit&cid=", Url(edit));
            var page = _site.Get(Url(edit)).Body;
            Assert.Contains("value=\"fs-edit\" name=\"FieldSetName\"", page);
            Assert.Contains("name=\"hhSelectedFields\" value=\"" + Date + "\"", page);
            // Without an id the command still opens the dialog on the selected set, and its Date
            // field shows as Data.Date.
            var bare = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:managefieldset")); // no current item
            Assert.Contains("Data.Date", _site.Get(Url(bare)).Body);
            // Saving under a new name in edit mode renames the set. After the pipeline resumes,
            // the columns are Price then Date and the gallery has no fs-edit entry, so the entry
            // was replaced rather than added.
            Save(Url(edit), "fs-edited", Price, Date);
            _site.Resume(SiteFixture.MainScreen, Pipeline(edit), "undefined");
            Assert.Equal(new[] { "Data.Price", "Data.Date" }, Columns());
            Assert.DoesNotContain("title=\"fs-edit\"", _site.Get(Gallery).Body);

            // Copy mode proposes the name with _copy appended: fs-edited gives fs-edited_copy.
            // Saving it adds a second set, drawn pressed (Down) as the selected one, while
            // fs-edited stays in the gallery.
            var copy = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:copyfieldset(id=" + SiteFixture.Home + ")"));
            Assert.StartsWith(SiteFixture.FieldSetDialog + "?name=fs-edited&mode=copy&cid=", Url(copy));
            Assert.Contains("value=\"fs-edited_copy\" name=\"FieldSetName\"", _site.Get(Url(copy)).Body);
            Save(Url(copy), "fs-edited_copy", Price);
            Assert.Equal(new[] { "Data.Price" }, Columns());
            var gallery = _site.Get(Gallery).Body;
            Assert.Contains("title=\"fs-edited\"", gallery);
            Assert.Contains("class=\"scRibbonToolbarSmallButtonDown\" title=\"fs-edited_copy\"", gallery);
            // Nothing is resumed after this save; fs-edited_copy is still listed, so a copy never
            // replaces the set it started from.
            Save(SiteFixture.FieldSetDialog + "?name=fs-edited&mode=copy&cid=" + SiteFixture.Home, "fs-other", Date); // a copy under a name of its own
            Assert.Contains("title=\"fs-edited_copy\"", _site.Get(Gallery).Body);
        }

        [Fact]
        public void Remove_AsksFirst_ThenRemovesTheSelectedSetAndSelectsTheFirstLeft()
        {
            Add("fs-kept", Title);
            Add("fs-remove", Date);

            // Remove acts on the selected set, fs-remove, which was added last. It asks first, and
            // a "no" answers no commands and leaves the columns as they were.
            var asked = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:removefieldset"));
            Assert.Equal("Are you sure you want to remove the Field Set 'fs-remove'?", (string)asked[0]["value"]);
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "no")));
            Assert.Equal(new[] { "Data.Date" }, Columns());

            asked = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:removefieldset"));
            // After "yes" the field table is redrawn, and the selection moves to a remaining set
            // whose columns show Content.Title alone.
            var removed = SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, Pipeline(asked), "yes"));
            Assert.Contains(removed, c => (string)c["id"] == "FieldTable");
            Assert.Equal(new[] { "Content.Title" }, Columns());
            Assert.DoesNotContain("fs-remove", _site.Get(Gallery).Body);
        }

        [Fact]
        public void Select_FromTheGallery_MovesTheSetToTheFrontAndSelectsIt()
        {
            Add("fs-first", Title);
            Add("fs-second", Date);
            // Each Add selects its own set, so fs-second carries hhSelectedFieldSet and fs-first
            // only the plain button class.
            var ribbon = Ribbon();
            Assert.Contains("class=\"scRibbonToolbarSmallButton hhSelectedFieldSet\" title=\"fs-second\"", ribbon);
            Assert.Contains("class=\"scRibbonToolbarSmallButton\" title=\"fs-first\"", ribbon);

            // Selecting is posted to the gallery page, which answers nothing but a SetPipeline;
            // the main screen shows the change on its next refresh.
            var answer = SiteFixture.Commands(_site.PostEvent(Gallery, "hhpivot:selectFieldSet(name=fs-first)"));
            Assert.Equal(new[] { "SetPipeline" }, answer.Select(c => (string)c["command"]));
            Assert.Equal(new[] { "Content.Title" }, Columns());
            // Newlines are removed so the pattern can span lines; fs-first must now appear before
            // fs-second.
            Assert.Matches("title=\"fs-first\"[^<]*>.*title=\"fs-second\"", _site.Get(Gallery).Body.Replace("\n", ""));
            Assert.Contains("hhSelectedFieldSet\" title=\"fs-first\"", Ribbon());

            Add("Spring and summer catalogue: prices, stock and R&D", Title); // 50 characters, shown whole
            // The ampersand must come out HTML-encoded as &amp; in the gallery label.
            Assert.Contains(">Spring and summer catalogue: prices, stock and R&amp;D</span>", _site.Get(Gallery).Body);
        }

        [Fact]
        public void Dialog_RefusesAnEmptyName_TooManyOrNoFields_AndATakenNameWhenCopying()
        {
            var url = HomeDialog;
            // Each refusal answers exactly one Alert with its message. The empty name is tried
            // with one field picked, so only the name check can fail.
            Assert.Equal("Please specify a field set name.", Alert(Save(url, "", Title)));
            // Nine field IDs are taken in page order from the picker's data-id attributes, one
            // more than the limit of eight.
            var nine = Regex.Matches(_site.Get(url).Body, "data-id=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).Take(9).ToArray();
            Assert.Equal("You can have a maximum of 8 fields in a fieldset.", Alert(Save(url, "fs-nine", nine)));
            Assert.Equal("Please add at least one field to the fieldset.", Alert(Save(url, "fs-none")));
            // None of the refused saves added a set.
            Assert.DoesNotContain("fs-nine", _site.Get(Gallery).Body);

            Add("fs-taken", Title);
            // In copy mode the uniqueness check ignores case, so FS-TAKEN clashes with fs-taken.
            // In edit mode of fs-taken the same name is accepted, and the set, still selected, now
            // shows Date.
            Assert.Equal("Please specify a unique field set name.", Alert(Save(url + "&name=fs-taken&mode=copy", "FS-TAKEN", Date)));
            Save(url + "&name=fs-taken", "FS-TAKEN", Date);
            Assert.Equal(new[] { "Data.Date" }, Columns());
        }

        [Fact]
        public void WithoutAnItemOrASet_TheCommandsAlert_AndThePanelHints()
        {
            // A site of its own, so neither the panel nor the commands find a set or a current
            // item here.
            var site = SiteFixture.Fresh("fieldsets");
            Assert.Contains("To create a Field Set, Right-click on an item", site.PostEvent(SiteFixture.MainScreen, "hhpivot:refreshscreen").Body);
            foreach (var command in new[] { "addfieldset", "managefieldset", "copyfieldset", "removefieldset" })
            {
                // Each command posted without an id answers an Alert as its first command.
                var alert = SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhpivot:" + command)).First();
                Assert.Equal("Alert", (string)alert["command"]);
            }
        }

        [Fact]
        public void SavingAFieldDefinition_ClearsThePickersCache()
        {
            // A site of its own, because renaming Summary would change the picker that other tests
            // read.
            var site = SiteFixture.Fresh("fieldcache");
            // This first render fills whatever the picker caches; the rename must still show on
            // the next render.
            Assert.Contains("title=\"Summary\"", site.Get(HomeDialog).Body);

            var asked = SiteFixture.Commands(site.PostEvent(SiteFixture.MainScreen, "hhpivot:rename(id=" + Summary + ")"));
            // The rename command asks for the new name by Input; resuming with Abstract saves the
            // field definition under that name.
            site.Resume(SiteFixture.MainScreen, Pipeline(asked), "Abstract");

            var page = site.Get(HomeDialog).Body;
            Assert.Contains("title=\"Abstract\"", page);
            Assert.DoesNotContain("title=\"Summary\"", page);
        }

        // Adds a set through the command and the dialog, as the user does; the set becomes selected.
        void Add(string name, params string[] fields)
        {
            // The dialog URL comes from the command's answer, so the set belongs to Home. The
            // pipeline is resumed after the save, so the same refresh runs as when the dialog
            // closes.
            var opened = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:addfieldset(id=" + SiteFixture.Home + ")"));
            Save(Url(opened), name, fields);
            _site.Resume(SiteFixture.MainScreen, Pipeline(opened), "undefined");
        }

        // Posts the dialog's OK with the form as the browser sends it (view state from its first render).
        JArray Save(string url, string name, params string[] fields)
        {
            // A GET renders the dialog first, and its __VIEWSTATE is posted back with the OK. The
            // fields are joined by '|', so a save with no fields posts an empty string.
            var viewState = Regex.Match(_site.Get(url).Body, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            return SiteFixture.Commands(_site.PostEvent(url, "OK_Click", new Dictionary<string, string>
            {
                ["__VIEWSTATE"] = viewState, ["FieldSetName"] = name, ["hhSelectedFields"] = string.Join("|", fields)
            }));
        }

        // The column headers of the field table after a refresh of the main screen.
        string[] Columns() =>
            Regex.Matches(Html("FieldTable"), "<th id=\"FieldName_[^>]*>([^<]*)</th>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// The ribbon panel markup from the same kind of refresh.
        /// </summary>
        string Ribbon() => Html("Ribbon");

        /// <summary>
        /// Each call posts a fresh refreshscreen and takes the value of the first command with the
        /// given id; First throws if there is none.
        /// </summary>
        string Html(string id) =>
            (string)SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:refreshscreen")).First(c => (string)c["id"] == id)["value"];

        /// <summary>
        /// Single throws unless the answer holds exactly one Alert.
        /// </summary>
        static string Alert(JArray commands) => (string)commands.Single(c => (string)c["command"] == "Alert")["value"];
    }
}
