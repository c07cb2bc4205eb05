/*
 * Builds the static HTML report site for the render farm inside the active report folder,
 * rewriting whole files on each pass. The main index page and one page per machine show a
 * colour-coded status table and embed a finished-renders list through an iframe. Each job's
 * console log page is written to a subfolder named for this computer. Finished-list files grow by
 * inserting a row after a START marker, so the newest row appears first. update() drives
 * everything: it refreshes render logs, then machine pages when this computer leads or is alone,
 * then the index, using currentRender, lastRender and the processing flag as shared state.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace RenderBoss
{
    /// <summary>
    /// Creates an HTML summary report of everything render boss is doing.
    /// </summary>
    class ReportManager
    {
        private DateTime lastUpload = DateTime.Now.AddMinutes(-1);

        /// <summary>
        /// Assigned from outside; update() reads it on each pass, and while it is null no render
        /// log page or finished-list row is written.
        /// </summary>
        public RenderJob currentRender = null;
        /// <summary>
        /// The finished job already added to the finished lists. It is compared by reference, so a
        /// finished job that stays current across many update() calls is listed only once.
        /// </summary>
        private RenderJob lastRender = null;
        private readonly RenderBoss boss;
        /// <summary>
        /// Looked up through the boss on every access, so it follows whatever settings object the
        /// boss holds and yields null when there is no boss.
        /// </summary>
        private Settings settings { get { return boss?.settings; } }

        /// <summary>
        /// These file names are relative to the report folder. FINISHED_HTML is used both at the
        /// root and inside each machine subfolder.
        /// </summary>
        public static string FINISHED_HTML = "finished.html";
        public static string INDEX_HTML = "index.html";
        /// <summary>
        /// Its name without the extension is the file name for the log of the render in progress,
        /// linked from the status table and machine page.
        /// </summary>
        public static string CURRENT_HTML = "currentrender.html";

        /// <summary>
        /// Set for the duration of update(); an overlapping call returns at once, and isBusy()
        /// reports it.
        /// </summary>
        private bool processing = false;

        /// <summary>
        /// Listed only on the page of the computer running this code, since the queue is local
        /// state.
        /// </summary>
        public List<string> renderQueue = new List<string>();

        private bool exiting = false; 

        /// <summary>
        /// Only the boss is kept; the settings argument is not stored, and settings are read
        /// through the boss instead.
        /// </summary>
        public ReportManager(RenderBoss papa, Settings settings)
        {
            boss = papa;
        }

        internal void exit()
        {
            // Only raises the flag; nothing is stopped here.
            exiting = true;
        }

        internal bool isBusy()
        {
            return processing;
        }

        /// <summary>
        /// Order per pass: render logs first, which append to the finished lists the pages embed;
        /// then machine pages; then the index. Any exception is logged through the boss log rather
        /// than rethrown, and processing is cleared afterwards either way.
        /// </summary>
        public void update()
        {
            if (processing)
                return;

            try
            {
                processing = true;

                updateRenderLogs();

                // With zero or one active machine the flag stays true and this computer writes
                // every machine page. With more, it does so only when the first active machine's
                // name matches this computer's, ignoring case. Example: actives [NODEA, NODEB]
                // running on nodeb gives false, so no machine pages are written but the index
                // still is.
                bool honchoMachineDoesPages = true;
                List<RenderMachine> actives = boss.machineList.getActiveMachinesOnly();
                if (actives.Count > 1)
                    if (actives[0].Name.ToLower().Equals(Environment.MachineName.ToLower()))
                        honchoMachineDoesPages = true;
                    else
                        honchoMachineDoesPages = false;

                // we only update the machine pages for the honcho machine (the machine controlling rentals)
                // everybody else is slave to its decisions. 
                if (honchoMachineDoesPages)
                {
                    // Iterates all known machines, not just the active ones, so offline machines
                    // keep current pages too.
                    foreach (RenderMachine m in boss.machineList.machines)
                    {
                        string machineFilename = IO.FileInFolder(settings.getActiveReportFolder(), getMachineUrl(m.Name));
                        bool should = true;
                        if (File.Exists(machineFilename))
                        {
                            // check the date of the last edit. Don't update for X seconds
                            try
                            {
                                // A page written in the last 2 seconds is skipped: written at
                                // 10:00:00, a pass at 10:00:01 skips it and one at 10:00:03
                                // rewrites it. If reading the date throws, should stays true and
                                // the page is rewritten.
                                DateTime dt = File.GetLastWriteTime(machineFilename);
                                dt = dt.AddSeconds(2);
                                should = dt.CompareTo(DateTime.Now) == -1;
                            }
                            catch (Exception e)
                            {
                                log("Error checking date of " + machineFilename);
                            }
                        }

                        if (should)
                            updateMachinePage(m);
                    }
                }

                updateMainPage();
                // Cleared here and again after the catch, so the guard is released whether or not
                // the pass failed.
                processing = false;
            }
            catch (Exception e)
            {
                boss.log.add(e, "reports.update()", true, true);
            }

            processing = false;
        }

        /// <summary>
        /// The work folder is normalised through IO.NormalizeDir and then "Reports\\" is appended.
        /// </summary>
        public static string GetDefaultReportsFolder(string workFolder)
        {
            return IO.NormalizeDir(workFolder, '|') + "Reports\\";
        }

        /// <summary>
        /// When the job is finished, writes its log page under the job file name (name plus start
        /// time) and adds finished-list rows once. While it runs, rewrites the fixed current-render
        /// page instead. Only the in-progress branch catches its own errors; failures in the
        /// finished branch reach update()'s catch.
        /// </summary>
        private void updateRenderLogs()
        {
            if (currentRender == null) return;
            if (currentRender.isFinished())
            {
                string filename = GetJobFilename(currentRender);
                string finishedName = currentRender.getPrettyName();

                // make sure we put it in the correct folder (we might have switched it since we started rendering it)
                updateCurrentRenderHtml(currentRender);

                // Reference check against the last listed job keeps repeated passes from adding
                // duplicate rows.
                if (currentRender != lastRender)
                    updateFinishedLists(filename, finishedName);
                lastRender = currentRender;
            }
            else
            {
                try
                {
                    // Passing "currentrender" makes every in-progress pass overwrite the same
                    // file, because updateCurrentRenderHtml adds ".html" back.
                    updateCurrentRenderHtml(currentRender, IO.RemoveExtension(CURRENT_HTML));
                }
                catch (Exception e)
                {
                    log("Error with Render Log " + e.Message);
                }
            }
        }

        // run commands on the boss logger
        private void log(dynamic txt)
        {
            // The one-argument form always logs; the text goes through a runtime cast to string,
            // so callers pass strings.
            log(txt, true);
        }

        private void log(dynamic txt, bool alwaysLog)
        {
            boss.log.add((string)txt, alwaysLog);
        }

        private void SetStatus(string msg)
        {
            boss.setUIStatusLabel(msg);
        }

        /// <summary>
        /// With null, builds a table of every machine with a leading column linking to its page.
        /// With a machine, builds only rows whose name matches ignoring case, and leaves the name
        /// column out.
        /// </summary>
        private List<string> generateMachineStatusTable(RenderMachine machine)
        {
            List<string> html = new List<string>() { "   <table>", "        <tr>" };

            if (machine == null)
                html.Add("           <td><strong>Machine</strong></td>");

            html.Add("           <td><strong>Status</strong></td>");
            html.Add("           <td><strong>Last Seen</strong></td>");
            html.Add("        </tr>");

            foreach (RenderMachine m in boss.machineList.machines)
            {
                if (machine == null || machine.Name.ToLower().Equals(m.Name.ToLower()))
                {
                    html.Add("<tr>");

                    if (machine == null)
                        html.Add("<td><a href=\"" + WebUtility.HtmlEncode(getMachineUrl(m.Name)) + "\">" + WebUtility.HtmlEncode(m.Name.ToUpper()) + "</a></td>");

                    // Paused and Ready need an exact match, while Rendering and Offline match by
                    // prefix, so any status beginning with those constants gets the colour.
                    // Anything else gets an uncoloured cell.
                    if (m.getMachineStatus().Equals(RenderMachine.STATUS_PAUSED))
                        html.Add("   <td style=\"background: Salmon\">");
                    else if (m.getMachineStatus().Equals(RenderMachine.STATUS_READY))
                        html.Add("   <td style=\"background: YellowGreen\">");
                    else if (m.getMachineStatus().StartsWith(RenderMachine.STATUS_RENDERING))
                        html.Add("   <td style=\"background: Violet\">");
                    else if (m.getMachineStatus().StartsWith(RenderMachine.STATUS_OFFLINE))
                        html.Add("   <td style=\"background: DarkGray\">");
                    else
                        html.Add("   <td>");

                    // For a rendering machine, the cell shows the UI status text and links to that
                    // machine's current-render page, a path relative to the report root.
                    if (m.getMachineStatus().StartsWith(RenderMachine.STATUS_RENDERING))
                    {
                        string status = m.getStatusForUI();
                        status = TextTools.Capitalize(status);
                        html.Add("<a href=\"" + WebUtility.HtmlEncode(m.Name) + "/" + CURRENT_HTML + "\">" + WebUtility.HtmlEncode(status) + "</a>");
                    }
                    else
                    {
                        String status = m.getMachineStatus();
                        status = TextTools.Capitalize(status);
                        html.Add(WebUtility.HtmlEncode(status));
                    }

                    html.Add("   </td>");

                    // LastUpdated is written as it is, without HTML encoding.
                    html.Add("   <td>" + m.LastUpdated + "</td>");
                    html.Add("        </tr>");

                    // Stops after the row for the very object passed in. Another object with the
                    // same name still gets a row, and the loop goes on past it.
                    if (machine == m)
                        break;
                }
            }
            html.Add("</table>");

            return html;
        }

        /// <summary>
        /// Rewrites index.html with the full machine table and an iframe of the root finished list,
        /// then makes sure that list file exists.
        /// </summary>
        private void updateMainPage()
        {
            List<string> html = new List<string>();

            // WEBPAGE: MAIN HTML!
            string mainHtml = settings.getActiveReportFolder() + INDEX_HTML;

            // check the date of the last edit...
            try
            {
                // A write in the last second makes this pass return early. For a missing file
                // GetLastWriteTime returns a 1601 date, which is in the past, so the page is
                // written; any exception also falls through to writing.
                DateTime dt = File.GetLastWriteTime(mainHtml);
                dt = dt.AddSeconds(1);
                if (dt.CompareTo(DateTime.Now) < 0)
                { 
                }
                else
                {
                    return;
                }
            }
            catch (Exception e)
            {
                // file exceptions are fine, we just want to write it.
            }

            html.Clear();
            // The meta refresh makes browsers reload the page every 20 seconds.
            html.Add("<html><head><title>Render Boss</title><meta http-equiv=\"refresh\" content=\"20\"></head><body>");
            html.AddRange(HtmlGetStyle());
            html.AddRange(HtmlGetJSDownloadScript());

            html.Add("<img src=\"https://www.studio-site.example/wp-content/uploads/2018/02/BannerSmall.png\" />");
            html.Add("<h2>Render Machines</h2>");
            html.AddRange(generateMachineStatusTable(null));

            html.Add("<br/><br><br><hr />");
            html.Add("<h2>Latest Renders</h2>");
            // Embeds the root finished list, which updateFinishedLists fills from the top.
            html.Add("<iframe src=\"" + FINISHED_HTML + "\" style = \"overflow: hidden; height:500px; width:90%\" frameborder = \"0\"></iframe>");

            html.Add(getFooter());
            html.Add("</body></html>");

            IO.TryWriteLinesToFile(mainHtml, html.ToArray());

            // Seeds a one-blank-line placeholder so the iframe target exists. It is under the
            // 50-byte threshold, so updateFinishedLists later replaces it with a full table.
            string allHtmlFilename = settings.getActiveReportFolder() + FINISHED_HTML;
            if (!File.Exists(allHtmlFilename))
                IO.TryWriteLinesToFile(allHtmlFilename, new string[] { "" });
        }

        /// <summary>
        /// Example: "NodeA" gives "rendernode_nodea.html", relative to the report folder.
        /// </summary>
        private string getMachineUrl(string machine)
        {
            return "rendernode_" + machine.ToLower() + ".html";
        }

        /// <summary>
        /// Writes the page for one machine: a status row, this computer's queue when it applies,
        /// and an iframe of that machine's own finished list. It then creates the lowercase-named
        /// subfolder and a placeholder finished list if either is missing.
        /// </summary>
        private void updateMachinePage(RenderMachine machine)
        {
            // WEBPAGE: MACHINE HTML!
            string machineUrl = settings.getActiveReportFolder() + getMachineUrl(machine.Name);
            List<string> html = new List<string>() { "<html><head><title>AE Render Boss | " + WebUtility.HtmlEncode(machine.Name) + "</title><meta http-equiv=\"refresh\" content=\"20\"></head><body>" };

            html.AddRange(HtmlGetStyle());
            html.AddRange(HtmlGetJSDownloadScript());

            html.Add("<p align=\"left\"><img src=\"https://www.studio-site.example/wp-content/uploads/2018/02/BannerSmall.png\" /></p>");
            html.Add("<a href=\"" + INDEX_HTML + "\"> Back To Main Screen</a>");
            html.Add("<h2>" + WebUtility.HtmlEncode(machine.Name.ToUpper()) + "</h2>");            
            html.AddRange(generateMachineStatusTable(machine));

            html.Add("<br/><br><br><hr />");

            // Both conditions are needed because renderQueue describes only the computer running
            // this code.
            if (renderQueue.Count > 0 && machine.Name.ToLower().Equals(Environment.MachineName.ToLower()))
            {
                html.Add("<br /><a href=\"" + Tools.ThisMachineName(true) + "/" + CURRENT_HTML + "\">Current Render Log</a>");
                html.Add("<h3>Render Queue</h3><ul>");

                // render queue html
                for (int i=0; i < renderQueue.Count; i++)
                    html.Add("<li>" + WebUtility.HtmlEncode(renderQueue[i]) + "</li>");
                html.Add("</ul>");
            }

            html.Add("        <h3> Finished Renders</h3>");
            // Points at the lowercase machine-name subfolder seeded below.
            html.Add("        <iframe src=\"" + WebUtility.HtmlEncode(machine.Name.ToLower()) + "/" + FINISHED_HTML + "\" style=\"overflow:hidden;height:100%; width:90%\" frameborder=\"0\"> </iframe>");

            html.Add(getFooter());

            html.Add("</body></html>");
            IO.TryWriteLinesToFile(machineUrl, html.ToArray());

            // Unlike the page path, the folder name is lowercased, and NormalizeDir makes it end
            // in a separator before FINISHED_HTML is appended.
            string allHtmlFilename = IO.NormalizeDir(settings.getActiveReportFolder() + machine.Name.ToLower(), '|');

            if (!Directory.Exists(allHtmlFilename))
                Directory.CreateDirectory(allHtmlFilename);

            allHtmlFilename += FINISHED_HTML;
            if (!File.Exists(allHtmlFilename))
                IO.TryWriteLinesToFile(allHtmlFilename, new string[] { "" });
        }

        /// <summary>
        /// Splits only on '\n', so any '\r' stays at the end of each line; an empty log gives one
        /// empty line.
        /// </summary>
        private string[] getConsoleLines(RenderJob currentRender)
        {
            List<string> lines = new List<string>();
            lines.AddRange(currentRender.aeConsoleLog.Split('\n'));
            return lines.ToArray();
        }

        /// <summary>
        /// Takes the name from the job path via IO.FilenameOnly, removes every ".jboss", then adds
        /// "_" and the given start time through GetBareDateTime with "_" separators. Example:
        /// "...\shot01.jboss" becomes "shot01_" plus the time stamp.
        /// </summary>
        public static string GetJobFilename(RenderJob job, DateTime startDateTime)
        {
            string filename = DateTimeTools.GetBareDateTime(startDateTime, "_");

            return IO.FilenameOnly(job.filepath, false).Replace(".jboss", "") + "_" + filename;
        }

        
        /// <summary>
        /// Same as the overload above, but uses the job's own start time, so a job maps to one
        /// stable file name.
        /// </summary>
        public static string GetJobFilename(RenderJob job)
        { 
            DateTime startDateTime = job.getTimeStarted();
            string filename = DateTimeTools.GetBareDateTime(startDateTime, "_");

            return IO.FilenameOnly(job.filepath, false).Replace(".jboss", "") + "_" + filename;
        }

        /// <summary>
        /// Writes one job's log page into the subfolder for this computer. Without a filename it
        /// uses the job file name. Sections in order: title, analysis HTML, errors, warnings,
        /// notes, the RenderHtmlInfo report, then the encoded console lines.
        /// </summary>
        private void updateCurrentRenderHtml(RenderJob currentRender, string filename = null)
        {
            if (filename == null)
                filename = GetJobFilename(currentRender);

            string[] lines = getConsoleLines(currentRender);
            string name = currentRender.getPrettyName();
            // The folder is named by Tools.ThisMachineName(true), which matches the links the
            // finished lists build with the same call.
            string dir = IO.NormalizeDir(settings.getActiveReportFolder(), '|') + Tools.ThisMachineName(true) +"\\";

            string title = WebUtility.HtmlEncode(name);
            // Because of its fixed prefix this is never empty, so the title and the h2 heading
            // always include it.
            string machName = "Machine: " + WebUtility.HtmlEncode(Environment.MachineName);

            // WEBPAGE: SINGLE RENDER HTML
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            List<string> htmlLines = new List<string>() {
                "<html><head><title>" + title + (string.IsNullOrEmpty(machName)?"":(" | " + machName)) + "</title><meta http-equiv=\"refresh\" content=\"20\"></head>",
                @"<style>
    * {font-family: sans-serif;}
    a {color:darkslategrey}
    th, td { font-family:  sans-serif; font-size: 16px; text-align: center; padding: 15px; padding-top: 5px; padding-bottom: 5px; }
    tr:nth-child(even) { background-color: #f2f2f2 }
    tr:nth-child(odd) { background-color: #e2e2e2 }
    
    </style>",

                "<p><a href=\"../" + INDEX_HTML + "\"> Back To Main Screen</a></p>",

                "<h1>"+title+"</h1> "+ (string.IsNullOrEmpty(machName)?"":("<h2>"+machName+"</h2>")),
            };

            if (currentRender != null)
            {

                // WEBPAGE: ANALYSIS HTML?
                if (currentRender.analysisHtml.Count > 0)
                    htmlLines.AddRange(currentRender.analysisHtml);

                string li = "li";
                string h = "h3";

                // WEBPAGE: ADD ERRORS
                if (currentRender.linesWithErrors.Count > 0)
                {
                    htmlLines.Add("<div style=\"background-color:salmon;\"><" + h + ">Errors:</" + h + "></p><" + li + ">");
                    // Each error line is HTML-encoded and the lines are joined by closing and
                    // opening list-item tags, so they become separate items.
                    htmlLines.Add(string.Join("</" + li + "><" + li + ">", currentRender.linesWithErrors.Select(l => WebUtility.HtmlEncode(l))));
                    htmlLines.Add("</ul></div>");
                }

                // WEBPAGE: ADD WARNINGS
                if (currentRender.linesWithWarnings.Count > 0)
                {
                    htmlLines.Add("<div style=\"background-color:khaki;\"><" + h + ">Warnings:</" + h + "></p><" + li + ">");
                    htmlLines.Add(string.Join("</" + li + "><" + li + ">", currentRender.linesWithWarnings.Select(l => WebUtility.HtmlEncode(l))));
                    htmlLines.Add("</" + li + "></div>");
                }

                if (currentRender.renderNotes.Trim().Length > 0)
                {
                    htmlLines.Add("<" + h + ">Other Notes:</" + h + ">");
                    // Notes are inserted without encoding, so any markup in them is rendered.
                    htmlLines.Add(currentRender.renderNotes);
                }
                
            }

            // The report section from RenderHtmlInfo goes after the error, warning and note
            // blocks.
            String newReport = new RenderHtmlInfo(currentRender).GetHtmlForReport();

            htmlLines.Add(newReport);

            boss.getInfoHtml(currentRender.getName());

            // WEBPAGE: PUT ALL THE CONSOLE LOG LINES
            htmlLines.Add("<h3>After Effects Console:</h3>");
            
            // Console lines containing "Current Output:" become h4 headings that divide the log;
            // all other lines are encoded and end with a line break.
            foreach (string line in lines)
                if (line.Contains("Current Output:"))
                    htmlLines.Add("<h4>" + WebUtility.HtmlEncode(line) + "</h4>");
                else
                    htmlLines.Add(WebUtility.HtmlEncode(line) + "<br/>");

            htmlLines.Add("<hr><br/>");
            
            htmlLines.Add(getFooter());
            htmlLines.Add("</body></html>");

            string filepath = dir + filename + ".html";

            IO.TryWriteLinesToFile(filepath, htmlLines.ToArray());
        }

        /// <summary>
        /// Shows the generating computer, the application name and version, and the local time at
        /// generation.
        /// </summary>
        private string getFooter()
        {
            string theTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
            string genString = "Generated on " + Environment.MachineName;
            string versionNum = RenderBoss.Info.Name + " " + RenderBoss.Info.Version;

            return "<p>" + genString + "<br>" + versionNum + "<br>" + theTime + "</p>";
        }

        /// <summary>
        /// Appends a row for the finished job to this computer's subfolder list every time, and to
        /// the root list only when this computer is the last one rendering the job. Each list is
        /// created with a header row and a START marker when absent or tiny; otherwise it is read
        /// back and the row goes just after the marker.
        /// </summary>
        private void updateFinishedLists(string filename, string finishedName)
        {
            // WEBPAGE: ADD TO FINISHED REPORT LIST
            string activeFolder = IO.FileInFolder(settings.getActiveReportFolder(), Tools.ThisMachineName(true) +"\\");

            string machFinViewerPath = activeFolder + FINISHED_HTML;

            string color = "";
            // Errors are checked first, so a job with both errors and warnings is marked salmon,
            // not yellow.
            if (currentRender.currentStatus.status == "Error" || currentRender.linesWithErrors.Count > 0)
                color = "bgcolor='salmon'";
            else if (currentRender.currentStatus.status == "Warning" || currentRender.linesWithWarnings.Count > 0)
                color = "bgcolor='yellow'";


            List<string> lines = new List<string>();
            lines.Clear();
            bool canMake = true;
            // Files of 50 bytes or less, such as the blank placeholders from the page writers, are
            // rebuilt from scratch; larger ones are treated as existing tables.
            if (File.Exists(machFinViewerPath))
                if (new FileInfo(machFinViewerPath).Length > 50)
                    canMake = false;

            if (canMake)
            {
                // Write the start of the file!
                lines.Add("<html><body>");
                lines.AddRange(HtmlGetStyle());

                lines.Add("<table align=\"left\">");
                lines.Add("<tr>");
                lines.Add("<td><strong>Time</strong></td>");
                lines.Add("<td><strong>File</strong></td>");
                lines.Add("<td><strong>Sent From</strong></td>");
                lines.Add("</tr>");
                lines.Add("<!--START-->");
                lines.Add("</table></body></html>");
            }
            else
            {
                lines = File.ReadAllLines(machFinViewerPath).ToList();
            }

            // The search text leaves off the closing ">" and still matches the marker line. If no
            // line holds it, no row is inserted and the file is written back unchanged.
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Contains("<!--START--"))
                {
                    string[] templines = new string[] {

                        "<tr>" ,
                        "     <td>"+DateTime.Now.ToString()+"</td>",
                        "     <td "+color+"><a target=\"_parent\" href=\""+TextTools.UrlEncode(filename)+".html\">"+WebUtility.HtmlEncode(TextTools.Capitalize(finishedName))+"</a></td>",
                        "     <td>"+WebUtility.HtmlEncode(currentRender.bossInfoLocal.sourceMachine.ToUpper())+"</td>",
                        "</tr>",

                    };
                    lines.InsertRange(i + 1, templines);
                    break;
                }

            IO.TryWriteLinesToFile(machFinViewerPath, lines.ToArray());

            // Only the last machine rendering the job adds it to the shared root list.
            if (currentRender.isLastMachineRendering)
            {
                // WEBPAGE: ADD TO FULL FINISHED REPORT LIST?
                lines.Clear();
                string allFinViewerPath = IO.NormalizeDir(settings.getActiveReportFolder(), '|') + FINISHED_HTML;
                canMake = true;
                if (File.Exists(allFinViewerPath))
                    if (new FileInfo(allFinViewerPath).Length > 50)
                        canMake = false;

                if (canMake)
                {
                    // Write the start of the file!
                    lines.Add("<html><body>");
                    lines.AddRange(HtmlGetStyle());

                    lines.Add("<table align=\"left\">");
                    lines.Add("<tr>");
                    lines.Add("   <td><strong>Date / Time</strong></td>");
                    lines.Add("   <td><strong>Finished On</strong></td>");
                    lines.Add("   <td><strong>File</strong></td>");
                    lines.Add("   <td><strong>Sent By</strong></td>");
                    lines.Add("</tr>");
                    lines.Add("<!--START-->");

                    lines.Add("</table></body></html>");
                }
                else
                {
                    lines = File.ReadAllLines(allFinViewerPath).ToList();
                }

                for (int i = 0; i < lines.Count; i++)
                    if (lines[i].Contains("<!--START--"))
                    {
                        string[] templines = new string[] {
                            "<tr>",
                            "<td>" + DateTime.Now.ToString() + "</a></td>",
                            "<td><a target=\"_parent\" href=\"rendernode_" + Tools.ThisMachineName(true)+".html\">" + Environment.MachineName.ToUpper() + "</a></td>",
                            "<td " + color + "><a target=\"_parent\" href=\"" + Tools.ThisMachineName(true) + "/"+TextTools.UrlEncode(filename) + ".html\">" + WebUtility.HtmlEncode(TextTools.Capitalize(IO.RemoveExtension(finishedName))) + "</a></td>",
                            "<td><a target=\"_parent\" href=\""+WebUtility.HtmlEncode(getMachineUrl(currentRender.bossInfoLocal.sourceMachine))+"\">"+WebUtility.HtmlEncode(currentRender.bossInfoLocal.sourceMachine)+"</a></td>",
                            "</tr>"
                        };
                        lines.InsertRange(i + 1, templines);
                        break;
                    }

                IO.TryWriteLinesToFile(allFinViewerPath, lines.ToArray());

            }
        }

        /// <summary>
        /// The workfolder path is embedded as a JavaScript string with each backslash doubled, so
        /// "C:\Work" appears as "C:\\Work". download() saves text through a data-URL anchor click,
        /// then writes a message naming that folder into the given span.
        /// </summary>
        private List<string> HtmlGetJSDownloadScript()
        {
            // WEBPAGE: styles n junk for buttons...
            List<string> lines = new List<string>()
            {
                 "          <script type=\"text/javascript\">",
                 "            var folder = \""+settings.workfolder.Replace("\\","\\\\")+"\";",
                 "            function download(filename, text, spanid) {",
                 "           var pom = document.createElement('a');",                
                 "                pom.setAttribute('href', 'data:text/plain;charset=utf-8,' + encodeURIComponent(text));",
                 "                pom.setAttribute('download', filename);",
                 "            if (document.createEvent) {",
                 "              var event = document.createEvent('MouseEvents');",
                 "              event.initEvent('click', true, true);",
                 "              pom.dispatchEvent(event);",
                 "                }",
                 "                   else {",
                 "                    pom.click();",
                 "                }",
                 "                document.getElementById(spanid).innerHTML = \"Place the downloaded file in \" + folder;",
                 "            }",                 
                 "    </script>"
            };

            return lines;
        }

        /// <summary>
        /// Shared stylesheet for the index, machine pages and finished lists; log pages carry their
        /// own inline style instead.
        /// </summary>
        private List<string> HtmlGetStyle()
        {
            // WEBPAGE: styles n junk for buttons...

            List<string> lines = new List<string>()
            {

                "<style>",
                "    h1, h2, h3, h4, h5, p, a {",
                "        font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif;}",
                "        a {color:darkslategrey}",
                "        th, td { font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif; font-size: 16px; text-align: center; padding: 15px; padding-top: 5px; padding-bottom: 5px; }",
                "        tr:nth-child(even) { background-color: #f2f2f2 }",
                "    button {",
                "        background-color: white;",
                "        border-radius: 4px;",
                "        border: 2px solid Salmon;",
                "        color: salmon;",
                "        padding: 5px 10px;",
                "        text-align: center;",
                "        display: inline-block;",
                "        font-size: 16px;",
                "        -webkit-transition-duration: 0.4s; ",
                "        transition - duration: 0.4s;",
                "        display: inline-flex;",
                "        rest: medium;",                
                "    }",
                "    button:hover {",
                "            background-color: red; ",
                "            color: white;",
                "        }",
                "</style>",
            };

            return lines;

        }
    }
}
