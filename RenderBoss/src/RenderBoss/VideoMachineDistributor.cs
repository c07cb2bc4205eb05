/*
 * Splits a render job's video outputs among the machines rendering it, coordinating through a
 * shared distribution file. The machine that opens that file for writing becomes the head: it
 * keeps the machines with the lowest video policy, sorts them by speed, assigns the videos and
 * publishes the result. The other machines open the file read-only and take their own line.
 * execute drives one pass, guarded by busy: it opens the stream, gets this machine's result,
 * writes it with writeResultsForThisMachine, fills videosForThisMachine and may launch the video
 * renderer.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RenderBoss {
	class VideoMachineDistributor {
		internal bool warnedAboutNoRenderMachines = false;
		RenderJob parent;
		internal bool busy = false;
		internal string videoDistributionFile = null;
		/// <summary>
		/// Returns the first writable stream, else the last readable one, else null. The setter
		/// ignores null, so assigning null keeps any existing stream.
		/// </summary>
		FileStream fileStream {
			get {
				if (_fs.Count == 0) return null;
				FileStream lastReader = null;
				foreach (var item in _fs) {
					if (item.CanRead) lastReader = item;
					if (item.CanWrite) return item;
				}
				return lastReader;
			}
			set {
				if (value != null) _fs.Add(value);
			}
		}
		private List<FileStream> _fs = new List<FileStream>();
		/// <summary>
		/// Null when no results exist and empty for zero lines; otherwise it is the MD5 of the
		/// lines joined with no separator. The head compares this hash before and after
		/// recalculating.
		/// </summary>
		string resultsHash {
			get {
				if (allResults == null) return null;
				if (allResults.Length == 0) return "";
				return QuaviBex.Encryption.CalculateMD5Hash(string.Join("", allResults));
			}
		}
		/// <summary>
		/// ',,' is the empty assignment: commas with no render queue index between them.
		/// </summary>
		public string resultThisMachine = ",,";
		public string[] allResults;
		public List<AERenderQueueItem> videosForThisMachine = new List<AERenderQueueItem>();
		/// <summary>
		/// Appends flags to this machine's result, treating null as ',,' or empty, and writes it as
		/// the only line of RenderBoss.FileVideosRqIndex; a write exception is logged rather than
		/// thrown.
		/// </summary>
		public void writeResultsForThisMachine(string flags = "") //sets the "log" value from the boss file of this machine
		{
			Log("Writing local video distribution file for this machine. (flags:" + flags + ")");
			if (resultThisMachine == null) resultThisMachine = ",,";
			if (flags == null) flags = string.Empty;
			string finalFlags = resultThisMachine + flags;
			try { QuaviBex.IO.TryWriteToFile(RenderBoss.FileVideosRqIndex, new string[] { finalFlags }, 10, 500, false, true); } catch (Exception E) { log(E, "Writing FileVideosRqIndex", true, true); }
		}
		public VideoMachineDistributor(RenderJob parent) {
			this.parent = parent;
			this.videoDistributionFile = parent.videoDistributionFile;
		}
		public bool isHeadMachine { get { if (fileStream == null) return false; return fileStream.CanWrite; } }
		internal bool headMachineChanged = false;
		/// <summary>
		/// The head computes and publishes the distribution, while a reader parses the file.
		/// Returns this machine's comma-wrapped rq indexes, or ',,' when it got none. Returns null
		/// when the caller should stop: no machine qualifies, or a retry was scheduled.
		/// </summary>
		internal string autoReadOrCalculate(bool forceThisMachine, List<RenderJobStatus> machines, [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "") {
			string result = string.Empty;
			string times = videoDistributionFile;
			if (isHeadMachine) {
				log(string.Format("Calculating Video Distribution ({0} Machines rendering same file)", machines.Count));
				foreach (RenderJobStatus mac in machines) { log("     -" + mac.machineName); };
				// Finds the lowest policy value among the machines, starting from When_Needed and
				// stopping early at Always; each machine above that minimum is then removed from
				// the caller's list. If every machine is above When_Needed, all are removed.
				int requiredVideoRenderPolicy = VideoPlacementPolicy.When_Needed;
				for (int i = 0; i < machines.Count; i++) {
					if (machines[i].videoRenderPolicy < requiredVideoRenderPolicy) {
						requiredVideoRenderPolicy = machines[i].videoRenderPolicy;
					}
					if (requiredVideoRenderPolicy == VideoPlacementPolicy.Always) {
						break;
					}
				}
				for (int i = 0; i < machines.Count; i++)
				{
					log(string.Format("    Machine {0} Speed ({1}) - Policy: {2}", machines[i].machineName, machines[i].estimatedMillisPerVideoFrame, machines[i].videoRenderPolicy));
					if (machines[i].videoRenderPolicy > requiredVideoRenderPolicy)
					{
						machines.RemoveAt(i);
						i--;
					}
				}
				//pull whole problem apart
				var vidoutsraw = parent.getVideosOutputsSortedByTotalPixels();
				log(string.Format("Machines Available {0}  Min Level Found: {1}", machines.Count, requiredVideoRenderPolicy));
				// Warns only once: it notifies the source machine, blanks FileVideosRqIndex and
				// flags the job. Later calls with no machines reach the next check instead.
				if (machines.Count == 0 && parent.aeExecuted) if (!warnedAboutNoRenderMachines) {
						if (isHeadMachine) parent.boss.sendNotification(parent.bossInfoLocal.sourceMachine, "Set one or more machine to 'Always' or 'When Needed' before the frames finish.", "No machines set for final video conversion", System.Windows.Forms.ToolTipIcon.Warning);
						log("No machines available for video.");
						warnedAboutNoRenderMachines = true;
						QuaviBex.IO.TryWriteToFile(RenderBoss.FileVideosRqIndex, new string[] { string.Empty }, 5, 500, false, true);
						parent.noMachinesForVideoConversion = true;
						return null;
					}
				if (machines.Count == 0 && vidoutsraw.Length > 0) return null;
				//sort Machines by Speed from Fastest to Slowest
				for (int i = 0; i < machines.Count; i++) {
					for (int j = 0; j < machines.Count - 1; j++) {
						var macA = machines[j];
						var macB = machines[j + 1];
						if (macB.estimatedMillisPerVideoFrame < macA.estimatedMillisPerVideoFrame) {
							machines[j] = macB;
							machines[j + 1] = macA;
						}

					}
				}
				int[] totals = new int[machines.Count];

				string[] resStrings = new string[machines.Count];
				// A video counts as done and is skipped when its first output exists, was written
				// after the job started, exceeds 1024 bytes and is unlocked. The first video
				// indexes map one-to-one onto machines; each later video goes to the machine with
				// the fewest frames so far, with ties going to the lowest index. For example, two
				// machines and videos of 100, 50 and 30 frames give the fastest machine 100 frames
				// and the other 50 + 30 = 80.
				for (int vi = 0; vi < vidoutsraw.Length; vi++) {
					bool active = true;
					FileInfo outRenderFile = new FileInfo(vidoutsraw[vi].outputs[0].filepath);
					if (outRenderFile.Exists) {
						if (outRenderFile.LastWriteTime.CompareTo(parent.getTimeStarted()) == 1 &&
							outRenderFile.Length > 1024 && !QuaviBex.IO.IsFileLocked(vidoutsraw[vi].outputs[0].filepath)) {
							active = false;
						}
					}
					if (active) {
						if (vi < totals.Length) {
							totals[vi] = (int)vidoutsraw[vi].durationFrames;
							resStrings[vi] = "," + vidoutsraw[vi].rqIndex + ",";
							vidoutsraw[vi].finalRenderMachine = machines[vi].machineName;
						} else {
							int minLoc = 0;
							int minPixels = int.MaxValue;
							for (int i = 0; i < totals.Length; i++) {
								if (totals[i] < minPixels) {
									minLoc = i;
									minPixels = totals[i];
								}
							}
							Log(string.Format("Totals len:{0} videooutputs len: {1}  -  Min ind:{2}  i:{3}", totals.Length, vidoutsraw.Length, minLoc, vi));
							totals[minLoc] += (int)vidoutsraw[vi].durationFrames;
							resStrings[minLoc] += vidoutsraw[vi].rqIndex + ",";
							vidoutsraw[vi].finalRenderMachine = machines[minLoc].machineName;
						}
					}
				}

				//check if this machine is in the list
				int thisMachineIndex = -1;
				log("   Results: ");
				List<string> allresu = new List<string>();
				for (int i = 0; i < totals.Length; i++) {
					string logtext = (i + 1) + ". " + machines[i].machineName;
					allresu.Add(machines[i].machineName + ";" + resStrings[i] + ";");
					if (machines[i].machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
						thisMachineIndex = i;
						logtext += "*";
					}
					logtext += "   " + resStrings[i] + "  Total Frames:" + totals[i];
					log(logtext);
				}
				if (thisMachineIndex != -1) result = resStrings[thisMachineIndex];
				else if (resStrings.Length != 0) result = ",,";
				// The file is rewritten and other machines told to renegotiate only when the hash
				// changed or head status changed, so an identical recalculation sends nothing.
				var oldHash = resultsHash;
				allResults = allresu.ToArray();
				var newHash = resultsHash;
				if (!newHash.Equals(oldHash) || headMachineChanged) {
					log("Neg file hash changed (" + newHash + ")");
					try {
						log("Writing neg file for other machines.");
						writeFile(allresu.ToArray());
					}
					catch (Exception E) { log(E, "Writing Neg File for other machines" + times); }
					parent?.sendActionRenegotiateVideos();
				}
				else log("Neg file hash is the same as the previous (" + newHash + ")");
			}
			else
			if (fileStream.CanRead) {
				Log("Reading video distribution results...");
				try {
					allResults = readFile();
					if (allResults == null) {
						log("Error allResults is null. Converting to empty to avoid crash.");
						allResults = new string[0];
					}
					if (allResults.Length == 0) if (forceThisMachine) {
							log("Forcing this machine to process videos.");
							var videos = parent.getVideosOutputsSortedByTotalPixels();
							string forcesResults = Environment.MachineName + ";";
							foreach (var video in videos) forcesResults += $",{video.rqIndex},";
							allResults = new string[] { forcesResults };
						}
						else log(string.Format("All Results Len: {0}  Force: {1} ({2}:{3})", allResults.Length, forceThisMachine, caller, callerLine));
					if (allResults.Length != 0) {
						result = ",,";
						// Each line also sets finalRenderMachine on the listed queue items. A line
						// without ';' fails when indexing valu[1], and the inner catch prints the
						// error and moves on.
						foreach (var ent in allResults) {
							var valu = ent.Split(new char[] { ';' });
							if (valu.Length >= 2) {
								if (valu[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
									result = valu[1];
									Log("      Results for this machine: " + result);
								}
							}
							try {
								string youWantMacName = valu[0];
								string[] RQs = valu[1].Split(new char[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
								foreach (var RQ in RQs) {
									if (int.TryParse(RQ, out int RQIndex)) {
										var rqi = parent.getRenderQueueItemByIndex(RQIndex);
										if (rqi != null) rqi.finalRenderMachine = youWantMacName;
									}
								}
							}
							catch (Exception E) {
								Console.WriteLine("Error parsing finalRenderMachine (for info) " + E.Message);
							}
						}
					}
					else
					{
						// With still no lines, at most one background thread waits 1 to 5 seconds
						// and calls execute(false) again. Starting it returns null, so execute
						// clears busy and the retry is not blocked. If a retry is already alive,
						// the empty result is returned.
						if (reexecuteThread != null)
							if (!reexecuteThread.IsAlive) reexecuteThread = null;
						if(reexecuteThread == null)
						{
							reexecuteThread = new Thread(() =>
							{
								int waitForMilliseconds = new Random().Next(1000, 5000);
								Log($"Video Distribution file is empty. Retrying in {waitForMilliseconds/1000} seconds.");
								Thread.Sleep(waitForMilliseconds);
								Log("Retrying...");
								execute(false);
								reexecuteThread = null;
							});
							reexecuteThread.Start();
							return null;
						}
					}
				}
				catch (Exception E) { log(E, "Reading video distribution file " + times); }
			}	
			return result;
		}
		Thread reexecuteThread = null;
		/// <summary>
		/// Runs one distribution pass. busy blocks re-entry and is reset on every exit after it is
		/// set, including exceptions. A job with no outputs or with FramesMM at zero is cancelled
		/// before any file is opened.
		/// </summary>
		internal void execute(bool forceThisMachine = false, [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "") {
			try {
				if (busy) return;
				log("Starting...");
				if (parent.bossInfoLocal.outputCount == 0) {
					log("No outputs according to Boss file. Cancelling.");
					return;
				}
				if (parent.FramesMM == 0) {
					log("No MM frames. Cancelling.");
					return;
				}
				busy = true;
				if (tryGrabVidNegStream() == null) {
					log("Couldn't open video distribution file. Cancelling.");
					busy = false;
					return;
				}
				List<RenderJobStatus> statuses = parent.getAllMachinesRendering(true);
				if (statuses == null) {
					busy = false;
					log("No machines rendering file. Cancelling. - " + parent.getName());
					return;
				}
				string results;
				// With only one machine listed, every queue item is assigned here: rq indexes 1
				// and 2 give ',1,2,'.
				if (parent.boss.machineList.machines.Count > 1)
				{
					results = autoReadOrCalculate(forceThisMachine, statuses, callerLine, caller);
					if (results == null) { busy = false; return; }
				}
				else
				{
					var rqis = parent.getRQIs();
					results = ",";
					for (int i = 0; i < rqis.Count; i++)
						results += string.Format("{0},",rqis[i].rqIndex);
				}
				resultThisMachine = results;
				var extraFlags = "";
				writeResultsForThisMachine(extraFlags);
				//populate this.videosForThisMachine
				
				string[] resultsSplit = resultThisMachine.Split(new char[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
				videosForThisMachine.Clear();
				foreach (var result in resultsSplit) {
					if (int.TryParse(result, out int rqnum)) {
						var rqi = parent.getRenderQueueItemByIndex(rqnum);
						if (rqi != null) videosForThisMachine.Add(rqi);
					}
				}
				Log($"Populated RQI videos to process in this machine ({videosForThisMachine.Count} found)");
				if (results!= null && parent?.bossInfoLocal != null)
					if (results.Trim().Length >= 3 && parent.bossInfoLocal.finalVideoProcessing > 0) parent.boss.launchAME(); //start this machine renderer.
				busy = false;
			}
			catch (Exception E) {
				busy = false;
				log(E, "Calculating video distribution", true, true);
			}
		}
		/// <summary>
		/// Reads the whole stream from the start as UTF-8 and splits on Environment.NewLine,
		/// dropping blank lines; returns null when no readable stream can be had.
		/// </summary>
		private string[] readFile() {
			if (fileStream == null) tryGrabVidNegStream();
			if (fileStream == null) return null;
			if (!fileStream.CanRead) return null;
			byte[] read = new byte[fileStream.Length];
			fileStream.Position = 0;
			fileStream.Read(read, 0, (int)fileStream.Length);
			var lin = Encoding.UTF8.GetString(read).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			return lin;
		}
		private bool writeFile(string[] lines) {
			if (lines == null) return false;
			return writeFile(string.Join(Environment.NewLine, lines));
		}
		/// <summary>
		/// Writes from position 0, flushes, then truncates to the written length so shorter content
		/// leaves no old tail: 25 bytes written over 40 leave a 25-byte file. Only the head's
		/// writable stream can write.
		/// </summary>
		private bool writeFile(string str) {
			if (str == null) return false;
			if (fileStream == null) tryGrabVidNegStream();
			if (fileStream == null) return false;
			if (!fileStream.CanWrite) return false;
			fileStream.Position = 0;
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			fileStream.Write(bytes, 0, bytes.Length);
			fileStream.Flush();
			fileStream.SetLength(bytes.Length);
			return true;
		}
		/// <summary>
		/// Reopens only when no writable stream is held, so a reader tries again on each call to
		/// become head. FileMode.Create with FileShare.Read fails while another process holds the
		/// file open for writing, and on success it empties the file. The fallback opens read-only
		/// with ReadWrite sharing so the head can keep writing. headMachineChanged records whether
		/// head status flipped during the call.
		/// </summary>
		FileStream tryGrabVidNegStream() {
			bool lastCheck = isHeadMachine;
			bool result = fileStream == null;
			if(fileStream != null) result = !fileStream.CanWrite;
			if (result)
			{
				try {
					replaceStreams(new FileStream(videoDistributionFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read)); //only one machine can write at a time.
					log("Opened file as a master.");
				}
				catch (Exception E) {
					try {
						replaceStreams(new FileStream(videoDistributionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));//able to read gimme
						log("Opened file as a slave.");
					}
					catch (Exception F) {
						log(F, "Opening Video Distribution file " + videoDistributionFile);
						fileStream = null;
						headMachineChanged = lastCheck != isHeadMachine;
						return null;
					}
				}
			}
			headMachineChanged = lastCheck != isHeadMachine;
			return fileStream;
		}
		/// <summary>
		/// Closes and drops every held stream before keeping the new one, so _fs never holds more
		/// than one.
		/// </summary>
		private void replaceStreams(FileStream fs) {
			foreach (var item in _fs) { try { item.Close(); } catch (Exception) { } }
			_fs.Clear();
			fileStream = fs;
		}
		/// <summary>
		/// Closes the held stream but leaves it in _fs. A closed stream can neither read nor write,
		/// so fileStream then reports null and the next tryGrabVidNegStream opens the file again.
		/// </summary>
		internal void releaseVideoStream() {
			if (fileStream != null) {
				try {
					if (fileStream.CanWrite || fileStream.CanRead) Log($"Releasing Hold on results file. Can Read:{fileStream.CanRead} Write:{fileStream.CanWrite}");
					fileStream.Close();
				}
				catch (Exception) { }
			}
		}
		/// <summary>
		/// Logging goes through the parent job's boss log; a missing parent, boss or log drops the
		/// message without error.
		/// </summary>
		internal void log(Exception E,string message) { log(E, message, true, false); }
		internal void log(Exception E, string message, bool alwaysLog, bool printTrace) {
			parent?.boss?.log?.add(E,message, alwaysLog, printTrace);
		}
		internal void Log(dynamic txt) { parent?.boss?.log?.add(txt, this); }
		internal void log(string message) { parent?.boss?.log?.add(message, this); }
	}
}
