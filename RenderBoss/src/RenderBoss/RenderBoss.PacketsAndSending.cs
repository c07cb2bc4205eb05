/*
 * Starts and sizes the render processes for the current job, checks whether a job may render,
 * handles cleanup actions, prunes stale files in the work folder, and moves command packets
 * between machines. Incoming text from the web client, a TCP client or the TCP server is parsed
 * into CommandPackets. Each packet goes to verifyAndProcessIncomingPacket, which executes it only
 * when this machine is one of its targets. Outgoing commands pass through sendCommandNow, which
 * picks a send method and a queue of fallback methods. attemptFallbacks pops the next method from
 * that queue, splitting multi-target commands into one command per machine. File cleanup, delayed
 * thread additions and TCP server work each run on their own threads.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using static QuaviBex.IO;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace RenderBoss
{
	public partial class RenderBoss : SelfLogging
	{
		#region Render Threading
		/// <summary>
		/// Makes up to three attempts to launch the main render process for currentJob. An
		/// exception anywhere in an attempt is logged, followed by a 500 ms wait and the next
		/// attempt, while every normal exit returns at once. If all three attempts throw, the loop
		/// ends without calling finishRender. Each attempt first returns if the job has been
		/// cleared or stopped.
		/// </summary>
		private void startAfterEffectsRenderThreads()
		{
			for(int attemptNumber = 0; attemptNumber < 3; attemptNumber++) {
				if (currentJob == null)
					return;
				if (currentJob.stopped)
					return;
				try {
					// Checks project files
					if (!currentJob.aepFileExists && !currentJob.fileSearched)
						currentJob.precheck_projectFiles();
					// Repeated after the project precheck, so a job that was cleared or stopped by
					// then is not started.
					if (currentJob == null)
						return;
					if (currentJob.stopped)
						return;
					currentJob.loadIfNeeded();
					// A job that can't be parsed is counted as one After Effects error and
					// finished through finishRender(true, ...) with no retry.
					if (!currentJob.loaded) {
						currentJob.outputAnalysis.errorsReportedByAe = 1;
						log.add("Error. Current file to render (rendering) is not parsed.");
						setAeLogTo("Error parsing Boss file.");
						finishRender(true, "startAfterEffectsRenderThreads", 564);
						return;
					}

					// Resets the advisor and the progress tracker, takes a first snapshot and
					// recounts output files; the fileCountResult from updateFileCount feeds the
					// frames-left cap further down.
					currentJob.bossAI.reset();
					RenderProgressTracker snaps = currentJob.resetProgress();
					snaps.takeSnapshot();
					currentJob.updateFileCount();
					int calculatedThreadMax = 0;
					// Estimates how many processes fit in free RAM, with the result truncated by
					// the int cast. Example: 16 free units at 4 per process gives 4. The check
					// skips the division when no per-process usage is recorded.
					if (currentJob.bossInfoLocal.aeMemoryUse != 0.0) {
						calculatedThreadMax = (int)(PerformanceData.GetFreeRam() 
							/ currentJob.bossInfoLocal.aeMemoryUse);
						Log($"{PerformanceData.GetFreeRam()} free ram can fit {calculatedThreadMax} " +
							$"threads ({currentJob.bossInfoLocal.aeMemoryUse} each).");
					}
					// Stays at one process unless the conditions below raise it.
					int threadsToRun = 1;
					RenderProcess thisRenderThread;
					try {
						int threadsToStartWith = settings.startingThreads;
						// With a positive thread management policy and a saved fastest count above
						// 1, the job starts one process below that count. Example: a fastest count
						// of 4 starts with 3.
						if (settings.threadManagementPolicy > 0) {
							if (currentJob.currentStatus.fastestThreadCount > 1) {
								threadsToStartWith = currentJob.currentStatus.fastestThreadCount - 1;
								Log($"Fastest thread count saved:{currentJob.currentStatus.fastestThreadCount}. " +
									$"Changed starting thread count {settings.startingThreads} -> {threadsToStartWith}");
							}
						}
						// Video-only jobs keep a single process, except when multimachinify is on,
						// which overrides the video-only flag.
						bool videoOnly = currentJob.bossInfoLocal.videoOnly && !currentJob.bossInfoLocal.multimachinifyOnRender;
						log.add($"Starting thread count: {threadsToStartWith}  Video Only: {videoOnly}", Logger.print_aeStartingThreadInfo);
						// Extra processes are used only when multimachinify is on or some render
						// queue item skips existing frames. Otherwise threadsToRun stays 1.
						if (threadsToStartWith > 1 && !videoOnly) {
							//  Start extra threads if:
							// - this machine renders first
							// - rendering from the same workfolder on different machines.
							if (currentJob.bossInfoLocal.multimachinifyOnRender) {
								threadsToRun = threadsToStartWith;
							} else {
								// if skip existing frames
								foreach (var item in currentJob.renderQueueItems) {
									if (item.skipExistingFrames) {
										threadsToRun = threadsToStartWith;
										break;
									}
								}
							}
							log.add("Threads needed: " + threadsToRun, Logger.print_aeStartingThreadInfo);
						}
					} catch (Exception e) {
						// A failure here is logged and the launch continues with whatever count
						// was reached, which is at least 1.
						Logger.Add(e, "Calculating number of threads needed", Logger.print_aeStartingThreadInfo);
					}
					// Clears earlier CPU readings and stamps now as the last time a thread was
					// added or removed, before the first process starts.
					PerformanceData.ClearCpuReadings();
					threadAdvisor.lastAddedRemovedThread = DateTime.Now;
					// Use a secondary AE directory to allow updating during renders.
					currentJob.findAeExe(settings.forceAeVersionPath);
					thisRenderThread = threadManager.resetRenderThreads();
					thisRenderThread.Start();
					threadManager.targetThreads = 1;
					currentJob.mainThreadLaunched = true;
					threadManager.assignThreadToUnassignedPIDs(thisRenderThread);
					// When FramesMM is 0, the videos render-queue index file is overwritten with
					// one empty line on a separate thread.
					if (currentJob.FramesMM == 0)
						new Thread(() =>
						{
#pragma warning disable CS0612 // Type or member is obsolete
							QuaviBex.IO.TryWriteLinesToFile(FileVideosRqIndex, new string[] { "" });
#pragma warning restore CS0612 // Type or member is obsolete
						}).Start();
					// LIMIT THREAD COUNT ON FEW FRAMES
					long framesLeft = currentJob.fileCountResult.totalFrames - currentJob.fileCountResult.framesFound;
					// Caps the process count at half the frames left, rounded up, with a minimum
					// of 1. Example: 5 frames left gives (5+1)/2 = 3, so 4 requested processes
					// drop to 3. A count of 0 or less gives 1.
					int maxNeeded = (int)((framesLeft + 1) / 2);
					if (maxNeeded < 1) maxNeeded = 1;
					if (threadsToRun > maxNeeded) {
						Log($"Initial Threads reduced from {threadsToRun} to {maxNeeded} because there are only {framesLeft} frame(s) left.");
						threadsToRun = maxNeeded;
					}
					// averageAeBootTime is cast to int and then multiplied by 500 ms, so the wait
					// is half the boot time in seconds. Example: 20 gives a 10 s wait. The loop
					// then requests threadsToRun - 1 processes, because the main one is already
					// running.
					new Thread(() =>
					{
						Log($"Adding initial threads...{threadsToRun}");
						Thread.Sleep((int)settings.averageAeBootTime * 500);
						for (int i = 1; i < threadsToRun; i++) {
							threadManager.requestAddThread();
						}
					}).Start();

					// Written right after the main launch, without waiting for the delayed
					// additions.
					threadManager.writeThFile();
				} catch (Exception e) {
					log.add(e, "Starting AE Process.");
					Thread.Sleep(500);
					continue;
				}
				// A pass with no exception leaves the retry loop.
				return;
			}
		}
		#endregion

		#region Render validation methods
		/// <summary>
		/// Returns false and ends the render only when the project file is missing and the main
		/// render process is not active. A running main process therefore passes even without the
		/// file. The failure path sets Error status, notifies the source machine, updates this
		/// machine's status and reloads the job queue.
		/// </summary>
		bool isAeProjectValid()
		{
			if (File.Exists(currentJob.bossInfoLocal.aepFilepath) == false && !RenderThreadManager.IsProcessActive(threadManager.getMainRenderThread())) {
				log.add("AEP File doesn't exist  " + currentJob.bossInfoLocal.aepFilepath);
				setAeLogTo("Project File " + currentJob.bossInfoLocal.aepFilepath + " was not found.");
				currentJob.setStatus("Error", "No AE Project file found");
				finishRender(false, "isAeProjectValid", 716);
				// The message joins its two parts with ';'. When the source machine is this
				// machine, the wording changes to say the file may have been deleted or moved.
				string msg = $"because it couldn't find the project file. Check the network and permissions sure it has access to it.;{Environment.MachineName} didn't render {currentJob.getName()}";
				if(currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
					msg = $"because the project file was not found. Make sure the file wasn't deleted or moved.;Couldn't render {currentJob.getName()}";
				// No notification is sent when the source machine name is empty.
				if (currentJob.bossInfoLocal.sourceMachine != string.Empty)
					sendNotification(currentJob.bossInfoLocal.sourceMachine, msg);
				autoSetMachineStatus(false);
				updateJobQueueFromFiles();
				return false;
			}
			else
				return true;
		}
		/// <summary>
		/// An empty or blank scriptVersion passes with no check. When CompareVersions gives -1
		/// against AeScriptVersionRequired, the job is skipped and false is returned. When it gives
		/// -1 only against AeScriptVersionCurrent, an update request action is written and true is
		/// still returned.
		/// </summary>
		bool isExtensionVersionValid()
		{
			// Check the extension script version
			if (!string.IsNullOrWhiteSpace(currentJob.bossInfoLocal.scriptVersion)) {
				if (Versioning.CompareVersions(currentJob.bossInfoLocal.scriptVersion, AeScriptVersionRequired) == -1) {
					log.add($"Not rendering because the render was created with an outdated version of the AE Extension. "
						+ $"(Extension version: {currentJob.bossInfoLocal.scriptVersion}, required: {AeScriptVersionRequired})");
					string exUserMsg = $"Couldn't render on {Environment.MachineName} because the AE Extension is " +
						 $"outdated. Please click the 'Install AE Extension' button to update it.";
					if (currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
						exUserMsg = $"{QuaviBex.TextTools.Capitalize(currentJob.getName())} couldn't render because the AE Extension is " +
						 $"outdated. Please click the 'Install AE Extension' button to update it.";
					if (currentJob.bossInfoLocal.sourceMachine != string.Empty)
						sendNotification(currentJob.bossInfoLocal.sourceMachine, exUserMsg, "Outdated AE Extension");
					try {
						DateTime dt = File.GetLastWriteTime(currentJob.filepath);
					}
					catch (Exception) { }
					// Marks the job Skipped, clears the current render and updates the machine
					// status, so this job is not rendered here.
					currentJob.setStatus("Skipped", "Outdated AE Extension");
					log.add("rendering = null because scriptVersion < aeScriptVersionRequired");
					setCurrentRender(null);
					autoSetMachineStatus(false);
					return false;
				}
				else if (Versioning.CompareVersions(currentJob.bossInfoLocal.scriptVersion, AeScriptVersionCurrent) == -1) {
					// Script version is old version, ask to update.
					log.add("Current Script Version: " + currentJob.bossInfoLocal.scriptVersion);
					// Action file lines are 'key;value' pairs addressed from this machine to the
					// source machine.
					string[] actionMsg = new string[] {
							"target;" + currentJob.bossInfoLocal.sourceMachine,
							"source;" + Environment.MachineName,
							"action;update aescript" };
					writeActionFile(actionMsg);
				}
			}
			return true;
		}
		#endregion

		#region Action Methods
		/// <summary>
		/// Takes the second ':'-separated field, trimmed, as a job name, looks it up in the queue
		/// and forces its cleanup. A missing field or an unknown name does nothing, and errors are
		/// only logged.
		/// </summary>
		void action_cleanupNow(string action)
		{
			try {
				string[] actionSplit = action.Split(':');
				if (actionSplit.Length > 1) {
					RenderJob jobToCleanup = renderJobQueue.searchJobByName(actionSplit[1].Trim());
					if (jobToCleanup == null)
						return;
					JobCleaner.ForceCleanup(jobToCleanup);
				}
			}
			catch (Exception e) {
				log.add(e, "Removing Render from Cleanup List. Line: '" + action + "' ");
			}
		}

		/// <summary>
		/// The second ':'-separated field is the render name and the optional third field a time
		/// for JobCleaner.RemoveRender. When the third field is absent or fails to parse, the time
		/// is now plus minBeforeCleaningRenders minutes. Example: with 30 minutes and no time
		/// field, the time is 30 minutes from now.
		/// </summary>
		void action_removeRenderFromCleanupQueue(string action)
		{
			try {
				string[] actionSplit = action.Split(':');
				DateTime cleanTime = DateTime.Now.AddMinutes(settings.minBeforeCleaningRenders);
				if (actionSplit.Length > 2) {
					try {
						cleanTime = DateTime.Parse(actionSplit[2]);
					}
					catch (Exception) { }
				}
				if (actionSplit.Length > 1) {

					string name = actionSplit[1].Trim();
					string msg = "Removing '" + name + "' from Cleanup List...";
					if (JobCleaner.RemoveRender(name, cleanTime)) msg += "Done."; else msg += "Not found.";
					Log(msg);
				}
			}
			catch (Exception e) {
				log.add(e, "Removing Render from Cleanup List. Line: '" + action + "' ");
			}
		}

		/// <summary>
		/// Stores the policy index locally first, so a failed send to other machines, which is
		/// swallowed, still leaves the local setting in place.
		/// </summary>
		internal void setCleanupPolicy(int selectedIndex, bool propagateToOtherMachines)
		{
			settings.cleanupPolicy = selectedIndex;
			if (propagateToOtherMachines) {
				try {
					sendSettingsToMachines();
				}
				catch (Exception e) { }
			}
		}
		#endregion


		#region workfolder_file_cleanup
		/// <summary>
		/// On a background thread, deletes .status and .machinestatus files in the render jobs
		/// folder that no .jboss file protects. A .jboss file protects names that start with its
		/// base name. Example: A.jboss yields the patterns 'A*.status' and 'A*.machinestatus',
		/// which keep A.status and A_pc1.machinestatus.
		/// </summary>
		internal void cleanupOldStatusFiles()
		{
			new Thread(() => {
				try {
					if (settings.workfolder == null) {
						Log("Couldn't cleanup old status files because WorkFolder is null.");
						return;
					}
					var dir = getRenderJobsDir();
					var jobFiles = dir.GetFiles("*.jboss");
					var protections = new List<string>();

					// protect active machineFiles
					foreach (var jFile in jobFiles) {
						protections.AddRange(Directory.GetFiles(dir.FullName, jFile.Name
							.Replace(".jboss", $"*.machinestatus"), SearchOption.TopDirectoryOnly));
						// Protect actual status files also.
						protections.AddRange(Directory.GetFiles(dir.FullName, jFile.Name
							.Replace(".jboss", $"*.status"), SearchOption.TopDirectoryOnly));
					}
					// Delete Untracked Files
					string[] statusCleanupExtensions = new string[] { ".status", $".machinestatus" };
					foreach (var ext in statusCleanupExtensions) {
						var uFiles = Directory.GetFiles(dir.FullName, "*" + ext);
						foreach (var uFile in uFiles) {
							// Both lists come from Directory.GetFiles on the same folder path, so
							// exact matching of full paths lines up.
							var isProtected = protections.Contains(uFile);
							if (!isProtected) {
								QuaviBex.IO.TryDeleteFile(uFile);
								// Logged as cleaned only if the file is gone after the delete
								// attempt.
								if (!File.Exists(uFile))
									Log($"Automatically cleaned {uFile}");
							}
						}
					}
				}
				catch (IOException e) {
					log.add(e, "IO Error Cleaning up action files.");
				}
				catch (Exception e) {
					log.add(e, "Cleaning up action files.");
				}
			}).Start();
		}
		/// <summary>
		/// On a background thread, deletes action_*.rba files last written more than 5 minutes ago.
		/// A null or missing actions folder is only logged.
		/// </summary>
		internal void cleanupOldActionFiles()
		{
			new Thread(() => {
				try {
					string actionsFolder = getActionsSubdir();
					if (actionsFolder == null) {
						Log("Couldn't clean up action files because WorkFolder is null.");
						return;
					}
					DirectoryInfo actdir = new DirectoryInfo(actionsFolder);
					if (actdir.Exists == false) {
						Log("Couldn't clean up because Actions folder doesn't exist.");
						return;
					}
					var ractFiles = actdir.GetFiles("action_*.rba").ToList();
					foreach (var item in ractFiles) {
						// Example: a file written 6.5 minutes ago is deleted, while one written
						// exactly 5 minutes ago is kept.
						var minutesSinceSent = (DateTime.Now - item.LastWriteTime).TotalMinutes;
						if (minutesSinceSent > 5) {
							log.add($"Cleaning up action file {item.Name}. Minutes Since Sent: {minutesSinceSent} minutes.");
							QuaviBex.IO.TryDeleteFile(item.FullName);
						}
					}
				}
				catch (IOException e) {
					log.add(e, "IO Error Cleaning up action files.");
				}
				catch (Exception e) {
					log.add(e, "Cleaning up action files.");
				}
			}).Start();
		}
		#endregion

		#region Comms Client
		/// <summary>
		/// Verifies whether a command should be processed by this machine or not.
		/// Then executes the command if this machine is a target
		/// </summary>
		/// <param name="command">Command Packet to verify</param>
		internal bool verifyAndProcessIncomingPacket(CommandPacket command, SendMethods method = SendMethods.None, BossCommClient originalClient = null)
		{
			// This machine is a target if any entry in command.targets matches it. Null targets
			// never match, so the packet is ignored.
			bool isTarget = false;
			if (command.targets != null) {
				RemoteMachine thisMachineRemote = QuaviBex.Tools.ThisMachineRemote();
				foreach (var t in command.targets) {
					if (t.matches(thisMachineRemote)) {
						isTarget = true;
						break;
					}
				}
			}

			string methodStr = string.Empty;
			if (method != SendMethods.None)
				methodStr = $"{method} ";
			if (isTarget) {
				Log($"   <== #{command.id.num} {methodStr}{command.info(false)}", nameof(BossCommClient));
				// Only packets that arrived through a TCP client with a known connection get an Ok
				// reply, and it is sent before the command runs.
				if (method == SendMethods.TcpClient && originalClient != null) {
					// Send "Ok" confirmation
					var resp = new RemoteResponse
					{
						code = ResponseCode.Ok,
						id = command.id
					};
					string jsonResponse = JsonConvert.SerializeObject(resp);
					Log($"   ==> '{ResponseCode.Ok}' #{command?.id.num} {command.source.name}");
					originalClient.send(jsonResponse);
				}
				// The command runs on the calling thread before true is returned.
				executeCommandPacket(command);
				return true;
			}
			else {
				// Ignored packets are logged for every method except IO.
				if (method != SendMethods.IO)
					Log($"   <==  #{command.id.num} Ignored (not a target) {methodStr}{command.info(false)}", nameof(BossCommClient));
				return false;
			}
		}


		/// <summary>
		/// Builds the message callback for web and TCP client connections. One message may hold
		/// several JSON objects; each is read first as a RemoteResponse that wraps a command, then
		/// as a bare CommandPacket if no command was found. Auth responses are not executed. The
		/// callback returns null for every message.
		/// </summary>
		internal Func<string, string> getOnMessageFunctionForClient(BossCommClient commClient = null, SendMethods methodForLog = SendMethods.None)
		{
			Func<string, string> messageRouter = new Func<string, string>((string serverMessage) =>
			{
				RemoteResponse response = null;
				try {
					string[] reqs = SplitMultipleJSONs(serverMessage);
					for (int i = 0; i < reqs.Length; i++) {
						var req = reqs[i];
						if (req == null)
							continue;
						// processPacketFromResponse is cleared only for Auth responses, and a bare
						// packet sets it back to true.
						bool isAuthResponse = false;
						bool processPacketFromResponse = true;
						CommandPacket command = null;
						response = null;

						try {
							response = JsonConvert.DeserializeObject<RemoteResponse>(req);
							if (response?.command != null) {
								isAuthResponse = response.command.type == CommandType.Auth;
								if (isAuthResponse)
									processPacketFromResponse = false;
							}
						}
						catch (JsonReaderException) { }
						catch (Exception e) {
							LogError(e, $"Deserializing incoming server message: {req}\n");
						}
						// Malformed JSON from the response attempt falls through here to the
						// CommandPacket attempt without being logged.
						command = response?.command;
						if (command == null) {
							try {
								command = JsonConvert.DeserializeObject<CommandPacket>(req);
								processPacketFromResponse = true;
							}
							catch (JsonSerializationException e) {
								Log($"Couldn't deserialize incoming message ({e.Message}): {req}");
							}
							catch (JsonReaderException e) {
								LogError(e, "JSON might have been split incorrectly: \n" +
									req + "\nOriginal Message received: " + serverMessage + "\n", false);
							}
							catch (Exception e) {
								LogError(e, $"Deserializing, then verifying and processing incoming packet\n{req}\n");
							}
						}
						// When logServerResponse is on, only responses with no command or a code
						// other than Ok are logged.
						if (logServerResponse && response != null) {
							if (response.command == null || response.code != ResponseCode.Ok) {
								string respMsg = 
									"Server response (" + response.code.ToString()  +
									(string.IsNullOrWhiteSpace(response.msg) ? "" : " - " + response.msg) +
									")";
								if (response.command != null) {
									respMsg +=
										": " + response.command?.type + " - '" + 
										response.command?.body + "'";
								}
								Log(respMsg);
							}
						}
						// Packets without a source are dropped.
						if (command?.source != null && processPacketFromResponse) {
							verifyAndProcessIncomingPacket(command, methodForLog, commClient);
						}
					}
				}
				catch (Exception e) {
					LogError(e, $"Deserializing message from server: '{serverMessage}' ");
				}
				return null;
			});
			return messageRouter;
		}

		/// <summary>
		/// Builds the TCP server callback. Each message is read as one CommandPacket, and the
		/// returned JSON reply carries its id with Ok, with BadRequest when the message can't be
		/// parsed, or with Unauthorized when this machine is not a target.
		/// </summary>
		internal Func<string, string> getOnMessageFunctionForServer()
		{
			Func<string, string> messageRouter = new Func<string, string>((string serverMessage) =>
			{
				CommandPacket command;
				RemoteResponse response = new RemoteResponse
				{
					code = ResponseCode.Ok
				};
				try {
					command = JsonConvert.DeserializeObject<CommandPacket>(serverMessage);
					response.id = command.id;
				}
				catch (Exception) {
					response.code = ResponseCode.BadRequest;
					return JsonConvert.SerializeObject(response);
				}
				// The packet is executed before the reply string is built.
				bool wasForMe = verifyAndProcessIncomingPacket(command, SendMethods.TcpServer);
				if (!wasForMe)
					response.code = ResponseCode.Unauthorized;
				var jResp = JsonConvert.SerializeObject(response);
				return jResp;
			});
			return messageRouter;
		}

		public bool connectToCommServer(License license = null)
		{
			string key = BossCommClient.GetFullKey(license);
			if (key == null) {
				Log($"Can't connect to remote server without a license key");
				return false;
			}
			if (CommServerClient.isConnected() && !CommServerClient.keyMatches(key)) {
				CommServerClient.disconnect();
			}
			string ip = BossCommClient.GetIPForDomain();
			if (ip != null && ip.Length > 7)
				CommServerClient.hostAddress = ip;
			CommServerClient.connect(key, getOnMessageFunctionForClient(null, SendMethods.Web));
			return true;
		}

		/// <summary>
		/// Runs the TCP server setup on its own thread. For each new client, another thread waits 1
		/// s and sends this machine's shared info. It then waits a further 1 s and sends a 'request
		/// machine info' action. Both packets target the client's source machine.
		/// </summary>
		public void startTCPServer()
		{
			Log($"Starting TCP Server...");
			var thread =
			new Thread(() =>
			{
				var newclientAcceptedFunc = new Func<TcpClientHandler, CommandPacket, string>((TcpClientHandler client, CommandPacket incomingPacket) =>
				{
					new Thread(() => {
						// Wait a second to let things settle
						Thread.Sleep(1000);
						string thisMessage = "Sending machine info to new client " + incomingPacket.source.name;
						string machineInfo;
						CommandPacket cmdPacket;
						string cmdPacketStr;
						try {
							Log(thisMessage);
							machineInfo = JsonConvert.SerializeObject(thisMachine?.getSharedInfo());
							cmdPacket = new CommandPacket
							{
								type = CommandType.MachineInfoTwoWay,
								body = machineInfo,
								targets = new RemoteMachine[] { incomingPacket.source }
							};
							cmdPacketStr = JsonConvert.SerializeObject(cmdPacket);
							TcpServer.SendToClient(cmdPacketStr, client);
						}
						catch (Exception e) {
							SelfLogging.LogError(e, thisMessage);
						}

						// Ask it for its's machineInfo
						Thread.Sleep(1000);
						thisMessage = $"Requesting machine info from new client " + incomingPacket.source.name;
						try {
							Log(thisMessage);
							machineInfo = JsonConvert.SerializeObject(thisMachine?.getSharedInfo());
							cmdPacket = new CommandPacket
							{
								type = CommandType.Action,
								body = "request machine info",
								targets = new RemoteMachine[] { incomingPacket.source }
							};
							string cmdPacketStr2 = JsonConvert.SerializeObject(cmdPacket);
							TcpServer.SendToClient(cmdPacketStr2, client);
						}
						catch (Exception e) {
							SelfLogging.LogError(e, thisMessage);
						}
					}).Start();
					return null;
				});
				try {
					Log($"TCP Server Thread started");
					// The message handler and the connection handler are set before Start, so
					// connections accepted right away have both callbacks.
					TcpServer.Set(this, getOnMessageFunctionForServer());
					TcpServer.OnSuccessfulConnection = newclientAcceptedFunc;
					TcpServer.Start();
				}
				catch (Exception e) {
					LogError(e, "Starting TCP Server");
				}
			});
			thread.Start();
		}

		public void stopTCPServer()
		{
			TcpServer.Stop();
		}
		#endregion

		#region sendCommand
		/// <summary>
		/// Only NotConnected responses are handled. Each named target that is not limited to IO
		/// commands is marked offline, then the machine list in the UI is refreshed.
		/// </summary>
		private void processMachineNotConnectedError(RemoteResponse response)
		{
			if (response.code != ResponseCode.NotConnected)
				return;
			if (response.command?.targets == null)
				return;
			foreach (var t in response.command?.targets) {
				RenderMachine machine = machineList.getMachineByName(t.name);
				if (machine != null && !machine.onlySupportsIOCommands)
					machine.setStatus(RenderMachine.STATUS_OFFLINE);
			}
			updateMachineListInUI();
		}
		
		/// <summary>
		/// Pops the first fallback, stores it in cmd.method and returns it. A null or empty list
		/// gives None. Example: [TcpServer, Web] returns TcpServer and leaves [Web].
		/// </summary>
		private SendMethods getNextFallbackMethod(CommandToSend cmd)
		{
			if (cmd.fallbackMethods == null)
				return SendMethods.None;
			if (cmd.fallbackMethods.Count == 0)
				return SendMethods.None;
			string whereSmthWentWrong = "--gone--";
			try {
				var fm = cmd.fallbackMethods[0];
				whereSmthWentWrong = fm.ToString();
				cmd.method = fm;
				cmd.fallbackMethods.RemoveAt(0);
				return fm;
			}
			catch (Exception e) {
				LogError(e, "Getting next fallback method: " + whereSmthWentWrong);
				return SendMethods.None;
			}
		}

		/// <summary>
		/// Retries a failed command using its next fallback method. With several target machines,
		/// it makes one copy per machine with a packet deep-copied by a JSON round trip. Each copy
		/// gets the remaining fallbacks, preceded by TcpClient and TcpServer when the original
		/// method was Web and the machine is local. The method then recurses on each copy.
		/// </summary>
		private void attemptFallbacks(CommandToSend cmd, string msg = "")
		{
			bool sendMessageCalled = false;
			bool alreadySentMessage = false;
			if (cmd == null)
			  return;
			bool hadFallbacks = cmd.fallbackMethods != null;
			if (cmd.fallbackMethods == null)
				cmd.fallbackMethods = new List<SendMethods>();
			// With several targets, retry each target separately.
			if (cmd.targetMachines != null && cmd.targetMachines.Length > 1) {
				var newFallbacks = new List<SendMethods>();
				newFallbacks.AddRange(cmd.fallbackMethods);
				cmd.fallbackMethods.Clear();
				
				foreach (var tm in cmd.targetMachines) {
					CommandToSend newCmd = new CommandToSend
					{
						targetMachine = tm,
						targetMachines = new RenderMachine[] { tm },
						packet = JsonConvert.DeserializeObject<CommandPacket>(JsonConvert.SerializeObject(cmd.packet)),
						method = cmd.method,
						processed = cmd.processed,
						handlingError = cmd.handlingError,
						tcpResponseReceived = cmd.tcpResponseReceived,
						fallbackMethods = new List<SendMethods>(),
					};
					// Only if method was web and the machine is local,
					if(cmd.method == SendMethods.Web && !tm.isRemote) {
						// try tcpclient or tcpserver if tcpclient is not possible
						newCmd.fallbackMethods.Add(SendMethods.TcpClient);
						newCmd.fallbackMethods.Add(SendMethods.TcpServer);
					}
					newCmd.fallbackMethods.AddRange(newFallbacks);
					if (newCmd.packet?.id != null)
						newCmd.packet.id.full = tm.Name + "-" + newCmd.packet?.id.full; // IDs can be the same sometimes: "Responding to begin... " 
					attemptFallbacks(newCmd, msg);
				}
			}
			else {
				try {
					string info = cmd?.info();
					// For a single target, takes the next fallback. When TcpClient follows
					// TcpClient, it skips ahead if a reconnect is already under way. Otherwise it
					// tries one reconnection and, on a socket error, skips ahead or cancels.
					if (cmd.fallbackMethods.Count > 0) {
						SendMethods firstMethod = cmd.method;
						SendMethods newMethod = getNextFallbackMethod(cmd);
						// skip tcpclient
						if (firstMethod == SendMethods.TcpClient && newMethod == SendMethods.TcpClient) {
							if (cmd.targetMachine.isConnectingToClient) {
								// Waiting to reconnect.  Skip this on to next SendMethod
								newMethod = getNextFallbackMethod(cmd);
								Log($"{cmd.targetMachine.Name} was already retrying to connect, " +
									$"so skipping this fallback and jumping to {newMethod}");
							}
							else {
								// Try to re-establish the TCPClient connection once, before moving on to the next fallback.
								try {
									Log("Attempting fallback reconnection to " + cmd.targetMachine.Name);
									cmd.targetMachine.connectAsClient(false);		// This will automatically reconnect
								}
								catch (System.Net.Sockets.SocketException) {
									if (cmd.fallbackMethods.Count > 1) {
										newMethod = getNextFallbackMethod(cmd);
										Log($"Fallback reconnection to {cmd.targetMachine.Name} was " +
											$"unsuccessful. Skipping to next fallback method: {newMethod}");
									}
									else {
										Log("Fallback reconnection to " + cmd.targetMachine.Name +
										" was unsuccessful. Cancelling command due to no more fallbacks");
										return;
									}
								}
							}
						}
						// If using web to connect, try the same method again after a random 0.1-0.4 second delay
						else if (firstMethod == SendMethods.Web && newMethod == SendMethods.Web) {
							// When Web follows Web, waits a random 100–399 ms, since Next excludes
							// its upper bound, before retrying.
							int randomDelay = new Random().Next(100, 400);
							Log($"Waiting {randomDelay}ms before reattempting to reach " +
								$"{"Web Communications Server"}");
							Thread.Sleep(randomDelay);
						}
						cmd.method = newMethod;
						sendMessageCalled = true;
						msg += $"Using fallback {cmd.method} for {info}";
						if (cmd.fallbackMethods.Count > 0)
							msg += " (still available: " + string.Join(", ", cmd.fallbackMethods) + ")";
						Log(msg);
						alreadySentMessage = true;
						sendCommandNow(cmd);
					}
					else
						if (hadFallbacks)
							Log("No fallback methods left for " + info);
				}
				catch (System.Net.Sockets.SocketException) {
					// Errors thrown once sendCommandNow has been reached end here with no retry.
					// Earlier socket errors record the failure time, which makes sendCommandNow
					// avoid TcpClient for 5 s. They then retry the next fallback only if a method
					// had already been chosen.
					if (alreadySentMessage)
						return;
					cmd.targetMachine.lastFailedCommunication = DateTime.Now;
					Log($"'{cmd?.targetMachine?.Name}' did not respond on fallback {cmd.method}");
					if (sendMessageCalled)
						attemptFallbacks(cmd);
				}
				catch(Exception e) {
					if (alreadySentMessage)
						return;
					LogError(e, $"Attempting fallback send method {cmd?.method}");
					if (sendMessageCalled)
						attemptFallbacks(cmd);
				}
			}
		}

		/// <summary>
		/// Resolves the send method and dispatches the command. Web, or Auto with several targets,
		/// becomes Web with IO as the only fallback. Without a target machine, IO is forced when IO
		/// is among the fallbacks, and any other method cancels the send. Commands addressed to
		/// this machine are executed directly.
		/// </summary>
		private void sendCommandNow(CommandToSend cmd)
		{
			if (cmd == null)
				return;
			if (cmd.method == SendMethods.None)
				return;

			RenderMachine machine = cmd.targetMachine;
			bool debugMessageAlreadySent = false;

			// If there are multiple targets, set web method.  else web only has 1 target.
			if ((cmd.targetMachines != null && cmd.targetMachines.Length > 1 && cmd.method == SendMethods.Auto)
				|| cmd.method == SendMethods.Web) {
				cmd.method = SendMethods.Web;
				cmd.fallbackMethods = new List<SendMethods>();
				cmd.fallbackMethods.Add(SendMethods.IO);
			}
			else if (machine == null) {
				if (cmd.fallbackMethods.Contains(SendMethods.IO)) {
					if (cmd.method != SendMethods.IO)
						Log($"Switching send method from {cmd.method} to {nameof(SendMethods.IO)} because machine is null");
					cmd.method = SendMethods.IO;
					cmd.fallbackMethods.Clear();
				}
				if (cmd.method != SendMethods.IO) {
					Log($"Can't use {cmd.method} as send method when machine is null");
					return;
				}
			}
			else {
				if (machine.isThisMachine) {
					bool logCommand = true;
					// RenderProgress commands to self are not logged.
					if (cmd.packet.type == CommandType.RenderProgress)
						logCommand = false;
					if (logCommand)
						Log($"   <self> {cmd?.packet.info(true)}", nameof(BossCommClient));
					executeCommandPacket(cmd.packet);
					return;
				}

				bool isRemoteAndOffline = machine.Status.Equals(RenderMachine.STATUS_OFFLINE);
				// Auto uses IO when IO-only is configured or the target supports only IO, and Web
				// for remote machines. A local machine gets TcpClient with fallbacks [TcpClient,
				// TcpServer, Web, Web]. In attemptFallbacks, the repeated TcpClient triggers one
				// reconnection attempt and the repeated Web a short random delay.
				if (cmd.method == SendMethods.Auto) {
					var methods = new List<SendMethods>();
					cmd.method = SendMethods.TcpClient;
					debugMessageAlreadySent = settings.useIOCommOnly || OnlySupportsIOCommands(cmd);
					if (debugMessageAlreadySent) {
						cmd.method = SendMethods.IO;
					}
					else {
						if (machine.isRemote) cmd.method = SendMethods.Web;
						else {
							try {
								cmd.method = SendMethods.TcpClient;
								methods.Add(SendMethods.TcpClient);
								methods.Add(SendMethods.TcpServer);
								methods.Add(SendMethods.Web);
								methods.Add(SendMethods.Web);
							}
							catch (Exception e) {
								LogError(e, "Adding fallback methods to 'Auto'");
							}
						}
						// IO is added last unless the machine is offline, except that a 'request
						// machine info' packet gets IO even when offline.
						if (!isRemoteAndOffline || cmd.packet?.body == "request machine info") {
							methods.Add(SendMethods.IO);
						}
						try {
							cmd.fallbackMethods = methods;
						}
						catch(Exception e) {
							LogError(e, "Replacing cmd.fallbackMethods with newly-created 'methods' list");
						}
					}
				}
			}

			Log("   => " + cmd.info(), nameof(BossCommClient));
			if (cmd.method == SendMethods.TcpClient) {
				// Ensure we can send via TCP
				string ip = machine.IP;
				if (string.IsNullOrWhiteSpace(ip)) ip = machine?.LocalIP;
				// Seconds since the last failed communication, or long.MaxValue when none is
				// recorded. Example: a failure 3 s earlier, with a fallback list present, gives
				// the reason 'TCP failed 3 seconds ago'.
				long lastFailedCommunication = long.MaxValue;
				if (machine.lastFailedCommunication != DateTime.MinValue)
					lastFailedCommunication = (long)(DateTime.Now - machine.lastFailedCommunication).TotalSeconds;
				string reason = null;
				if (string.IsNullOrWhiteSpace(ip)) reason = "IP is blank";
				else if (cmd?.fallbackMethods != null)
					if (lastFailedCommunication < 5) reason = $"TCP failed {lastFailedCommunication} seconds ago";
				if (reason != null) {
					// Leading TcpClient entries are removed so TCP is not retried at once. The
					// next remaining method is used, or the command is cancelled when none is
					// left.
					while (cmd.fallbackMethods.Count > 0 && cmd.fallbackMethods[0] == SendMethods.TcpClient)
						cmd.fallbackMethods.RemoveAt(0);
					if (cmd.fallbackMethods.Count > 0) {
						cmd.method = cmd.fallbackMethods[0];
						cmd.fallbackMethods.RemoveAt(0);
						Log($"   |=> Changed method to {cmd.method}-{cmd.packet?.type} -> {machine.Name} because {reason}");
					}
					else {
						Log("   XX=> Can't send command via TCP to '" + machine.Name + $"' because {reason} (cancelled - no fallback methods)");
						return;
					}
				}
			}

			// All three network methods go through sendCommandViaTCP, while IO writes an action
			// file.
			if (cmd.method == SendMethods.TcpClient 
				|| cmd.method == SendMethods.TcpServer || cmd.method == SendMethods.Web) {
				sendCommandViaTCP(cmd);
			}
			else if (cmd.method == SendMethods.IO) {
				sendCommandViaIO(cmd);
			}
			else Log($"Send Method not recognized: {cmd.method}");
		}

		/// <summary>
		/// With onlyIO, writes cmd.data as action lines preceded by target, source and NowZulu time
		/// lines. The target is '*' unless targetMachines is set, in which case targetMachine's
		/// name is used. Otherwise, writes the serialized packet as a single line and passes
		/// isOnline as true only for a non-remote target.
		/// </summary>
		private void sendCommandViaIO(CommandToSend cmd, bool onlyIO = false)
		{
			bool isOnline = false;
			string output = string.Empty;

			// override all commands sent with the 'onlyIO' flag to only use IO communications.
			if (onlyIO) {
				var actions = new List<string>();
				if (cmd.data != null) 
					actions.AddRange(cmd.data);
				string target = "*";
				if (cmd.targetMachines != null) 
					if (cmd.targetMachines != null) target = cmd.targetMachine.Name;
				actions.InsertRange(0, new string[] { 
					"target;" + target, 
					"source;" + Environment.MachineName,
					"time;" + DateTimeTools.NowZulu()});

				writeActionFile(actions.ToArray());
			}
			else {
				if (cmd.targetMachine != null) {
					if (!cmd.targetMachine.isRemote)
						isOnline = true;
				}
				output = JsonConvert.SerializeObject(cmd.packet);
				writeActionFile(new string[] { output }, isOnline);
			}

		}


		#endregion
	}
}
