// Stand-in for Sitecore's file helpers (Sitecore.IO) and its upload pipeline processor
// (Sitecore.Pipelines.Upload): posted files are saved into the given folder on disk.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Sitecore.Pipelines;

namespace Sitecore.IO
{
    public static class FileUtil
    {
        /// <summary>
        /// Maps a site path ("/sitecore/x", "~/x") to a physical path. A path that is already physical
        /// (a drive path, or one whose first folder exists on disk) is kept.
        /// </summary>
        public static string MapPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            var slashed = path.Replace('\\', '/');
            if (!path.StartsWith("~") && Path.IsPathRooted(path)
                && (!slashed.StartsWith("/") || Directory.Exists("/" + slashed.TrimStart('/').Split('/')[0])))
            {
                return path;
            }
            var virtualPath = "~/" + slashed.TrimStart('~').TrimStart('/');
            if (HostingEnvironment.IsHosted) return HostingEnvironment.MapPath(virtualPath);
            var root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(root, virtualPath.Substring(2).Replace('/', Path.DirectorySeparatorChar));
        }

        public static string MakePath(string part1, string part2)
        {
            if (string.IsNullOrEmpty(part1)) return part2 ?? string.Empty;
            if (string.IsNullOrEmpty(part2)) return part1;
            var separator = part1.Contains("\\") && !part1.Contains("/") ? '\\' : '/';
            return part1.TrimEnd('/', '\\') + separator + part2.TrimStart('/', '\\');
        }

        public static bool Exists(string path) => !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));
    }
}

namespace Sitecore.Pipelines.Upload
{
    public enum UploadDestination
    {
        Database,
        File
    }

    public class UploadArgs : PipelineArgs
    {
        public HttpFileCollection Files { get; set; }
        public string Folder { get; set; }
        public UploadDestination Destination { get; set; }
        public bool FileOnly { get; set; }
    }

    /// <summary>The uiUpload processor that writes each posted file into args.Folder (created when missing).</summary>
    public class Save
    {
        public void Process(UploadArgs args)
        {
            if (args.Destination != UploadDestination.File || args.Files == null)
            {
                return;
            }
            var folder = IO.FileUtil.MapPath(args.Folder);
            Directory.CreateDirectory(folder);
            for (var i = 0; i < args.Files.Count; i++)
            {
                var file = args.Files[i];
                // Some browsers post the client's full path; only its last part names the file.
                var name = (file.FileName ?? string.Empty).Replace('\\', '/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                if (!string.IsNullOrEmpty(name))
                {
                    file.SaveAs(Path.Combine(folder, name));
                }
            }
        }
    }
}
