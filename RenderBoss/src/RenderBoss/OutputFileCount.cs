/*
 * Holds the tallies from checking a render's output files: counts of expected and found frames and
 * videos, byte sizes, and lists of frames that are missing, unfinished, deleted, abnormally sized
 * or wrongly dated. Results of separate checks merge through Add, which sums the counters, unions
 * the frame lists and folds the average frame size as a sample-weighted mean. getSummary turns the
 * totals into one status line. AEFrame ties a frame number to its render queue item, output and
 * file path.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenderBoss
{
    public class OutputFileCountResult
    {
        public List<AERenderOutput> videosMissing = new List<AERenderOutput>();
        public List<AEFrame> framesMissing = new List<AEFrame>();
        public List<AEFrame> framesUnfinished = new List<AEFrame>();
        public List<AEFrame> framesDeleted = new List<AEFrame>();

        public List<AEFrame> framesOfAbnormalSize = new List<AEFrame>();
        public List<AEFrame> framesWithWrongDate = new List<AEFrame>();
        /// <summary>
        /// Both computed lists are built fresh on every read, so adding to them changes neither
        /// source list.
        /// </summary>
        public List<AEFrame> framesWithErrors { get => AddLists(framesMissing, framesUnfinished); }
        public List<AEFrame> framesWithWarnings { get => AddLists(framesOfAbnormalSize, framesWithWrongDate); }

        public long averageFrameFileSize = 0;
        public long framesTotalSize = 0;
        public long finalRendersTotalSize = 0;
        public long _millisTakenToCalculate = 0;
        public long totalFrames = 0;
        public long totalVideos = 0;
        public long framesFound = 0;
        public long videosFound = 0;
        public long totalFramesFileSize = 0;
        public long averageSamples = 0;

        public bool finishedInThisMachine = false;

        public override string ToString()
        {
            return getSummary();
        }

        public string getSummary(bool extraDetails = false)
        {
            // len counts a null list as zero, so the summary still builds if a list was set to
            // null.
            int numVideosMissing = len(videosMissing);
            int numFramesMissing = len(framesMissing);
            string sum = string.Format("Videos Found: {0}/{1} {2} || Frames Found: {3}/{4} {5} Unfinished:{6} Deleted:{7}",
                                videosFound, totalVideos, numVideosMissing > 0 ? $"({numVideosMissing} Missing)" : "",
                                framesFound, totalFrames, numFramesMissing > 0 ? $"({numFramesMissing} Missing)" : "",
                                len(framesUnfinished), len(framesDeleted));
            int debugRender = 1;
            // The size details are appended only when extraDetails is true, so ToString gives just
            // the found and missing counts.
            if (extraDetails) sum += string.Format(" Abnormally Sized: {0} Frames with Wrong Date: {1} Frames Total Size: {2} || Final Renders Size: {3} | Average Frame Size: {4}",
                                            len(framesOfAbnormalSize), len(framesWithWrongDate), Tools.BytesToHumanReadable(framesTotalSize, debugRender), Tools.BytesToHumanReadable(finalRendersTotalSize, debugRender), 
                                            Tools.BytesToHumanReadable(averageFrameFileSize, debugRender));
            return sum;
        }

        /// <summary>
        /// Merges toAdd into this result in place; toAdd's lists are only read.
        /// </summary>
        public void Add(OutputFileCountResult toAdd)
        {
            totalFrames += toAdd.totalFrames;
            totalVideos += toAdd.totalVideos;
            framesTotalSize += toAdd.framesTotalSize;
            finalRendersTotalSize += toAdd.finalRendersTotalSize;
            framesFound += toAdd.framesFound;
            videosFound += toAdd.videosFound;
            // Each list is replaced by a new union with this result's entries first. Contains on
            // AEFrame uses reference equality, so two separate AEFrame objects with the same
            // number are both kept.
            framesUnfinished = AddLists(framesUnfinished, toAdd.framesUnfinished);
            framesWithWrongDate = AddLists(framesWithWrongDate, toAdd.framesWithWrongDate);
            framesOfAbnormalSize = AddLists(framesOfAbnormalSize, toAdd.framesOfAbnormalSize);
            framesMissing = AddLists(framesMissing, toAdd.framesMissing);
            framesDeleted = AddLists(framesDeleted, toAdd.framesDeleted);

            // Example: 10 samples averaging 100 merged with 30 averaging 200 gives (200*30 +
            // 100*10)/40 = 175. Integer division truncates, and when both sample counts are zero
            // the average and count stay as they were.
            var newSamples = averageSamples + toAdd.averageSamples;
            if (newSamples > 0)
            {
                averageFrameFileSize = ((toAdd.averageFrameFileSize * toAdd.averageSamples) + (averageFrameFileSize * averageSamples)) / newSamples;
                averageSamples = newSamples;
            }

            // videosMissing is extended in place, skipping outputs it already holds.
            foreach(AERenderOutput rqo in toAdd.videosMissing)
            {
                if (!videosMissing.Contains(rqo)) videosMissing.Add(rqo);
            }
        }

        private int len(List<AEFrame> list)
        {
            if (list == null)
            {
                return 0;
            }
            return list.Count;
        }
        private int len(List<AERenderOutput> list)
        {
            if (list == null)
            {
                return 0;
            }
            return list.Count;
        }

        /// <summary>
        /// Null inputs count as empty. Only list2 entries are checked against the result, so
        /// duplicates already inside list1 survive.
        /// </summary>
        private List<AEFrame> AddLists(List<AEFrame> list1, List<AEFrame> list2)
        {
            List<AEFrame> retList = new List<AEFrame>();
            if (list1 != null) retList.AddRange(list1);
            if (list2 != null)
            {
                foreach (AEFrame frame in list2)
                {
                    if (!retList.Contains(frame)) retList.Add(frame);
                }
            }
            return retList;
        }
    }

    public class AEFrame
    {
        /// <summary>
        /// Starts at -1 until a frame number is assigned.
        /// </summary>
        public long number = -1;
        public AERenderQueueItem rqi;
        public AERenderOutput output;
        public string filepath;
    }
}
