/*
 * Runs whole render jobs end to end. Each test starts the program with its AE installation path
 * set to the folder under Boss.Stubs, writes a job file into the work folder and waits for the
 * queue to pick it up. It then starts the render by hand with StartNextRender and polls the job
 * until it reaches a final status. BossWithAE wraps the shared Boss fixture so that disposing it
 * first stops any render still running. DropJob, Frame and Ended are the shared steps of that
 * path, while Click and SelectInQueue reach private UI handlers and properties by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Render jobs from the program's start: a '.jboss' dropped in the work folder's 'Render Items' is queued and rendered
    /// by the After Effects stand-in (stubs/AfterEffects, set as the After Effects installation folder in the Options).
    /// The licence check refuses auto-start here, so the tests start renders the way the master loop's render loop does
    /// once the machine is Ready (RenderBoss.JobStatusAndLoops.cs renderLoop → checkWorkFolderForNextRender).
    /// </summary>
    public class RenderTests
    {
        /// <summary>
        /// Ended counts a job as done only when isFinished() is true and its status is one of
        /// these. A finished job with any other status keeps the poll going until it times out.
        /// </summary>
        static readonly string[] FinalStatuses = { "Success", "Warning", "Error", "Stopped", "Skipped" };

        /// <summary>The program (tests/Boss.cs) with the stand-in as After Effects; a render still running at the end is stopped.</summary>
        sealed class BossWithAE : IDisposable
        {
            readonly Boss b;
            public RenderBoss.RenderBoss boss => b.boss;
            public string workFolder => b.workFolder;
            public void StartNextRender() => b.StartNextRender();

            public BossWithAE(Action<Settings> configure)
            {
                // The AE path is set before the caller's configure runs, so a test can override
                // it, as the encoder test does with its linked folder.
                b = new Boss(s => { s.aeInstallationPath = Path.Combine(Boss.Stubs, "AfterEffects"); configure?.Invoke(s); });
                // Both the machine and the queue are awaited here, because DropJob and Dispose use
                // them straight away.
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine != null && b.boss.renderJobQueue != null));
            }

            public void Dispose()
            {
                // Stop is asked for only while a render runs. The wait after it is not asserted,
                // so a render that is slow to stop doesn't fail the test here; it only delays
                // disposal of the wrapped Boss.
                if (b.boss.thisMachineIsRendering()) b.boss.stopRender(false, false, false, false);
                Boss.WaitFor(() => !b.boss.thisMachineIsRendering(), 10);
                b.Dispose();
            }
        }

        static BossWithAE StartBoss(Action<Settings> configure = null) => new BossWithAE(configure);

        // A job as the AE extension writes it (tests/Boss.cs), once the queue has it
        static RenderJob DropJob(BossWithAE b, string name, params AERenderQueueItem[] items)
        {
            // The queue picks up the written file on its own. The job is therefore looked up by
            // name until it appears, within 30, and then fetched once more to be returned.
            Boss.WriteJob(b.workFolder, Boss.JobInfo(b.workFolder, name, items));
            Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.searchJobByName(name) != null, 30), name + " not queued");
            return b.boss.renderJobQueue.searchJobByName(name);
        }

        /// <summary>
        /// Expands a sequence pattern to one frame's path, zero-padded to four digits:
        /// "shot_[####].png" with 3 gives "shot_0003.png"; 12345 would give five digits.
        /// </summary>
        static string Frame(string sequence, int n) => sequence.Replace("[####]", n.ToString("0000"));

        static bool Ended(RenderJob job) => job.isFinished() && FinalStatuses.Contains(job.currentStatus.status);

        static void Click(string handler)
        {
            // Invokes a private instance handler on the shared UI with a null sender and empty
            // args, as a click would. A wrong name makes GetMethod return null, and the Invoke
            // then throws.
            typeof(RenderBossUI).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(RenderBoss.RenderBoss.UI, new object[] { null, EventArgs.Empty });
        }

        static string ReadText(string file)
        {
            // A file that is missing or locked reads as empty instead of throwing, so the polling
            // conditions that use this simply try again.
            try { return File.ReadAllText(file).Trim(); } catch (IOException) { return ""; }
        }

        [Fact]
        public void JobsDroppedInRenderItemsAreQueuedPendingAndTakenInFileOrder()
        {
            // in the work folder when the program starts, the newer one written first
            using (var b = StartBoss(s =>
            {
                // Both jobs are written by configure, before the program starts, so they are
                // already in the folder at startup. "b second" is written first, then "a first"
                // gets a write time one minute earlier, so write order and write-time order
                // disagree.
                Boss.WriteJob(s.workfolder, Boss.JobInfo(s.workfolder, "b second", Boss.Item(1, "B", Path.Combine(s.workfolder, "Out", "b_[####].png"), 1)));
                string first = Boss.WriteJob(s.workfolder, Boss.JobInfo(s.workfolder, "a first", Boss.Item(1, "A", Path.Combine(s.workfolder, "Out", "a_[####].png"), 1)));
                File.SetLastWriteTime(first, DateTime.Now.AddMinutes(-1));
            }))
            {
                // Both jobs must be queued before either is looked up. Each stays Pending because
                // nothing renders until StartNextRender is called.
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.renderJobs.Count == 2, 30));
                var first = b.boss.renderJobQueue.searchJobByName("a first");
                var second = b.boss.renderJobQueue.searchJobByName("b second");
                Assert.Equal("Pending", first.currentStatus.status);
                Assert.Equal("Pending", second.currentStatus.status);

                // One render per call: after the first job ends, the second is still Pending,
                // which shows that a call takes only the next job.
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(first), 40), "first: " + first.currentStatus.status);
                Assert.Equal("Pending", second.currentStatus.status);
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(second), 40), "second: " + second.currentStatus.status);
                Assert.Equal("Success", first.currentStatus.status);
                Assert.Equal("Success", second.currentStatus.status);
                Assert.True(first.getTimeStarted() < second.getTimeStarted());
            }
        }

        [Fact]
        public void RendersAJobThroughAfterEffectsToSuccessWithItsStatusFile()
        {
            using (var b = StartBoss())
            {
                string sequence = Path.Combine(b.workFolder, "Out", "shot_[####].png");
                var job = DropJob(b, "shot one", Boss.Item(1, "Comp 1", sequence, 4));
                b.StartNextRender();
                // Progress is sampled on every poll and kept as maxima, so values reported
                // mid-render are caught even when they are visible only between polls.
                long maxFrames = 0;
                int maxPercent = 0;
                bool etaSet = false;
                Assert.True(Boss.WaitFor(() =>
                {
                    maxFrames = Math.Max(maxFrames, job.RenderedFrames);
                    maxPercent = Math.Max(maxPercent, job.localProgress.percentageDone);
                    etaSet |= job.localProgress.etaInSeconds > 0;
                    return Ended(job);
                }, 40), "status " + job.currentStatus.status);

                Assert.Equal("Success", job.currentStatus.status);
                // These are lower bounds: at least 3 of the 4 frames counted, more than half done
                // at some poll, and any positive ETA. The last update before the job ends may fall
                // between polls.
                Assert.True(maxFrames >= 3 && maxPercent > 50 && etaSet, $"progress {maxFrames} frames, {maxPercent}%, eta {etaSet}");
                // Frames 0 to 3 must each be over 10 bytes; FileInfo.Length throws
                // FileNotFoundException for a frame that is absent.
                for (int n = 0; n < 4; n++) Assert.True(new FileInfo(Frame(sequence, n)).Length > 10, "frame " + n);
                Assert.True(job.aeExecuted);
                Assert.Equal(4, job.outputAnalysis.results.framesFound);
                Assert.Empty(job.outputAnalysis.results.framesMissing);
                // The status file is matched as raw text, so this depends on how it formats the
                // status pair, with no spaces.
                Assert.Contains("\"status\":\"Success\"", ReadText(job.statusFile.FullName));
            }
        }

        [Fact]
        public void AfterARenderTheReportsAreWrittenAndTheirLinksResolve()
        {
            using (var b = StartBoss())
            {
                var job = DropJob(b, "reported", Boss.Item(1, "Comp", Path.Combine(b.workFolder, "Out", "rep_[####].png"), 2));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(job), 40), "status " + job.currentStatus.status);
                // The pages for each machine live in a folder named by ThisMachineName(true) under
                // Reports.
                string reports = Path.Combine(b.workFolder, "Reports"), machine = Tools.ThisMachineName(true);
                string page = Path.Combine(reports, machine, ReportManager.GetJobFilename(job) + ".html");
                // Both the job page and a finished.html that lists "Reported" (the job name
                // capitalised) are awaited, since reports are written after the job ends.
                Assert.True(Boss.WaitFor(() => File.Exists(page) && ReadText(Path.Combine(reports, "finished.html")).Contains("Reported"), 20), page);
                Assert.Contains("General Information", ReadText(page));
                // In the loop after this, the pattern excludes values containing a colon, so only
                // relative links are checked. Each is resolved from the linking page's own folder,
                // with '+' turned back into a space before unescaping.
                Assert.True(File.Exists(Path.Combine(reports, "index.html")));
                // every link of the pages a render touched leads to a page that is there
                foreach (var file in new[] { "index.html", "finished.html", "rendernode_" + machine + ".html", Path.Combine(machine, "finished.html") })
                    foreach (System.Text.RegularExpressions.Match link in System.Text.RegularExpressions.Regex.Matches(ReadText(Path.Combine(reports, file)), "(?:href|src)=\"([^\":]+)\""))
                        Assert.True(File.Exists(Path.Combine(reports, Path.GetDirectoryName(file), Uri.UnescapeDataString(link.Groups[1].Value.Replace("+", " ")))), file + " → " + link.Groups[1].Value);
                // the end-of-render notification links the job's page
                var notice = new EndOfRenderStatusCalculator(job).calculateAll().notification;
                // The notification link carries a ~reports placeholder. Replacing it with the
                // active report folder and passing both sides through GetFullPath makes the
                // comparison independent of separators and relative segments.
                Assert.Equal(Path.GetFullPath(page), Path.GetFullPath(notice.link.Replace("~reports", b.boss.settings.getActiveReportFolder())));
            }
        }

        // An After Effects error line ends the job as Error; so does a project file that is gone, also after a render has run
        // (its exited After Effects process is no render that is running).
        [Fact]
        public void AnAfterEffectsErrorLineOrAMissingProjectEndsTheJobAsError()
        {
            using (var b = StartBoss())
            {
                // This job differs from the others only in its comp name; the Error status and the
                // line asserted in linesWithErrors come from rendering that comp.
                var job = DropJob(b, "broken", Boss.Item(1, "error comp", Path.Combine(b.workFolder, "Out", "broken_[####].png"), 3));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(job), 40), "status " + job.currentStatus.status);
                Assert.Equal("Error", job.currentStatus.status);
                Assert.Contains(job.linesWithErrors, l => l.Contains("error requested by the job"));

                var lost = DropJob(b, "lost project", Boss.Item(1, "Comp", Path.Combine(b.workFolder, "Out", "lost_[####].png"), 1));
                // The project is deleted after the job is queued but before its render starts. The
                // exact reason string is asserted, and no first frame may appear.
                File.Delete(lost.bossInfoLocal.aepFilepath);
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(lost), 40), "status " + lost.currentStatus.status);
                Assert.Equal("Error", lost.currentStatus.status);
                Assert.Equal("No AE Project file found", lost.currentStatus.reason);
                Assert.False(File.Exists(Path.Combine(b.workFolder, "Out", "lost_0000.png")));
            }
        }

        [Fact]
        public void TheOutputCheckCatchesAMissingFrame()
        {
            using (var b = StartBoss())
            {
                string sequence = Path.Combine(b.workFolder, "Out", "missing_[####].png");
                var job = DropJob(b, "holes", Boss.Item(1, "Comp", sequence, 3));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(job), 40), "status " + job.currentStatus.status);
                // Frame index 2, the last of three, must be absent for the output check to be
                // meaningful.
                Assert.False(File.Exists(Frame(sequence, 2)));
                // each frame checked once: the two written are found, the last one is the one missing
                Assert.Equal(2, job.outputAnalysis.results.framesFound);
                // framesMissing is compared as an ordered sequence of expanded paths, so it must
                // hold exactly one entry.
                Assert.Equal(new[] { Frame(sequence, 2) }, job.outputAnalysis.results.framesMissing.Select(f => f.filepath));
            }
        }

        static void SelectInQueue(RenderJob job)
        {
            // Sets the UI's private selectedRenders to the job's file path, which the queue menu
            // handlers act on. This skips the list view, so no window needs to be shown.
            typeof(RenderBossUI).GetProperty("selectedRenders", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(RenderBoss.RenderBoss.UI, new[] { job.filepath });
        }

        [Theory]
        [InlineData("ForceStopToolStripMenuItem_Click")]
        [InlineData("SoftStopToolStripMenuItem_Click")]
        public void StopFromTheQueueEndsTheRenderAsStopped(string menuHandler)
        {
            using (var b = StartBoss())
            {
                string sequence = Path.Combine(b.workFolder, "Out", "long_[####].png");
                // Twenty frames leave time to act mid-render; frame 1 existing shows the render is
                // under way before the stop.
                var job = DropJob(b, "long one", Boss.Item(1, "Comp", sequence, 20));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => File.Exists(Frame(sequence, 1)), 30));
                SelectInQueue(job);
                Click(menuHandler);
                Assert.True(Boss.WaitFor(() => Ended(job) && !b.boss.thisMachineIsRendering(), 30), "status " + job.currentStatus.status);
                Assert.Equal("Stopped", job.currentStatus.status);
                // Frame 19, the last, must be missing, so the stop came before the render
                // finished.
                Assert.False(File.Exists(Frame(sequence, 19)));
            }
        }

        [Fact]
        public void SkipFromTheQueueEndsAPendingJobAsSkippedAndTheRenderLoopPassesIt()
        {
            using (var b = StartBoss())
            {
                var skipped = DropJob(b, "not now", Boss.Item(1, "Comp", Path.Combine(b.workFolder, "Out", "skip_[####].png"), 1));
                SelectInQueue(skipped);
                Click("skipOnMachineMenuItem_Click");
                Assert.True(Boss.WaitFor(() => skipped.currentStatus.status == "Skipped", 15), "status " + skipped.currentStatus.status);
                // The skipped job is never started, and getNextRender returning null shows the
                // render loop has nothing left to take.
                Assert.Null(b.boss.renderJobQueue.getNextRender());
                Assert.False(File.Exists(Path.Combine(b.workFolder, "Out", "skip_0000.png")));
            }
        }

        [Fact]
        public void ThreadButtonsRaiseAndLowerTheTargetAndASecondAfterEffectsRenders()
        {
            using (var b = StartBoss(s => s.averageAeBootTime = 1))
            {
                string sequence = Path.Combine(b.workFolder, "Out", "shared_[####].png");
                var item = Boss.Item(1, "Comp", sequence, 16);
                item.skipExistingFrames = true; // frames the threads share
                var job = DropJob(b, "threads", item);
                job.bossInfoLocal.multimachinifyOnRender = true; // 'Multiple Machines / Threads' in the AE extension
                // The in-memory change is serialised back over the job file, so the file and the
                // queued job agree before the render starts.
                File.WriteAllText(job.filepath, JsonConvert.SerializeObject(job.bossInfoLocal));
                RenderBoss.RenderBoss.UI.Show();
                b.StartNextRender();
                // The render starts with one thread: the first frame and a target of 1 are awaited
                // before the + handler is clicked.
                Assert.True(Boss.WaitFor(() => File.Exists(Frame(sequence, 0)) && RenderBoss.RenderBoss.UI.getCurrentTargetThreadsVal() == 1, 30));

                Click("addThreadButton_Click");
                // Raising the target rewrites the file at FileWithThreadNum, whose text must start
                // with 2. A frame whose text contains "thread 2" then shows that a second process
                // really rendered.
                Assert.True(Boss.WaitFor(() => ReadText(RenderBoss.RenderBoss.FileWithThreadNum).StartsWith("2"), 15), "maxTh.in " + ReadText(RenderBoss.RenderBoss.FileWithThreadNum));
                Assert.True(Boss.WaitFor(() => Directory.GetFiles(Path.GetDirectoryName(sequence)).Any(f => ReadText(f).Contains("thread 2")), 20), "no frame from thread 2");
                Assert.Equal(2, b.boss.threadManager.targetThreads);

                Click("removeThreadButton_Click");
                Assert.True(Boss.WaitFor(() => ReadText(RenderBoss.RenderBoss.FileWithThreadNum).StartsWith("1"), 15), "maxTh.in " + ReadText(RenderBoss.RenderBoss.FileWithThreadNum));
                // Lowering the target must also bring the running thread count down to 1, not just
                // change the target.
                Assert.True(Boss.WaitFor(() => b.boss.threadManager.getRunningThreadCount() == 1, 20));

                Assert.True(Boss.WaitFor(() => Ended(job), 40), "status " + job.currentStatus.status);
                Assert.Equal("Success", job.currentStatus.status);
                // All 16 frames must exist at the end, even though two threads shared the one
                // sequence.
                for (int n = 0; n < 16; n++) Assert.True(new FileInfo(Frame(sequence, n)).Length > 10, "frame " + n);
            }
        }

        [Fact]
        public void AVideoHandedToMediaEncoderFinishesWhenItsLogSaysSo()
        {
            // an Adobe folder as installed: After Effects with Media Encoder beside it (where After Effects finds it)
            string adobe = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "adobe" + Guid.NewGuid(), "Adobe")).FullName;
            // The ln calls are awaited, but their exit codes are not checked. A failed link shows
            // up later as a status other than Success or a log that never matches.
            System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(Boss.Stubs, "AfterEffects")}\" \"{adobe}/Adobe After Effects 99\"").WaitForExit();
            System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(Boss.Stubs, "MediaEncoder", "bin", "Debug", "net48")}\" \"{adobe}/Adobe Media Encoder 99\"").WaitForExit();
            // This variable is never reset, so it stays set for any later test in the same
            // process.
            Environment.SetEnvironmentVariable("MEDIAENCODER_STANDIN_IDLE_SECS", "5"); // it exits soon after its queue is done
            using (var b = StartBoss(s => s.aeInstallationPath = Path.Combine(adobe, "Adobe After Effects 99")))
            {
                string video = Path.Combine(b.workFolder, "Out", "ame video.mp4");
                var job = DropJob(b, "to encoder", Boss.Item(1, "Comp", video, 2));
                // finalVideoProcessing 1 is what leads to sentToAme being true below; it is saved
                // to the job file in the same way as in the thread test.
                job.bossInfoLocal.finalVideoProcessing = 1;
                File.WriteAllText(job.filepath, JsonConvert.SerializeObject(job.bossInfoLocal));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => Ended(job), 40), "status " + job.currentStatus.status);
                Assert.Equal("Success", job.currentStatus.status);
                Assert.True(job.sentToAme);
                // Success alone doesn't prove encoding: the encoder log is polled separately until
                // WasRenderFileRenderedInAME finds the job, and the video must then be over 1024
                // bytes.
                Assert.True(Boss.WaitFor(() => AdobeTools.WasRenderFileRenderedInAME(job), 40), "Media Encoder log");
                Assert.True(new FileInfo(video).Length > 1024);

                // a job whose encoding failed, logged before another job's success, isn't counted as encoded
                var failed = DropJob(b, "failed encode", Boss.Item(1, "Comp", Path.Combine(b.workFolder, "Out", "failed.mp4"), 2));
                // Appends to the encoder log for this job's AE version a failure for this job's
                // source file, followed by a success for another file. The later success must not
                // be credited to this job.
                File.AppendAllLines(AdobeTools.GetAMELogFile(failed.bossInfoLocal.aeVersion), new[] {
                    " - Source File: failed encode_AME.mov", "01/01/2026 00:00:00 : Encoding Failed",
                    " - Source File: other_AME.mov", "01/01/2026 00:00:00 : File Successfully Encoded" });
                Assert.False(AdobeTools.WasRenderFileRenderedInAME(failed));
            }
        }

        [Theory]
        [InlineData(1 /* CLEANUP_AlwaysDelete */, "Success", false)]
        [InlineData(3 /* CLEANUP_ArchiveProjects */, "Success", true)]
        [InlineData(2 /* CLEANUP_KeepOnErrors */, "Error", false)]
        public void FinishedJobsAreCleanedAsThePolicySays(int policy, string status, bool archived)
        {
            using (var b = StartBoss(s => s.cleanupPolicy = policy))
            {
                var job = DropJob(b, "done", Boss.Item(1, "Comp", Path.Combine(b.workFolder, "Out", "done_[####].png"), 1));
                // Status and finish time are set directly, with no render, so the cleaner sees a
                // finished job.
                job.setStatus(status);
                job.setTimeFinished();
                string aep = job.bossInfoLocal.aepFilepath;
                // The project's logs folder is created so that the archive case can be checked to
                // move it as well.
                Directory.CreateDirectory(AdobeTools.GetLogsFolderPath(aep));
                bool ended = false;
                b.boss.JobCleaner.Add(job);
                // clean reports its end through the callback, which must return a value, so it
                // returns null; the flag it sets is what the wait polls.
                b.boss.JobCleaner.clean(onEnd: () => { ended = true; return null; });
                Assert.True(Boss.WaitFor(() => ended, 20));

                // Worked cases: policy 2 with Error keeps the job file, status file and project;
                // policies 1 and 3 with Success remove them, and only policy 3 also leaves copies
                // in the Finished folders.
                bool kept = policy == 2 && status == "Error";
                Assert.Equal(kept, File.Exists(job.filepath));
                Assert.Equal(kept, File.Exists(job.statusFile.FullName));
                Assert.Equal(kept, File.Exists(aep));
                // The archived files are named "Done", capitalised, although the job was dropped
                // as "done".
                Assert.Equal(archived, File.Exists(Path.Combine(b.workFolder, "Finished Boss Files", "Done.jboss")));
                Assert.Equal(archived, File.Exists(Path.Combine(b.workFolder, "Finished After Effects Files", "Done.aep")));
                Assert.Equal(archived, Directory.Exists(Path.Combine(b.workFolder, "Finished After Effects Files", "Done.aep Logs")));
            }
        }
    }
}
