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
      try
      {
        WqlEventQuery q = new WqlEventQuery();
        q.EventClassName = "__InstanceCreationEvent";
        q.WithinInterval = new TimeSpan(0, 0, 1);      
          q.Condition = "TargetInstance ISA 'Win32_Processor' AND TargetInstance.CPUStatus=1 AND TargetInstance.DeviceID='CPU0'";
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
        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(19569) + e.ToString());
      }

      return true;
    }

    protected override void StopProc(bool WaitForStop)
    {
      if (_watcher != null)
      _watcher.Stop();
    }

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

    private void OnVolumeArrived(string drive, string volumeName)
    {
      try
      {
        if (ServerState.Playback == null)
          return;

        WatchFolder folder = ServerState.Playback.GetWatchFolder(drive);
        if (folder == null)
          folder = ServerState.Playback.GetWatchFolder(drive + EmbeddedResourceLoader.GetCachedString(19206));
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
