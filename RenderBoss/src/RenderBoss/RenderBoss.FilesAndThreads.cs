  /*
   * Sends commands to other machines either through a web relay or over TCP. It matches each JSON
   * reply to the command still waiting for it, and falls back to other send methods when a reply
   * reports an error or never arrives. It also reloads the render job queue and machine list from
   * the work folder and keeps file watchers on the jobs, actions and machines subfolders. It
   * controls the local render thread count from manual input and from automatic suggestions.
   * Boolean flags such as loadingJobQueue, alreadyUpdatingBossFiles and actionThreadRunning are
   * shared guards that stop the same reload from overlapping with itself. initializeFileWatchers
   * must create the watchers before updateFileWatchers or enableFileWatchers use them.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.IO;
  using System.Diagnostics;
  using System.Threading;
  using System.Net.Mail;
  using System.Web;
  using System.Security.Cryptography.X509Certificates;
  using System.Windows.Forms;
  using System.Management;
  using System.Drawing;
  using QuaviBex;
  using Newtonsoft.Json;
  using DeviceId;
  using NvAPIWrapper.GPU;
  using NvAPIWrapper.Native;

  namespace RenderBoss
  {
      public partial class RenderBoss : SelfLogging
      {
          /// <summary>
          /// Dispatches one command and wires up how its reply is handled. For every method except
          /// Web, a timer thread reports a failure if no reply has been recorded by the deadline.
          /// The deadline is 1000 ms plus 400 ms per queued command, so five queued commands give
          /// 3000 ms. Replies arrive through processResponse, which each transport calls.
          /// Exceptions thrown while dispatching go to handleTcpError, which also starts the
          /// fallbacks.
          /// </summary>
          void sendCommandViaTCP(CommandToSend cmd)
          {
              // The quoted machine name is used only as a label in log and error lines; web sends
              // use a fixed relay label instead.
              var serverName = "'" + cmd.targetMachine.Name + "'";
              if (cmd.method == SendMethods.Web)
                  serverName = "Web Communications Server";
  
              var sw = Stopwatch.StartNew();
              try
              {
                  // Resetting this flag lets handleTcpError act once for this send, even if the
                  // same command object failed on an earlier attempt.
                  cmd.handlingError = false;
                  var timeout = 1000;
                  // If reading the queue count throws, the timeout stays at the 1000 ms base.
                  try { timeout += 400 * commandQueue.Count; } catch (Exception) { }
                  // After sleeping, the thread gives up quietly if a reply was stored.
                  // handleTcpError also does nothing if the command was already processed or its
                  // error is already being handled, so a late timeout after a success or a failure
                  // has no effect.
                  var timeoutThread = new Thread(delegate ()
                  {
                      Thread.Sleep(timeout);
                      if (cmd.tcpResponseReceived != null) 
                          return;
                      handleTcpError(serverName, cmd, $"after timeout ({timeout}ms)");
                  });
  
                  // Transport callback. It stores the trimmed raw reply, drops the command from
                  // the pending table and stops the stopwatch. It then handles each JSON object in
                  // the reply on its own. It always returns null.
                  Func<string, string> processResponse = delegate (string msg)
                  {
                      cmd.tcpResponseReceived = msg;
                      // Only trailing line breaks are trimmed; a null reply stays null and skips
                      // all the parsing below.
                      cmd.tcpResponseReceived = cmd.tcpResponseReceived?.TrimEnd('\n', '\r');
                      // The pending entry is keyed by the packet id; a missing key or any
                      // exception is ignored.
                      try { commandsPendingResponse.Remove(cmd.packet.id.full); } catch (Exception) { }
                      sw.Stop();
  
                      bool log = true;
                      var rsp = cmd.tcpResponseReceived;
                      if (rsp != null)
                      {
                          // One read can carry several JSON objects back to back, so each one is
                          // deserialized and handled separately.
                          var messages = SplitMultipleJSONs(rsp);
                          if (messages.Length > 1) Log($"JSON split into {messages.Length} messages");
                          var info = cmd.info();
                          foreach (var message in messages)
                          {
                              RemoteResponse ct = null;
                              try
                              {
                                  ct = JsonConvert.DeserializeObject<RemoteResponse>(message);
                                  // The reply's own id is preferred; if it has none, the id of the
                                  // command it echoes is used.
                                  string cmdId = ct?.id?.full;
                                  if (cmdId == null) cmdId = ct?.command?.id?.full;
                                  var cmdResSrc = ct?.command?.source?.name;
                                  // A reply whose echoed command came from another machine is
                                  // skipped. Replies that name no source are still handled.
                                  if (cmdResSrc != null)
                                  {
                                      var isme = thisMachine.IsSameMachine(cmdResSrc);
                                      if (!isme)
                                      {
                                          continue;
                                      }
                                  }
  
                                  if (cmdId != null)
                                  {
                                      try
                                      {
                                          CommandToSend cmdp;
                                          // A message may answer a different pending command than
                                          // the one that sent this packet. If that command is
                                          // still unanswered, cmd and info switch to it, so the
                                          // logging, fallback and processed flag below apply to
                                          // the matched command. A repeated reply is only logged.
                                          // Either way the entry is removed so it cannot be
                                          // matched twice.
                                          if (commandsPendingResponse.TryGetValue(cmdId, out cmdp))
                                          {
                                              if (cmdp.tcpResponseReceived == null)
                                              {
                                                  cmdp.tcpResponseReceived = message;
                                                  cmd = cmdp;
                                                  info = cmd.info();
                                              }
                                              else
                                              {
                                                  Log("Command " + cmdId + " response was already received");
                                              }
                                              commandsPendingResponse.Remove(cmdId);
                                          }
                                      }
                                      catch (Exception e2)
                                      {
                                          LogError(e2, "Trying to flag command '" + cmdId + "' as responded");
                                      }
                                  }
  
                                  // From here on, rsp holds the response code's name, lowercased
                                  // for Ok, and replaces the raw text in the log line.
                                  rsp = ct.code.ToString();
  
                                  if (ct.code == ResponseCode.Ok)
                                  {
                                      rsp = rsp.ToLower();
                                  }
                                  else
                                  {
                                      var reason = "unknown";
                                      // Unless a case clears it, attemptFallbacks runs for the
                                      // command, which may be the swapped one.
                                      var fallBack = true;
                                      switch (ct.code)
                                      {
                                          // Any target found in the machine list clears the
                                          // fallback. Such a target is also flagged as not
                                          // connected to the web, unless it only supports IO
                                          // commands. If no target is known locally, the fallback
                                          // still runs.
                                          case ResponseCode.NotConnected:
                                              reason = "Target machine not connected";
                                              processMachineNotConnectedError(ct);
                                              foreach (var machine in ct.command.targets)
                                              {
                                                  try
                                                  {
                                                      var rm = machineList.getMachineByName(machine.name);
                                                      if (rm != null)
                                                      {
                                                          fallBack = false;
                                                          if (!rm.onlySupportsIOCommands)
                                                              rm.reportedNotConnectedToWeb = true;
                                                          continue;
                                                      }
                                                  }
                                                  catch (Exception e) { throw; }
                                              }
                                              break;
                                          case ResponseCode.Deactivated:
                                              // A deactivated account forces a license recheck and
                                              // skips fallbacks, since another route would not
                                              // help.
                                              recheckSavedLicense(null, true);
                                              fallBack = false;
                                              reason = "Account deactivated";
                                              break;
                                          case ResponseCode.InternalError:
                                              reason = "Server error '" + ct.msg + "'";
                                              break;
                                          case ResponseCode.Unauthorized:
                                              reason = "Invalid key";
                                              break;
                                          case ResponseCode.BadRequest:
                                              reason = "Bad request";
                                              break;
                                          // For any other code, the raw reply text becomes the
                                          // logged reason.
                                          default:
                                              reason = cmd.tcpResponseReceived;
                                              break;
                                      }
  
                                      var txt = TextTools.Capitalize(serverName) + " response: " + reason;
                                      Log(txt);
                                      if (fallBack) attemptFallbacks(cmd);
                                  }
  
                                  // log is never set to false, so each parsed message gets one
                                  // "<=" line with the code, the optional server message, the
                                  // command info and the elapsed milliseconds.
                                  if (log)
                                  {
                                      if (ct.msg != null)
                                          rsp = rsp + " - " + ct.msg;
                                      Log(string.Format("   <= '{0}' - {1} ({2} ms)", rsp, info, sw.ElapsedMilliseconds), typeof(BossCommClient).Name);
                                  }
  
                                  // Marking the command processed makes any later timeout or error
                                  // call on it a no-op.
                                  cmd.processed = true;
                              }
                              catch (Exception e)
                              {
                                  // The raw reply is logged just before the error so the error
                                  // entry can refer to it as "above".
                                  Log("Response: '" + cmd.tcpResponseReceived + "'");
                                  LogError(e, "Deserializing response (see above) from " + serverName);
                              }
                          }
                      }
  
                      return null;
                  };
                  if (cmd.method != SendMethods.Web) // web client will already throw a timeout
                      timeoutThread.Start();
  
                  // The switch runs after the timer has started. A method that isn't recognized
                  // only logs here, and the timer will later treat it as a timeout and start the
                  // fallbacks.
                  switch (cmd.method)
                  {
                      case SendMethods.Web:
                          logServerResponse = false;
                          CommServerClient.send(cmd.packet, processResponse);
                          break;
                      case SendMethods.TcpClient:
                          cmd.targetMachine.commClient.send(cmd.packet, processResponse);
                          break;
                      case SendMethods.TcpServer:
                          TcpServer.SendToMachine(cmd.packet, cmd.targetMachine, processResponse);
                          break;
                      default:
                          Log(string.Format("Send method not recognized: {0}", cmd.method));
                          break;
                  }
              }
              catch (Exception e)
              {
                  sw.Stop();
                  // A failure caused by a socket exception is reported with its message only. Any
                  // other exception also shows its type name.
                  if (e.InnerException?.GetType() == new System.Net.Sockets.SocketException().GetType())
                      handleTcpError(serverName, cmd, "(" + e.Message + ")");
                  else
                      handleTcpError(serverName, cmd, "(" + e.GetType().Name + ":" + e.Message + ")");
              }
          }
  
          /// <summary>
          /// Returns true as soon as any target machine only supports IO commands; returns false
          /// for an empty target list.
          /// </summary>
          public static bool OnlySupportsIOCommands(CommandToSend comm)
          {
              foreach (var rm in comm.targetMachines)
                  if (rm.onlySupportsIOCommands)
                      return true;
              return false;
          }
  
          /// <summary>
          /// Logs the failed send and starts the fallbacks, at most once per send. Nothing happens
          /// if a reply arrived or the command was processed. Failures are counted only for a local
          /// target that isn't offline and whose first fallback is Web or IO. The counter stops at
          /// MAX_TCP_FAILS, so the tray warning shows only on the increment that reaches the limit.
          /// </summary>
          void handleTcpError(string serverName, CommandToSend cmd, string info)
          {
              if (cmd.tcpResponseReceived == null && !cmd.processed &&
                  !cmd.handlingError)
              {
                  cmd.handlingError = true;
                  Log("   =X=> " + serverName + " didn't respond " + info + " for " + cmd.info());
                  if (!cmd.targetMachine.isRemote && cmd.targetMachine.Status != RenderMachine.STATUS_OFFLINE)
                  {
                      var firstFallback = SendMethods.None;
                      if (cmd.fallbackMethods != null && cmd.fallbackMethods.Count > 0)
                          firstFallback = cmd.fallbackMethods[0];
                      if (tcpFails < MAX_TCP_FAILS && (firstFallback == SendMethods.Web || firstFallback == SendMethods.IO))
                      {
                          tcpFails++;
                          if (tcpFails == MAX_TCP_FAILS)
                              UI.trayMessage("Communication problems detected. Click here for more information and how to fix it.", null, ToolTipIcon.Info, 30000, WebTools.GetLink("TcpHelp"));
                      }
                  }
  
                  attemptFallbacks(cmd);
              }
          }
  
          /// <summary>
          /// Builds one job table row. The columns are name, status, source machine and file date,
          /// then the start and finish times when asked for, in that order. The background color
          /// needs an exact status match for Error, Stopped and Warning, and a prefix match for
          /// Skipped and Rendering. Any other status gets the success color.
          /// </summary>
          ListViewItem getListViewItem(RenderJob render, bool addTimeStarted, bool addTimeFinished)
          {
              // Every ".jboss" in the file name is removed, not only the extension, before it is
              // capitalized.
              string nameit = TextTools.Capitalize(new FileInfo(render.filepath).Name.Replace(".jboss", ""));
              ListViewItem item = new ListViewItem(nameit);
              var status = render.getStatusForUI();
              item.SubItems.Add(status);
              item.SubItems.Add(render.bossInfoLocal.sourceMachine);
              item.SubItems.Add(render.fileDateTime.ToString());
              if (addTimeStarted)
                  item.SubItems.Add(render.getTimeStarted().ToString());
              if (addTimeFinished)
                  item.SubItems.Add(render.getTimeFinished().ToString());
              if (render.currentStatus.status == "Error")                     item.BackColor = RenderJob.COLOR_Error;
              else if (render.currentStatus.status == "Stopped")              item.BackColor = RenderJob.COLOR_Stopped; 
              else if (render.currentStatus.status == "Warning")              item.BackColor = RenderJob.COLOR_Warning;
              else if (render.currentStatus.status.StartsWith("Skipped"))     item.BackColor = RenderJob.COLOR_Skipped;
              else if (render.currentStatus.status.StartsWith("Rendering"))   item.BackColor = RenderJob.COLOR_Rendering;
              else                                                            item.BackColor = RenderJob.COLOR_Success;
  
              return item;
          }
  
          /// <summary>
          /// Sums the temp-frame byte sizes of all queued jobs and shows the total in
          /// human-readable form.
          /// </summary>
          internal void updateTempFramesInfoLabel()
          {
              long total = 0;
              foreach (var job in renderJobQueue.renderJobs)
                  total += job.tempFramesTotalFileSize;
              UI.setTempFramesSizeLabel("Temp Frames Total Size: " + Tools.BytesToHumanReadable(total), 47, "updateTempFramesInfoLabel");
          }
  
  
          /// <summary>
          /// Rereads job status files and refreshes the job table. A call made while another is
          /// running returns at once, and its arguments are lost. The queue is created on first use
          /// for the current work folder. The guard flag is cleared after the catch, so a failed
          /// update cannot leave it stuck.
          /// </summary>
          internal void updateJobQueueFromFiles(bool updateCleaningStatus = false, bool updateWholeTable = false)
          {
              if (loadingJobQueue) //already set to true, break
                  return;
              loadingJobQueue = true;
  
              try
              {
                  lastCheckedFiles = DateTime.Now;
                  if (renderJobQueue == null)
                      renderJobQueue = new RenderJobQueue(settings.workfolder, this);
  
                  renderJobQueue.tryUpdateStatusFromFiles(updateCleaningStatus);
  
                  // The stopwatch times only the table refresh, not the status read from files
                  // above.
                  var sw = Stopwatch.StartNew();
                  if (updateWholeTable)
                      renderJobQueue.refreshWholeTableForUI();
  
                  UI.updateRenderJobTable();
  
                  updateTempFramesInfoLabel();
  
                  LogDebug($"Updated file listview in {sw.ElapsedMilliseconds} millis");
              }
              catch (Exception e)
              {
                  LogError(e, "Updating Job Queue From files");
              }
              loadingJobQueue = false;
          }
  
          /// <summary>
          /// The refresh is deferred until the queue reports that the table can be used.
          /// </summary>
          internal void updateRenderJobTableWhenPossible()
          {
              renderJobQueue.runWhenTableIsAvailable(() => { UI.updateRenderJobTable(); return null; });
          }
  
          /// <summary>
          /// Reloads machine info on a background thread: machine info first, then optional pings,
          /// then force-local settings, then the UI, then onFinish. If an earlier reload thread is
          /// still alive, the call returns without starting one, and onFinish is not called.
          /// Exiting is checked only once, when the thread starts.
          /// </summary>
          internal void updateMachineListFromFiles(bool updateUI, bool updatePings = false, Func<string> onFinish = null)
          {
              if (MachineFilesThread != null)
                  if(MachineFilesThread.IsAlive)
                     return;
              lastCheckedMachineFiles = DateTime.Now;
              MachineFilesThread = new Thread(delegate () {
                  if (Exiting)
                      return;
                  machineList.updateAllMachinesInfo(true);
  
                  if (updatePings)
                      machineList.updateAllPings(1000);
                  
                  machineList.updateAllForceLocals();
  
                  if (updateUI)
                      updateMachineListInUI();
  
                  onFinish?.Invoke();
              });
  
              MachineFilesThread.Start();
          }
  
          public string GetMachinesSubFolder()
          {
              return GetMachinesSubfolder(settings.workfolder);
          }
  
          /// <summary>
          /// Returns an empty string when the folder doesn't exist. Otherwise it appends the
          /// machines subfolder name and normalizes the result again, so both steps go through the
          /// same separator handling.
          /// </summary>
          public static string GetMachinesSubfolder(string dir)
          {
              if (!Directory.Exists(dir))
                  return string.Empty;
              dir = IO.NormalizeDir(dir, '|') + SubfolderName_Machines;
              return IO.NormalizeDir(dir, '|');
          }
  
          /// <summary>
          /// With autoSetUiText, the status is also used as the machine's UI text and shown,
          /// capitalized, in the status label. Otherwise the UI text is passed as null and the
          /// label is left alone.
          /// </summary>
          public void setMachineStatus(string newStatus, bool autoSetUiText = false, bool forceWriteLocalNet = false, bool updateListView = true)
          {
              if (autoSetUiText)
                  thisMachine.setStatus(newStatus, newStatus, "", forceWriteLocalNet);
              else
                  thisMachine.setStatus(newStatus, null, "", forceWriteLocalNet);
              if (autoSetUiText)
                  setUIStatusLabel(TextTools.Capitalize(newStatus), 0, false, 75, "setMachineStatus");
              if (updateListView)
                  updateMachineListInUI();
          }
  
          public void removeLastThread()
          {
              threadManager.removeLastThread();
              UI.showThreadNotice(threadManager.getThreadNotice(), false);
          }
  
          /// <summary>
          /// Raising the target above the running count adds at most one thread through
          /// tryAddThread, which may refuse; with 4 running and a target of 6, one add is
          /// attempted. A lower or equal target is stored directly and written to the thread file.
          /// </summary>
          internal void setNewCurrentTargetThreads(int newTarget)
          {
              if (newTarget > threadManager.getRunningThreadCount())
                  tryAddThread();
              else
              {
                  threadManager.targetThreads = newTarget;
                  threadManager.writeThFile();
              }
              UI.showThreadNotice(threadManager.getThreadNotice(), false);
          }
  
          /// <summary>
          /// Adds a render thread only when it can still help. Multi-machine jobs are refused while
          /// their videos are being rendered. Other jobs need skippable frames and enough frames
          /// left for the new thread. The total is capped at the CPU core count.
          /// </summary>
          internal void tryAddThread()
          {
              if (currentJob == null)
                  return;
              if (currentJob.bossInfoLocal.multimachinifyOnRender)
              {
                  if (currentJob.isRenderingVideos)
                  {
                      UI.showThreadNotice("Can't add more threads because Render Boss is rendering the final video files.");
                      UI.flashRenderTargetThreadText(Color.Salmon);
                      return;
                  }
              }
              else
              {
                  var skippableFrames = currentJob.countTotalSkippableFrames();
                  log.add($"Skippable Frames: {skippableFrames}");
                  if (skippableFrames == 0)
                  {
                      UI.showThreadNotice("To use Multiple Threads with video renders, make sure you check 'Multiple Machines / Threads' in the AE Extension");
                      UI.flashThreadCountText(Color.Salmon);
                      return;
                  }
                  if (currentJob.FramesMM != skippableFrames)
                      log.add($"Warning: Skippable Frames vs mmFrames are not equal: Skippable Frames: {skippableFrames}  MM Frames:{currentJob.FramesMM}");
                  // Refused when fewer frames remain than running threads; with 100 skippable
                  // frames and 4 running threads, this triggers once more than 96 are rendered.
                  if (currentJob.RenderedFrames > skippableFrames - threadManager.getRunningThreadCount())
                  {
                      // The message depends on whether more frames than FramesMM are rendered,
                      // which marks the final video stage as already started.
                      if (currentJob.RenderedFrames > currentJob.FramesMM)
                          UI.showThreadNotice("You can't add more threads because Render Boss is rendering the final video files. It shouldn't take long.");
                      else
                          UI.showThreadNotice("You can't add more threads because Render Boss is about to render the final video files. It shouldn't take long.");
                      UI.flashRenderTargetThreadText(Color.Salmon);
                      return;
                  }
              }
  
              // The cap compares the target, not the running count; on 8 cores a target of 8
              // blocks further adds.
              if (threadManager.targetThreads < Environment.ProcessorCount)
              {
                  threadManager.requestAddThread();
                  UI.showThreadNotice(threadManager.getThreadNotice());
              }
              else
              {
                  UI.showThreadNotice("Can't add more threads than cores in the CPU(s).");
                  UI.flashRenderTargetThreadText(Color.Salmon);
              }
          }
  
          /// <summary>
          /// Switches the thread management style and keeps the settings, the advisor, the current
          /// job's AI profile and the UI in step. A style of 0 hides automatic changes. For
          /// automatic styles, a starting thread count in the UI is lowered to min(maxThreads/2,
          /// maxThreads-3), but never below 1.
          /// </summary>
          public void changeManagmentStyle(int newstyle)
          {
              threadAdvisor.changeManagementStyle(newstyle);
              settings.threadManagementPolicy = newstyle;
              UI.showAutoThreadChangesCheck(newstyle > 0);
              settings.bossAIProfile = BossAI.GetProfileForThreadManagementStyle(newstyle);
              if (currentJob != null)
                  currentJob.bossAI.setAIProfile(settings.bossAIProfile);
              if (newstyle > 0 && settings.bossAIProfile != null)
              {
                  // With maxThreads 10 this is min(5, 7) = 5; with 4 it is min(2, 1) = 1; with 2
                  // it is min(1, -1) = -1, which the check below raises to 1.
                  var maxStartingThreads = Math.Min(settings.bossAIProfile.maxThreads / 2, settings.bossAIProfile.maxThreads - 3);
                  int startingThreads;
                  // Only a parsable value above the cap is changed; smaller or non-numeric text is
                  // left as it is.
                  if (int.TryParse(UI.getStartingThreadsText(), out startingThreads) && startingThreads > maxStartingThreads)
                  {
                      var newStartingThreads = maxStartingThreads;
                      if (newStartingThreads < 1)
                          newStartingThreads = 1;
                      settings.startingThreads = newStartingThreads;
                      UI.setStartingThreadsText(newStartingThreads.ToString());
                  }
              }
              UI.showThreadNotice(threadManager.getThreadNotice(), false);
          }
  
          /// <summary>
          /// Clamps the saved starting thread count to between 1 and the core count and writes it
          /// back, so a stored 0 becomes 1.
          /// </summary>
          internal int getStartingThreadNum()
          {
              var startingThreads = settings.startingThreads;
              if (startingThreads < 1)
                  startingThreads = 1;
              if (startingThreads > Environment.ProcessorCount)
                  startingThreads = Environment.ProcessorCount;
              settings.startingThreads = startingThreads;
              return settings.startingThreads;
          }
  
          /// <summary>
          /// Applies the increment to the typed value, so "3" with -1 gives 2. The result is
          /// clamped to between 1 and the core count, then to the AI profile's maximum under
          /// automatic management. If anything throws, including the parse, the UI text resets to
          /// "1" without changing the settings.
          /// </summary>
          internal void addStartingThread(string text, int increment)
          {
              try
              {
                  var startingThreads = int.Parse(text) + increment;
                  if (startingThreads < 1)
                      startingThreads = 1;
                  if (startingThreads > Environment.ProcessorCount)
                      startingThreads = Environment.ProcessorCount;
                  if (settings.threadManagementPolicy > 0 && startingThreads > settings.bossAIProfile.maxThreads)
                      startingThreads = settings.bossAIProfile.maxThreads;
                  settings.startingThreads = startingThreads;
                  text = startingThreads.ToString();
                  UI.setStartingThreadsText(text);
              }
              catch (Exception)
              {
                  UI.setStartingThreadsText("1");
              }
              UI.showThreadNotice(threadManager.getThreadNotice(), true);
          }
  
          /// <summary>
          /// Acts on one AI suggestion per call and changes the thread count by at most one. It
          /// skips stopped or finished jobs, jobs whose rendered frames exceed FramesMM, manual
          /// policy and yielded progress. With automatic changes on, a thread is added only when
          /// the suggestion exceeds both the target and the running count. A thread is removed only
          /// when the suggestion is below both and more than one thread runs. Otherwise the UI
          /// shows only a recommendation.
          /// </summary>
          private void manageThreadCount_BossAI()
          {
              if (currentJob == null)
                  return;
              if (currentJob.isFinished() || currentJob.stopped)
                  return;
              if (currentJob.RenderedFrames > currentJob.FramesMM)
                  return;
              if (threadManagementPolicy == 0)
                  return;
              if (currentJob.localProgress.HasYielded)
                  return;
  
              var suggestion = currentJob.bossAI.recalculateAll();
              if (suggestion == null)
                  return;
              if (suggestion.threadCount != 0)
                  Log("Managing threads. Suggested target: " + suggestion.threadCount.ToString());
              var runningThreads = threadManager.getRunningThreadCount();
              if (UI.automaticThreadChangesEnabled())
              {
                  // With a target of 4, 4 running and a suggestion of 6, one thread is added now;
                  // another would need a later call.
                  if (suggestion.threadCount > threadManager.targetThreads && suggestion.threadCount > runningThreads)
                  {
                      log.add(string.Format("Adding thread recommended by AI {0} -> {1} ({2}{3})", runningThreads, suggestion.threadCount, suggestion.reason,
                          string.IsNullOrWhiteSpace(suggestion.additionalInfo) ? string.Empty : " - " + suggestion.additionalInfo), typeof(BossAI).Name, false);
                      threadManager.requestAddThread();
                      UI.flashRenderTargetThreadText(Color.YellowGreen);
                      UI.showThreadNotice("Thread added by Boss A.I.\n" + suggestion.reason);
                  }
                  if (suggestion.threadCount < threadManager.targetThreads && suggestion.threadCount < runningThreads && threadManager.getRunningThreadCount() > 1)
                  {
                      log.add(string.Format("Removing thread recommended by AI {0} -> {1} ({2}{3})", runningThreads, suggestion.threadCount, suggestion.reason,
                          string.IsNullOrWhiteSpace(suggestion.additionalInfo) ? string.Empty : " - " + suggestion.additionalInfo), typeof(BossAI).Name, false);
                      removeLastThread();
                      UI.flashRenderTargetThreadText(Color.Salmon);
                      UI.showThreadNotice("Thread removed by Boss A.I.\n" + suggestion.reason);
                  }
              }
              else if (suggestion.threadCount != runningThreads)
              {
                  string notice;
                  if (suggestion.threadCount > runningThreads)
                      notice = "Boss A.I. Recommendation: Add a Thread";
                  else
                      notice = "Boss A.I. Recommendation: Remove a thread" + (string.IsNullOrEmpty(suggestion.reason) ? "." : " (" + suggestion.reason + ").");
                  notice += "\nTo let Render Boss handle it automatically, enable 'Allow Automatic Changes'";
                  UI.showThreadNotice(notice);
              }
          }
  
          /// <summary>
          /// Older advisor-driven management, used only for jobs that have no BossAI. It also skips
          /// video-only jobs. Its suggestion is a signed change in threads rather than a target
          /// count.
          /// </summary>
          private void manageThreadCount_old()
          {
              if (currentJob == null)
                  return;
              if (currentJob.bossAI != null)
                  return;
              if (currentJob.isFinished() || currentJob.bossInfoLocal.videoOnly || currentJob.stopped)
                  return;
              if (currentJob.RenderedFrames > currentJob.FramesMM)
                  return;
              if (threadManagementPolicy == 0)
                  return;
              if (currentJob.localProgress.HasYielded)
                  return;
  
              threadAdvisor.updateData(threadManager.getRunningThreadCount(), threadManager.totalMemoryUsage);
              var suggestion = threadAdvisor.getThreadChangeSuggestion();
              if (suggestion.threadCount != 0)
                  Log("Managing threads. Suggestion: " + suggestion.threadCount.ToString());
              if (UI.automaticThreadChangesEnabled())
              {
                  if (suggestion.threadCount > 0)
                  {
                      // A positive suggestion adds that many threads in one go; +2 requests two
                      // adds.
                      for (int i = 0; i < suggestion.threadCount; i++)
                          threadManager.requestAddThread();
                      UI.flashRenderTargetThreadText(Color.YellowGreen);
                      if (suggestion.threadCount == 1)
                          UI.showThreadNotice("Thread added automatically\n" + suggestion.reason);
                      else
                          UI.showThreadNotice(suggestion.threadCount.ToString() + " threads added automatically\n" + suggestion.reason);
                      log.add(suggestion.threadCount.ToString() + " thread(s) added by Thread Manager: " + suggestion.reason + " - " + suggestion.additionalInfo, Logger.print_renderAdvisor, false);
                  }
                  if (suggestion.threadCount < 0 && threadManager.getRunningThreadCount() > 1)
                  {
                      // Counting i down to the negative suggestion removes that many threads; -2
                      // runs the loop for i = 0 and -1, so it removes two.
                      for (int i = 0; i > suggestion.threadCount; i--)
                          removeLastThread();
                      UI.flashRenderTargetThreadText(Color.Salmon);
                      if (suggestion.threadCount == -1)
                          UI.showThreadNotice("Thread removed automatically\n(" + suggestion.reason + ")");
                      else
                          UI.showThreadNotice((suggestion.threadCount * -1).ToString() + " threads removed automatically\n(" + suggestion.reason + ")");
                      log.add((suggestion.threadCount * -1).ToString() + " thread(s) removed by Thread Manager: " + suggestion.reason + " - " + suggestion.additionalInfo, Logger.print_renderAdvisor, false);
                  }
              }
              else if (suggestion.threadCount != 0)
              {
                  var notice = "";
                  if (suggestion.threadCount > 0)
                      notice = "RECOMMENDATION: Add a Thread.";
                  else
                      notice = "RECOMMENDATION: Remove a thread" + (string.IsNullOrEmpty(suggestion.reason) ? "." : " (" + suggestion.reason + ").");
                  notice += "\nTo let Render Boss handle it automatically, enable 'Allow Automatic Changes'";
                  UI.showThreadNotice(notice);
              }
          }
  
          /// <summary>
          /// Both overloads log under this type's name. A call with one argument binds to this
          /// overload, which never forces the entry.
          /// </summary>
          private string Log(string txt)
          {
              log.add(txt, GetType().Name, false);
              return null;
          }
  
          private string Log(string txt, bool force = false)
          {
              log.add(txt, GetType().Name, force);
              return null;
          }
  
          private void ReportWorkFolderIssue(string title)
          {
              ReportIssueWithLog(title, "Folder: " + settings.workfolder);
          }
  
          /// <summary>
          /// The report is the message followed by the UI log text, with line breaks turned into
          /// &lt;br&gt;. It is prefixed with the active license's name and email when they can be
          /// read. If the license lookup fails, the report goes out without them. Any other failure
          /// is only logged.
          /// </summary>
          internal void ReportIssueWithLog(string title, string message)
          {
              try
              {
                  var report = message + "<br>" + UI.GetLogText().Replace("\n", "<br>");
                  try
                  {
                      report = license.getActiveLicense()?.name + "<br>" + license.getActiveLicense()?.email + "<br>" + report;
                  }
                  catch (Exception) { }
                  WebTools.AutoReportIssue(title, report);
              }
              catch (Exception e)
              {
                  Log("Couldn't log issue " + e.Message);
              }
          }
  
          /// <summary>
          /// Copies the log file into the work folder as "Log &lt;machine name&gt;.txt" and returns
          /// a message for the user. The old copy is deleted first because File.Copy without
          /// overwrite throws when the target exists; File.Delete does nothing if there is no file.
          /// </summary>
          internal string copyLogToWorkFolder()
          {
              if (!File.Exists(Logger.GetLogFile()))
                  return "There are no logs to copy.";
              try
              {
                  File.Delete(Path.Combine(settings.workfolder, "Log " + Environment.MachineName + ".txt"));
                  File.Copy(Logger.GetLogFile(), Path.Combine(settings.workfolder, "Log " + Environment.MachineName + ".txt"));
                  return "Logs Copied to the Work Folder.";
              }
              catch (Exception e)
              {
                  return "Coudln't copy the Log File  - " + e.Message;
              }
          }
  
          /// <summary>
          /// The watcher watches the directory of the first AE output file and filters on the name
          /// from FileAeOut(-1). It is not enabled here; setFileWatcherForAEOutEnabled turns it on
          /// and off.
          /// </summary>
          void initializeAeOutWatcher()
          {
              var firstfile = new FileInfo(FileAeOut(1));
              var onlyFile = FileAeOut(-1);
              aeOutFileWatcher = new FileChangeDetector(firstfile.Directory.FullName, "AE Output Watcher", exitCheck);
              aeOutFileWatcher.setFilter(onlyFile);
              aeOutFileWatcher.onFileChange = processAECommsByFileInfo;
          }
  
          /// <summary>
          /// First makes sure the actions, jobs and machines folders exist. If any path is null or
          /// cannot be created, it returns without creating any watcher. Each of the four watchers
          /// is then set up in its own try block, so one failing does not stop the others. The job
          /// and status watchers share handlers. The machine watcher treats deletions as changes.
          /// </summary>
          void initializeFileWatchers()
          {
              var actionDir = getActionsSubdir();
              var jobsDir = getRenderJobsDir()?.FullName;
              var nodesDir = GetMachinesSubFolder();
              var allDirs = new string[] { actionDir, jobsDir, nodesDir };
              foreach (var adir in allDirs)
              {
                  if (adir == null)
                      return;
                  if (!Directory.Exists(adir))
                  {
                      try
                      {
                          IO.CreateAllDirs(new DirectoryInfo(adir));
                      }
                      catch (Exception e)
                      {
                          // Existence is checked again after a failed create, so the error is
                          // ignored when the folder exists anyway.
                          if (!Directory.Exists(adir))
                          {
                              log.add(e, "Couldn't create dir " + adir + " (Initializing File Watchers)", true, false);
                              return;
                          }
                      }
                  }
              }
  
  
              try
              {
                  bossFileWatcher = new FileChangeDetector("Boss File Watcher", exitCheck);
                  bossFileWatcher.path = jobsDir;
                  bossFileWatcher.setFilter("*.jboss");
                  bossFileWatcher.onFileChange = BossFileWatcher_Changed;
                  bossFileWatcher.onFileDeleted = BossFileWatcher_Deleted;
                  bossFileWatcher.EnableRaisingEvents = true;
              }
              catch (Exception e) { LogError(e, "Setting up Boss File Watcher"); }
  
              try
              {
                  statusFileWatcher = new FileChangeDetector("Status File Watcher", exitCheck);
                  statusFileWatcher.path = jobsDir;
                  statusFileWatcher.setFilter("*.status");
                  statusFileWatcher.onFileChange = BossFileWatcher_Changed;
                  statusFileWatcher.onFileDeleted = BossFileWatcher_Deleted;
                  statusFileWatcher.EnableRaisingEvents = true;
              }
              catch (Exception e) { LogError(e, "Setting up Status File Watcher"); }
  
              try
              {
                  machineListWatcher = new FileChangeDetector("Machine List Watcher", exitCheck);
                  machineListWatcher.path = nodesDir;
                  // Both node file extensions go to the same handler, which only flags the machine
                  // list for a refresh.
                  machineListWatcher.setFilters(new string[] { "*.rbn", "*.json" });
                  machineListWatcher.onFileChange = MachineListWatcher_Changed;
                  machineListWatcher.onFileDeleted = MachineListWatcher_Changed;
                  machineListWatcher.EnableRaisingEvents = true;
              }
              catch (Exception e) { LogError(e, "Setting up Machine List File Watcher"); }
  
              try
              {
                  actionFileWatcher = new FileChangeDetector("Action File Watcher", exitCheck);
                  actionFileWatcher.path = actionDir;
                  actionFileWatcher.setFilter("action*.rba");
                  actionFileWatcher.onFileChange = ActionFileWatcher_Changed;
                  actionFileWatcher.EnableRaisingEvents = true;
              }
              catch (Exception e) { LogError(e, "Setting up Action File Watcher"); }

              Log("Initialized File Watchers: " + bossFileWatcher.path + " | " + machineListWatcher.path + " | " + actionFileWatcher.path);
          }

          /// <summary>
          /// Any change to or deletion of the shared license forces all licenses to be revalidated.
          /// The deleted case logs even during exit, but neither handler revalidates then.
          /// </summary>
          private void NetLicenseFileWatcher_Deleted(object sender, FileSystemEventArgs e)
          {
              Log("Shared License Deleted");
              if (Exiting)
                  return;
              license.revalidateAll(null, null, true);
          }

          private void NetLicenseFileWatcher_Changed(object sender, FileSystemEventArgs e)
          {
              if (Exiting)
                  return;
              Log("Shared License Changed");
              license.revalidateAll(null, null, true);
          }

          /// <summary>
          /// Checks for action files on the watcher's own callback. A callback that arrives while a
          /// check is running returns at once.
          /// </summary>
          string ActionFileWatcher_Changed(List<FileInfo> files)
          {
              if (actionThreadRunning)
                  return null;// ignore if another thread is already checking
              actionThreadRunning = true;
              checkForNewActionFiles();
              actionThreadRunning = false;
              return null;
          }
  
          /// <summary>
          /// A deleted job or status file triggers a rescan that also updates the cleaning status,
          /// after a short 100 ms pause.
          /// </summary>
          string BossFileWatcher_Deleted(List<FileInfo> files)
          {
              Thread.Sleep(100);
              updateJobQueueFromFiles(true);
              return null;
          }
  
          /// <summary>
          /// Bursts of changes are merged. The first change starts a thread that waits
          /// SECS_FOR_REQUEST_TIMEOUT (as Thread.Sleep milliseconds) and then rescans once. Changes
          /// arriving while the flag is set are dropped, because that rescan picks them up.
          /// </summary>
          string BossFileWatcher_Changed(List<FileInfo> files)
          {
              if (alreadyUpdatingBossFiles)
                  return null;
              new Thread(new ThreadStart(() => {
                  alreadyUpdatingBossFiles = true;
                  Thread.Sleep(SECS_FOR_REQUEST_TIMEOUT);
                  updateJobQueueFromFiles();
                  alreadyUpdatingBossFiles = false;
              })).Start();
  
              return null;
          } 
  
          /// <summary>
          /// Turns every watcher on or off; the license watcher is optional and skipped when it is
          /// null.
          /// </summary>
          private void enableFileWatchers(bool enable)
          {
              bossFileWatcher.EnableRaisingEvents = enable;
              statusFileWatcher.EnableRaisingEvents = enable;
              actionFileWatcher.EnableRaisingEvents = enable;
              machineListWatcher.EnableRaisingEvents = enable;
              if (netLicenseFileWatcher != null)
                  netLicenseFileWatcher.EnableRaisingEvents = enable;
          }
  
          /// <summary>
          /// Points the watchers at the current work folder. If the folder is missing or null, all
          /// watchers are disabled. Otherwise it creates any missing watchers, rescans jobs, flags
          /// machine files for reload and creates the subfolders. Each watcher is then enabled only
          /// if its folder now exists. The job watcher's path is left as set when it was created.
          /// </summary>
          void updateFileWatchers()
          {
              if (settings.workfolder == null)
              {
                  enableFileWatchers(false);
                  return;
              }
              if (!Directory.Exists(settings.workfolder))
              {
                  try
                  {
                      enableFileWatchers(false);
                  }
                  catch (Exception e) { }
                  return;
              }
              
              if (!(machineListWatcher != null && bossFileWatcher != null && actionFileWatcher != null) || netLicenseFileWatcher == null)
                  initializeFileWatchers();
              updateJobQueueFromFiles(true);
              machineList.refreshMachineFiles = true;

              var jobsDir = getRenderJobsDir();
              if (!jobsDir.Exists)
                  IO.CreateAllDirs(jobsDir);
              // DirectoryInfo caches Exists, so Refresh is needed for the check below to see a
              // folder that was just created.
              jobsDir.Refresh(); // maybe it exists now
              var mactionDir = getActionsSubdir();
              var machinesDir = GetMachinesSubFolder();
              IO.CreateAllDirs(new DirectoryInfo(mactionDir));
              IO.CreateAllDirs(new DirectoryInfo(machinesDir));
  
              //Disable file watchers if no access
              var jobAccess = jobsDir.Exists;
              var mactionAccess = Directory.Exists(mactionDir);
              var machinesAccess = Directory.Exists(machinesDir);
              string str = $"Work Folder: {settings.workfolder} - Exists: {jobAccess}" +
                           $" | Action Dir: {mactionDir} - Exists: {mactionAccess}" +
                           $" | Nodes Dir:  {machinesAccess}";

                  log.add(str, "FileWatchers");
              bossFileWatcher.EnableRaisingEvents = jobAccess;
              statusFileWatcher.EnableRaisingEvents = jobAccess;
              actionFileWatcher.EnableRaisingEvents = mactionAccess;
              machineListWatcher.EnableRaisingEvents = machinesAccess;
              if (netLicenseFileWatcher != null)
                  netLicenseFileWatcher.EnableRaisingEvents = machinesAccess;
              
              statusFileWatcher.path = jobsDir.FullName;
              actionFileWatcher.path = mactionDir;
              // The machines watcher keeps its old path unless the new machines folder exists.
              if (machinesAccess)
                machineListWatcher.path = machinesDir;
              if (netLicenseFileWatcher != null)
                  netLicenseFileWatcher.path = machinesDir;
          }
  
          /// <summary>
          /// Only raises a flag; the machine files are reloaded later by code that reads
          /// refreshMachineFiles.
          /// </summary>
          string MachineListWatcher_Changed(List<FileInfo> files)
          {
              Logger.Add("Detected Machine File change", Logger.print_debug_renderMachine);
              machineList.refreshMachineFiles = true;
              return null;
          }
  
          /// <summary>
          /// Enabling the watcher also resets the sample render time to now and timeToStartAe to 0,
          /// so timing starts fresh with each watch.
          /// </summary>
          void setFileWatcherForAEOutEnabled(bool watch)
          {
              aeOutFileWatcher.EnableRaisingEvents = watch;
              if (watch)
              {
                  lastTimeSampleRender = DateTime.Now;
                  timeToStartAe = 0;
              }
          }
  
          /// <summary>
          /// Flips the current watchWorkFolder setting and passes the caller's reason to the full
          /// overload.
          /// </summary>
          internal void toggleAutoStart(string reason = "User via UI")
          {
              toggleAutoStart(!settings.watchWorkFolder, null, true, reason);
          }
  
  
      }
  }
