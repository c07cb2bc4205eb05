/*
 * Holds one log record in public fields. GetString serializes the whole object to JSON, and Send
 * posts it. GetUrl picks the address and appends the category as a query parameter. Json.NET
 * serializes public members by default, so category and notifyAdmin go into the body, while the
 * private address fields stay out.
 */
#define VERBOSE_RENDER_RESOURCES

using Newtonsoft.Json;
using QuaviBex;
using System.IO.Compression;
using JWT;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace RenderBoss
{
    public class WebLogSender
    {
        public const string CATEGORY_DATA = "Data";
        public const string CATEGORY_Marketing_OpenedLink = "User: Opened Link";
        public const string CATEGORY_Marketing_WebButtonClick = "User: Pressed Button";
        public const string CATEGORY_STATISTICS = "Stats";
        public const string CATEGORY_App_Errors = "App Errors";
        public const string CATEGORY_App_Events = "App Events";
        public string type;
        public string type_description;
        public string id;
        public string id_name;
        public object content;
        public object type_additionalData;
        public object LatestData;

        /// <summary>
        /// Readonly, with no constructor to set it, so GetUrl returns the remote address.
        /// </summary>
        private readonly bool useLocalHost = false;
        private string localUrl = "http://localhost:7071/api/AppDataLogger?code=123456";
        private string remoteUrl = WebTools.WebAddress("https://reports-service.example/api/DataLogger?code=YOUR_FUNCTION_KEY");
        public string category = CATEGORY_DATA;
        public int notifyAdmin = 0;

        public string GetString()
        {            
            // Serializes this object itself, so every public field, even one left null, appears in
            // the body.
            return JsonConvert.SerializeObject(this);
        }

        public object Send()
        {
            QuaviBex.Web.ApiCommunicator api = new QuaviBex.Web.ApiCommunicator(GetUrl(), "", "");
            string contentJson = GetString();
            return api.SendRequest("", contentJson, "post", 10000, false, "application/json; charset=utf-8");
        }

        public string GetUrl()
        {
            string url = remoteUrl;
            if (useLocalHost)
                url = localUrl;
            // The address already has a query string, so the category is joined with '&'; the
            // default gives "...&Category=Data".
            return url+"&Category="+category;
        }
    }    
}
