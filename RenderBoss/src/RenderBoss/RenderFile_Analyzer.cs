/*
 * Holds the state for checking a render job's output files and the counters such a check produces.
 * RenderFileAnalizer keeps the job it reports on and starts that job's analysis HTML with a table
 * header. FileToCheck pairs a file path with its render queue item and output. RenderResults
 * gathers frame and video counts plus lists of problem file names, and can zero them all for a new
 * pass.
 */
using QuaviBex;
using System.Collections.Generic;
using System.IO;

namespace RenderBoss
{
    public class RenderFileAnalizer
    {
        /// <summary>
        /// The job whose analysisHtml list and render queue items this analyzer reads and writes.
        /// </summary>
        RenderJob render;
        
        bool analized = false;
        long totalFileSize = 0;

        /// <summary>
        /// Separate lists for all files, files with errors and invalid files, each starting empty.
        /// </summary>
        List<FileToCheck> allFiles = new List<FileToCheck>();
        List<FileToCheck> errorFiles = new List<FileToCheck>();
        List<FileToCheck> invalidFiles = new List<FileToCheck>();

        public RenderFileAnalizer(RenderJob render)
        {
            this.render = render;
        }

        /// <summary>
        /// Writes the header rows of an HTML table with File, Frames, File Size and Notes columns
        /// into the job's analysisHtml list.
        /// </summary>
        public void addHtmlTableHeader()
        {
            // Earlier analysis lines are cleared first, so calling this again restarts the HTML
            // instead of appending a second header.
            render.analysisHtml.Clear();
            // With no render queue items the list stays empty, so a job with nothing to output
            // gets no header at all.
            if(render.renderQueueItems.Count > 0 )
            {
                render.analysisHtml.Add("<h2>Output Files:</h2>");
                render.analysisHtml.Add("    <table>");
                render.analysisHtml.Add("        <tr>");
                render.analysisHtml.Add("            <td><strong>File</strong></td><td><strong>Frames</strong></td><td><strong>File Size</strong></td><td><strong>Notes</strong></td>");
                render.analysisHtml.Add("        </tr>");
            }
            
        }

        

    }

    


    /// <summary>
    /// Links one output path to the queue item and output it came from, so a check on the file can
    /// be reported against both.
    /// </summary>
    class FileToCheck
    {

        public string Filepath;
        public AERenderQueueItem Rqi;
        public AERenderOutput Output;

        public FileToCheck(string filepath, AERenderQueueItem rqi, AERenderOutput output)
        {
            this.Filepath = filepath;
            this.Rqi = rqi;
            this.Output = output;
            
        }

    }


    public class RenderResults
    {
        public bool finishedInThisMachine = false;

        public long totalFrames = 0;
        public long framesFound = 0;
        public long framesRendered = 0;
        public long framesMissing = 0;
        public long framesIncomplete = 0;
        public int totalVideos = 0;
        public int videosFound = 0;
        public int videosRendered = 0;
        public int videosMissing = 0;
        public List<string> filesWithErrors = new List<string>();
        public List<string> filesMissing = new List<string>();
        public List<string> filesCorrupt = new List<string>();
        public List<string> filesOfAbnormalSize = new List<string>();
        public List<string> filesWithWrongDate = new List<string>();

        /// <summary>
        /// Zeroes every counter and empties every list so one instance can be reused across checks;
        /// finishedInThisMachine keeps its value.
        /// </summary>
        public void reset()
        {
            totalFrames = 0;
            totalVideos = 0;
            framesFound = 0;
            videosFound = 0;
            framesRendered = 0;
            framesMissing = 0;
            framesIncomplete = 0;
            videosRendered = 0;
            videosMissing = 0;
            filesWithErrors.Clear();
            filesMissing.Clear();
            filesCorrupt.Clear();
            filesOfAbnormalSize.Clear();
            filesWithWrongDate.Clear();
        }
    }
}
