// Stand-in for the web services the program calls (licence server, update checks, download host, web log,
// e-mail notification, issue reports, support uploads, link redirect, Pushbullet), on this machine.
// The program reaches it through the RENDERBOSS_WEB_SERVER setting (e.g. http://127.0.0.1:7071).
// - The licence server always refuses: HTTP 200 with allowed:false and a reason.
// - The download host serves app.info, app.files and the bin files of a package folder; the update checks answer
//   with that package's version.
// - Every other request (and any non-GET to /downloads/, e.g. clearing a support action served from there) is recorded
//   as a file in the records folder, where a run can read it.
// Usage: mono WebServer.exe <port> <packageFolder> <recordsFolder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WebStandIn
{
    public class WebServer
    {
        readonly HttpListener listener = new HttpListener();
        public string PackageFolder, RecordsFolder;
        int recordCount;

        public WebServer(int port, string packageFolder, string recordsFolder)
        {
            PackageFolder = packageFolder;
            RecordsFolder = recordsFolder;
            Directory.CreateDirectory(recordsFolder);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var server = new WebServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("Web stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(context)); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            int code = 200;
            byte[] reply;
            try
            {
                if (path.EndsWith("/LicenseAction"))
                    reply = Text(JsonConvert.SerializeObject(new { allowed = false, reason = "This licence server refuses every licence.", timestamp = DateTime.UtcNow }));
                else if (path.EndsWith("/UpdateChecker"))
                    reply = Text(UpdateCheck(context.Request.Url.Query, body));
                else if (path.Contains("/downloads/") && context.Request.HttpMethod == "GET")
                    reply = Download(path) ?? Fail(out code);
                else
                    reply = Text(Record(context.Request.HttpMethod, context.Request.Url.PathAndQuery, body));
            }
            catch (Exception e)
            {
                reply = Text(":::" + e.Message);
                code = 500;
            }
            context.Response.StatusCode = code;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        static byte[] Fail(out int code)
        {
            code = 404;
            return Text("Not found");
        }

        string PackageVersion() =>
            File.ReadAllLines(Path.Combine(PackageFolder, "app.info")).Select(l => l.Split(';')).FirstOrDefault(l => l[0] == "AppVersion")?[1];

        // The package's version; a package file named updater.exe is offered as the app's updater. An app update
        // request (JSON with currentVersion) on another track than "stable" (in any case: the program sends "Stable") is
        // refused with "::reason"; one not older than the package gets allowed:false.
        string UpdateCheck(string query, string body)
        {
            var version = PackageVersion();
            if (version == null) return ":::No version available";
            var request = body.StartsWith("{") ? Newtonsoft.Json.Linq.JObject.Parse(body) : null;
            if (request?["currentVersion"] != null)
            {
                if (!"stable".Equals((string)request["track"], StringComparison.OrdinalIgnoreCase)) return "::No version on the " + request["track"] + " track";
                if (Version.TryParse((string)request["currentVersion"], out var current) && current >= new Version(version))
                    return JsonConvert.SerializeObject(new { allowed = false, reason = "Already the latest version" });
            }
            var updater = "http://" + listener.Prefixes.First().Split('/')[2] + "/downloads/updater.exe";
            return JsonConvert.SerializeObject(new
            {
                allowed = true,
                reason = "",
                version = new { version, tracks = new[] { "stable" }, urls = new[] { new { name = "windows_updater", url = updater } } }
            });
        }

        // .../app.info and .../app.files from the package folder; .../<version with _>/bin/<file> from its bin folder.
        byte[] Download(string path)
        {
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var name = Uri.UnescapeDataString(parts.Last());
            string file;
            if (parts.Length >= 3 && parts[parts.Length - 2] == "bin" && parts[parts.Length - 3] == PackageVersion()?.Replace('.', '_'))
                file = Path.Combine(PackageFolder, "bin", name);
            else
                file = Path.Combine(PackageFolder, name);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        string Record(string method, string pathAndQuery, string body)
        {
            var n = Interlocked.Increment(ref recordCount);
            var name = new string(pathAndQuery.Split('?')[0].Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
            File.WriteAllText(Path.Combine(RecordsFolder, $"{n:D4} {name}.txt"), method + " " + pathAndQuery + Environment.NewLine + body);
            return "OK";
        }
    }
}
