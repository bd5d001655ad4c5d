// Stand-in for IIS's request pipeline: lives in the site's AppDomain and hands each request to
// Mono's ASP.NET runtime (HttpRuntime.ProcessRequest) through a worker request that keeps the exact path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Avtor.Host
{
    [Serializable]
    public class HostResponse
    {
        public int Status = 200;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Data = new byte[0];

        public string Body => Encoding.UTF8.GetString(Data);

        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

        public override string ToString() => Status + "\n" + Body;
    }

    public class AppHost : MarshalByRefObject
    {
        static readonly Regex Xaml = new Regex(@"^/sitecore/shell/~/xaml/Sitecore\.Shell\.Applications\.Pivot\.([^/?]+\.aspx)", RegexOptions.IgnoreCase);

        public override object InitializeLifetimeService() => null;

        // The address the site is served at, which each request reports as its local address (IIS's LOCAL_ADDR).
        public string LocalAddress { get; set; } = "127.0.0.1";

        public string PhysicalPath => HttpRuntime.AppDomainAppPath;

        // Sitecore's own URL mappings, done before ASP.NET sees the request.
        public static string MapUrl(string pathAndQuery) => Xaml.Replace(pathAndQuery, "/sitecore/shell/Applications/Pivot/Dialogs/$1");

        public HostResponse Process(string verb, string pathAndQuery, IDictionary<string, string> headers = null, byte[] body = null)
        {
            var url = MapUrl(pathAndQuery.StartsWith("/") ? pathAndQuery : "/" + pathAndQuery);
            var request = new WorkerRequest(verb.ToUpperInvariant(), url,
                headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase),
                body ?? new byte[0]) { LocalAddress = LocalAddress };
            HttpRuntime.ProcessRequest(request);
            if (!request.Done.WaitOne(TimeSpan.FromMinutes(5)))
            {
                request.Response.Status = 504;
            }
            request.Response.Data = request.Output.ToArray();
            return request.Response;
        }

        public HostResponse Get(string pathAndQuery, IDictionary<string, string> headers = null) => Process("GET", pathAndQuery, headers);

        public HostResponse Post(string pathAndQuery, IEnumerable<KeyValuePair<string, string>> fields, IDictionary<string, string> headers = null)
        {
            var all = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            all["Content-Type"] = "application/x-www-form-urlencoded; charset=utf-8";
            return Process("POST", pathAndQuery, all, Site.Form(fields));
        }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        static readonly Regex Handler = new Regex(@"^(.*?\.(aspx|ashx|asmx|axd|ascx))(/.*)$", RegexOptions.IgnoreCase);

        readonly string verb, rawPath, path, filePath, pathInfo, query;
        readonly Dictionary<string, string> headers;
        readonly byte[] body;
        public readonly HostResponse Response = new HostResponse();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public string LocalAddress;

        public WorkerRequest(string verb, string url, Dictionary<string, string> headers, byte[] body)
            : base(UrlPath(url).TrimStart('/'), Query(url), TextWriter.Null)
        {
            this.verb = verb;
            this.headers = headers;
            this.body = body;
            rawPath = url.Split('?')[0];
            path = UrlPath(url);
            query = Query(url);
            var m = Handler.Match(path);
            filePath = m.Success ? m.Groups[1].Value : path;
            pathInfo = m.Success ? m.Groups[3].Value : "";
            if (body.Length > 0 && !headers.ContainsKey("Content-Length"))
            {
                headers["Content-Length"] = body.Length.ToString();
            }
        }

        static string UrlPath(string url) => Uri.UnescapeDataString(url.Split('?')[0]);

        static string Query(string url) => url.Contains("?") ? url.Substring(url.IndexOf('?') + 1) : "";

        string Host => headers.TryGetValue("Host", out var h) ? h : "127.0.0.1";

        public override string GetHttpVerbName() => verb;
        public override string GetHttpVersion() => "HTTP/1.1";
        public override string GetUriPath() => path;
        public override string GetFilePath() => filePath;
        public override string GetPathInfo() => pathInfo;
        public override string GetQueryString() => query;
        public override byte[] GetQueryStringRawBytes() => Encoding.UTF8.GetBytes(query);
        public override string GetRawUrl() => query.Length > 0 ? rawPath + "?" + query : rawPath;
        public override string GetFilePathTranslated() => MapPath(filePath);
        public override string GetServerName() => Host.Split(':')[0];
        /// <summary>
        /// A Host header without a port gives 80 here, rather than the port the request actually
        /// came in on, which IIS would report.
        /// </summary>
        public override int GetLocalPort() => Host.Contains(":") ? int.Parse(Host.Split(':')[1]) : 80;
        public override string GetLocalAddress() => LocalAddress;
        public override string GetRemoteAddress() => "127.0.0.1";
        public override string GetRemoteName() => "localhost";

        public override string GetKnownRequestHeader(int index) =>
            headers.TryGetValue(GetKnownRequestHeaderName(index), out var value) ? value : null;

        public override string GetUnknownRequestHeader(string name) => headers.TryGetValue(name, out var value) ? value : null;

        public override string[][] GetUnknownRequestHeaders() =>
            headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();

        public override byte[] GetPreloadedEntityBody() => body;
        public override int GetPreloadedEntityBodyLength() => body.Length;
        public override int GetTotalEntityBodyLength() => body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        /// <summary>
        /// The status description is ignored and only the code is kept.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) => Response.Status = statusCode;

        public override void SendKnownResponseHeader(int index, string value) => AddHeader(GetKnownResponseHeaderName(index), value);

        public override void SendUnknownResponseHeader(string name, string value) => AddHeader(name, value);

        void AddHeader(string name, string value) =>
            Response.Headers[name] = Response.Headers.TryGetValue(name, out var old) ? old + "\n" + value : value;

        public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var count = length < 0 ? file.Length - offset : length;
                var buffer = new byte[count];
                var read = file.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Throws, whereas IIS serves a response from a file handle.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) =>
            throw new NotSupportedException("file handles are not served");

        /// <summary>
        /// Empty, so nothing reaches the client before the request ends and `Process` returns the
        /// whole collected output; IIS sends flushed data out as it goes.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest() => Done.Set();
    }
}
