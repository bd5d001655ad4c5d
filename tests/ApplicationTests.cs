using System.Linq;
using Xunit;

namespace Avtor.Tests
{
    // Opening the add-on from the desktop and the main screen's first render, behind the licence check.
    [Collection("site")]
    public class ApplicationTests
    {
        const string Home = "{5FD90421-A10A-4E8E-8C4E-1936307617B8}";
        const string MainScreen = "/sitecore/shell/Applications/Pivot/Default.aspx?root=" + Home + "&db=master&la=en";
        const string EulaDialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.Eula.aspx";

        readonly SiteFixture _site;

        public ApplicationTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void OpenPivot_WhileNoLicenceValidates_AlertsAndOpensNoWindow()
        {
            var commands = SiteFixture.Commands(_site.PostEvent("/sitecore/shell/default.aspx", "hhpivot:openpivot(id=" + Home + ")"));

            var command = Assert.Single(commands);
            Assert.Equal("Alert", (string)command["command"]);
            Assert.Contains("for user 'sitecore\\admin' is denied", (string)command["value"]);
        }

        [Fact]
        public void MainScreen_ShowsEulaMessage_ThenLicenceDenialOnceAgreed()
        {
            var site = SiteFixture.Fresh("eula");

            var first = site.Get(MainScreen).Body;
            Assert.Contains("must review and agree to the end user license agreement", first);
            Assert.DoesNotContain("id=\"root\"", first);

            var unticked = SiteFixture.Commands(site.PostEvent(EulaDialog, "OK_Click"));
            Assert.Equal("Alert", (string)unticked.Single()["command"]);
            var ticked = SiteFixture.Commands(site.PostEvent(EulaDialog, "OK_Click", new System.Collections.Generic.Dictionary<string, string> { ["EulaAgree"] = "1" }));
            Assert.Equal(new[] { "SetDialogValue", "CloseWindow" }, ticked.Select(c => (string)c["command"]));

            var agreed = site.Get(MainScreen).Body;
            Assert.Contains("The number of licenses does not allow this user access", agreed);
            Assert.Contains("<input type=\"hidden\" id=\"la\" name=\"la\" value=\"en\" />", agreed);
            Assert.Contains("<input type=\"hidden\" id=\"root\" name=\"root\" value=\"" + Home + "\" />", agreed);
            Assert.Contains("page_close", agreed);
            Assert.DoesNotContain("page_close", site.Get(MainScreen + "&il=1").Body);
            Assert.DoesNotContain("page_close", site.Get(MainScreen + "&mo=preview").Body);
        }
    }
}
