/*
 * Keeps iTunes running as a child of this service and tracks the helper processes started around
 * it, all through static state shared by every caller. EnsureITunesRunning is the central step: it
 * validates the configured install path and closes the tracked process once unresponsiveChecks
 * passes 30. It then adopts an iTunes already running in this session, or starts a new one after
 * the pre-run process and the plugin hook, waits through ComRecovery, connects ITunesManager and
 * starts surrogate processes. HandleITunesPause tears iTunes and the spawned processes down and
 * records why. Status changes reach HomeServerService through the CurrentStatus setter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.Install;
using elnoTo.WCF;

namespace elnoTo
{
  internal static class ITunesController
  {
    /// <summary>
    /// The tracked iTunes process. It is null until started or adopted, and it is disposed and set
    /// back to null when closed for non-responsiveness.
    /// </summary>
    private static Process iTunesProcess = null;
    /// <summary>
    /// Both values start as "iTunes.exe" and are overwritten from ITunesManager only after a
    /// successful start or adoption.
    /// </summary>
    public static string ITunesVersion = "iTunes.exe";
    public static string LibraryXmlPath = "iTunes.exe";
    private static ITunesStatus currentStatus = ITunesStatus.Starting;
    /// <summary>
    /// Incremented once per EnsureITunesRunning call while the tracked process has exited or is not
    /// responding, and reset to 0 before each start. For example, the 31st failing check makes the
    /// next call close iTunes.
    /// </summary>
    public static int unresponsiveChecks = 0;
    /// <summary>
    /// Pre-run and surrogate processes started here, kept so that KillSpawnedProcesses can close
    /// them; that method empties the list.
    /// </summary>
    private static List<Process> spawnedProcesses = new List<Process>();

    /// <summary>
    /// Reads as 0 when nothing is tracked, while GetITunesProcessId uses -1 for the same absence.
    /// </summary>
    public static int ITunesProcessId
    {
      get
      {
        if (ITunesController.iTunesProcess == null)
          return 0;
        return ITunesController.iTunesProcess.Id;
      }
      set
      {
        Logger.LogVerbose("iTunesPID: " + value);
        // Process.GetProcessById throws ArgumentException for an id with no running process,
        // leaving the tracked process unchanged.
        Process process = Process.GetProcessById(value);
        if (process == null)
          return;
        ITunesController.iTunesProcess = process;
      }
    }

    public static ITunesStatus CurrentStatus
    {
      get
      {
        return ITunesController.currentStatus;
      }
      set
      {
        // Setting the current value again sends no notification.
        if (ITunesController.currentStatus == value)
          return;
        ITunesController.currentStatus = value;
        HomeServerService.NotifyCurrentStatus();
      }
    }

    public static void HandleITunesPause(iTunesPausedReason reason)
    {
      // The reason is recorded even when the teardown is skipped.
      Status status = ServerState.ServerStatus;
      status.iTunesPausedReason = reason;
      // While iTunes is being restarted, nothing is torn down, and only the status becomes Closed.
      if (ServerState.IsRestartingITunes)
      {
        Logger.LogVerbose("HandleiTunesNotResponding() No iTunes entry to remove" + reason.GetDescription());
      }
      else
      {
        Logger.LogVerbose("HandleiTunesNotResponding(): Starting");
        try
        {
          ITunesController.KillSpawnedProcesses();
          Logger.LogVerbose("HandleiTunesNotResponding(): Killing iTunesHelper.");
          ITunesManager.QuitITunes();
          Logger.LogVerbose("HandleiTunesNotResponding(): Starting Wait For Exit.");
          Logger.LogVerbose("Sleeping 2 seconds to give elnoToHelper a chance to kill itself");
          ITunesManager.ReleaseITunesApp();
          ITunesManager.KillITunesProcesses();
          // Polls for up to 30 × 100 ms, about 3 seconds, for every iTunes process to disappear
          // before closing any survivor.
          for (int index = 0; ITunesController.GetITunesProcessId() != -1 && index < 30; ++index)
            Thread.Sleep(100);
          int id = ITunesController.GetProcessIdByName("iTunes");
          if (id > -1)
          {
            try
            {
              Logger.LogVerbose("HandleiTunesNotResponding(): iTunes PID: " + id + " is being closed");
              // A survivor gets CloseProcessGracefully, which can wait up to 60 seconds before
              // killing it; any failure here is ignored.
              ITunesController.CloseProcessGracefully(Process.GetProcessById(id));
              Logger.LogVerbose("HandleiTunesNotResponding(): iTunes has closed");
            }
            catch (Exception)
            {
            }
          }
          Logger.Log(1016, "iTunes has exited. Reason: " + reason.GetDescription());
        }
        catch (Exception)
        {
        }
      }
      // Reached in both branches, since every exception in the teardown is swallowed.
      ITunesController.CurrentStatus = ITunesStatus.Closed;
    }

    /// <summary>
    /// Starts iTunes only when none is tracked or the tracked one has exited. Unlike
    /// EnsureITunesRunning, it runs no pre-run process or plugin hooks, and a failure is only
    /// logged.
    /// </summary>
    public static void LaunchITunes()
    {
      try
      {
        if (ITunesController.iTunesProcess == null || ITunesController.iTunesProcess.HasExited)
        {
          string fileName = ServerState.Config.GetParameter(ParameterNames.iTunesInstallLocation);
          ITunesController.iTunesProcess = Process.Start(fileName);
          Logger.LogVerbose("iTunes started.");
          Logger.Log(1028, "iTunes started. PID: " + ITunesController.iTunesProcess.Id + " - Press Test to continue.", EventLogEntryType.Warning);
          ServerState.Messages.AddMessage(new Message("iTunes started", "iTunes has been started - PID:" + ITunesController.iTunesProcess.Id, MessageSeverity.Information, MessageType.iTunes));
        }
      }
      catch (Exception ex)
      {
        Logger.LogVerbose("StartUpiTunes encountered a known issue - " + ex.ToString());
      }
    }

    public static void EnsureITunesRunning()
    {
      // Starting is set on entry. It becomes Ready only through the checks below, or Closed
      // through HandleITunesPause.
      ITunesController.CurrentStatus = ITunesStatus.Starting;
      try
      {
        string path = ServerState.Config.GetParameter(ParameterNames.iTunesInstallLocation);
        // An empty path also ends paused, through the File.Exists branch below, since
        // File.Exists("") is false.
        if (path == null)
        {
          Logger.Log(1017, "iTunes not installed - start up canceled", EventLogEntryType.Warning);
          ServerState.Messages.AddMessage(new Message("iTunes not found", ExtensionMethods.GetDescription(iTunesPausedReason.iTunesNotInstalled), MessageSeverity.Warning, MessageType.iTunes));
          ITunesController.HandleITunesPause(iTunesPausedReason.iTunesNotInstalled);
          ServerState.AgentHost.GetAgent<ITunesAgent>().SetPaused(true);
        }
        else if (!File.Exists(path))
        {
          Logger.Log(1017, "iTunes install location could not be located at \"" + path + "\" - start up canceled", EventLogEntryType.Warning);
          ServerState.Messages.AddMessage(new Message("iTunes not found", ExtensionMethods.GetDescription(iTunesPausedReason.iTunesNotInstalled) + " Not found at " + path, MessageSeverity.Warning, MessageType.iTunes));
          ITunesController.HandleITunesPause(iTunesPausedReason.iTunesNotInstalled);
          ServerState.AgentHost.GetAgent<ITunesAgent>().SetPaused(true);
        }
        else
        {
          // More than 30 failed checks: iTunes is closed, the handle dropped and the agent paused.
          // The null test that follows then starts it afresh in the same call.
          if (ITunesController.iTunesProcess != null && ITunesController.unresponsiveChecks > 30)
          {
            Logger.Log(1017, "iTunes non-responsive - Closing", EventLogEntryType.Warning);
            ITunesController.CloseProcessGracefully(ITunesController.iTunesProcess);
            ITunesController.iTunesProcess.Dispose();
            ITunesController.iTunesProcess = null;
            ITunesController.HandleITunesPause(iTunesPausedReason.iTunesNonResponsive);
            ServerState.AgentHost.GetAgent<ITunesAgent>().SetPaused(true);
          }
          if (ITunesController.iTunesProcess == null || ITunesController.iTunesProcess.HasExited)
          {
            if (ITunesController.iTunesProcess != null && ITunesController.iTunesProcess.HasExited)
            {
              Logger.LogVerbose("iTunes was found to be running but has exited - restarting");
              // When the tracked iTunes exited during an upgrade that is not an update, all agents
              // are disabled and this process exits with code 0.
              if (ServerState.IsUpgrading && !ServerState.IsUpdating)
              {
                Logger.LogVerbose("iTunes Closed and elnoToHelper Quit Flag Not Set");
                ServerState.AgentHost.DisableAllAgents();
                Environment.Exit(0);
                return;
              }
            }
            else
              Logger.LogVerbose("iTunes not found - starting");
            // The counter is reset before starting, so the new process gets a fresh allowance of
            // 30 checks.
            ITunesController.unresponsiveChecks = 0;
            ITunesController.CurrentStatus = ITunesStatus.Closed;
            bool adopted = false;
            int id1 = ITunesController.GetITunesProcessId();
            if (id1 != -1)
            {
              Process runningProcess = ITunesController.FindProcessByName("iTunes");
              Process currentProcess = Process.GetCurrentProcess();
              // An existing iTunes is adopted only once WCF is ready and only when it runs in this
              // service's Windows session; otherwise it is closed along with the spawned processes
              // and a new one is started.
              if (ServerState.IsWcfReady && runningProcess.SessionId == currentProcess.SessionId)
              {
                Logger.LogVerbose("iTunes is already running with PID: " + id1 + " - setting up connection");
                Logger.LogVerbose("Setup iTunes COM Interop");
                ITunesController.iTunesProcess = runningProcess;
                adopted = true;
              }
              else
              {
                Logger.Log(1018, "iTunes is already running with PID: " + id1 + ". elnoTo requires it to be owned by a user not a service, closing and restarting", EventLogEntryType.Warning);
                Logger.LogVerbose("iTunes is already running with PID: " + id1 + ". elnoTo requires it to be owned by a user not a service, closing and restarting");
                Logger.LogVerbose("Closing existing iTunes Instance");
                ITunesController.CloseITunes();
                ITunesController.KillSpawnedProcesses();
              }
            }
            else
              Logger.LogVerbose("iTunes is not running - proceeding to start");
            if (!adopted)
            {
              Logger.LogVerbose("Looking for iTunes target windows");
              HomeServerService.SetServerStatus(ElnoToStatus.StartingiTunes);
              try
              {
                Logger.LogVerbose("Running iTunesHelper (for win32 close/kill iTunes down emulation)");
                ITunesManager.ReleaseITunesApp();
                // With logging enabled, iTunes is simply started as a user process. Otherwise
                // iTunesAsAService decides whether the Bonjour service is restarted first; a value
                // Convert.ToBoolean cannot parse throws, and the catch below then skips starting
                // iTunes for this call.
                if (ServerState.IsLoggingEnabled)
                  Logger.LogVerbose("Starting iTunes as a user process, as iTunes's database is locked due to a delete");
                else if (Convert.ToBoolean(ServerState.Config.GetParameter(ParameterNames.iTunesAsAService)))
                {
                  ITunesController.RestartManagedService();
                  Logger.LogVerbose("iTunes started as a service. Remote Connection Refusal has been temporarily disabled.");
                }
                else
                  Logger.LogVerbose("Starting iTunes as a user process (iTunes Running as a user allows elnoTo to fix the Remote Connection Disabled Error)");
                try
                {
                  // The old handle is released before the field is replaced; a failure to dispose
                  // is ignored.
                  if (ITunesController.iTunesProcess != null)
                    ITunesController.iTunesProcess.Dispose();
                }
                catch (Exception)
                {
                }
                // Order matters: the pre-run process runs to completion, then the plugins'
                // pre-start hook, then iTunes itself.
                ITunesController.RunPreRunProcess();
                ServerState.Plugins.OniTunesStartPre();
                ITunesController.iTunesProcess = Process.Start(path);
                Logger.Log(1028, "iTunes started. PID: " + ITunesController.iTunesProcess.Id + ". Waiting " + ConfigurationStatic.RetrySecondsToWait + " seconds before checking iTunes is running.", EventLogEntryType.Warning);
                ServerState.Messages.AddMessage(new Message("iTunes started", "iTunes has been started - PID:" + ITunesController.iTunesProcess.Id + "", MessageSeverity.Information, MessageType.iTunes));
                // Cleared after a successful start, so the logging branch above applies to one
                // start only.
                ServerState.IsLoggingEnabled = false;
              }
              catch (Exception ex)
              {
                Logger.Log(1029, "Could not start iTunes at " + path + "\r\n" + ex.ToString(), EventLogEntryType.Warning);
              }
            }
            // The wait runs whether iTunes was adopted, started, or failed to start.
            int iTunesStartUpAttempts = Checks.iTunesStartUpAttempts;
            DateTime now = DateTime.Now;
            if (!ComRecovery.WaitForITunes(iTunesStartUpAttempts))
            {
              TimeSpan timeSpan = DateTime.Now - now;
              Logger.LogVerbose("Attempt " + iTunesStartUpAttempts + " to start iTunes with " + timeSpan.TotalSeconds + " seconds to do it");
              Logger.LogVerbose("Waiting to try again");
              // On failure, IsInstalling is set, IsDebugMode cleared and the pause reason chosen:
              // iTunes64BitNotSupported when ComRecovery reports a 64-bit iTunes, otherwise
              // iTunesNonResponsive.
              ServerState.IsInstalling = true;
              ServerState.IsDebugMode = false;
              iTunesPausedReason reason = ComRecovery.IsITunes64Bit ? iTunesPausedReason.iTunes64BitNotSupported : iTunesPausedReason.iTunesNonResponsive;
              ServerState.Messages.AddMessage(new Message("iTunes Experiencing Start Up Issues", "Unable to start iTunes after [" + iTunesStartUpAttempts + "] attempts in " + timeSpan.TotalSeconds + " seconds. Likely reason: " + reason.ToString(), MessageSeverity.Warning, MessageType.iTunes));
              ITunesController.HandleITunesPause(reason);
              ServerState.UpdateStatus();
              HomeServerService.SetServerStatus(ElnoToStatus.iTunesStartFailure);
            }
            else if (ITunesController.iTunesProcess != null && !ITunesController.iTunesProcess.HasExited)
            {
              ServerState.IsRestartingITunes = false;
              ITunesController.CurrentStatus = ITunesStatus.Ready;
              ServerState.ServerStatus.iTunesPausedReason = iTunesPausedReason.None;
              ITunesManager.ConnectToITunes();
              ITunesManager.UpdatePlayerStatus();
              ITunesController.ITunesVersion = ITunesManager.ITunesVersion;
              ITunesController.LibraryXmlPath = ITunesManager.LibraryXmlPath;
              Logger.LogVerbose("Setting iTunesLibraryPath to:" + ITunesController.ITunesVersion);
              Logger.LogVerbose("Setting iTunesHelperPath to: " + ITunesController.LibraryXmlPath);
              ITunesController.StartSurrogateProcesses();
              ServerState.Plugins.OniTunesStartPost();
              HomeServerService.SetServerStatus(ElnoToStatus.Running);
            }
          }
          // Runs on every call that reaches this branch, including one that has just started
          // iTunes. A dead or unresponsive process only raises the counter and leaves the status
          // as it was.
          if (ITunesController.iTunesProcess != null && (ITunesController.iTunesProcess.HasExited || !ITunesController.IsResponding(ITunesController.iTunesProcess)))
            ++ITunesController.unresponsiveChecks;
          else
            ITunesController.CurrentStatus = ITunesStatus.Ready;
          // Cleared at the end of each pass through this branch; an exception earlier in the pass
          // skips it.
          ServerState.IsUpdating = false;
        }
      }
      catch (Exception ex)
      {
        Logger.Log(1031, "StartUpiTunes encountered a known issue - " + ex.ToString(), EventLogEntryType.Warning);
      }
    }

    public static void KillSpawnedProcesses()
    {
      Logger.LogVerbose("EndAllSurrogateProcesses()");
      // The loop body runs once and ends at the break.
      while (true)
      {
        foreach (Process process in ITunesController.spawnedProcesses)
        {
          try
          {
            if (process == null)
            {
              Logger.LogVerbose("EndAllSurrogateProcesses(): Process is null");
              continue;
            }
            // Exited processes, such as every pre-run process, which is added only after it exits,
            // are skipped.
            if (process.HasExited)
            {
              Logger.LogVerbose("EndAllSurrogateProcesses(): Process ID:" + process.Id + " has already exited");
              continue;
            }
            Logger.LogVerbose("EndAllSurrogateProcesses(): Closing Process ID:" + process.Id + "...");
            // Each live process may take up to 60 seconds to close, so the whole method can take
            // that long per process.
            ITunesController.CloseProcessGracefully(process);
            Logger.LogVerbose("EndAllSurrogateProcesses(): Surrogate Process has closed");
          }
          catch (Exception ex)
          {
            Logger.LogVerbose("EndAllSurrogateProcesses(): Error trying to end processes " + ex.ToString());
          }
        }
        // The list is emptied even for processes that failed to close, so they are no longer
        // tracked.
        ITunesController.spawnedProcesses.Clear();
        break;
      }
      Logger.LogVerbose("CloseProcess() Done");
    }

    public static void RunPreRunProcess()
    {
      // Only an empty string skips the step.
      string getPreRunProcess = Checks.PreRunProcess;
      if (getPreRunProcess == "")
        return;
      try
      {
        Logger.LogVerbose("RunPreLaunchProcesses(" + getPreRunProcess + ")");
        while (true)
        {
          ServerState.Messages.AddMessage(new Message("Starting pre run process", "Starting pre run process " + getPreRunProcess, MessageSeverity.Information, MessageType.iTunes));
          Process process = Process.Start(Checks.PreRunProcess);
          Logger.LogVerbose("RunPreLaunchProcesses(): PID: " + process.Id + " Process started");
          ServerState.Messages.AddMessage(new Message("Starting pre run process", "RunPreLaunchProcesses(): " + getPreRunProcess + " started - PID: " + process.Id, MessageSeverity.Information, MessageType.iTunes));
          // Waits without a timeout, so iTunes is not started until this process exits.
          process.WaitForExit();
          ServerState.Messages.AddMessage(new Message("Starting pre run process", "RunPreLaunchProcesses(): " + getPreRunProcess + " Exited", MessageSeverity.Information, MessageType.iTunes));
          Logger.LogVerbose("RunPreLaunchProcesses(): Process started");
          // Added after it has exited, so KillSpawnedProcesses finds it already exited and skips
          // it.
          ITunesController.spawnedProcesses.Add(process);
          break;
        }
      }
      catch (Exception ex)
      {
        // A failure is reported but not rethrown, so iTunes still starts.
        Logger.LogVerbose("RunPreLaunchProcesses() also there was a issue: " + ex.ToString());
        ServerState.Messages.AddMessage(new Message("Starting pre run process", "RunPreLaunchProcesses(): " + getPreRunProcess + " also there was an issue: " + ex.ToString(), MessageSeverity.Warning, MessageType.iTunes));
      }
    }

    public static void StartSurrogateProcesses()
    {
      string processName = ServerState.Config.GetParameter(ParameterNames.SurrogateProcess);
      if (processName == "")
        return;
      try
      {
        Logger.LogVerbose("RunPostLaunchProcesses(" + processName + ")");
        ServerState.Messages.AddMessage(new Message("Starting pre run process", "Starting post run process " + processName, MessageSeverity.Information, MessageType.iTunes));
        // The processes it returns are recorded below, so HandleITunesPause and
        // KillSpawnedProcesses later close them.
        List<Process> processList = ProcessHelper.StartProcesses(ParameterNames.SurrogateProcess, false, TimeSpan.MaxValue);
        foreach (Process current in processList)
        {
          Logger.LogVerbose("RunPostLaunchProcesses(): PID: " + current.Id + " Process Name: " + current.ProcessName + " Process started");
          ServerState.Messages.AddMessage(new Message("Starting pre run process", "RunPostLaunchProcesses(): " + current.ProcessName + " started - PID: " + current.Id, MessageSeverity.Information, MessageType.iTunes));
          ITunesController.spawnedProcesses.Add(current);
        }
      }
      catch (Exception ex)
      {
        Logger.LogVerbose("RunPreLaunchProcesses() also there was a issue: " + ex.ToString());
        ServerState.Messages.AddMessage(new Message("Starting pre run process", "RunPostLaunchProcesses(): " + processName + " also there was an issue: " + ex.ToString(), MessageSeverity.Warning, MessageType.iTunes));
      }
    }

    public static void RestartManagedService()
    {
      // Without admin rights nothing is restarted, and iTunes still starts.
      if (!Utils.IsAdmin)
      {
        Logger.LogVerbose("Unable to correct Remote Connection Refusal until Admin rights have been obtained.");
      }
      else
      {
        Logger.LogVerbose("CorrectRemoteConnectionRefusal()");
        try
        {
          // The result is only logged; a failed restart does not stop the iTunes start that
          // follows.
          if (ServiceController.RestartService("Bonjour Service"))
            Logger.LogVerbose("Bonjour Service has been restarted correctly");
          else
            Logger.LogVerbose("Unable to restart Bonjour Service. elnoTo may terminate");
        }
        catch (Exception ex)
        {
          Logger.LogVerbose("CorrectRemoteConnectionRefusal() FAILED: " + ex.ToString());
        }
      }
    }

    public static string FindITunesInstallLocation()
    {
      // Candidates are tried in order: the checked install location, then iTunes under Program
      // Files, then that Program Files path with "(x86)" removed. When none exists the result is
      // "".
      string iTunesInstallLocation = Checks.iTunesInstallLocation;
      if (File.Exists(iTunesInstallLocation))
        return iTunesInstallLocation;
      string str1 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\iTunes\\iTunes.exe";
      if (File.Exists(str1))
        return str1;
      string str2 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString().Replace("(x86)", "") + "\\iTunes\\iTunes.exe";
      if (File.Exists(str2))
        return str2;
      return "";
    }

    public static bool IsITunesRunning()
    {
      // Same lookup as GetITunesProcessId; any id above -1 means running.
      return ITunesController.GetProcessIdByName("iTunes") > -1;
    }

    public static int GetITunesProcessId()
    {
      return ITunesController.GetProcessIdByName("iTunes");
    }

    private static Process FindProcessByName(string targetProcessName)
    {
      // Returns the first match in the order GetProcesses lists them, so with several instances
      // the others are ignored. ProcessName carries no ".exe", so "iTunes" matches iTunes.exe.
      foreach (Process process in Process.GetProcesses())
      {
        if (string.Equals(process.ProcessName, targetProcessName, StringComparison.OrdinalIgnoreCase))
          return process;
      }
      return null;
    }

    public static int GetProcessIdByName(string targetProcessName)
    {
      Process process = ITunesController.FindProcessByName(targetProcessName);
      // -1 means no process with that name.
      if (process == null)
        return -1;
      return process.Id;
    }

    /// <summary>
    /// Whether the process answers: Process.Responding on Windows (its main window answers); on Unix, where Mono
    /// always reports false, the process is alive and neither stopped nor a zombie (the state in /proc/PID/stat).
    /// </summary>
    public static bool IsResponding(Process p)
    {
      // Anything other than Unix uses Process.Responding.
      if (Environment.OSVersion.Platform != PlatformID.Unix)
        return p.Responding;
      try
      {
        string stat = File.ReadAllText("/proc/" + p.Id + "/stat");
        // The state is the character two places after the last ')', because the name in
        // parentheses may itself contain spaces or ')'. For "1234 (iTunes) S 1 …" the last ')' is
        // at index 12, so the state is 'S' at index 14 and the process counts as responding.
        char state = stat.Substring(stat.LastIndexOf(')') + 2, 1)[0];
        return state != 'T' && state != 't' && state != 'Z' && state != 'X';
      }
      catch (Exception)
      {
        // A missing stat file, for example once the process is gone, counts as not responding.
        return false;
      }
    }

    public static bool CloseITunes()
    {
      return ITunesController.CloseProcessByName("iTunes");
    }

    public static bool CloseProcessByName(string targetProcessName)
    {
      // A name with no running process gives false.
      return ITunesController.CloseProcessGracefully(ITunesController.FindProcessByName(targetProcessName));
    }

    public static bool CloseProcessGracefully(Process p)
    {
      if (p == null)
        return false;
      try
      {
        Logger.LogVerbose("CloseProcess(Process)");
        // A process with no main window ignores this, so it waits the full 60 seconds below before
        // being killed.
        p.CloseMainWindow();
        DateTime now = DateTime.Now;
        // Polls every 500 ms for at most 60 seconds.
        while (!p.HasExited && DateTime.Now - now < new TimeSpan(0, 0, 60))
        {
          if (!p.HasExited)
            Thread.Sleep(500);
        }
        if (!p.HasExited)
        {
          Logger.LogVerbose("Process has not exited - Killing process PID: " + p.Id + "...");
          p.Kill();
        }
        Logger.LogVerbose("CloseProcess() Done");
        // True also when the process had to be killed; false only for null or when any step
        // throws, for example when access is denied.
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogVerbose("Could not quit process PID: " + p.Id + ", " + p.ProcessName + ": " + ex.ToString());
        return false;
      }
    }
  }
}
