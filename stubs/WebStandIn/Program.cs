// Stand-in for the web services the workers call (MusicBrainz, AcoustID, Last.fm, Discogs, the Amazon
// Product Advertising API, Bing and Google image search, iTunes search, the Cover Art Archive and the
// cover image hosts) and for the licence service that ALDATO.Licensing.LicenseManager calls, which
// always refuses. None of them is reachable here. One HttpListener on 127.0.0.1 serves them in the
// WEB_STANDIN layout: a request for scheme://host/path?query arrives as /host/path?query. Every answer
// is computed from the request and catalogue.json (see Services.cs).
//
// Usage: WebStandIn.exe <port> [catalogue.json]
//   port 0 picks a free port. Prints "listening on http://127.0.0.1:<port>/" once ready; stops at the
//   end of its standard input (unless that is /dev/null) or on SIGTERM / Ctrl-C.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace WebStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: WebStandIn.exe <port> [catalogue.json]");
                return 2;
            }
            var cataloguePath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json");
            var catalogue = Catalogue.Load(cataloguePath);
            catalogue.TakeFingerprints();
            var services = new Services(catalogue);

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(services, ctx));
                }
            }) { IsBackground = true }.Start();

            Console.CancelKeyPress += (s, e) => { listener.Close(); Environment.Exit(0); };
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            Console.Out.Flush();
            if (StdinIsDevNull()) Thread.Sleep(Timeout.Infinite);
            var stdin = Console.OpenStandardInput();
            var buffer = new byte[256];
            while (stdin.Read(buffer, 0, buffer.Length) > 0) { }
            listener.Close();
            return 0;
        }

        /// <summary>A background job of a shell gets /dev/null as stdin: its end is no stop signal.</summary>
        static bool StdinIsDevNull()
        {
            try
            {
                var psi = new ProcessStartInfo("readlink", "/proc/" + Process.GetCurrentProcess().Id + "/fd/0") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var p = Process.Start(psi)) { var target = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return target == "/dev/null"; }
            }
            catch { return false; }
        }

        static void Serve(Services services, HttpListenerContext ctx)
        {
            Resp resp;
            try
            {
                resp = services.Handle(Req.From(ctx.Request));
            }
            catch (Exception ex)
            {
                resp = Resp.Text(500, "stand-in error: " + ex);
            }
            try
            {
                var r = ctx.Response;
                r.StatusCode = resp.Status;
                r.ContentType = resp.ContentType;
                foreach (var h in resp.Headers) r.Headers[h.Key] = h.Value;
                r.ContentLength64 = resp.Body.Length;
                r.OutputStream.Write(resp.Body, 0, resp.Body.Length);
                r.Close();
            }
            catch (Exception) { }
        }
    }

    /// <summary>A request in the WEB_STANDIN layout: /host/path?query.</summary>
    class Req
    {
        public string Method, Host, Path, RawQuery;
        /// <summary>Query (and, for form posts, body) parameters in their order, percent-decoded ('+' = space).</summary>
        public List<KeyValuePair<string, string>> Params = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];

        public string this[string name] => Params.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();

        public static Req From(HttpListenerRequest r)
        {
            var raw = r.RawUrl;
            int q = raw.IndexOf('?');
            var req = new Req { Method = r.HttpMethod, RawQuery = q >= 0 ? raw.Substring(q + 1) : "" };
            var path = Uri.UnescapeDataString(q >= 0 ? raw.Substring(0, q) : raw).TrimStart('/');
            int slash = path.IndexOf('/');
            req.Host = (slash >= 0 ? path.Substring(0, slash) : path).ToLowerInvariant();
            if (req.Host.Contains(":")) req.Host = req.Host.Substring(0, req.Host.IndexOf(':'));
            req.Path = slash >= 0 ? path.Substring(slash) : "/";
            req.Params.AddRange(ParseForm(req.RawQuery));
            using (var ms = new MemoryStream())
            {
                if (r.HasEntityBody) r.InputStream.CopyTo(ms);
                req.Body = ms.ToArray();
            }
            if ((r.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                req.Params.AddRange(ParseForm(Encoding.UTF8.GetString(req.Body)));
            return req;
        }

        public static IEnumerable<KeyValuePair<string, string>> ParseForm(string s)
        {
            foreach (var part in s.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = eq >= 0 ? part.Substring(0, eq) : part, v = eq >= 0 ? part.Substring(eq + 1) : "";
                yield return new KeyValuePair<string, string>(Decode(k), Decode(v));
            }
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    class Resp
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static Resp Text(int status, string text, string type = "text/plain; charset=utf-8") =>
            new Resp { Status = status, ContentType = type, Body = Utf8.GetBytes(text) };

        public static Resp Json(int status, object o, string type = "application/json") =>
            Text(status, JsonConvert.SerializeObject(o, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), type);

        public static Resp Xml(int status, XElement root, string type = "application/xml; charset=utf-8")
        {
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = Utf8, Indent = true }))
                    new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(w);
                return new Resp { Status = status, ContentType = type, Body = ms.ToArray() };
            }
        }
    }
}
