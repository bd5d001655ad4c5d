// The start: stand-in for IIS and Sitecore's web application. Assembles the site folder, runs it in
// Mono's ASP.NET runtime and serves it over HTTP on 127.0.0.1 until killed.
// Usage: Avtor.Host.exe [--port N] [--site DIR] [--repo DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Avtor.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 80;
            string site = null, repo = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--site": site = args[i + 1]; break;
                    case "--repo": repo = args[i + 1]; break;
                    default: Console.Error.WriteLine("Usage: Avtor.Host.exe [--port N] [--site DIR] [--repo DIR]"); return 2;
                }
            }
            var host = Site.Start(repo, site);
            Listen(host, port, "127.0.0.1", "localhost");
            Console.WriteLine("Site folder: " + host.PhysicalPath);
            Console.WriteLine("Avtor Pivot: http://127.0.0.1:" + port + "/sitecore/shell/default.aspx");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // Serves the site over HTTP on a background thread (also used by tests, for the bucket search call).
        public static HttpListener Listen(AppHost host, int port, params string[] hostNames)
        {
            var listener = new HttpListener();
            foreach (var name in hostNames)
            {
                listener.Prefixes.Add("http://" + name + ":" + port + "/");
            }
            listener.Start();
            host.LocalAddress = hostNames[0];
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(host, context));
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(AppHost host, HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                var headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase);
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var result = host.Process(request.HttpMethod, request.RawUrl, headers, body.ToArray());
                response.StatusCode = result.Status;
                foreach (var header in result.Headers)
                {
                    // Values of a repeated header arrive joined by "\n" in `AddHeader` and are
                    // split back into separate headers here.
                    foreach (var value in header.Value.Split('\n'))
                    {
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            response.ContentType = value;
                        }
                        else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                        {
                            response.Headers.Add(header.Key, value);
                        }
                    }
                }
                // The response's own Content-Length and Transfer-Encoding are dropped; the length
                // is set from the whole buffered body instead.
                response.ContentLength64 = result.Data.Length;
                response.OutputStream.Write(result.Data, 0, result.Data.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try
                {
                    response.StatusCode = 500;
                }
                catch (InvalidOperationException)
                {
                }
            }
            finally
            {
                response.Close();
            }
        }
    }
}
