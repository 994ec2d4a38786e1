/*
 * Reacts to disc arrivals by queuing the disc's video folder for conversion, but only when the
 * watch folder set up for that drive asks for automatic DVD conversion. On systems whose directory
 * separator is '/', a one-second timer compares snapshots of the mounted drives. Elsewhere a WMI
 * event watcher reports modifications of logical disks of drive type 5. Both paths end in
 * OnVolumeArrived or OnVolumeRemoved. StopProc releases whichever of the watcher and the timer
 * exists. The agent is licensed only when the capabilities include DvdConversion.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;
using elnoTo.Common;

namespace elnoTo.Agents
{
  class DriveArrivalAgent : AgentBase
  {
    ManagementEventWatcher _watcher = null;

    protected override void InitProc()
    {
      Name = "Machine Performance Monitor Startup";
      Description = EmbeddedResourceLoader.GetCachedString(19621);
      Stage = StartupStage.NotScheduled;
      Categories = AgentKind.Device;
    }

    public override bool IsLicensed
    {
      get
      {
        return ServerState.LicenseState.Capabilities.BitCheck(FunctionCapabilities.DvdConversion);
      }
    }

    protected override bool StartProc()
    {
      if (Path.DirectorySeparatorChar == '/')
      {
        // No WMI here: a disc arrives when a volume is mounted, so the mount table is compared every second
        _mounts = ReadMounts();
        _timer = new Timer(CheckMounts, null, 1000, 1000);
        return true;
      }

      try
      {
        // WMI checks for changes to disk instances every second and raises an event for each
        // match. The condition limits this to logical disks of drive type 5.
        WqlEventQuery q = new WqlEventQuery();
        q.EventClassName = "__InstanceModificationEvent";
        q.WithinInterval = new TimeSpan(0, 0, 1);      
          q.Condition = "TargetInstance ISA 'Win32_LogicalDisk' AND TargetInstance.DriveType=5";
        ManagementScope scope = new ManagementScope("root\\CIMV2");
        scope.Options.EnablePrivileges = true;
        scope.Options.Authority = null;
        scope.Options.Authentication = AuthenticationLevel.Default;
        scope.Options.EnablePrivileges = true;

        _watcher = new ManagementEventWatcher(scope, q);
        _watcher.EventArrived += new EventArrivedEventHandler(HandleEvent);
        // Start listening for events
        _watcher.Start();
      }
      catch (ManagementException e)
      {
        // A failure here is only logged and StartProc still returns true, so the agent keeps
        // running with no arrival detection on this path.
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19569) + e.ToString());
      }

      return true;
    }

    /// <summary>
    /// Unsubscribing with a new delegate instance works because delegates compare equal by target
    /// and method. Both fields are set to null, so a second stop does nothing.
    /// </summary>
    protected override void StopProc(bool WaitForStop)
    {
      if (_watcher != null)
      {
        _watcher.Stop();
        _watcher.EventArrived -= new EventArrivedEventHandler(HandleEvent);
        _watcher.Dispose();
      }
      _watcher = null;
      if (_timer != null)
        _timer.Dispose();
      _timer = null;
    }

    Timer _timer = null;
    System.Collections.Generic.Dictionary<string, string> _mounts = null;

    /// <summary>
    /// Keys drop the trailing '/', so a drive named "/media/disc/" is stored as "/media/disc". The
    /// value is the volume label, or null while the drive is not ready.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> ReadMounts()
    {
      System.Collections.Generic.Dictionary<string, string> mounts = new System.Collections.Generic.Dictionary<string, string>();
      foreach (DriveInfo di in DriveInfo.GetDrives())
        mounts[di.Name.TrimEnd('/')] = di.IsReady ? di.VolumeLabel : null;
      return mounts;
    }

    /// <summary>
    /// This runs on a timer thread. An arrival needs a key that is missing from the previous
    /// snapshot and a non-null label; a removal is a key that has vanished. If reading fails, the
    /// old snapshot is kept and the next tick compares against it.
    /// </summary>
    private void CheckMounts(object state)
    {
      System.Collections.Generic.Dictionary<string, string> mounts;
      try
      {
        mounts = ReadMounts();
      }
      catch (Exception e)
      {
        Logger.LogVerbose("Could not read the mounted drives: " + e.ToString());
        return;
      }
      // taken before the (slow) arrivals run, so a tick that comes meanwhile does not see the same disc again
      System.Collections.Generic.Dictionary<string, string> previous = _mounts;
      _mounts = mounts;
      foreach (string drive in mounts.Keys)
      {
        if (!previous.ContainsKey(drive) && mounts[drive] != null)
        {
          Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19423) + drive + EmbeddedResourceLoader.GetCachedString(19447) + mounts[drive]);
          OnVolumeArrived(drive, mounts[drive]);
        }
      }
      foreach (string drive in previous.Keys)
      {
        if (!mounts.ContainsKey(drive))
        {
          Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19437) + drive);
          OnVolumeRemoved(drive);
        }
      }
    }

    /// <summary>
    /// The event's target instance carries the new disk state. A non-null value in the label
    /// property counts as an arrival, and a null one counts as a removal.
    /// </summary>
    private void HandleEvent(object sender, EventArrivedEventArgs e)
    {
      ManagementBaseObject target = (ManagementBaseObject)e.NewEvent[EmbeddedResourceLoader.GetCachedString(19335)];
      string drive = (string)target[EmbeddedResourceLoader.GetCachedString(19376)];
      Console.WriteLine(drive);
      Console.WriteLine(target.Properties[EmbeddedResourceLoader.GetCachedString(19375)].Value);
      Console.WriteLine((string)target[EmbeddedResourceLoader.GetCachedString(19364)]);

      if (target.Properties[EmbeddedResourceLoader.GetCachedString(19375)].Value != null)
      {
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19423) + drive + EmbeddedResourceLoader.GetCachedString(19447) + target.Properties[EmbeddedResourceLoader.GetCachedString(19375)].Value);
        OnVolumeArrived(drive, (string)target.Properties[EmbeddedResourceLoader.GetCachedString(19375)].Value);
        return;
      }

      Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19437) + drive);
      OnVolumeRemoved(drive);
    }

    private void OnVolumeRemoved(string drive)
    {
    }

    /// <summary>
    /// Looks up a watch folder by the drive name, then by the drive name plus a suffix, and stops
    /// if neither exists or if AutoConvertDvd is off. If the first subfolder exists, that
    /// subfolder's path is queued. Otherwise, if the second subfolder exists, the drive root itself
    /// is queued. Every exception is caught and logged, so none escapes to the watcher or timer
    /// callback.
    /// </summary>
    private void OnVolumeArrived(string drive, string volumeName)
    {
      try
      {
        if (ServerState.WatchFolders == null)
          return;

        WatchFolder folder = ServerState.WatchFolders.GetWatchFolder(drive);
        if (folder == null)
          folder = ServerState.WatchFolders.GetWatchFolder(drive + EmbeddedResourceLoader.GetCachedString(19206));
        if (folder == null)
          return;

        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19204));
        if (!folder.WatchFolderConversionSettings.ConversionFlags.BitCheck(WatchFolderConversionFlags.AutoConvertDvd))
          return;

        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19312) + folder.WatchFolderConversionSettings.DestinationFolder + EmbeddedResourceLoader.GetCachedString(4988));
        string videoPath = drive + EmbeddedResourceLoader.GetCachedString(19104);
        DirectoryInfo videoDir = new DirectoryInfo(videoPath);
        if (videoDir.Exists)
        {
          Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19166));
          ServerState.AgentHost.GetAgent<DvdConversionAgent>().QueuePathChecked(videoPath, true);
        }
        else
        {
          string altPath = drive + EmbeddedResourceLoader.GetCachedString(18949);
          DirectoryInfo altDir = new DirectoryInfo(altPath);
          if (altDir.Exists)
          {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19007));
            ServerState.AgentHost.GetAgent<DvdConversionAgent>().QueuePathChecked(drive, true);
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19047) + e.ToString());
      }
    }
  }
}
