/*
 * Builds HTML strings that describe one RenderJob, for an info window and for a report.
 * GetHtmlForInfoWindow starts with GetHeader's styled opening and a title. It then appends
 * sections in a fixed order: machine status, errors and warnings, general info, queue items,
 * assets, activity and console log, and closes the html tag. GetHtmlForReport appends only the
 * four middle sections, with no header or closing tag. Several section builders return an empty
 * string when the job has nothing to show, so those sections drop out, and text taken from the job
 * goes through HtmlText before it is inserted. The static GetHtml and GetLoadingHtml wrap a body
 * in the same header without needing a job.
 */
using RenderBoss;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaviBex;

namespace RenderBoss
{
    class RenderHtmlInfo
    {
        /// <summary>
        /// The job every section reads from; when it is null, both public builders return null
        /// instead of HTML.
        /// </summary>
        RenderJob render;

        public RenderHtmlInfo(RenderJob render)
        {
            this.render = render;
        }

        /// <summary>
        /// Placeholder page built with the default dark colours and no title.
        /// </summary>
        internal static string GetLoadingHtml()
        {
            return GetHtml("<h2>Loading...</h2>");
        }

        /// <summary>
        /// The body is inserted as-is and is not encoded, so the caller must pass valid markup; the
        /// result is the header, the body, then the closing html tag.
        /// </summary>
        internal static string GetHtml(string body)
        {
            string html = GetHeader();
            html += body + "</html>";

            return html;
        }
        internal string GetHtmlForInfoWindow()
        {

            if (render == null) return null;

            // The pretty name is encoded here because GetHeader inserts its title without
            // encoding.
            string html = GetHeader(HtmlText(render.getPrettyName()));

            html += getMachinesTable();
            html += getErrorsAndWarningsTable();
            html += getRenderGeneralInfo();
            html += getRenderQueueInfo();
            html += getAssetsNeededInfo();
            html += getActivityInfo();
            html += getConsoleText();
            html += "</html>";

            return html;
        }

        /// <summary>
        /// Gives a fragment with no html tag, style block, title, machine table, error tables or
        /// console log.
        /// </summary>
        internal string GetHtmlForReport()
        {
            if (render == null) return null;

            string html = "";

            html += getRenderGeneralInfo();
            html += getRenderQueueInfo();
            html += getAssetsNeededInfo();
            html += getActivityInfo();

            return html;
        }

        private string getConsoleText()
        {

            // A null job or a blank log gives an empty section, so no heading appears.
            if (string.IsNullOrWhiteSpace(render?.aeConsoleLog))
                return string.Empty;

            string html = "<h4>After Effects Console</h4><p>";
            // Newlines are turned into br tags after encoding, so the tags are inserted as markup
            // and are not escaped.
            html += HtmlText(render?.aeConsoleLog)?.Replace("\n", "<br>");
            html += "</p>";

            return html;

        }

        /// <summary>
        /// Default page and text colours, used by GetHeader when the caller passes a blank value.
        /// </summary>
        static string backColor_darkMode = "#222222";
        static string fontColor_darkMode = "#dddddd";
        static string backColor_lightMode = "#eeeeee";
        static string fontColor_lightMode = "#444444";
        /// <summary>
        /// The doubled braces inside the interpolated strings produce literal CSS braces. Even
        /// table rows get the page background colour. The title is inserted without encoding, so
        /// callers encode it first.
        /// </summary>
        static string GetHeader(string title = null, string backgroundColor = null, string fontColor = null)
        {
            if (String.IsNullOrWhiteSpace(backgroundColor)) backgroundColor = backColor_darkMode;
            if (String.IsNullOrWhiteSpace(fontColor)) fontColor = fontColor_darkMode;

            string html = $"<html style=\"background-color:{backgroundColor};\">" +
                $"<style>h1, h2, h3, h4, h5, p, a, ul {{color:{fontColor}; font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif;}}" +
                $"a {{color:eeeeee}}" +
                $"th, td {{color:{fontColor}; font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif; font-size: 16px; text-align: center; padding: 15px; padding-top: 5px; padding-bottom: 5px; }}" +
                $"tr:nth-child(even) {{ background-color: {backgroundColor} }}" +
                "</style>";

            if (title != null) html += $"<h3>{title}</h3>";

            return html;
        }

