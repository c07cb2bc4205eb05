/*
 * Sends HTTP requests to a root URL plus a sub-path and hands back the response body as text. The
 * PATCH, POST, DELETE and GET helpers only fix the method and forward to SendRequest. SendRequest
 * builds a fresh HttpWebRequest into the shared request field, adds Basic authentication when a
 * user or key is set, writes any body, and reads the whole reply. Failures become a returned error
 * string unless throwErrors is set, in which case the caught exception is thrown again.
 */
namespace QuaviBex.Web
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public class ApiCommunicator
    {
        private object main;
        /// <summary>
        /// Replaced by every SendRequest call, so it holds only the most recent request.
        /// </summary>
        private HttpWebRequest request;
        public string user = "";
        public string key = "";
        public string rootUrl = "";
        public int globalTimeout = 5000;

        public ApiCommunicator(string url, string userName, string userKey)
        {
            this.rootUrl = url;
            this.user = userName;
            this.key = userKey;
        }

        public dynamic PatchEntry(string subUrl, dynamic json, bool throwErrors = false, string contentType = "application/json; charset=utf-8")
        {
            // No timeout is passed, so PATCH and POST use SendRequest's default of 30000 ms.
            return this.SendRequest(subUrl, json, "PATCH", throwErrors: throwErrors, contentType: contentType);
        }

        public dynamic PostEntry(string subUrl, dynamic json, bool throwErrors = false, string contentType = "application/json; charset=utf-8")
        {
            return this.SendRequest(subUrl, json, "POST", throwErrors: throwErrors, contentType: contentType);
        }

        public dynamic DeleteEntry(string subUrl, bool throwErrors = false)
        {
            return this.SendRequest(subUrl, null, "DELETE", 30000, throwErrors, "application/json; charset=utf-8");
        }

        public dynamic GetEntry(string subUrl, bool throwErrors)
        {
            return this.SendRequest(subUrl, null, "GET", 30000, throwErrors, "application/json; charset=utf-8");
        }

        public dynamic SendRequest(string subUrl, dynamic json = null, string operation = "GET", int timeout = 30000, bool throwErrors = false, string contentType = "application/json; charset=utf-8")
        {
            // This sets process-wide ServicePointManager state for all connections, not only this
            // request, and it does so on every call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            operation = operation.ToUpper();
            string error = "";
            string url = this.rootUrl + subUrl;
            try
            {
                this.request = WebRequest.Create(url) as HttpWebRequest;
                // Authentication is added when either value has non-blank text. For user "a" and
                // key "b" the header becomes "Basic YTpi", the Base64 of "a:b".
                if (this.user.Trim().Length > 0 || this.key.Trim().Length > 0)
                {
                    string authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(this.user + ":" + this.key));
                    Console.WriteLine("User: " + this.user + " url: " + url);
                    this.request.Credentials = new NetworkCredential(this.user, this.key);
                    this.request.Headers.Add("Authorization", authorization);
                }
                this.request.KeepAlive = true;
                this.request.Method = operation;
                this.request.Timeout = timeout;
                this.request.ContentType = contentType;
                this.request.ProtocolVersion = HttpVersion.Version11;
                this.request.UserAgent = "runscope/0.1";
                if (json != null)
                {
                    // A string body stays as it is; any other object is sent as whatever its
                    // ToString returns.
                    json = json.ToString();
                    byte[] bytes = Encoding.UTF8.GetBytes(json as string);
                    // ContentLength is the UTF-8 byte count, not the character count, and it is
                    // set before the request stream is opened.
                    this.request.ContentLength = bytes.Length;
                    using (Stream requestStream = this.request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }
                // GetResponse throws a WebException for error status codes, so those replies end
                // in the first catch and are not returned.
                using (WebResponse response = this.request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                    return json;
                }
            }
            catch (WebException exception)
            {
                if (throwErrors)
                {
                    throw exception;
                }
                error = "WebException in sendRequest " + operation + ": (" + url + "): " + exception.Message + "\nStack Trace:\n" + exception.StackTrace;
            }
            catch (JsonReaderException jsonException)
            {
                if (throwErrors)
                {
                    throw jsonException;
                }
                error = string.Format("JSON Reader Error in SendRequest {0}: ({1}): {2}\nLine:{3} Position:{4} Data:{5}\nStack Trace:\n{6}", new object[] { operation, subUrl, jsonException.Message, jsonException.LineNumber, jsonException.LinePosition, jsonException.Data, jsonException.StackTrace });
            }
            catch (Exception otherException)
            {
                if (throwErrors)
                {
                    throw otherException;
                }
                error = "Exception in sendRequest " + operation + " : (" + subUrl + "): " + otherException.Message + "\n" + otherException.StackTrace;
            }
            // This is reached only after a caught exception with throwErrors false. The error
            // message is a string, the same type as a successful body, so callers must tell the
            // two apart by content.
            return error;
        }
    }
}
