// Test infrastructure: starts the assembled site once per test run (in its own ASP.NET AppDomain)
// and drives it as a browser does: GETs, Sheer UI event posts and pipeline resumes, with cookies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avtor.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avtor.Tests
{
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    public class SiteFixture
    {
        public const string Admin = @"sitecore\admin";
        public const string Editor = @"sitecore\editor";
        public const string Home = "{5FD90421-A10A-4E8E-8C4E-1936307617B8}";
        public const string MainScreen = "/sitecore/shell/Applications/Pivot/Default.aspx?root=" + Home + "&db=master&la=en";
        public const string EulaDialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.Eula.aspx";
        public const string FieldSetDialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageFieldSet.aspx";

        // Beside the build output, so that builds in other folders keep sites of their own.
        static readonly string SiteDir = Path.Combine(Site.BinDir, "avtor-tests");
        // The add-on calls the bucket search over HTTP on port 80 at the address the site is served at,
        // so the tests' site listens on a loopback address of its own, which their requests name.
        public const string HostName = "127.0.0.2";
        static readonly Lazy<AppHost> Shared = new Lazy<AppHost>(() =>
        {
            var host = Site.Start(null, SiteDir);
            try
            {
                Program.Listen(host, 80, HostName);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot listen on http://" + HostName + ":80/ (bucket search will fail): " + e.Message);
            }
            return host;
        });

        // Cookies the site has set (session id ...), sent back with every request.
        public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();

        AppHost _host;

        public AppHost Host => _host ?? Shared.Value;

        // A site of its own, with the data as shipped, for tests that need the first-run state.
        public static SiteFixture Fresh(string name) =>
            new SiteFixture { _host = Site.Start(null, Path.Combine(Site.BinDir, "avtor-tests-" + name)) };

        public HostResponse Get(string url, string user = null) => Send("GET", url, null, user);

        public HostResponse Post(string url, IEnumerable<KeyValuePair<string, string>> fields, string user = null) =>
            Send("POST", url, fields, user);

        // A Sheer UI event: __ISEVENT=1, __PARAMETERS=message, plus the page's own form fields.
        public HostResponse PostEvent(string url, string message, IDictionary<string, string> fields = null, string user = null) =>
            Post(url, EventForm(message, fields), user);

        // Resumes a waiting client pipeline with a result (a dialog's value, a confirm's "yes" ...).
        public HostResponse Resume(string url, string pipelineId, string result, IDictionary<string, string> fields = null, string user = null)
        {
            var form = EventForm("", fields);
            form["__PIPELINE"] = pipelineId;
            form["__RESULT"] = result;
            return Post(url, form, user);
        }

        // Most screens need the EULA agreed first.
        public void AgreeEula() => PostEvent(EulaDialog, "OK_Click", new Dictionary<string, string> { ["EulaAgree"] = "1" });

        // Saves the user's field set through the ManageFieldSet dialog on Home, as the browser posts it
        // (view state from its first render); the saved set becomes the user's selected one.
        public void SaveFieldSet(string user, string name, params string[] fieldIDs)
        {
            var url = FieldSetDialog + "?cid=" + Home;
            var viewState = Regex.Match(Get(url, user).Body, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            PostEvent(url, "OK_Click", new Dictionary<string, string>
            {
                ["__VIEWSTATE"] = viewState, ["FieldSetName"] = name, ["hhSelectedFields"] = string.Join("|", fieldIDs)
            }, user);
            Assert.Contains("scRibbonToolbarSmallButtonDown\" title=\"" + name + "\"", Get("/sitecore/shell/default.aspx?xmlcontrol=Gallery.FieldSets", user).Body);
        }

        // The Sheer commands of an event response: [{"command":"Alert","value":"..."}, ...].
        public static JArray Commands(HostResponse response) => JArray.Parse(response.Body);

        // A Sheer UI event on the main screen, answered with its commands.
        public JArray Event(string message, string user = null) => Commands(PostEvent(MainScreen, message, null, user));

        // The pipeline left waiting is the first one the response names.
        public static string Pipeline(JArray commands) => (string)commands.First(c => (string)c["command"] == "SetPipeline")["value"];

        public static string Url(JArray commands) => (string)commands.First(c => (string)c["command"] == "ShowModalDialog")["url"];

        public static string Html(JArray commands, string id) =>
            (string)commands.Single(c => (string)c["command"] == "SetInnerHtml" && (string)c["id"] == id)["value"];

        // The last value the answer sets on a client element's attribute.
        public static string Attribute(JArray commands, string id, string name = "value") =>
            (string)commands.Last(c => (string)c["command"] == "SetAttribute" && (string)c["id"] == id && (string)c["name"] == name)["value"];

        static Dictionary<string, string> EventForm(string message, IDictionary<string, string> fields)
        {
            var form = new Dictionary<string, string> { ["__ISEVENT"] = "1", ["__PARAMETERS"] = message };
            foreach (var field in fields ?? new Dictionary<string, string>())
            {
                form[field.Key] = field.Value;
            }
            return form;
        }

        HostResponse Send(string verb, string url, IEnumerable<KeyValuePair<string, string>> fields, string user)
        {
            var cookies = new Dictionary<string, string>(Cookies);
            if (user != null)
            {
                cookies["sc_user"] = user;
            }
            var headers = new Dictionary<string, string> { ["Host"] = HostName };
            if (cookies.Count > 0)
            {
                headers["Cookie"] = string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value));
            }
            var response = fields == null ? Host.Process(verb, url, headers) : Host.Post(url, fields, headers);
            foreach (var cookie in (response.Header("Set-Cookie") ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = cookie.Split(';')[0].Split(new[] { '=' }, 2);
                Cookies[pair[0].Trim()] = pair.Length > 1 ? pair[1] : "";
            }
            return response;
        }
    }
}
