/*
 * Watches the CPU use of processes named w3wp and iisexpresswp and acts on any that stay busy too
 * long. StartProc creates "% Processor Time" counters for the first two instances of each name.
 * Each one-minute poll reads these counters and updates two timestamps per instance: when it was
 * last below the threshold and when it was last seen. An instance that has stayed at or above 80
 * percent for over ten minutes, and was seen in the last two minutes, is reported. While IsActive
 * holds, that instance is also killed, or the managed service is restarted for iisexpresswp.
 * StopProc disposes the counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using elnoTo.Common;

namespace elnoTo.Agents
{
  class ProcessMonitorAgent : AgentBase
  {
    protected override void InitProc()
    {
      Name = "Function Host Monitor Agent";
      Description = EmbeddedResourceLoader.GetCachedString(30234);
      Stage = StartupStage.Poll;
      PollInterval = new TimeSpan(0, 1, 0);
      DependentAgents.Add(typeof(ITunesAgent));
      Categories = AgentKind.Standard;

      monitoredprocs.Clear();
      monitoredprocs.Add("w3wp");
      monitoredprocs.Add("iisexpresswp");
      Status.DisplayOrder = 6;
    }

    public override bool IsLicensed
    {
      get
      {
        return ((ServerState.LicenseState.Capabilities).BitCheck(FunctionCapabilities.FuncHostIISAASP));
      }
    }

    protected override bool StartProc()
    {
      const string Category = "Process";
      const string CounterName = "% Processor Time";

      Logger.LogVerbose("FunctionHostProcMonAgent: Clearing Data");
      processCountDown.Clear();
      processCountDownUpdate.Clear();
      processCounters.Clear();

      try
      {
        foreach (string name in monitoredprocs)
        {
          int cnt = 0;
          // Counter instances for repeated process names are named w3wp, w3wp#1 and so on, so only
          // the first two processes of each name get a counter. A third shows up in PerformTask as
          // missing. Any exception ends setup for the remaining names, and counters added before
          // it are kept.
          while (cnt < 2)
          {
            string nm = "";
            if (cnt > 0) nm = "#" + cnt;

            System.Diagnostics.PerformanceCounter pc = new System.Diagnostics.PerformanceCounter(Category, CounterName, name + nm, true);
            processCounters.Add(name + nm, pc);
            Logger.LogVerbose("FunctionHostProcMonAgent: Adding PerfCounter " + name + nm + " - for general poll");
            cnt++;
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogVerbose("FunctionHostProcMonAgent: Error Starting Performance Counters - " + e.ToString());
      }

      return true;
    }

    public override bool IsActive
    {
      get
      {
        return ServerState.Config.GetBoolParameter(ParameterNames.AimLinkFunctionHostMonitorActive);
      }
    }

    /// <summary>
    /// Counters are closed and disposed before the dictionary is cleared. The timestamp
    /// dictionaries are kept until the next StartProc clears them.
    /// </summary>
    protected override void StopProc(bool WaitForStop)
    {
      try
      {
        foreach (System.Diagnostics.PerformanceCounter PerfC in processCounters.Values)
        {
          PerfC.Close();
          PerfC.Dispose();
        }
      }
      catch (Exception e)
      {
        Logger.LogVerbose("FunctionHostProcMonAgent: Error Starting Performance Counters - " + e.ToString());
      }

      processCounters.Clear();
    }

    protected override bool PerformTask()
    {
      foreach (string name in monitoredprocs)
      {
        try
        {
          int cnt = 0;

          System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName(name);

          // Instances are named by position, like the counters, so three w3wp processes give the
          // keys w3wp, w3wp#1 and w3wp#2.
          while (cnt < procs.Count())
          {
            string nm = "";
            if (cnt > 0) nm = "#" + cnt;

            string SafeStr = name + nm;

            if (processCounters.ContainsKey(SafeStr))
            {
              System.Diagnostics.PerformanceCounter PerfC = processCounters[SafeStr];

              // NextValue reports use since the previous read of the same counter, so the first
              // read of a fresh counter can be 0, which counts as below the threshold.
              float f = PerfC.NextValue();

              if (!processCountDown.ContainsKey(SafeStr))
              {
                processCountDown.Add(SafeStr, DateTime.Now);
                processCountDownUpdate.Add(SafeStr, DateTime.Now);
              }

              processCountDownUpdate[SafeStr] = DateTime.Now;

              // processCountDown moves forward only while use is under KillPercent, so its age is
              // how long the instance has stayed busy. processCountDownUpdate moves forward on
              // every read.
              if (f < KillPercent)
              {
                processCountDown[SafeStr] = DateTime.Now;
              }
              else Logger.LogVerbose("FunctionHostProcMonAgent: - " + PerfC.InstanceName + ": CPU Level " + f.ToString() + "%");
            }
            else
            {
              Logger.LogVerbose("FunctionHostProcMonAgent: Procmon Pc doesn't contain " + SafeStr);
            }
            cnt++;
          }
        }
        catch (Exception e)
        {
          Logger.LogVerbose("FunctionHostProcMonAgent: Error Getting proc groups { " + e.ToString());
        }
      }

      try
      {
        // Example: an instance last under 80 percent at 10:00 and read again at 10:11 has a
        // countdown older than ten minutes and a recent update time, so it is acted on. An
        // instance that has vanished stops being updated and is skipped once its update time is
        // more than two minutes old.
        for (int i = 0; i < processCountDown.Count; i++)
        {
          string key = processCountDown.Keys.ElementAt(i);
          DateTime dtToCheck = processCountDown[key];
          DateTime dtToCheck2 = processCountDownUpdate[key];
          // if this proc is over the countdown, kill it.
          if (dtToCheck < DateTime.Now - KillTime)
          {
            if (dtToCheck2 > DateTime.Now.AddMinutes(-2))
            {
              bool StartPending = IsActive;
              Logger.LogVerbose("FunctionHostProcMonAgent: Process " + key + " is under pressure");
              ServerState.Messages.UpdateMessage(new Message("AimLinkMapper", "Process " + key + " is under pressure" + (!StartPending ? " - But AML is already starting - Waiting" : ""), MessageSeverity.Critical, MessageType.Agent));

              // The "ID Process" counter for the same instance name gives that instance's process
              // ID, which is then used to look up the process.
              System.Diagnostics.PerformanceCounter PerfC = new System.Diagnostics.PerformanceCounter("Process", "ID Process", key, true);
              try
              {
                int PID = (int)PerfC.NextValue();
                Logger.LogVerbose("FunctionHostProcMonAgent: PerfMon - PID = " + PID);
                if (StartPending)
                {
                  Logger.LogVerbose("FunctionHostProcMonAgent: Starting - " + PID);
                  System.Diagnostics.Process ProcToKill = System.Diagnostics.Process.GetProcessById(PID);

                  try
                  {
                    if (ProcToKill.ProcessName.ToLower() == "iisexpresswp".ToLower())
                    {
                      ServerState.Messages.UpdateMessage(new Message("AimLinkMapper", "Process " + key + " is under pressure" + " - Killing Function Host - Fully", MessageSeverity.Critical, MessageType.Agent));
                      // For iisexpresswp the managed service is restarted instead of the process
                      // being killed.
                      ITunesController.RestartManagedService();
                    }
                    else
                    {
                      ProcToKill.Kill();
                      ServerState.Messages.UpdateMessage(new Message("AimLinkMapper", "Process " + key + " is under pressure" + " - Killed ", MessageSeverity.Critical, MessageType.Agent));
                    }
                  }
                  catch (Exception e)
                  {
                    Logger.LogVerbose("FunctionHostProcMonAgent: Error Killing Process: " + e.ToString());
                  }
                  finally
                  {
                    ProcToKill.Dispose();
                    Logger.LogVerbose("FunctionHostProcMonAgent: Finished Killing Process");
                  }
                }
              }
              finally
              {
                if (PerfC != null)
                  PerfC.Dispose();
              }

              // The countdown restarts after acting, so the same instance is handled again only
              // after another ten busy minutes.
              processCountDown[key] = DateTime.Now;
            }
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogVerbose("FunctionHostProcMonAgent: Error iterating processes - " + e.ToString());
      }

      return false;
    }

    /// <summary>
    /// KillPercent is the CPU percentage, and KillTime is how long an instance must stay busy
    /// before it is handled.
    /// </summary>
    float KillPercent = 80;
    TimeSpan KillTime = new TimeSpan(0, 10, 0);
    List<string> monitoredprocs = new List<string>();

    Dictionary<string, DateTime> processCountDown = new Dictionary<string, DateTime>();
    Dictionary<string, DateTime> processCountDownUpdate = new Dictionary<string, DateTime>();

    Dictionary<string, System.Diagnostics.PerformanceCounter> processCounters = new Dictionary<string, System.Diagnostics.PerformanceCounter>();
  }
}
