/*
 * Exercises the tree's item operations on the main screen through a two-step exchange. An event
 * such as hhpivot:delete(id=...) answers client commands (Confirm, Input, Alert, ShowModalDialog)
 * together with a SetPipeline. Answer then resumes that pipeline with the user's reply, repeating
 * until the operation ends with Eval scripts that update the grid and tree. Tree and the field
 * table are read back through a refresh of the screen, permission cases post as the fixture's
 * Editor user, and the site is built lazily once and shared by every test of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Avtor.Tests.SiteFixture;

namespace Avtor.Tests
{
    // The tree's context-menu operations, workflow commands and the language switch on the main screen,
    // through their client pipelines, on a site of their own (they change the shipped items).
    public class ItemOperationTests
    {
        const string About = "{93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA}";
        const string ProductA = "{F18D0413-C4B7-4CD1-BD11-5BDC4FF51DDF}";
        const string ProductB = "{F60801B6-3311-42AE-B06F-9A0490E1A544}";
        const string Colors = "{9EE61B27-32D9-4002-A008-63FB31B9B516}";
        const string Tags = "{EF3B901A-BBF4-40B3-B239-CC0390F568EA}";
        const string Fruit = "{C93855F7-770C-4577-BC89-7901D378B37A}";
        const string Carrot = "{2F88D6CC-FABB-407E-9EC3-2B738C96A66A}";
        const string Music = "{D41FEEEA-4AEA-4B12-8B22-0EDD84474B32}";
        const string SampleItem = "{D1B3892F-450C-46C0-81F2-28B3A3C6FBB2}";

        static readonly Lazy<SiteFixture> Shared = new Lazy<SiteFixture>(() => SiteFixture.Fresh("itemops"));
        readonly SiteFixture _site = Shared.Value;

        /// <summary>
        /// A screen URL rooted at the given item in master and en; its refresh returns the tree
        /// under that root.
        /// </summary>
        static string Screen(string root) => "/sitecore/shell/Applications/Pivot/Default.aspx?root=" + root + "&db=master&la=en";

        // Answers the pipeline that the previous response left waiting.
        JArray Answer(JArray previous, string result, string user = null)
        {
            // The last SetPipeline of the answer names the waiting pipeline; Last throws when the
            // answer has none.
            var id = (string)previous.Last(c => (string)c["command"] == "SetPipeline")["value"];
            return SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, id, result, null, user));
        }

        // The tree under root after a refresh of the screen.
        string Tree(string root) =>
            (string)SiteFixture.Commands(_site.PostEvent(Screen(root), "hhpivot:refreshscreen")).First(c => (string)c["id"] == "ContentTree")["value"];

        static string[] Names(JArray commands) => commands.Select(c => (string)c["command"]).ToArray();

        /// <summary>
        /// First throws unless the command is present, so a missing Alert or Confirm fails the
        /// test.
        /// </summary>
        static string Value(JArray commands, string command) => (string)commands.First(c => (string)c["command"] == command)["value"];

        [Fact]
        public void Delete_ConfirmsWithSubItemsNote_AsksToBreakLinks_ThenRecyclesAndRemovesTheRows()
        {
            // About becomes a clone of New, below Tags: its __Source names New.
            const string execute = "/sitecore/shell/Applications/Pivot/Execute.aspx?cmd=";
            // The row of About's en version 1 supplies its current data-item-revision, which is
            // sent with the save.
            var row = (string)JObject.Parse(_site.Get(execute + "getitemversion&id=" + About + "&la=en&ve=1").Body)["RowHtml"];
            _site.Post(execute + "savechanges&la=en", new Dictionary<string, string> { ["JSON"] = new JArray(new JObject
            {
                ["ItemID"] = About, ["Version"] = 1, ["Revision"] = Regex.Match(row, "data-item-revision=\"([^\"]*)\"").Groups[1].Value,
                ["Fields"] = new JArray(new JObject { ["FieldID"] = "{433FDADF-51E6-4468-9CA2-82D37CA8BEF2}", ["Value"] = "{A06DF1E2-841B-42B9-A4BA-5558D5FB2FF2}" }),
            }).ToString() });

            // Tags has sub-items, so the confirmation carries the note about them. Each "yes"
            // leads to the next question: first the clone warning, then the BreakingLinks dialog.
            var confirm = _site.Event("hhpivot:delete(id=" + Tags + ")");
            Assert.Equal("Are you sure you want to delete \"Tags\"?\n\nThis item has sub-items which will also be deleted if you delete this item.", Value(confirm, "Confirm"));

            var clone = Answer(confirm, "yes");
            Assert.StartsWith("The item you are deleting has a clone.", Value(clone, "Confirm"));

            var links = Answer(clone, "yes");
            Assert.Contains("xmlcontrol=BreakingLinks", Value(links, "ShowModalDialog"));

            var done = Answer(links, "yes");
            // The grid row is named by the item's GUID without braces or dashes.
            Assert.Contains("hhPivot.deleteItemFromGrid('EF3B901ABBF440B3B239CC0390F568EA')", done.Select(c => (string)c["value"]));
            Assert.DoesNotContain("Tags", Tree("{223F6CA9-9500-4116-BB01-780F260AC217}"));
        }

        [Fact]
        public void Delete_StopsAtEmptyId_UsedTemplate_AndDeclinedLanguage()
        {
            // Both an empty id and an ID that matches no item end in a "could not be found" Alert.
            Assert.Contains("could not be found", Value(_site.Event("hhpivot:delete(id=)"), "Alert"));
            Assert.Contains("could not be found", Value(_site.Event("hhpivot:delete(id={12345678-1234-1234-1234-123456789ABC})"), "Alert")); // a row whose item is gone

            // Sample Item is a template in use, so after the confirmation the delete stops with an
            // Alert.
            var template = Answer(_site.Event("hhpivot:delete(id=" + SampleItem + ")"), "yes");
            Assert.Equal("The \"Sample Item\" template is used by at least one item.\n\nDelete all the items that are based on this template first.", Value(template, "Alert"));

            // Deleting a language asks a second time; a "no" answers no commands, and de stays in
            // the tree.
            var language = Answer(_site.Event("hhpivot:delete(id={FDA008DA-6246-4873-A7DD-D1B111F2864B})"), "yes");
            Assert.StartsWith("You are about to delete the \"German [de]\" language.", Value(language, "Confirm"));
            Assert.Empty(Answer(language, "no"));
            Assert.Contains("<span>de", Tree("{0FE459C8-A4A8-46B9-BD9C-F205BF6BF3C9}"));
        }

        [Fact]
        public void Rename_AsksAgainForBlankName_RenamesAndUpdatesTheCaption()
        {
            var input = _site.Event("hhpivot:rename(id=" + Colors + ")");
            // The Input offers the current name as its default.
            Assert.Equal("Colors", (string)input.First(c => (string)c["command"] == "Input")["default"]);

            // A blank name answers an Alert, the Input again and a new SetPipeline, so the rename
            // continues with the next Answer.
            var again = Answer(input, "   ");
            Assert.Equal(new[] { "Alert", "Input", "SetPipeline" }, Names(again));

            var renamed = Answer(again, "Colours");
            // The caption is updated in place using the compact GUID, and a refreshed tree shows
            // the new name.
            Assert.Equal("hhPivot.updateTreeCaption('9EE61B2732D94002A00863FB31B9B516','Colours')", Value(renamed, "Eval"));
            Assert.Contains("<span>Colours", Tree(Colors));
        }

        [Fact]
        public void Duplicate_AsksForTheNameAndAddsTheCopyBesideTheItem()
        {
            var input = _site.Event("hhpivot:duplicate(id=" + ProductA + ")");
            // The proposed name is the item's name prefixed with "Copy of".
            Assert.Equal("Copy of Product A", (string)input.First(c => (string)c["command"] == "Input")["default"]);

            var done = Answer(input, "Product A2");
            // The Eval collapses the node of the parent, whose compact GUID it carries.
            Assert.Equal("hhPivot.collapseTreeNode('Tree_Glyph_43CAECCDABB743DEBC640D708C9FD712', true)", Value(done, "Eval"));
            Assert.Contains("<span>Product A2", Tree("{43CAECCD-ABB7-43DE-BC64-0D708C9FD712}"));
        }

        [Fact]
        public void CopyTo_CopiesUnderTheChosenParentAsCopyOf()
        {
            // The Copy to dialog's result is the ID of the target parent; the copy appears there
            // as "Copy of Green" next to Green.
            var dialog = _site.Event("hhpivot:copyto(id={4ABCA3EC-6F92-4998-907E-002342DD1BDB})");
            Assert.StartsWith("/sitecore/shell/Applications/Dialogs/Copy to.aspx?fo=", Value(dialog, "ShowModalDialog"));

            var done = Answer(dialog, Colors);
            Assert.Equal("hhPivot.collapseTreeNode('Tree_Glyph_9EE61B2732D94002A00863FB31B9B516', true)", Value(done, "Eval"));
            var tree = Tree(Colors);
            Assert.Contains("<span>Copy of Green", tree);
            Assert.Contains("<span>Green", tree);
        }

        [Fact]
        public void MoveTo_MovesUnderTheChosenParent_AndAClosedDialogMovesNothing()
        {
            // Resuming with "undefined", as a closed dialog does, answers no commands.
            Assert.Empty(Answer(_site.Event("hhpivot:moveto(id=" + Carrot + ")"), "undefined"));

            var dialog = _site.Event("hhpivot:moveto(id=" + Carrot + ")");
            Assert.StartsWith("/sitecore/shell/Applications/Dialogs/Move to.aspx?fo=", Value(dialog, "ShowModalDialog"));

            // Both the new parent, Fruit, and the former parent get a collapse script, and Carrot
            // then shows under Fruit only.
            var done = Answer(dialog, Fruit);
            Assert.Contains("hhPivot.collapseTreeNode('Tree_Glyph_C93855F7770C4577BC897901D378B37A', true)", done.Select(c => (string)c["value"]));
            Assert.Contains("hhPivot.collapseTreeNode('Tree_Glyph_619273B9AA2149A582A1BC8B4B8488F2', true)", done.Select(c => (string)c["value"])); // the former parent
            Assert.Contains("<span>Carrot", Tree(Fruit));
            Assert.DoesNotContain("Carrot", Tree("{619273B9-AA21-49A5-82A1-BC8B4B8488F2}"));
        }

        [Fact]
        public void AddFromTemplate_CreatesTheItemUnderTheChosenParent()
        {
            var dialog = _site.Event("hhpivot:addfromtemplate(id=" + Music + ")");
            Assert.Contains("xmlcontrol=AddFromTemplate", Value(dialog, "ShowModalDialog"));

            // The dialog's result is the template ID and the new name, separated by a comma.
            Answer(dialog, SampleItem + ",Jazz");
            Assert.Contains("<span>Jazz", Tree(Music));
        }

        [Fact]
        public void ContextMenu_DisablesRenameAndMoveForItemsLockedByOthersOrWithoutRights()
        {
            // The context menu is opened by posting Tree_ContextMenu with the node ID, which is
            // the GUID without braces or dashes.
            string Menu(string id, string user) => Value(_site.Event("Tree_ContextMenu(\"Tree_Node_" + id.Trim('{', '}').Replace("-", "") + "\")", user), "ShowContextMenu");
            // Menu items are matched by element ID; a disabled item keeps its ID and adds
            // scMenuItemDisabled to its class.
            const string rename = "id=\"M4244B3A84D2545319CC077B97EF3E59C\" class=\"scMenuItem";
            const string move = "id=\"M5C4F238C9795430F997E6E8AD358D988\" class=\"scMenuItem";

            // Product B is locked by another user, so even Admin sees Rename and Move disabled,
            // while Copy to keeps its command.
            var locked = Menu(ProductB, SiteFixture.Admin);
            Assert.Contains(rename + " scMenuItemDisabled\"", locked);
            Assert.Contains(move + " scMenuItemDisabled\"", locked);
            Assert.Contains("hhpivot:copyto(id=" + ProductB + ")", locked);

            // Editor lacks the rights on About, while Admin on the same item gets both commands
            // enabled.
            var denied = Menu(About, SiteFixture.Editor);
            Assert.Contains(rename + " scMenuItemDisabled\"", denied);
            Assert.Contains(move + " scMenuItemDisabled\"", denied);

            var free = Menu(About, SiteFixture.Admin);
            Assert.Contains("hhpivot:rename(id=" + About + ")", free);
            Assert.Contains("hhpivot:moveto(id=" + About + ")", free);
        }

        [Fact]
        public void Operations_WithoutTheRight_AnswerTheirAlertAndChangeNothing()
        {
            // Each operation answers a permission Alert naming the item, and About remains in the
            // tree.
            Assert.Equal("You do not have permission to delete \"About\".", Value(_site.Event("hhpivot:delete(id=" + About + ")", SiteFixture.Editor), "Alert"));
            Assert.Equal("You do not have permission to rename \"About\".", Value(_site.Event("hhpivot:rename(id=" + About + ")", SiteFixture.Editor), "Alert"));
            Assert.Equal("You do not have permission to move \"About\".", Value(_site.Event("hhpivot:moveto(id=" + About + ")", SiteFixture.Editor), "Alert"));
            Assert.Contains("<span>About", Tree(SiteFixture.Home));
        }

        [Fact]
        public void Workflow_RowListsTheStateCommands_AndACommandMovesTheItemOn()
        {
            const string row = "ItemFields_F60801B6331142AEB06F9A0490E1A544";
            // Turns on the workflow column for Editor before the refresh reads the field table.
            _site.Event("ShowWorkflow_Click", SiteFixture.Editor);
            var table = (string)SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:refreshscreen", null, SiteFixture.Editor)).First(c => (string)c["id"] == "FieldTable")["value"];
            // Product B's row offers the workflow command as the value of its WF_ element.
            Assert.Contains("value=\"{297A75AE-C48F-42D3-AE19-84BB685B2F27}\" id=\"WF_F60801B6331142AEB06F9A0490E1A544", table);

            var submit = "hhpivot:executeworkflow(id=" + ProductB + ",ver=1,la=en,cmd={297A75AE-C48F-42D3-AE19-84BB685B2F27})";
            // Running the command replaces the row through SetOuterHtml. The new row lists a
            // different command and no longer the one just run, so posting that command again
            // finds it unavailable.
            var done = _site.Event(submit, SiteFixture.Editor);
            var outer = done.First(c => (string)c["command"] == "SetOuterHtml");
            Assert.Equal(row, (string)outer["id"]);
            Assert.Contains("{FF962CEE-B896-4BA0-8463-0BD27D3B7715}", (string)outer["value"]);
            Assert.DoesNotContain("{297A75AE-C48F-42D3-AE19-84BB685B2F27}", (string)outer["value"]);

            Assert.Equal("The workflow command is not available in the item's current state.", Value(_site.Event(submit, SiteFixture.Editor), "Alert"));
        }

        [Fact]
        public void SelectLanguage_SwitchesTheItemLanguage_AndIgnoresAnUnknownOne()
        {
            // Switching the language answers a SetAttribute on the la element, the selector markup
            // with de selected, and a soft refresh.
            var switched = _site.Event("hhpivot:selectlanguage(language=de)");
            var la = switched.First(c => (string)c["command"] == "SetAttribute");
            Assert.Equal(new[] { "la", "value", "de" }, new[] { (string)la["id"], (string)la["name"], (string)la["value"] });
            Assert.Contains("<option value=\"de\" selected=\"selected\">", Value(switched, "SetInnerHtml"));
            Assert.Contains("hhPivot.softRefreshPage()", switched.Select(c => (string)c["value"]));

            // For the unknown de-DE the answer holds only the SetPipeline.
            Assert.Equal(new[] { "SetPipeline" }, Names(_site.Event("hhpivot:selectlanguage(language=de-DE)")));
        }
    }
}
