/*
 * Sends HTTP requests to a root URL plus a sub-path and returns the response body as a string,
 * with optional extra headers. The four verb helpers fix the method and a 30000 ms timeout, then
 * forward to SendRequest. SendRequest fills a fresh HttpWebRequest, writes any body and reads the
 * reply. Errors come back as a message string unless throwErrors is set, in which case the caught
 * exception is thrown again.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace QuaviBex.Web
{
    public class ApiCommunicator
    {
        private object main;
        private HttpWebRequest request;
        public string user = "";
        public string key = "";

        public string rootUrl = "";
        public int globalTimeout = 5 * 1000;



        public ApiCommunicator(string url, string userName, string userKey)
        {
            rootUrl = url;
            user = userName;
            key = userKey;
        }

        public dynamic PatchEntry(string subUrl, dynamic json, bool throwErrors = false, string contentType = "application/json; charset=utf-8")
            => SendRequest(subUrl, json, "PATCH", 30000, throwErrors, contentType);
        public dynamic PostEntry(string subUrl, dynamic json, bool throwErrors = false, string contentType = "application/json; charset=utf-8")
            => SendRequest(subUrl, json, "POST", 30000, throwErrors, contentType);
        public dynamic DeleteEntry(string subUrl, bool throwErrors = false)
            => SendRequest(subUrl, null, "DELETE", 30000, throwErrors);
        public dynamic GetEntry(string subUrl, bool throwErrors)
            => SendRequest(subUrl, null, "GET", 30000, throwErrors, "application/json; charset=utf-8");

        public dynamic SendRequest(string subUrl, dynamic json = null, string operation = "GET", int timeout = 30 * 1000, bool throwErrors = false, string contentType = "application/json; charset=utf-8", Dictionary<string, string> headers = null)
        {
            // This is process-wide ServicePointManager state and is set again on every call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            operation = operation.ToUpper();
            string lastError = "";

            string url = rootUrl + subUrl;


            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;

                //If the user has authentication, apply it
                if (user.Trim().Length > 0 || key.Trim().Length > 0)
                {
                    string authInfo = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + key));
                    // When the caller passes a dictionary, the Authorization entry is written into
                    // that same dictionary and stays there after the call.
                    if (headers == null) headers = new Dictionary<string, string>();
                    headers["Authorization"] = authInfo;

                    Console.WriteLine("User: " + user + " url: " + url);
                    request.Credentials = new NetworkCredential(user, key);
                }

                //Add custom headers
                if (headers != null)
                {
                    // Headers are added with WebHeaderCollection.Add, which throws for headers
                    // that HttpWebRequest sets through properties, such as User-Agent or
                    // Content-Type. Such a throw ends the call in the last catch.
                    foreach (var header in headers) request.Headers.Add(header.Key, header.Value);
                }


                request.KeepAlive = true;

                request.Method = operation;
                request.Timeout = timeout;
                request.ContentType = contentType;
                request.ProtocolVersion = HttpVersion.Version11;
                request.UserAgent = "runscope/0.1";
                //register content for PATCH and POST operations
                if (json != null)
                {

                    json = json.ToString();
                    // json is dynamic, so the string overload is picked at run time after the
                    // ToString above. ContentLength is then the UTF-8 byte count, not the
                    // character count.
                    var postData = Encoding.UTF8.GetBytes(json);

                    request.ContentLength = postData.Length;
                    using (var requestStream = request.GetRequestStream()) requestStream.Write(postData, 0, postData.Length);
                }


                // Error status codes throw a WebException here, so their bodies are not returned.
                using (WebResponse response = request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    dynamic output = reader.ReadToEnd();

                    return output;
                }
            }
            catch (WebException ex)
            {
                if (throwErrors) throw ex;
                lastError = "WebException in sendRequest " + operation + ": (" + url + "): " + ex.Message + "\nStack Trace:\n" + ex.StackTrace;
            }
            catch (JsonReaderException jsonEx)
            {
                if (throwErrors) throw jsonEx;
                lastError = string.Format("JSON Reader Error in SendRequest {0}: ({1}): {2}\nLine:{3} Position:{4} Data:{5}\nStack Trace:\n{6}", operation, subUrl, jsonEx.Message, jsonEx.LineNumber, jsonEx.LinePosition, jsonEx.Data, jsonEx.StackTrace);
            }
            catch (Exception ex)
            {
                if (throwErrors) throw ex;
                lastError = "Exception in sendRequest " + operation + " : (" + subUrl + "): " + ex.Message + "\n" + ex.StackTrace;
            }

            // This is reached only after a caught exception with throwErrors false. The message is
            // a string, just like a successful body, so callers must tell them apart by content.
            return lastError;
        }

    }
}
