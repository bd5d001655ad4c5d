// Stand-in for IIS and Sitecore's web application: assembles the site folder (bin, views, config,
// item data, web.config) and runs it in Mono's ASP.NET runtime in a separate AppDomain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace Avtor.Host
{
    public static class Site
    {
        public static readonly string[] Assemblies =
        {
            "Cyrebex.Avtor.UI", "Sitecore.Kernel", "Cyrebex.LicensingV3", "Telerik.Web.UI", "Newtonsoft.Json", "Avtor.Host"
        };

        static readonly string[] ViewExtensions =
        {
            ".aspx", ".ascx", ".ashx", ".js", ".css", ".htm", ".html", ".png", ".gif", ".jpg", ".jpeg", ".svg", ".ico"
        };

        // The folder of the built assemblies (the original one, also under a shadow-copying test runner).
        public static string BinDir => Path.GetDirectoryName(new Uri(typeof(Site).Assembly.CodeBase).LocalPath);

        // Walks up from the built assemblies to the checkout that holds src/ and stubs/.
        public static string FindRepo()
        {
            for (var dir = new DirectoryInfo(BinDir); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "src", "Cyrebex.Avtor.UI.csproj")) && Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    return dir.FullName;
                }
            }
            throw new DirectoryNotFoundException("Cannot find the repository above " + BinDir + "; pass --repo DIR.");
        }

        public static AppHost Start(string repoDir = null, string siteDir = null)
        {
            repoDir = Path.GetFullPath(repoDir ?? FindRepo());
            siteDir = Path.GetFullPath(siteDir ?? Path.Combine(Path.GetTempPath(), "avtor-site"));
            Assemble(repoDir, siteDir);
            var host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", siteDir);
            return host;
        }

        public static void Assemble(string repoDir, string siteDir)
        {
            // Only these four folders are wiped before each assembly; other files already in the
            // site folder stay.
            foreach (var sub in new[] { "bin", "sitecore", "App_Config", "App_Data" })
            {
                var path = Path.Combine(siteDir, sub);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            var bin = Directory.CreateDirectory(Path.Combine(siteDir, "bin")).FullName;
            var present = new List<string>();
            foreach (var name in Assemblies)
            {
                foreach (var ext in new[] { ".dll", ".exe" })
                {
                    var file = Path.Combine(BinDir, name + ext);
                    if (File.Exists(file))
                    {
                        File.Copy(file, Path.Combine(bin, name + ext), true);
                        var pdb = Path.ChangeExtension(file, ".pdb");
                        if (File.Exists(pdb))
                        {
                            File.Copy(pdb, Path.Combine(bin, name + ".pdb"), true);
                        }
                        present.Add(name);
                    }
                }
            }

            var src = Path.Combine(repoDir, "src");
            var views = Path.Combine(siteDir, "sitecore", "shell", "Applications", "Pivot");
            foreach (var file in Files(src, "*").Where(f => ViewExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                CopyTo(file, Path.Combine(views, file.Substring(src.Length + 1)));
            }
            var config = Path.Combine(src, "App_Config", "Include", "Avtor.config");
            if (File.Exists(config))
            {
                CopyTo(config, Path.Combine(siteDir, "App_Config", "Include", "Avtor.config"));
            }
            var items = Directory.CreateDirectory(Path.Combine(siteDir, "App_Data", "items")).FullName;
            foreach (var from in new[] { Path.Combine(repoDir, "stubs", "Sitecore", "Data", "Items"), Path.Combine(src, "Items") })
            {
                foreach (var file in Files(from, "*.xml"))
                {
                    var target = Path.Combine(items, Path.GetFileName(file));
                    // Stub items are copied first, so a file in src/Items whose name clashes with
                    // one of them is stored with an "avtor-" prefix.
                    CopyTo(file, File.Exists(target) ? Path.Combine(items, "avtor-" + Path.GetFileName(file)) : target);
                }
            }
            File.WriteAllText(Path.Combine(siteDir, "sitecore", "shell", "default.aspx"),
                "<%@ Page Language=\"C#\" Inherits=\"Sitecore.Web.UI.Sheer.ShellDesktopPage\" %>\n");
            File.WriteAllText(Path.Combine(siteDir, "web.config"), WebConfig(present));
        }

        static IEnumerable<string> Files(string dir, string pattern)
        {
            if (!Directory.Exists(dir))
            {
                return Enumerable.Empty<string>();
            }
            var skip = new[] { Path.Combine(dir, "bin") + Path.DirectorySeparatorChar, Path.Combine(dir, "obj") + Path.DirectorySeparatorChar };
            return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Where(f => !skip.Any(f.StartsWith)).OrderBy(f => f, StringComparer.Ordinal);
        }

        static void CopyTo(string file, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }

        static string WebConfig(IEnumerable<string> assemblies)
        {
            var refs = string.Concat(assemblies.Where(a => a != "Avtor.Host").Select(a => "        <add assembly=\"" + a + "\" />\n"));
            // The generated web.config holds only these settings, the listed assemblies and the
            // two handler mappings, with none of Sitecore's own configuration sections. The search
            // handler is mapped ahead of the generic *.ashx factory.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" +
                   "  <appSettings>\n    <add key=\"Avtor.DefaultUser\" value=\"sitecore\\admin\" />\n  </appSettings>\n" +
                   "  <system.web>\n" +
                   "    <compilation debug=\"true\">\n      <assemblies>\n" + refs + "      </assemblies>\n    </compilation>\n" +
                   "    <sessionState mode=\"InProc\" />\n" +
                   "    <customErrors mode=\"Off\" />\n" +
                   "    <httpRuntime requestValidationMode=\"2.0\" />\n" +
                   "    <pages validateRequest=\"false\" enableEventValidation=\"false\" />\n" +
                   "    <httpHandlers>\n      <remove verb=\"*\" path=\"*.ashx\" />\n" +
                   "      <add verb=\"*\" path=\"/sitecore/shell/Applications/Buckets/Services/Search.ashx\" type=\"Sitecore.Buckets.SearchHandler, Sitecore.Kernel\" />\n" +
                   "      <add verb=\"*\" path=\"*.ashx\" type=\"System.Web.UI.SimpleHandlerFactory\" />\n" +
                   "    </httpHandlers>\n" +
                   "  </system.web>\n</configuration>\n";
        }

        // URL-encoded form body, as a browser posts it.
        public static byte[] Form(IEnumerable<KeyValuePair<string, string>> fields) =>
            Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value ?? ""))));
    }
}
