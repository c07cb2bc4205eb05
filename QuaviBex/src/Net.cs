using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;

namespace QuaviBex {
    public class Net
    {
        /// <summary>
        /// Other exception types, such as a URL that CreateHttp rejects, are not caught and reach
        /// the caller.
        /// </summary>
        public static string HttpGet(string url)
        {
            try
            {
                var req = WebRequest.CreateHttp(url);
                req.Timeout = 5000;
                req.Method = "GET";

                // Do the GET
                using (var response = req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException e)
            {
                return ":::" + e.Message;
            }
        }

        public static string normalizeFtpServer(string dir, string port, string path)
        {
            // The whole host part is lowercased, and a leading slash is dropped only when
            // something follows it.
            dir = IO.NormalizeDir(dir,'/').ToLower();
            if (dir.StartsWith(@"/") && dir.Length > 1)
            {
                dir = dir.Substring(1);
            }
            if (!dir.StartsWith("ftp:"))
            {
                dir = "ftp:/" + dir;
            }
            if (port.Trim().Length > 0)
            {
                // The port goes before the last character, so with a trailing separator
                // "ftp:/host/" and port "21" give "ftp:/host:21/".
                dir = dir.Insert((dir.Length - 1), @":" + port);
            }
            dir += IO.NormalizeDir(path,'/');
            dir = IO.NormalizeDirSeparators(dir,'/');
            dir = dir.Replace(@"ftp:/", "ftp://");
            return dir;
        }

        public static void AutoReportIssue(string Title, string Info)
        {
            // The new thread is a foreground thread by default, so the process does not exit until
            // the send finishes. Any exception is swallowed, including one thrown before
            // SendEmail's try block.
            new Thread(() => {
                try
                {
                    SendEmail("support@company.example", Title, "support@company.example", "Support Team", Info);
                }
                catch(Exception) { }
            }).Start();

        }

        /// <summary>
        /// Returns null on success and the exception message if Send fails. An invalid address
        /// makes To.Add or the MailAddress constructor throw before the try, so that error
        /// propagates.
        /// </summary>
        public static string SendEmail(string email, string subject, string replyAddress, string replyName, string body)
        {
            MailMessage eMail = new MailMessage();
            eMail.To.Add(email);
            eMail.Subject = subject;

            // replyTo is what makes it look like it's coming from the customer, plus 
            // allows then to just hit reply.

            eMail.From = new MailAddress("software@company.example", "Render Boss");
            MailAddress from = new MailAddress(replyAddress, replyName);
            eMail.ReplyToList.Add(from);
            eMail.IsBodyHtml = true;
            eMail.Body = body;
            SmtpClient smtp = new SmtpClient("smtp.mailhost.example");
            smtp.EnableSsl = true;
            smtp.Credentials = new NetworkCredential("software@company.example", "SMTP_PASSWORD");
            try
            {
                smtp.Send(eMail);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;

            }
            finally
            {
                smtp.Dispose();
                eMail.Dispose();
            }
        }

        public static string HttpPost(string url, dynamic json, bool throws) { 
            try
            {
                WebRequest req = WebRequest.CreateHttp(url);
                req.Timeout = 5000;
                req.Method = "POST";
                req.ContentType = "application/json";
                // Because json is dynamic, the GetBytes overload is chosen at runtime, and a
                // string yields its UTF-8 bytes. Their count is set as ContentLength before the
                // request stream is written.
                dynamic bytes = Encoding.UTF8.GetBytes(json);        
                req.ContentLength = bytes.Length;
                using (Stream reqStream = req.GetRequestStream())
                    reqStream.Write(bytes, 0, bytes.Length);

                using (WebResponse response = req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string results = reader.ReadToEnd();
                    return results;
                }
            }
            catch (WebException e)
            {
                // With throws set, the WebException is rethrown instead of being turned into a
                // ":::" string. Other exceptions always propagate.
                if (throws)
                {
                    throw e;
                }
                return ":::" + e.Message;
            }
        }

    }
}
