/*
 * Static helpers for the program's outgoing web traffic: they build service addresses, post and
 * read JSON and text, and handle a few e-mail and HTML strings. Most service calls pass their
 * address through WebAddress, so one environment variable can send them all to another server.
 * When Get, Post or HttpPost hit a WebException and do not rethrow, they return the error message
 * prefixed with ":::", which callers such as AutoReportIssue check for. ReadText, ReadJson,
 * GetPublicIP, TestInternetSpeed and Patch signal failure with null, an empty string, zero or
 * false. The static Info and Exiting fields are set from outside and read by the issue report and
 * the speed test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using RenderBoss;

namespace QuaviBex
{
    /// <summary>
    /// Has no instance state; every member is static, so the two fields below are shared by all
    /// callers and threads.
    /// </summary>
    public class WebTools
    {
        // The running program's info and exit flag (RenderBoss.Info, RenderBoss.Exiting), which the program sets
        public static AppInfo Info;
        /// <summary>
        /// Read only by TestInternetSpeed, which checks it before and after the download and
        /// returns 0 once it is set.
        /// </summary>
        public static bool Exiting;

        /// <summary>
        /// The one setting for every web address the program calls: the environment variable RENDERBOSS_WEB_SERVER
        /// (e.g. http://127.0.0.1:7071) takes the place of the scheme, host and port of the address; unset, the address stays.
        /// </summary>
        public static string WebAddress(string url)
        {
            // The variable is read on every call, so changing it takes effect on the next request.
            // When it is set, a relative or malformed url makes new Uri throw. The fragment is
            // dropped because PathAndQuery keeps only the path and query.
            var server = Environment.GetEnvironmentVariable("RENDERBOSS_WEB_SERVER");
            if (string.IsNullOrEmpty(server) || url == null) return url;
            var uri = new Uri(url);
            return server.TrimEnd('/') + uri.PathAndQuery;
        }
        public static string GetUrlFriendlyEmail(string email)
        {
            var text = email.ToUpper();
            text = text.Replace("@", "a");
            text = text.Replace(".", "_");

            return text;
        }

        public static string SendPushbulletPush(string title, string body, string token = null)
        {
            var obj = new
            {
                body = body,
                title = title,
                type = "note"
            };

            var client = new QuaviBex.Web.ApiCommunicator(WebAddress("https://api.pushbullet.com/v2/"), "", "");

            // A null token is still added as the header's value.
            var headers = new Dictionary<string, string> { { "Access-Token", token } };

            // "pushes" is appended to the base address given to ApiCommunicator, and the call uses
            // a 30-second timeout.
            return client.SendRequest("pushes", JsonConvert.SerializeObject(obj), "POST", 30000, true, "application/json; charset=utf-8", headers).ToString();
        }

        public static void AutoReportIssue(string Title, string Info)
        {
            // The report runs on its own thread so the caller never waits on the network. Every
            // exception is caught inside, because an unhandled exception on a plain thread would
            // end the process.
            var thread = new Thread(() =>
            {
                try
                {
                    // WebTools.Info is written out in full because the parameter named Info hides
                    // the static field inside this method.
                    var obj = new
                    {
                        title = Title,
                        info = Info,
                        version = WebTools.Info?.Version
                    };

                    var json = JsonConvert.SerializeObject(obj);

                    Logger.Add("Error " + Title);

                    // With throws set, a WebException from Post is rethrown and lands in the catch
                    // below instead of being logged by Post itself.
                    var result = WebTools.Post(WebAddress("https://support-api.example/api/AutoReportedIssue?code=FUNCTION_KEY"), json, throws: true);

                    // log the failure
                    if (result.StartsWith(":::"))
                    {
                        Logger.Add("Error: " + result);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Add("Logging Issue");
                }
            });
            thread.Start();
        }

        public static bool IsEmailValid(string email)
        {
            var regex = new Regex(@"^([\w\+\.\-]+)@([\w\-]+)((\.(\w){2,4})+)$");

            var match = regex.Match(email);

            return match.Success;
        }

        public static string RequestEmailNotification(string email, string subject, string body, bool useLocalHost = false)
        {
            var obj = new
            {
                email = email,
                subject = subject,
                body = body
            };

            var json = JsonConvert.SerializeObject(obj);

            var url = WebAddress("https://email-notification.example/api/RenderBossClientEmailNotification?code=FUNCTION_KEY");

            // The local address replaces the WebAddress result outright, so RENDERBOSS_WEB_SERVER
            // has no effect here.
            if (useLocalHost)
                url = "http://localhost:7071/api/RenderBossClientEmailNotification";

            // throws is false, so a network failure comes back as a ":::" string rather than an
            // exception.
            return WebTools.Post(url, json, timeout: 10000, throws: false);
        }

        public static void OpenLink(string linkName, string bookmark = null)
        {
            IO.OpenWithSystem(GetLink(linkName, bookmark));
        }

        public static string GetLink(string linkName, string bookmark = null)
        {
            var bkm = "";
            // A blank or whitespace bookmark adds nothing. Otherwise both names are concatenated
            // into the query string exactly as given.
            if (!string.IsNullOrWhiteSpace(bookmark))
                bkm = "&bookmark=" + bookmark;

            return WebAddress("https://link-redirection.example/api/LinkRedirection?code=FUNCTION_KEY&name=" + linkName + bkm);
        }

        public static string TextToHtml(string txt)
        {
            // "\r\n" is replaced first so a Windows line break becomes one <br> rather than two.
            // Example: "a\r\nb" ends as "<html><body>a<br>b</body></html>".
            txt = txt.Replace("\r\n", "<br>");
            txt = txt.Replace("\r", "<br>");
            txt = txt.Replace("\n", "<br>");

            txt = "<html><body>" + txt + "</body></html>";

            return txt;
        }

        public static async Task<double> TestInternetSpeed()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(WebAddress("https://www.downloads-host.example/software/3mb.txt"));
                request.Timeout = 5000;

                // The clock starts before the request is sent, so connection setup and server
                // latency count toward the measured time.
                var start = DateTime.Now;

                if (Exiting)
                    return 0;

                using (var response = await request.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                {
                    // The body is copied into Stream.Null: only the time to read it all matters,
                    // not its content.
                    await stream.CopyToAsync(Stream.Null);
                }

                if (Exiting)
                    return 0;

                var seconds = (DateTime.Now - start).TotalMilliseconds;
                // The result is 3000 divided by the elapsed milliseconds. Example: a download
                // taking 1500 ms gives 3000 / 1500 = 2. Any exception, including a timeout, yields
                // 0 through the catch.
                return (3000 / seconds);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static string GetPublicIP()
        {
            try
            {
                var url = WebAddress("http://checkip.dyndns.org");
                var req = System.Net.WebRequest.Create(url);
                req.Timeout = 5000;

                using (var resp = req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    var response = sr.ReadToEnd().Trim();
                    var parts = response.Split(new[] { ':' });
                    var afterColon = parts[1].Substring(1);
                    var ipAndRest = afterColon.Split(new char[] { '<' });
                    var ip = ipAndRest[0];

                    return ip ?? "";
                }
            }
            catch (Exception)
            {
                // A failed request and a body without a colon, which makes parts[1] throw, both
                // end here and give an empty string.
                return "";
            }
        }

        // read content of url via HTTP GET
        public static string ReadText(string url)
        {
            // Only WebException is caught and turned into null; any other exception reaches the
            // caller.
            try
            {
                // the http request
                System.Net.WebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

                // A response that takes longer than 10000 ms raises a WebException, so the method
                // returns null.
                webRequest.Timeout = 10000; //10 seconds

                // the http response
                System.Net.HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();

                // the text returned
                string responseText = "";

                // convert response stream to text
                using (System.IO.Stream dataStream = httpWebResponse.GetResponseStream())
                {
                    // open the stream using utf-8 encoding
                    System.IO.StreamReader sr = new System.IO.StreamReader(dataStream, System.Text.Encoding.UTF8);

                    // read the text
                    responseText = new System.IO.StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                }

                // return the text
                return responseText;
            }
            catch (WebException ex)
            {
                // the web request failed
                return null;
            }
        }

        // read object from url using http GET and deserialize it from json
        public static object ReadJson(string url)
        {
            try
            {
                // the http request
                System.Net.WebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                // No timeout is set here, so the default WebRequest timeout applies.
                webRequest.ContentType = "application/json: charset-utf-8";

                // the http response
                System.Net.HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();

                // the text returned
                string responseText = "";

                // convert response stream to text
                using (System.IO.Stream dataStream = httpWebResponse.GetResponseStream())
                {
                    // open the stream using utf-8 encoding
                    System.IO.StreamReader sr = new System.IO.StreamReader(dataStream, System.Text.Encoding.UTF8);

                    // read the text
                    responseText = new System.IO.StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                }

                // deserialize object from json
                object obj = JsonConvert.DeserializeObject(responseText);

                // An untyped DeserializeObject returns Newtonsoft token objects (JObject, JArray
                // or a value). Malformed JSON throws out of the method, since only WebException is
                // caught.
                return obj;
            }
            catch (WebException ex)
            {
                // the web request failed
                return null;
            }
        }

        // HTTP GET url and return text response
        public static string Get(string url, int timeout = 10000)
        {
            try
            {
                // build the http request
                WebRequest req = System.Net.HttpWebRequest.CreateHttp(url);

                req.Timeout = timeout;
                // A non-success HTTP status makes GetResponse throw a WebException, so such
                // replies take the ":::" path below.
                req.Method = "GET";

                //perform the request
                using (WebResponse resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    // read the response
                    var responseString = sr.ReadToEnd();

                    return responseString;
                }
            }
            catch (WebException ex)
            {
                Logger.LogError(ex, "GET", true, false);

                return ":::" + ex.Message;
            }
        }

        // POST json to url and return text response
        public static string Post(string url, dynamic json, int timeout = 5000, bool throws = false)
        {
            try
            {
                // make the request
                WebRequest req = System.Net.WebRequest.CreateHttp(url);
                req.Timeout = timeout;
                req.Method = "POST";
                req.ContentType = "application/json";

                // encode the payload's length
                var byteArray = System.Text.Encoding.UTF8.GetBytes(json);
                // The length has to be set before GetRequestStream is called, because the headers
                // are fixed once the body stream is opened. Because json is dynamic, GetBytes is
                // bound at run time and needs a string.
                req.ContentLength = byteArray.Length;

                // write the payload
                using (var reqStream = req.GetRequestStream())
                    reqStream.Write(byteArray, 0, byteArray.Length);

                //perform and get the response
                using (WebResponse resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    // read the response
                    var responseString = sr.ReadToEnd();

                    return responseString;
                }
            }
            catch (WebException ex)
            {
                // When rethrowing, the error is not logged here; the caller takes over reporting.
                if (throws)
                    throw ex;

                Logger.LogError(ex, "POST", true, false);

                // The ":::" prefix lets callers tell a failure from a real response body using
                // only the returned string.
                return ":::" + ex.Message;
            }
        }

        // PATCH a json payload to a url and return success bool
        public static bool Patch(string url, dynamic json)
        {
            try
            {
                // build web request
                WebRequest req = System.Net.HttpWebRequest.CreateHttp(url);
                req.Method = "PATCH";
                req.ContentType = "application/json";

                // encode the payload
                var byteArray = System.Text.Encoding.UTF8.GetBytes(json);

                // set the content length
                req.ContentLength = byteArray.Length;

                // set the timeout for requests
                req.Timeout = 5000;

                // write the payload
                using (var reqStream = req.GetRequestStream())
                    reqStream.Write(byteArray, 0, byteArray.Length);

                //perform and get the response
                using (WebResponse resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    // read the response
                    json = sr.ReadToEnd();
                }

                // True means a response was received and read in full within 5000 ms; the body
                // itself is not returned.
                return true;
            }
            catch (WebException ex)
            {
                // A non-success status or a timeout gives false; exceptions other than
                // WebException still propagate.
                return false;
            }
        }

        // POST json to url and return text response
        public static string HttpPost(string url, dynamic json, bool throws)
        {
            try
            {
                // make the request
                WebRequest req = WebRequest.CreateHttp(url);
                // Same request as Post, but with a fixed 5000 ms timeout, and failures are never
                // logged.
                req.Timeout = 5000;
                req.Method = "POST";
                req.ContentType = "application/json";

                // encode the payload's length
                var byteArray = Encoding.UTF8.GetBytes(json);
                req.ContentLength = byteArray.Length;

                // write the payload
                req.GetRequestStream().Write(byteArray, 0, byteArray.Length);

                //perform and get the response
                WebResponse resp = req.GetResponse();

                // read the response
                var responseString = new StreamReader(resp.GetResponseStream()).ReadToEnd();

                // Closing the response releases its connection.
                resp.Close();

                return responseString;
            }
            catch (WebException ex)
            {
                // Without throws, the caller gets the same ":::" failure string that Get and Post
                // return.
                if (throws)
                    throw ex;

                return ":::" + ex.Message;
            }
        }
    }
}
