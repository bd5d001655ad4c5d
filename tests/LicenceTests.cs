/*
 * Checks the licence side of the shell through SiteFixture. Each test posts an event or requests a
 * page, reads the JSON command list that comes back, and checks command names and values. Dialog
 * flows take two steps: the first event returns a command plus SetPipeline, and that pipeline ID
 * is passed to Resume along with the client's answer. Tests that need their own licences or an
 * unagreed EULA build a separate site with SiteFixture.Fresh, which leaves the shared site's state
 * alone. Licence items are supplied by writing an items XML file into the new site's
 * App_Data/items folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avtor.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avtor.Tests
{
    // The licence manager, the EULA, the seat rules and About: the licensing stand-in refuses every
    // activation, so no licence ever validates and access stays denied.
    [Collection("site")]
    public class LicenceTests
    {
        /// <summary>
        /// The shell page used as the event target when a command does not need the main screen.
        /// </summary>
        const string Desktop = "/sitecore/shell/default.aspx";
        /// <summary>
        /// The licence manager page. It is both the dialog URL expected in ShowModalDialog and the
        /// page that button clicks and avtor: events are posted to.
        /// </summary>
        const string Manager = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageLicenses.aspx";
        /// <summary>
        /// Opens the pivot on the Home item. The seat check runs on this command, and a denial
        /// comes back as an Alert.
        /// </summary>
        const string OpenPivot = "hhpivot:openpivot(id=" + SiteFixture.Home + ")";

        readonly SiteFixture _site;

        public LicenceTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Returns command names in reply order, so tests can compare the exact sequence with
        /// Assert.Equal.
        /// </summary>
        static IEnumerable<string> Names(JArray commands) => commands.Select(c => (string)c["command"]);

        /// <summary>
        /// Returns the value of the first command with this name, optionally narrowed to one
        /// element id. First throws when nothing matches, which fails the test.
        /// </summary>
        static string Value(JArray commands, string command, string id = null) =>
            (string)commands.First(c => (string)c["command"] == command && (id == null || (string)c["id"] == id))["value"];

        /// <summary>
        /// Returns the pipeline ID that Resume needs to continue a dialog flow after the client
        /// answers.
        /// </summary>
        static string PipelineOf(JArray commands) => Value(commands, "SetPipeline");

        // A site of its own whose licence folder holds the given licence items as stored data.
        static SiteFixture WithLicences(string name, string items)
        {
            var site = SiteFixture.Fresh(name);
            // Wraps the given item elements in a single items root for the core database and
            // writes them beside the site's other item files.
            File.WriteAllText(Path.Combine(site.Host.PhysicalPath, "App_Data", "items", "zz-licences.xml"), "<items database=\"core\">" + items + "</items>");
            return site;
        }

        /// <summary>
        /// Builds one licence item under the fixed parent, with a fresh braced upper-case GUID so
        /// items never share an ID. Only the name, key and expiry vary; the activation key, count
        /// of 10, type Full and the other dates are fixed.
        /// </summary>
        static string Licence(string name, string key, string expires) =>
            "<item id=\"" + Guid.NewGuid().ToString("B").ToUpperInvariant() + "\" name=\"" + name + "\" parent=\"{0F7CF259-ADA2-4693-836B-29B0F554D605}\" template=\"{79E168C1-B94C-448A-BDC3-5C566D5D3412}\">" +
            "<field name=\"LicenseKey\">" + key + "</field><field name=\"ActivationKey\">ANY-ACTIVATION</field><field name=\"LicenseCount\">10</field>" +
            "<field name=\"LicenseType\">Full</field><field name=\"ExpireDate\">" + expires + "</field><field name=\"ActivationKeyExpireDate\">20300101T000000Z</field>" +
            "<field name=\"LastRefresh\">20200101T000000Z</field></item>";

        // Asks for a value with Input and answers it, as the client's prompt does.
        static JArray Prompt(SiteFixture site, string button, string answer)
        {
            // Clicking the button must first answer with Input. The SetPipeline value from that
            // reply is what Resume continues, with the answer standing in as the prompt's result.
            var asked = SiteFixture.Commands(site.PostEvent(Manager, button + ".Click"));
            Assert.Equal("Input", Names(asked).First());
            return SiteFixture.Commands(site.Resume(Manager, PipelineOf(asked), answer));
        }

        [Fact]
        public void LicenceManagerCommand_HiddenFromEditors_OpensTheManagerForAdministrators()
        {
            // The shared site needs the EULA agreed, or the command would show the EULA dialog
            // instead of the manager.
            _site.AgreeEula();

            // The main screen includes the command for the admin and leaves it out for an editor.
            Assert.DoesNotContain("hhpivot:licensemanager", _site.Get(SiteFixture.MainScreen, SiteFixture.Editor).Body);
            Assert.Contains("hhpivot:licensemanager", _site.Get(SiteFixture.MainScreen, SiteFixture.Admin).Body);

            // The command answers with exactly the modal dialog and a pipeline to resume, in that
            // order.
            var opened = SiteFixture.Commands(_site.PostEvent(SiteFixture.MainScreen, "hhpivot:licensemanager"));
            Assert.Equal(new[] { "ShowModalDialog", "SetPipeline" }, Names(opened));
            Assert.Equal(Manager, Value(opened, "ShowModalDialog"));
            // Resuming the manager's pipeline with 'undefined' as the dialog result produces an
            // empty reply.
            Assert.Empty(SiteFixture.Commands(_site.Resume(SiteFixture.MainScreen, PipelineOf(opened), "undefined")));
        }

        [Fact]
        public void Eula_RefusalEndsThePipeline_AgreementMovesOnToTheManager()
        {
            // A fresh site has no EULA agreement yet, so the command starts at the EULA dialog.
            var site = SiteFixture.Fresh("licence-eula");

            var eula = SiteFixture.Commands(site.PostEvent(Desktop, "hhpivot:licensemanager"));
            Assert.Equal(SiteFixture.EulaDialog, Value(eula, "ShowModalDialog"));
            // Resuming with 'undefined' counts as refusing. The reply is a single Alert, and no
            // manager dialog follows.
            var refused = SiteFixture.Commands(site.Resume(Desktop, PipelineOf(eula), "undefined"));
            Assert.Equal("Please agree to the EULA before using Avtor.", Value(refused, "Alert"));
            Assert.Equal(new[] { "Alert" }, Names(refused));

            eula = SiteFixture.Commands(site.PostEvent(Desktop, "hhpivot:licensemanager"));
            Assert.Equal(SiteFixture.EulaDialog, Value(eula, "ShowModalDialog"));
            // The agreement is recorded before the resume. The resume with 'agreed' then continues
            // to the manager dialog.
            site.AgreeEula();
            var manager = SiteFixture.Commands(site.Resume(Desktop, PipelineOf(eula), "agreed"));
            Assert.Equal(Manager, Value(manager, "ShowModalDialog"));

            // Once agreed, the EULA step passes straight through.
            Assert.Equal(Manager, Value(SiteFixture.Commands(site.PostEvent(Desktop, "hhpivot:licensemanager")), "ShowModalDialog"));
        }

        [Fact]
        public void ManageLicenses_AddsAndRemovesUsers()
        {
            // A fresh site starts with no licences and no users, so both totals read 0.
            var site = SiteFixture.Fresh("licence-users");
            var page = site.Get(Manager).Body;
            Assert.Contains("Total licenses: 0", page);
            Assert.Contains("Total users: 0", page);

            // Cancelling the prompt with 'undefined' adds nothing and returns no commands.
            Assert.Empty(Prompt(site, "AddUser", "undefined"));
            // A name without a domain prefix is rejected with a single Alert and nothing else.
            var noDomain = Prompt(site, "AddUser", "bob");
            Assert.Equal(new[] { "Alert" }, Names(noDomain));
            Assert.Contains("fully qualified username", Value(noDomain, "Alert"));

            // A successful add redraws both the user list and the status line, and the total
            // becomes 1.
            var added = Prompt(site, "AddUser", @"sitecore\Bob");
            Assert.Contains(@"sitecore\Bob", Value(added, "SetOuterHtml", "UserList"));
            Assert.Contains("Total users: 1", Value(added, "SetOuterHtml", "UserStatus"));
            // The user's item ID is only known from the rendered list. The regex captures the
            // braced GUID inside avtor:removeuser(id={...}) so the remove event can be posted.
            var id = Regex.Match(Value(added, "SetOuterHtml", "UserList"), @"avtor:removeuser\(id=(\{[^}]+\})\)").Groups[1].Value;

            var removed = SiteFixture.Commands(site.PostEvent(Manager, "avtor:removeuser(id=" + id + ")"));
            Assert.DoesNotContain(@"sitecore\Bob", Value(removed, "SetOuterHtml", "UserList"));
            Assert.Contains("Total users: 0", Value(removed, "SetOuterHtml", "UserStatus"));
        }

        [Fact]
        public void ManageLicenses_AddedKeyIsRefusedByTheServer_AndAnAnswerWithAKeyStaysInvalid()
        {
            var site = SiteFixture.Fresh("licence-keys");

            // The typed key is trimmed and lower-cased: '  ABCD-1234 ' becomes 'abcd-1234' in the
            // client call the reply evaluates.
            var request = Value(Prompt(site, "AddLicense", "  ABCD-1234 "), "Eval");
            // The third argument is Base64. Decoded as UTF-8, it begins with Avtor, the key, and a
            // separator.
            var match = Regex.Match(request, @"^hhLicenseUpdate\.getLicenseDetails\('LicenseUpdater_', 'abcd-1234', '([^']+)'\);$");
            Assert.True(match.Success, request);
            Assert.StartsWith("Avtor|abcd-1234|", Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)));

            // The client posts the server's answer back as form fields with the LicenseUpdater_
            // prefix. An empty activation key is refused with an Alert that names the key.
            var answer = new Dictionary<string, string> { ["LicenseUpdater_LicenseKey"] = "abcd-1234", ["LicenseUpdater_ActivationKey"] = "" };
            var refused = SiteFixture.Commands(site.PostEvent(Manager, "avtor:refreshlicense", answer));
            Assert.Contains("'abcd-1234' could not be validated by the server", Value(refused, "Alert"));

            // Even an answer carrying an activation key is stored as a licence that does not validate.
            answer["LicenseUpdater_ActivationKey"] = "MADE-UP";
            answer["LicenseUpdater_ExpireDate"] = "2099-01-01T00:00:00";
            answer["LicenseUpdater_LicenseCount"] = "5";
            var stored = SiteFixture.Commands(site.PostEvent(Manager, "avtor:refreshlicense", answer));
            // The key is now listed with an alert block and marked invalid, but the licence total
            // stays 0 because it does not validate.
            Assert.Contains("abcd-1234<div class=\"hhAlert\">", Value(stored, "SetOuterHtml", "InstalledLicenses"));
            Assert.Contains("** Invalid License **", Value(stored, "SetOuterHtml", "InstalledLicenses"));
            Assert.Contains("Total licenses: 0", Value(stored, "SetOuterHtml", "LicenseStatus"));

            // Downloading an installed key starts the same client request, for that key.
            Assert.StartsWith("hhLicenseUpdate.getLicenseDetails('LicenseUpdater_', 'abcd-1234',",
                Value(SiteFixture.Commands(site.PostEvent(Manager, "avtor:downloadlicense(key=abcd-1234)")), "Eval"));
            // Removing the key redraws the installed list without it.
            var removed = SiteFixture.Commands(site.PostEvent(Manager, "avtor:removelicense(key=abcd-1234)"));
            Assert.DoesNotContain("abcd-1234", Value(removed, "SetOuterHtml", "InstalledLicenses"));
        }

        [Fact]
        public void StoredLicences_ShowInvalid_AndAutoRefreshTakesTheExpiredOneFirst_WhichTheServerRefuses()
        {
            // The expired key reads as an item ID (the licence folder's).
            const string expired = "{0F7CF259-ADA2-4693-836B-29B0F554D605}";
            // Builds two stored licences, one expiring far ahead and one already expired, on a
            // site of their own.
            var site = WithLicences("licence-stored",
                Licence("a_current", "current-key", "20990101T000000Z") + Licence("b_expired", expired, "20200101T000000Z"));

            var page = site.Get(Manager).Body;
            // Both licences show as invalid, only one also shows as expired, and neither counts
            // toward the total.
            Assert.Equal(2, Regex.Matches(page, Regex.Escape("** Invalid License **")).Count);
            Assert.Equal(1, Regex.Matches(page, Regex.Escape("** Expired License **")).Count);
            Assert.Contains("Total licenses: 0", page);

            // The auto refresh picks the expired key, and its Eval carries that key in quotes.
            var refresh = Value(SiteFixture.Commands(site.PostEvent(Manager, "avtor:autorefreshlicense")), "Eval");
            Assert.Contains("'" + expired + "'", refresh);
            // Posting an empty activation answer for that key is refused in the same way as a
            // typed key.
            var refused = site.PostEvent(Manager, "avtor:refreshlicense", new Dictionary<string, string> { ["LicenseUpdater_LicenseKey"] = expired, ["LicenseUpdater_ActivationKey"] = "" });
            Assert.Contains("could not be validated by the server", Value(SiteFixture.Commands(refused), "Alert"));
        }

        [Fact]
        public void SeatRules_InvalidLicencesGiveNoSeats_MoreUsersThanSeatsDeniesEveryone()
        {
            // A licence with a count of 10 that does not validate still gives zero seats.
            var site = WithLicences("licence-seats", Licence("seats", "seat-key", "20990101T000000Z"));

            // With no users assigned, the admin is denied when opening the pivot.
            Assert.Contains("for user 'sitecore\\admin' is denied", Value(SiteFixture.Commands(site.PostEvent(Desktop, OpenPivot)), "Alert"));

            // After one user is added, users (1) exceed seats (0). Both the listed editor and the
            // unlisted admin then get the same exceeds message.
            Prompt(site, "AddUser", SiteFixture.Editor);
            foreach (var user in new[] { SiteFixture.Admin, SiteFixture.Editor })
            {
                var denied = Value(SiteFixture.Commands(site.PostEvent(Desktop, OpenPivot, null, user)), "Alert");
                Assert.StartsWith("The total number of users exceeds the number of available licenses.", denied);
            }
        }

        [Fact]
        public void About_ShowsTheFileVersionAndNoLicences_OkCloses()
        {
            var about = _site.Get(Desktop + "?xmlcontrol=AboutAvtor").Body;
            // The expected version is read from the built assembly's file, so the check follows
            // whatever version the build stamps.
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(Site.BinDir, "Cyrebex.Avtor.UI.dll")).FileVersion;
            Assert.Contains("<span id=\"AvtorVersion\">" + version + "</span>", about);
            // The shared site holds no valid licences, so About shows 0.
            Assert.Contains("<span id=\"NumberOfLicenses\">0</span>", about);

            // OK answers with a single CloseWindow.
            Assert.Equal(new[] { "CloseWindow" }, Names(SiteFixture.Commands(_site.PostEvent(Desktop + "?xmlcontrol=AboutAvtor", "OK.Click"))));
        }
    }
}
