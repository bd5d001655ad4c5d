using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Avtor.Tests
{
    // The field editors of the grid: each renders in a refresh of the main screen and answers its
    // events, posted to Default.aspx with the control id FieldEditor_<item>_<field>.
    [Collection("site")]
    public class EditorTests
    {
        const string Home = "{5FD90421-A10A-4E8E-8C4E-1936307617B8}";
        const string MainScreen = "/sitecore/shell/Applications/Pivot/Default.aspx?root=" + Home + "&db=master&la=en";
        const string EulaDialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.Eula.aspx";
        const string FieldSetDialog = "/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageFieldSet.aspx?cid=" + Home;
        const string HomeId = "5FD90421A10A4E8E8C4E1936307617B8", ProductA = "F18D0413C4B74CD1BD115BDC4FF51DDF", ProductB = "F60801B6331142AEB06F9A0490E1A544", About = "93036E8E6E304CD390AF8EFEF75ECCDA";
        static readonly Dictionary<string, string> Fields = new Dictionary<string, string>
        {
            ["Title"] = "02C0DE08551144A5B8AA023E0ADB9B5F", ["Text"] = "27A07BC3EEAF4FCBAA7911D83E2F7041",
            ["Summary"] = "B5D6ACEEE48C460B84344153D50C0827", ["Icon"] = "8FD6513E6C7E4D618395838E3A66BBFD".Length > 0 ? "8FD6513E9EC64975ABCD000000000000" : "",
        };

        readonly SiteFixture _site;

        public EditorTests(SiteFixture site)
        {
            _site = site;
            site.PostEvent(EulaDialog, "OK_Click", new Dictionary<string, string> { ["EulaAgree"] = "1" });
        }

        [Fact]
        public void Dump()
        {
            const string user = @"sitecore\ed-dump";
            AddFieldSet(user + 0, "ed-all0", "{02C0DE08-5511-44A5-B8AA-023E0ADB9B5F}|{27A07BC3-EEAF-4FCB-AA79-11D83E2F7041}|{B5D6ACEE-E48C-460B-8434-4153D50C0827}|{8FD6513E-CEA9-4A19-8ED5-835281C9887C}|{CA7086EE-6C7E-4D61-8395-838E3A66BBFD}|{E6ED8C15-7727-4B91-8957-22366F6CA1AB}|{AB3F43F4-344F-4879-94B0-515354009B82}");
            System.IO.File.WriteAllText("/tmp/issue7/scratch/table0.html", Html(SiteFixture.Commands(_site.PostEvent(MainScreen, "hhpivot:refreshscreen", null, user + 0)), "FieldTable"));
            AddFieldSet(user + 1, "ed-all1", "{CED3B483-C3EF-4BDC-BD54-5B688E6307AD}|{F3FDEAFB-0738-4BC5-ABA5-349E194E288A}|{0814DF98-A74E-4D09-BBA3-E84717DDC6DE}|{C613AEEF-544D-4FCC-806A-6F04B3190BC7}|{C1F658FD-3E5D-4272-81D2-BADDBAAB7FAD}|{E39CBC9D-AEE4-48E4-949E-C8173A7B84B1}|{F0043635-0B4F-46C1-A091-5B45917A3D2E}");
            System.IO.File.WriteAllText("/tmp/issue7/scratch/table1.html", Html(SiteFixture.Commands(_site.PostEvent(MainScreen, "hhpivot:refreshscreen", null, user + 1)), "FieldTable"));
            AddFieldSet(user + 2, "ed-all2", "{D07447ED-EC6A-4371-AA89-E63C7C8FEF92}|{09E59592-5142-4EC4-8895-DAFDB77795DF}|{B87A5189-BDA2-4001-A118-7F8B6C151BD8}|{24158720-29F5-4565-B009-80BE93849E62}|{EFF1DD3E-36CF-416D-8F7D-B3FE7D50B62C}|{0D6BDA3A-6A5F-42CE-818F-550D8CD2995E}");
            System.IO.File.WriteAllText("/tmp/issue7/scratch/table2.html", Html(SiteFixture.Commands(_site.PostEvent(MainScreen, "hhpivot:refreshscreen", null, user + 2)), "FieldTable"));
        }


        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        static string Id(string item, string field) => "FieldEditor_" + item + "_" + field;
        static readonly Dictionary<string, string> La = new Dictionary<string, string> { ["la"] = "en" };
        JArray Ev(string message, string source = null, string user = @"sitecore\ed-x")
        {
            var f = new Dictionary<string, string>(La);
            if (source != null) f["__SOURCE"] = source;
            var r = _site.PostEvent(MainScreen, message, f, user);
            try { return SiteFixture.Commands(r); } catch { throw new Exception(message + " => " + r.Body.Substring(0, Math.Min(3000, r.Body.Length))); }
        }

        [Fact]
        public void Explore()
        {
            const string H = "5FD90421A10A4E8E8C4E1936307617B8", A = "93036E8E6E304CD390AF8EFEF75ECCDA";
            var msgs = new List<string[]>
            {
                new[]{"hhEditBox:undo(id=" + Id(H,"02C0DE08551144A5B8AA023E0ADB9B5F") + ")"},
                new[]{"hhinteger:changed(id=" + Id(H,"AB3F43F4344F487994B0515354009B82") + ",value=" + B64("0") + ")"},
                new[]{"hhinteger:changed(id=" + Id(H,"AB3F43F4344F487994B0515354009B82") + ",value=" + B64("x1") + ")"},
                new[]{"hhnumber:changed(id=" + Id(H,"CED3B483C3EF4BDCBD545B688E6307AD") + ",value=" + B64("1.5") + ")"},
                new[]{"hhnumber:changed(id=" + Id(H,"CED3B483C3EF4BDCBD545B688E6307AD") + ",value=" + B64("abc") + ")"},
                new[]{"checklist:checkall(id=" + Id(H,"F00436350B4F46C1A0915B45917A3D2E") + ")"},
                new[]{"hhchecklist:undo(id=" + Id(H,"F00436350B4F46C1A0915B45917A3D2E") + ")"},
                new[]{"contentdate:today(id=" + Id(H,"C613AEEF544D4FCC806A6F04B3190BC7") + ")"},
                new[]{"contentdate:clear(id=" + Id(H,"0814DF98A74E4D09BBA3E84717DDC6DE") + ")"},
                new[]{"hhdate:click(id=" + Id(A,"0814DF98A74E4D09BBA3E84717DDC6DE") + "_date,value=)"},
                new[]{"hhdate:click(id=" + Id(A,"0814DF98A74E4D09BBA3E84717DDC6DE") + "_date_calendar,value=20240115T000000)", Id(A,"0814DF98A74E4D09BBA3E84717DDC6DE") + "_date_calendar_NextMonth"},
                new[]{"hhdate:click(id=" + Id(A,"0814DF98A74E4D09BBA3E84717DDC6DE") + "_date_calendar,value=20240115T000000)", Id(A,"0814DF98A74E4D09BBA3E84717DDC6DE") + "_date_calendar_Cell7"},
                new[]{"hhdate:undo(id=" + Id(H,"C613AEEF544D4FCC806A6F04B3190BC7") + "_date)"},
                new[]{"hhtime:click(id=" + Id(H,"C613AEEF544D4FCC806A6F04B3190BC7") + "_time,value=093000)"},
                new[]{"hhtime:click(id=" + Id(H,"C613AEEF544D4FCC806A6F04B3190BC7") + "_time_times,value=093000)", "#133000"},
                new[]{"hhtime:undo(id=" + Id(H,"C613AEEF544D4FCC806A6F04B3190BC7") + "_time)"},
                new[]{"hhtree:click(id=" + Id(A,"B87A5189BDA24001A1187F8B6C151BD8") + ",value={5FD90421-A10A-4E8E-8C4E-1936307617B8})"},
                new[]{"hhTreeList:expand(id=" + Id(H,"09E5959251424EC48895DAFDB77795DF") + ",selectedItemId=" + H + ")"},
                new[]{"hhTreeList:add(id=" + Id(H,"09E5959251424EC48895DAFDB77795DF") + ",selectedValues={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA},valuesToAdd={43CAECCD-ABB7-43DE-BC64-0D708C9FD712})"},
                new[]{"hhTreeList:add(id=" + Id(H,"09E5959251424EC48895DAFDB77795DF") + ",selectedValues={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA},valuesToAdd={93036E8E-6E30-4CD3-90AF-8EFEF75ECCDA})"},
                new[]{"contentmultilist:selectall(id=" + Id(H,"D07447EDEC6A4371AA89E63C7C8FEF92") + ")"},
                new[]{"contentmultilist:unselectall(id=" + Id(H,"D07447EDEC6A4371AA89E63C7C8FEF92") + ")"},
                new[]{"memo:spellcheck(id=" + Id(H,"B5D6ACEEE48C460B84344153D50C0827") + ")"},
                new[]{"contentlink:internallink(id=" + Id(H,"CA7086EE6C7E4D618395838E3A66BBFD") + ")"},
                new[]{"contentlink:follow(id=" + Id(H,"CA7086EE6C7E4D618395838E3A66BBFD") + ")"},
                new[]{"contentlink:clear(id=" + Id(H,"CA7086EE6C7E4D618395838E3A66BBFD") + ")"},
                new[]{"icon:browse(id=" + Id(H,"8FD6513ECEA94A198ED5835281C9887C") + ")"},
                new[]{"contentserverfile:clear(id=" + Id(H,"8FD6513ECEA94A198ED5835281C9887C") + ")"},
                new[]{"richtext:edit(id=" + Id(H,"27A07BC3EEAF4FCBAA7911D83E2F7041") + ")"},
                new[]{"richtext:fix(id=" + Id(H,"27A07BC3EEAF4FCBAA7911D83E2F7041") + ")"},
                new[]{"richtext:edithtml(id=" + Id(H,"27A07BC3EEAF4FCBAA7911D83E2F7041") + ")"},
                new[]{"hhrichtext:undo(id=" + Id(H,"27A07BC3EEAF4FCBAA7911D83E2F7041") + ")"},
            };
            var sb = new StringBuilder();
            foreach (var m in msgs)
            {
                sb.AppendLine("### " + m[0] + (m.Length > 1 ? " src=" + m[1] : ""));
                try { sb.AppendLine(Ev(m[0], m.Length > 1 ? m[1] : null).ToString(Newtonsoft.Json.Formatting.None)); }
                catch (Exception e) { sb.AppendLine("EXC " + e.Message); }
            }
            System.IO.File.WriteAllText("/tmp/issue7/scratch/events.txt", sb.ToString());
        }

        void AddFieldSet(string user, string name, string fields)
        {
            var viewState = Regex.Match(_site.Get(FieldSetDialog, user).Body, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            var saved = SiteFixture.Commands(_site.PostEvent(FieldSetDialog, "OK_Click", new Dictionary<string, string>
            {
                ["__VIEWSTATE"] = viewState, ["FieldSetName"] = name, ["hhSelectedFields"] = fields
            }, user));
            Assert.Equal("SetDialogValue", (string)saved[0]["command"]);
        }

        static string Html(JArray commands, string id) =>
            (string)commands.Single(c => (string)c["command"] == "SetInnerHtml" && (string)c["id"] == id)["value"];
    }
}
