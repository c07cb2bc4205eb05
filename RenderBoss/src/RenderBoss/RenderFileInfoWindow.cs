/*
 * Shows a job's info HTML as plain text in a read-only text box that fills the window; setText
 * replaces the text from any thread.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// Shows a job's info HTML (RenderHtmlInfo) as text: the WebBrowser control needs a browser engine that Mono lacks.
    /// </summary>
    class RenderFileInfoWindow : Form
    {
        private readonly TextBox infoText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public RenderFileInfoWindow(string loadingHtml)
        {
            Text = "Render Info";
            Controls.Add(infoText);
            setText(loadingHtml);
        }

        // Called from worker threads too
        internal void setText(string html)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Invoke blocks until the UI thread has run setText, which checks IsDisposed again
                // there.
                Invoke(new MethodInvoker(() => setText(html)));
                return;
            }
            infoText.Text = HtmlToText(html);
        }

        private static string HtmlToText(string html)
        {
            if (html == null) return "";
            // Line breaks become spaces first, so only the tags below start new lines, and '.' in
            // the style/script pattern can span the original lines.
            string text = Regex.Replace(html, @"\s*[\r\n]+\s*", " ");
            text = Regex.Replace(text, @"<(style|script)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|h\d|li|tr|div|table|ul)>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<li[^>]*>", "  - ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            // Runs of three or more line breaks shrink to one blank line.
            text = Regex.Replace(text, @"(\r\n[ \t]*){3,}", "\r\n\r\n");
            // Entities are decoded last, so a decoded '<' is not removed as a tag.
            return WebUtility.HtmlDecode(text).Trim();
        }
    }
}
