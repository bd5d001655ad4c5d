/*
 * Posts desktop and main-screen requests to the shared test site and reads the answers. From the
 * desktop, the openpivot command gives a single Alert naming the denied user, not a window. On a
 * site of its own, the main screen first shows the licence agreement notice. Once the agreement
 * dialog's OK is posted with its box ticked, it renders the denial message together with its
 * hidden inputs and images.
 */
using System.Linq;
using Xunit;

namespace Avtor.Tests
{
    // Opening the add-on from the desktop and the main screen's first render, behind the licence check.
    [Collection("site")]
    public class ApplicationTests
    {
        readonly SiteFixture _site;

        public ApplicationTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void OpenPivot_WhileNoLicenceValidates_AlertsAndOpensNoWindow()
        {
            // The message is posted to the desktop page, which runs it as a command, so the whole
            // answer is that one Alert.
            var commands = SiteFixture.Commands(_site.PostEvent("/sitecore/shell/default.aspx", "hhpivot:openpivot(id=" + SiteFixture.Home + ")"));

            var command = Assert.Single(commands);
            Assert.Equal("Alert", (string)command["command"]);
            Assert.Contains("for user 'sitecore\\admin' is denied", (string)command["value"]);
        }

        [Fact]
        public void MainScreen_ShowsEulaMessage_ThenLicenceDenialOnceAgreed()
        {
            // This runs on a site of its own because agreeing changes what every later request to
            // that site renders.
            var site = SiteFixture.Fresh("eula");

            var first = site.Get(SiteFixture.MainScreen).Body;
            Assert.Contains("must review and agree to the end user license agreement", first);
            Assert.DoesNotContain("id=\"root\"", first);

            // Posting OK without the EulaAgree field only alerts. Posting it with EulaAgree=1 sets
            // the dialog's value and closes the window, in that order.
            var unticked = SiteFixture.Commands(site.PostEvent(SiteFixture.EulaDialog, "OK_Click"));
            Assert.Equal("Alert", (string)unticked.Single()["command"]);
            var ticked = SiteFixture.Commands(site.PostEvent(SiteFixture.EulaDialog, "OK_Click", new System.Collections.Generic.Dictionary<string, string> { ["EulaAgree"] = "1" }));
            Assert.Equal(new[] { "SetDialogValue", "CloseWindow" }, ticked.Select(c => (string)c["command"]));

            var agreed = site.Get(SiteFixture.MainScreen).Body;
            Assert.Contains("The number of licenses does not allow this user access", agreed);
            Assert.Contains("<input type=\"hidden\" id=\"la\" name=\"la\" value=\"en\" />", agreed);
            Assert.Contains("<input type=\"hidden\" id=\"root\" name=\"root\" value=\"" + SiteFixture.Home + "\" />", agreed);
            Assert.Contains("page_close", agreed);
            Assert.Contains("alt=\"Change Application.\"", agreed);
            Assert.DoesNotContain("src=\"\"", agreed);
            // Only the plain main screen carries page_close; both query variants leave it out.
            Assert.DoesNotContain("page_close", site.Get(SiteFixture.MainScreen + "&il=1").Body);
            Assert.DoesNotContain("page_close", site.Get(SiteFixture.MainScreen + "&mo=preview").Body);
        }
    }
}