        /// <summary>
        /// Alpha is dropped; for example, R=255, G=128, B=0 gives "#FF8000".
        /// </summary>
        private string ColorToHtmlHex(System.Drawing.Color color)
        {
            string htmlValue = "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            return htmlValue;
        }

        /// <summary>
        /// Encodes characters such as &lt; and &amp;, so job names, paths and log text appear as
        /// text and are not read as markup.
        /// </summary>
        private static string HtmlText(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// A null list always gives an empty string. An empty list gives an empty string unless
        /// returnEmptyIfNoItems is false, in which case the title and an empty list tag are
        /// emitted. The title is raw markup, while each item is encoded. ulTag lets the caller pick
        /// the list element.
        /// </summary>
        private string getHtmlList(List<string> items = null, string title = null, bool returnEmptyIfNoItems = true, string ulTag="ul")
        {
            if (items == null)
                return String.Empty;

            if (items.Count == 0 & returnEmptyIfNoItems)
                return String.Empty;

            string html = string.Empty;

            if (title != null) html += title;

            html += $"<{ulTag}>";

            foreach (string item in items)
                html += $"<li>{HtmlText(item)}</li>";

            html += $"</{ulTag}>";

            return html;
        }

        /// <summary>
        /// Inline style for the box that holds the progress heading and bar.
        /// </summary>
        public static string ProgressDivStyle = "width:50%; border: gray; border-style: solid; border-width: 1; align-content: center ;  vertical-align: middle; padding-left: 10px; padding-right: 10px; padding-top:8px; padding-bottom: 0px;";

        /// <summary>
        /// Gives an empty string when no machine is listed for the job; otherwise it builds one
        /// table row per machine and then an optional progress box.
        /// </summary>
        private string getMachinesTable()
        {

            var allMachinesStatus = render.getAllMachinesUsingFile(false);

            if (allMachinesStatus.Count == 0)
                return string.Empty;

            string html = "<h4>Status in all machines:</h4><table>";

            RenderProgressTracker mostAdvanced = null;

            foreach (var status in allMachinesStatus)
            {

                string color = "";
                try
                {
                    // When the status lookup or the conversion throws, the catch below leaves
                    // color empty and the cell is not coloured.
                    System.Drawing.Color newColor = RenderJob.ColorPerStatus[status.status];
                    string htmlValue = ColorToHtmlHex(newColor);
                    color = $"style=\"background:{htmlValue}; text-align: left;\"";
                }
                catch (Exception) { }


                // The candidate is the job's globalProgress and not a value for each machine, so
                // any machine that is Rendering makes the progress box appear; a later ETA
                // replaces the held one.
                if(status?.status == "Rendering")
                { 
                    var progress = render?.globalProgress;
                    if (progress != null)
                    {
                        if (mostAdvanced == null)
                            mostAdvanced = progress;
                        else if (progress.etaUTC.CompareTo(mostAdvanced.etaUTC) == 1)
                            mostAdvanced = progress;
                    }
                }
                    

                html += $"<tr><td>{HtmlText(status?.machineName)}</td><td {color}>{status?.getStatusForUI(true)}";
                // Error and warning lists are shown only for statuses other than Pending,
                // Rendering and Skipped, and each list is omitted when it is empty.
                if (status?.status != "Pending" && status?.status != "Rendering" && status?.status != "Skipped")
                {
                    html += getHtmlList(status?.errorLines, "<h4>Errors:</h4>", true);
                    html += getHtmlList(status?.warningLines, "<h4>Warnings:</h4>", true);
                }
                html += "</td></tr>";
            }


            html += "</table>";

            if (mostAdvanced != null) {

                string perc = $"{mostAdvanced.percentageDone}%";
                DateTime dtLocal = mostAdvanced.etaUTC.ToLocalTime();
                // The ETA is added only while it is still in the future. The date is prefixed only
                // when the day of year differs from today, so an ETA later today shows just the
                // time.
                if (DateTime.Now.CompareTo(dtLocal) == -1)
                {
                    perc += " ETA: ";
                    if (DateTime.Now.DayOfYear != dtLocal.DayOfYear)
                        perc += dtLocal.ToShortDateString() + " - ";

                    perc += dtLocal.ToLongTimeString();
                }

                html += $"<br><div style = \"{ProgressDivStyle}\">";
                html += $"<h4>Render Progress: {perc}<br>";
                // A two-cell bar: the green cell's width is the percentage done and the grey cell
                // fills the rest, so 42 gives a green cell 42% wide.
                html += $"<table style=\"width:100%; height:20px;\"><tr><th style=\"background: green; width:{mostAdvanced.percentageDone}%\"></th><th style=\"background: #999;\"></th></tr></table></h4>";
                html += "</div>";
            }

            return html;

        }

        /// <summary>
        /// A null or empty rows array gives an empty string. The "&amp;s" marker in the title
        /// becomes "s" when there is more than one row and is removed otherwise: "File&amp;s
        /// missing" with 3 rows gives "Files missing", and with 1 row gives "File missing". Rows
        /// are encoded and the title is not.
        /// </summary>
        private string getHtmlTable(string title, string styleString, string[] rows)
        {

            if (rows == null) return string.Empty;
            if (rows.Length == 0) return string.Empty;

            string html = "";


            bool plural = (rows.Length > 1);


            html += "<br><table>";
            html += $"<tr><td {styleString}><strong>{title.Replace("&s", (plural) ? "s":"")}:</strong><ul>";
           
            foreach (string row in rows)
                html += $"<li>{HtmlText(row)}</li>";
 
            html += "</ul></td></tr></table>";


            return html;
        }

        private string getErrorsAndWarningsTable()
        {

            // Needs an output analysis result; without one, even log errors are not shown in this
            // section.
            if (render?.outputAnalysis?.results == null) return string.Empty;


            string html = "";
            var oac = render.outputAnalysis.results;

            // The sum of log errors, log warnings, frames with warnings and frames with errors;
            // when it is zero, the whole section is skipped.
            int totalIssues = render.linesWithErrors.Count + render.linesWithWarnings.Count + oac.framesWithWarnings.Count + oac.framesWithErrors.Count;

            if (totalIssues == 0) return string.Empty;


            string styleString = $"style=\"background:{ColorToHtmlHex(RenderJob.COLOR_Error)}; text-align:center;\"";

            // Missing and unfinished frame lists are built only when some frame has an error.
            // Frames with a null or empty path are skipped, and an empty list produces no table.
            if (oac.framesWithErrors.Count > 0)
            {
               
                List<string> missingFilesList = new List<string>();
                List<string> unfinishedFilesList = new List<string>();

                foreach (var frame in oac.framesMissing)
                {
                    string fp = frame?.filepath;
                    if(!string.IsNullOrEmpty(fp))
                        missingFilesList.Add(fp);
                }

                foreach (var frame in oac.framesUnfinished)
                {
                    string fp = frame?.filepath;
                    if (!string.IsNullOrEmpty(fp))
                        unfinishedFilesList.Add(fp);
                }
                               
                html += getHtmlTable("File&s missing", styleString, missingFilesList.ToArray());
                html += getHtmlTable("Corrupt frame&s", styleString, unfinishedFilesList.ToArray());

            }


            if (render.linesWithErrors.Count > 0)
            {
                // The heading reads "Error" for one line and, for three lines, "Errors (3)".
                html += $"<h4>Error{(render.linesWithErrors.Count > 1 ? $"s ({render.linesWithErrors.Count})" : "")}:</h4><table>";

                foreach (string line in render.linesWithErrors)
                {
                    // Keeps the text after the last "error:" (case-sensitive). For example, "comp1
                    // error: disk full" gives " disk full". A line made only of "error:" splits
                    // into nothing, so the whole line is kept.
                    string[] tmp = line.Split(new string[] { "error:" }, StringSplitOptions.RemoveEmptyEntries);
                    string errorDescription = line;
                    if (tmp.Length > 0) errorDescription = tmp[tmp.Length - 1];
                    html += $"<tr><td {styleString}>{HtmlText(errorDescription)}</td></tr>";
                }

                html += "</table>";

            }
            // Warnings use the warning colour and left alignment, where errors use centred cells
            // in the error colour.
            styleString = $"style=\"background:{ColorToHtmlHex(RenderJob.COLOR_Warning)}; text-align:left;\"";

            // Frames with a wrong date and frames of abnormal size are listed only when the
            // analysis reports frames with warnings.
            if (oac.framesWithWarnings.Count > 0)
            {

                List<string> wrongDateList = new List<string>();

                foreach (var frame in oac.framesWithWrongDate)
                {
                    string fp = frame?.filepath;
                    if (!string.IsNullOrEmpty(fp))
                        wrongDateList.Add(fp);
                }

                List<string> sizeList = new List<string>();

                foreach (var frame in oac.framesOfAbnormalSize)
                {
                    string fp = frame?.filepath;
                    if (!string.IsNullOrEmpty(fp))
                        sizeList.Add(fp);
                }

                html += getHtmlTable("File&s present, but not created by this render", styleString, wrongDateList.ToArray());
                html += getHtmlTable("File&s of abnormal size", styleString, sizeList.ToArray());
            }


            if (render.linesWithWarnings.Count > 0)
            {
                // Warning lines are shown whole, without the prefix trimming that error lines get,
                // and the heading becomes "Warning" or "Warnings".
                html += getHtmlTable("Warning&s", styleString, render.linesWithWarnings.ToArray());
            }

            return html;


        }

        /// <summary>
        /// Gives output only when the job has more than two render queue items; with two or fewer,
        /// the section is an empty string.
        /// </summary>
        private string getAssetsNeededInfo()
        {
            string html = "";


            if (render?.bossInfoLocal?.renderQueueItems != null)
            {
                if (render.bossInfoLocal.renderQueueItems.Count > 2)
                {

                    if (render.bossInfoLocal?.effectsUsed != null && render.bossInfoLocal?.effectsUsed?.Length > 0)
                    {
                        html += "<h4>All Effects Needed:</h4><ul>";

                        // Lookup of missing effect match names: effects are matched by matchName
                        // but shown by their display name.
                        Dictionary<string, bool> missingEffects = new Dictionary<string, bool>();
                        foreach (var effect in render.missingEffects)
                            missingEffects.Add(effect.matchName, true);

                        foreach (var effect in render.bossInfoLocal.effectsUsed)
                        {
                            bool missing;
                            if (missingEffects.TryGetValue(effect.matchName, out missing))
                                html += "<li style=\"color:Red;\"><span style=\"color:red\">" + HtmlText(effect.name) + " (missing)</span></li>";
                            else
                                html += "<li>" + HtmlText(effect.name) + "</li>";
                        }
                        html += "</ul>";
                    }

                    var allFiles = render.getAllFilesNeeded();
                    if (allFiles.Length > 0)
                    {
                        // The missing check comes first, so a file in both sets is shown as "not
                        // found". The offline check runs only when the missing set is not null.
                        var missingFiles = render?.processAllMediaNeeded(false,false).mediaMissing;
                        var offlineFiles = render?.processAllMediaNeeded(false,false).mediaOffline;

                        html += "<h4>All Files Needed:</h4><ul>";

                        foreach (var file in allFiles)
                        {
                            bool offlineOrMissing = false;

                            // The local path is capitalized and encoded before it is shown.
                            string fileUri = IO.UriToLocalPath(file, false);

                            if (missingFiles != null)
                            {
                                if (missingFiles.Contains(file))
                                {
                                    html += "<li style=\"color:Red;\"><span style=\"color:red\">" + HtmlText(TextTools.Capitalize(fileUri)) + " (not found)</span></li>";
                                    offlineOrMissing = true;
                                }
                                else if (offlineFiles != null && offlineFiles.Contains(file))
                                {

                                    html += "<li style=\"color:Red;\"><span style=\"color:orange\">" + HtmlText(TextTools.Capitalize(fileUri)) + " (offline)</span></li>";
                                    offlineOrMissing = true;

                                }
                            }

                            if (!offlineOrMissing)
                                html += "<li>" + HtmlText(TextTools.Capitalize(IO.UriToLocalPath(file, false))) + "</li>";
                        }

                        html += "</ul>";

                    }
                }


            }


            return html;
        }

        /// <summary>
        /// Always emits the heading and the outer list, even when the job has no queue items.
        /// </summary>
        private string getRenderQueueInfo()
        {

            string html = string.Empty;

            html += "<h4>Comps to Render (details):</h4><ul> ";

            if (render?.bossInfoLocal?.renderQueueItems != null)
            {
                foreach (var rqi in render.bossInfoLocal.renderQueueItems)
                {


                    // Items marked as multimachine sequences and disabled items are skipped.
                    if (!rqi.isMultimachineSeq && rqi.enabled)
                    {

                        html += "<li><h4>" + HtmlText(IO.UriToLocalPath(rqi.name, false)) + "</h4><ul>";

                        html += $"<li>Size: {rqi.frameWidth}x{rqi.frameHeight}";
                        html += $"<li>Total Frames: {rqi.durationFrames}";
                        // The frame range is shown only when the start frame is above zero.
                        if (rqi.startFrame > 0) html += $" ({rqi.startFrame} - {rqi.endFrame})";

                        if (!string.IsNullOrWhiteSpace(rqi.finalRenderMachine?.Trim()))
                            html += $"<li>Final Video Assigned to: {HtmlText(rqi.finalRenderMachine)}";

                        // For comps that need no temp frames, the note says "effects" when the
                        // comp has video layers and "video layers" otherwise.
                        if (!rqi.NeedsTempFrames)
                        {
                            string layerType = "video layers";
                            if (rqi.hasVideoLayers) layerType = "effects";

                            html += $"<li>NOTE: No multi-thread/machine used because comp has no {layerType}.";
                        }

                        // Exactly one output is shown inline. Any other count, including zero,
                        // goes to the nested list, so zero outputs give an empty "Output Files:"
                        // list.
                        if (rqi.outputs.Length == 1)
                            html += "<li>Output File: " + HtmlText(TextTools.Capitalize(IO.UriToLocalPath(rqi.outputs[0].filepath, false)));
                        else
                        {
                            html += "<li>Output Files:";
                            html += "<ul>";
                            foreach (var output in rqi.outputs)
                            {
                                var outputFile = IO.UriToLocalPath(output.filepath, false);
                                html += $"<li>" + HtmlText(TextTools.Capitalize(outputFile));
                            }
                            html += "</ul>";
                        }

                        AEEffect[] effects = rqi.effects;

                        // The item's own effects are used unless they are null or empty, in which
                        // case the matching frames item's effects are used when that item has any.
                        if (effects == null && rqi.matchingFramesRqi?.effects != null)
                            effects = rqi.matchingFramesRqi.effects;
                        else if (effects != null)
                            if (effects.Length == 0 && rqi.matchingFramesRqi?.effects != null)
                                effects = rqi.matchingFramesRqi.effects;

                        if (effects != null)
                        {
                            if (effects.Length > 0)
                            {

                                // The missing effect lookup is rebuilt for each queue item that
                                // has effects.
                                Dictionary<string, bool> missingEffects = new Dictionary<string, bool>();
                                foreach (var effece in render.missingEffects)
                                    missingEffects.Add(effece.matchName, true);

                                html += "<li>Effects:<ul>";
                                foreach (var effect in effects)
                                {
                                    bool missing;
                                    if (missingEffects.TryGetValue(effect.matchName, out missing))
                                        html += "<li style=\"color:Red;\"><span style=\"color:red\">" + HtmlText(effect.name) + " (missing)</span></li>";
                                    else
                                        html += "<li>" + HtmlText(effect.name);
                                }
                                html += "</ul>";
                            }
                        }

                        // The matching frames item's file list is preferred. The item's own list
                        // is used when multimachinifyOnRender is set or the matching list is null.
                        string[] filesNeeded = rqi.matchingFramesRqi?.filesNeeded;
                        if (render.bossInfoLocal.multimachinifyOnRender || filesNeeded == null)
                            filesNeeded = rqi?.filesNeeded;

                        if (filesNeeded != null)
                            if (filesNeeded.Length > 0)
                            {
                                html += "<li><strong>Files Needed:</strong><ul>";

                                foreach (var file in filesNeeded)
                                {
                                    string fileUritoLocal = IO.UriToLocalPath(file, false);
                                    // A file that does not exist is shown red as "not found". A
                                    // file that exists but is not synced is shown orange as
                                    // "offline"; any other file is shown plain.
                                    MediaInfo info = render.getMediaInfo(fileUritoLocal);

                                    bool notFoundOrOffline = false;

                                    if (!info.exists)
                                    {
                                        html += "<li style=\"color:Red;\"><span style=\"color:red\">" + HtmlText(TextTools.Capitalize(fileUritoLocal)) + " (not found)</span></li>";
                                        notFoundOrOffline = true;
                                    }
                                    else if (info.notSynced)
                                    {
                                        html += "<li style=\"color:Red;\"><span style=\"color:orange\">" + HtmlText(TextTools.Capitalize(fileUritoLocal)) + " (offline)</span></li>";
                                        notFoundOrOffline = true;
                                    }

                                    if(!notFoundOrOffline)
                                        html += "<li>" + HtmlText(TextTools.Capitalize(IO.UriToLocalPath(file, false))) + "</li>";
                                }

                                html += "</ul>";
                            }

                        // The matching frames item's fonts win whenever they are not null, even
                        // when that array is empty.
                        string[] fonts = rqi.matchingFramesRqi?.fonts == null ? rqi.fonts : rqi.matchingFramesRqi?.fonts;
                        if (fonts != null)
                        {
                            if (fonts.Length > 0)
                            {
                                html += "<li><strong>Fonts:</strong><ul>";

                                foreach (var font in fonts)
                                    html += "<li>" + HtmlText(font);
                                html += "</ul>";
                            }
                        }

                        html += "</ul>";
                    }
                }
            }

            html += "</ul>";

            return html;

        }

        /// <summary>
        /// Lists the project files, source machine, AE version, the comps to render and the render
        /// settings in nested lists.
        /// </summary>
        private string getRenderGeneralInfo()
        {
            string html = "<h4>General Information:</h4>";

            html += "<ul>" +
                "<li>After Effects Files";

            string tempPath = IO.UriToLocalPath(render?.bossInfoLocal?.aepFilepath, false);
            string sourceFile = IO.UriToLocalPath(render?.bossInfoLocal?.sourceAepFilepath, false);
     
            bool tempExists = false;
            // A blank temp path counts as not found, so the temp list is drawn red and the note
            // about changing the project location is added.
            if (String.IsNullOrWhiteSpace(tempPath))
                tempExists = false;
            else
                tempExists = File.Exists(tempPath);

            string tempExistsMessage = "";
            if (tempExists) html += "<ul>";
            else
            {
                tempExistsMessage = " (not found)";
                html += "<ul style=\"color:Red;\">";
            }

            // The shown source path is the folder of the temp path followed by the source file's
            // name, not the source file's own folder.
            string sourcePath = IO.FolderOnly(tempPath) + IO.FilenameOnly(sourceFile, false);
            html += "<li>Source: " + HtmlText(sourcePath);
            html += $"<li>Temp{tempExistsMessage}: {HtmlText(tempPath)}";
            if(!tempExists)
                html += "<li>Note: You can specify the location of the aep file by right-clicking on the job, then 'Change AE Project Location'";
            html += "</ul>";

            html += "<li>Source:<ul>";
            html += $"<li>Machine: {HtmlText(render.bossInfoLocal.sourceMachine)}";
            // A case-insensitive "win" shows Windows; any other value shows MacOS.
            html += $"<li>Operating System: {(render.bossInfoLocal.sourceOs.ToLower().Equals("win") ? "Windows" : "MacOS")}";

            int year = AdobeTools.FindAeYearByVersion(render.bossInfoLocal.aeVersion);
            // Years before 2020 get a "CC " prefix, so 2019 gives "After Effects CC 2019
            // (version)".
            html += $"<li>Version Used: After Effects {((year < 2020) ? "CC " : "")}{year} ({HtmlText(render.bossInfoLocal.aeVersion?.ToString())})";

            html += "</ul>";
            // Counts enabled items with no matching video item. If the loop throws, the count
            // keeps what it had reached; for example, a null list leaves 0 and the comp list is
            // omitted.
            int compCounter = 0;
            try
            {
                foreach (var item in render.bossInfoLocal.renderQueueItems)
                    if (item.matchingVideoRqi == null && item.enabled) compCounter += 1;
            }
            catch (Exception) { }
               
            if(compCounter>0)
            {
                html += "<li>" + (compCounter == 1 ? "Comp to Render" : $"Comps to Render ({compCounter})") + ":<ul>";

                foreach (var item in render.bossInfoLocal.renderQueueItems)
                    if (item.matchingVideoRqi == null && item.enabled) html += "<li>" + HtmlText(item.name);


            }

            string style = "<li style=\"color:Red;\"><span style=\"color:red\">";

            html += "</ul><li>Render Settings:<ul>";

            // Shows "No" only when no frames can be skipped and multimachinifyOnRender is off.
            html += "<li>Supports Multiple Threads / Machines: " + ((render.countTotalSkippableFrames() <= 0 && !render.bossInfoLocal.multimachinifyOnRender) ? "No" : "Yes");

            if (!String.IsNullOrWhiteSpace(render.bossInfoLocal.targetMachine))
            {

                html += "<li>Original Target Machine: " + HtmlText(render.bossInfoLocal.targetMachine);
                if (render.bossInfoLocal.includeTargetMachineNetwork)
                    html += " (plus machines in local network)";
            }

            // Any missing media turns the footage setting red and adds a count of the files that
            // were not found.
            string[] filesNeeded = render.processAllMediaNeeded(false,false).mediaMissing.ToArray();
            string stopsOnMissingFootageString = "Stops on missing footage: " + (render.bossInfoLocal.stopOnMissingFootage ? "Yes" : "No");
            if (filesNeeded.Length == 0)
                html += "<li>" + stopsOnMissingFootageString;
            else
                html += $"{style}{stopsOnMissingFootageString} <br> Warning: {filesNeeded.Length} file(s) not found (scroll down for details)</span></li>";

            string stopsOnMissingEffectsString = "Stops on missing effects: " + (render.bossInfoLocal.stopOnMissingEffects ? "Yes" : "No");
            if (render.missingEffects.Count > 0)
                html += $"{style}{stopsOnMissingEffectsString} <br> Warning: {render.missingEffects.Count} effect(s) not found (scroll down for details)</span></li>";
            else
                html += "<li>" + stopsOnMissingEffectsString;

            html += "<li>Stops on missing fonts: " + (render.bossInfoLocal.stopOnMissingFonts ? "Yes" : "No");


            // The frame total is cast to int, so any fractional part is dropped.
            html += $"<li>Frames to render: {((int)render.bossInfoLocal.totalFrames)}";

            // The frame overwrite setting is omitted for video-only jobs.
            if (!render.bossInfoLocal.videoOnly)
                html += "<li>Overwrite Image Sequence Frames: " + (render.bossInfoLocal.forceOverwriteOfFrames ? "Yes" : "No");

            html += "</ul>";


            html += "</ul>";

            return html;
        }

        /// <summary>
        /// Always emits the heading; each activity entry becomes one encoded list item, in stored
        /// order.
        /// </summary>
        private string getActivityInfo()
        {
            string html = "";

            html += "<h4>Activity in this machine:</h4><ul>";

            foreach (string a in render.currentStatus.activity)
                html += "<li>" + HtmlText(a);

            html += "</ul>";


            return html;
        }

    }
}
