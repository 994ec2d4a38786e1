/*
 * Tracks live transcoding streams and the clients attached to each, and picks transcode maps for a
 * requested file from an XML configuration. A request passes through ResolveTranscodeMaps, which
 * looks up the file and hands its name to SelectTranscodeMaps. That method matches device profiles
 * against the client's IP, DLNA renderer, custom headers and user agent, gathers maps from the
 * profile's group through GetMatchingMaps, orders them by priority and caches the top map for
 * local clients. Streams join the shared list through RegisterClient. They leave through
 * ReleaseStreamClient once no client remains, which aborts the transcoder and deletes the stream's
 * temporary folder. LoadConfig rereads the file only when its write time is newer, and it swaps
 * the config in only after templates, plugin availability and ids have been applied.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using elnoTo.Common.Transcoding;
using elnoTo.WCF;
using System.Linq;
using elnoTo.Common.Plugins;
using System.Net;
using System.Text.RegularExpressions;
using elnoTo.Common;
using elnoTo.Agents;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

namespace elnoTo.Transcoding
{
   internal static class TranscodeManager
   {
      /// <summary>
      /// Holds the last fully processed configuration. It is null until LoadConfig first reads a
      /// file, and it is replaced as a whole by a new object, so readers never see a half-applied
      /// load.
      /// </summary>
      private static TranscodeMapConfig config = null;
      /// <summary>
      /// Shared list of active streams, also used as the lock object for every change to streams
      /// and their client lists.
      /// </summary>
      private static List<TranscodeStream> streams = new List<TranscodeStream>();
      private static HomeServerService service = new HomeServerService();
      /// <summary>
      /// Keyed by file extension, client IP and user agent; each value is the highest-priority map
      /// last chosen for that combination. It is cleared on every config reload, because its maps
      /// belong to the previous config object.
      /// </summary>
      private static Dictionary<string, TranscodeMap> mapCache = new Dictionary<string, TranscodeMap>();
      /// <summary>
      /// Each read calls LoadConfig first, so an edited file on disk is picked up; the result is
      /// still null if no file has ever loaded.
      /// </summary>
      public static TranscodeMapConfig Config
      {
         get
         {
            LoadConfig();
            return config;
         }
      }
      private static string ConfigFilePath
      {
         get
         {
            // The copy in the user-specific directory wins when it exists; otherwise the same file
            // name in the service install folder is used. SaveConfig writes to whichever path this
            // returns.
            string fileName = Path.Combine(ConfigurationStatic.UserSpecificDirectory, EmbeddedResourceLoader.GetCachedString(89516));
            if (File.Exists(fileName))
               return fileName;
            else
               return Path.Combine(Common.Install.Checks.elnoToServiceInstallFolder.FullName, EmbeddedResourceLoader.GetCachedString(89516));
         }
      }
      /// <summary>
      /// Releases each stream with a null client, so only the empty-client check in
      /// ReleaseStreamClient runs for it. The lock is reentrant, so the nested lock taken by
      /// ReleaseStreamClient does not block here.
      /// </summary>
      public static void StopAllStreams()
      {
         Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89553));
         lock (streams)
         {
            // A snapshot is iterated because ReleaseStreamClient may remove entries from streams,
            // and changing a List during a foreach over it throws.
            List<TranscodeStream> activeStreams = streams.ToList();
            for (int i = activeStreams.Count - 1; i >= 0; i-- )
            {
               TranscodeStream ts = activeStreams[i];
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89355) + ts.Guid + EmbeddedResourceLoader.GetCachedString(89389));
               ReleaseStreamClient(ts, null);
            }
         }
         Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89423));
      }
      /// <summary>
      /// Marks each stream whose transcoder PID equals the exited process's id as complete, but
      /// only on exit code zero, so FindRunningStream can still return it after the process has
      /// ended. Reading ExitCode throws if the process has not exited, so callers must invoke this
      /// after exit.
      /// </summary>
      public static void MarkProcessExited(Process proc)
      {
         lock (streams)
         {
            foreach (var ts in streams)
               if (ts.TranscodePID == proc.Id && proc.ExitCode == 0)
                  ts.IsComplete = true;
         }
      }
      /// <summary>
      /// Finds the first stream whose Guid occurs in the requested prefix and refreshes LastSeen
      /// for the requesting IP, which keeps that client from being dropped by RemoveStaleClients.
      /// It then returns the stream's temporary directory joined by plain string concatenation to
      /// what is left of the prefix. The result is null when no stream matches.
      /// </summary>
      public static string GetStreamDirectoryForClient(string filePrefix, TranscodeClient client)
      {
         lock (streams)
         {
            foreach (var ts in streams)
               if (filePrefix.Contains(ts.Guid))
               {
                  // Every occurrence of the fixed prefix plus the Guid is removed, and the
                  // remainder is appended as is, with no separator inserted.
                  string existingFileName = filePrefix.Replace(EmbeddedResourceLoader.GetCachedString(26090) + ts.Guid, "");
                  foreach (var tc in ts.Clients)
                     if (tc.IP == client.IP)
                        tc.LastSeen = DateTime.Now;
                  return ts.TranscodeTemporaryDirectory + existingFileName;
               }          
         }
         return null;
      }
      /// <summary>
      /// Releases the client's IP from every stream it is attached to; streams left with no clients
      /// are torn down by ReleaseStreamClient.
      /// </summary>
      public static void StopStreamsForClient(TranscodeClient client)
      {
         Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89442) + client.ToString() + EmbeddedResourceLoader.GetCachedString(89328));
         lock (streams)
         {
            List<TranscodeStream> activeStreams = streams.ToList();
            for (int i = activeStreams.Count - 1; i >= 0; i--)
            {
               var ts = activeStreams[i];
               // The index runs backwards so that j stays valid after ReleaseStreamClient removes
               // an entry from Clients.
               for (int j = ts.Clients.Count - 1; j >= 0; j--)
               {
                  var c = ts.Clients[j];
                  if (client.IP == c.IP)
                  {
                     Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89323) + ts.Guid + EmbeddedResourceLoader.GetCachedString(89133) + client.ToString());
                     ReleaseStreamClient(ts, c);
                  }
               }
            }
         }
      }
      /// <summary>
      /// Clients unseen for more than five minutes are released, and a stream that already has no
      /// clients is stopped. LastSeen is refreshed only by RegisterClient and
      /// GetStreamDirectoryForClient. Both loops iterate snapshots because releasing changes
      /// Clients and streams.
      /// </summary>
      public static void RemoveStaleClients()
      {
         lock (streams)
         {
            foreach (var ts in streams.ToList())
            {
               if (ts.Clients.Count > 0)
               {
                  foreach (var c in ts.Clients.ToList())
                  {
                     // Example: with a LastSeen of 10:00, a check at 10:06 compares against 10:01,
                     // so the client is released; a check at 10:04 keeps it.
                     if (c.LastSeen < DateTime.Now.AddMinutes(-5))
                     {
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(89167) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88983));
                        ReleaseStreamClient(ts, c);
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88999));
                     }
                  }
               }
               else
               {
                  StopStream(ts);
               }
            }
         }
      }
      /// <summary>
      /// The map id is compared case-insensitively. A matching stream whose process has stopped
      /// without being marked complete is not returned, and null results.
      /// </summary>
      public static TranscodeStream FindRunningStream(UInt64 persistentTranscodedID, string mapId)
      {
         lock (streams)
         {
            foreach (var ts in streams)
            {
               if (ts.TranscodedPersistentID == persistentTranscodedID && ts.TranscodeMap.Id.ToLower() == mapId.ToLower())
               {
                  if (ts.IsTranscodingProcessRunning || ts.IsComplete)
                     return ts;
               }
            }
         }
         return null;
      }
      public static string TemporaryFolder
      {
         get
         {
            string tempFolder = Common.Install.Checks.TranscodingTemporaryFolder;
            // The configured folder is used only when it is set and already exists. The fallback
            // under the user directory may not exist yet; GetTemporaryPath creates it.
            if (tempFolder == null || tempFolder == "" || !Directory.Exists(tempFolder))            
               tempFolder = Path.Combine(ConfigurationStatic.UserSpecificDirectory, EmbeddedResourceLoader.GetCachedString(89059));
            return tempFolder;
         }
      }
      /// <summary>
      /// Directory.CreateDirectory does nothing for an existing folder, so repeated calls with the
      /// same streamId reuse one folder.
      /// </summary>
      public static string GetTemporaryPath(string streamId)
      {
         string folderName = TemporaryFolder;
         if (!Directory.Exists(folderName))
            Directory.CreateDirectory(folderName);
         folderName = Path.Combine(folderName, streamId);
         Directory.CreateDirectory(folderName);
         return folderName;
      }
      /// <summary>
      /// Deletes every subfolder of the temporary root. It does not consult the streams list, so
      /// folders of registered streams are removed too.
      /// </summary>
      public static void CleanupOldDirectories()
      {
         string tempFolderRoot = TemporaryFolder;
         if (Directory.Exists(tempFolderRoot))
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88851));
            DirectoryInfo[] folders = new DirectoryInfo(tempFolderRoot).GetDirectories();
            foreach (var folder in folders)
            {
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88931) + folder.FullName + EmbeddedResourceLoader.GetCachedString(88742));
               DeleteDirectoryRecursive(folder.FullName);
            }
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88785));
         }
      }
      /// <summary>
      /// A null or empty folder is ignored. The method deletes only the files that match the search
      /// pattern directly in the folder, not in its subfolders, and then calls the non-recursive
      /// Directory.Delete, which fails if anything remains. Any exception is logged and swallowed,
      /// so ReleaseStreamClient still removes the stream even when the folder stays.
      /// </summary>
      public static void DeleteDirectoryRecursive(string folder)
      {
         if (folder != null && folder != "")
         {
            try
            {
               foreach (FileInfo f in new DirectoryInfo(folder).GetFiles(EmbeddedResourceLoader.GetCachedString(36458)))
                  f.Delete();
               Directory.Delete(folder);
            }
            catch (Exception ex)
            {
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88598) + folder + EmbeddedResourceLoader.GetCachedString(88662) + ex.ToString());
            }
         }
      }
      /// <summary>
      /// Adds the stream to the list if it is new, then identifies the client by IP alone. A known
      /// IP only gets its LastSeen refreshed; otherwise the passed client object is stored with the
      /// current time. Two clients behind one IP therefore share a single entry.
      /// </summary>
      public static void RegisterClient(TranscodeStream ts, TranscodeClient client)
      {
         bool log = ServerState.Config.GetBoolParameter(elnoTo.Common.ParameterNames.TranscodingDebugLog);
         lock (streams)
         {
            if (log)
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88640) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88452) + client.ToString());
            if (!streams.Contains(ts))
               streams.Add(ts);
            bool existingClientFound = false;
            foreach (var c in ts.Clients)
               if (c.IP == client.IP)
               {
                  c.LastSeen = DateTime.Now;
                  existingClientFound = true;
               }
            if (!existingClientFound)
            {
               client.LastSeen = DateTime.Now;
               ts.Clients.Add(client);
            }
         }
      }
      public static void StopStream(TranscodeStream ts)
      {
         ReleaseStreamClient(ts, null);
      }
      /// <summary>
      /// With a client, removes the first entry with the same IP. With null, nothing is removed and
      /// only the empty check runs. Once Clients is empty, the transcoder is aborted, the temporary
      /// folder is deleted and the stream leaves the list. Callers such as StopStreamsForClient
      /// already hold the lock, which is reentrant.
      /// </summary>
      public static void ReleaseStreamClient(TranscodeStream ts, TranscodeClient client)
      {
         bool log = ServerState.Config.GetBoolParameter(elnoTo.Common.ParameterNames.TranscodingDebugLog);
         lock (streams)
         {
            if (client != null)
            {
               if (log)
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88483) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88558) + client.ToString());
               foreach (var c in ts.Clients)
                  if (c.IP == client.IP)
                  {
                     ts.Clients.Remove(c);
                     if (log)
                        Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88483) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88341));
                     // The break is required: continuing the foreach after Remove would throw
                     // InvalidOperationException.
                     break;
                  }
            }
            if (ts.Clients.Count == 0)
            {
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88483) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88326));
               // An abort failure is only logged, so the folder deletion and removal from the list
               // still happen.
               try
               {
                  ts.Transcoder.TranscodeAborted(ts);
               }
               catch (Exception ex)
               {
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88483) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88446) + ex.ToString());
               }
               DeleteDirectoryRecursive(ts.TranscodeTemporaryDirectory);
               streams.Remove(ts);
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88483) + ts.Guid + EmbeddedResourceLoader.GetCachedString(88461) + ts.TranscodePID + EmbeddedResourceLoader.GetCachedString(88216));
            }
         }
      }
      /// <summary>
      /// Write time of the last config file read. It starts at DateTime.MinValue, so the first
      /// LoadConfig on an existing file always parses it; lowering the value forces a reread.
      /// </summary>
      public static DateTime ConfigLastWriteTime { get; set; }
      public static List<TranscodeMap> ResolveTranscodeMaps(UInt64 id, string ClientIPAddress, string UserAgent, string CustomHeaders, int RequestType)
      {
         // The service lookup is tried first; the server's cached file list is a fallback. If
         // neither finds the persistent id, the result is null.
         CachedFile targetfile = service.GetCachedFileDetails(id, CachedFileDetailLevel.FromDatabase);
         if (targetfile == null)
            targetfile = ServerState.CachedFiles.GetFileByPersistentId(id, CachedFileDetailLevel.FromDatabase);
         if (targetfile == null)
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88262) + id);
            return null;
         }
         Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88208) + id + EmbeddedResourceLoader.GetCachedString(88276) + targetfile.Filename);
         return SelectTranscodeMaps(targetfile.Filename, ClientIPAddress, UserAgent, CustomHeaders, RequestType);
      }
      public static void ClearMapCache()
      {
         lock (mapCache)
         {
            mapCache.Clear();
         }
      }
      private static void CacheMap(string filename, string ClientIPAddress, string UserAgent, TranscodeMap selectedTranscodemap)
      {
         string extension = new System.IO.FileInfo(filename).Extension;
         // Null parts become empty strings. Extension keeps its leading dot, so "movie.mkv"
         // contributes ".mkv". The path is not part of the key, so files with the same extension
         // share one entry per IP and user agent.
         string key = (extension == null ? "" : extension) + EmbeddedResourceLoader.GetCachedString(17636) + (ClientIPAddress == null ? "" : ClientIPAddress)  + EmbeddedResourceLoader.GetCachedString(17636) + (UserAgent == null ? "" : UserAgent);
         lock (mapCache)
         {
            if (mapCache.ContainsKey(key)) mapCache[key] = selectedTranscodemap; else mapCache.Add(key, selectedTranscodemap);
         }
      }
      public static TranscodeMap FindCachedMap(string filename, string ClientIPAddress, string UserAgent)
      {
         string extension = new System.IO.FileInfo(filename).Extension;
         // Must build exactly the key CacheMap builds, or lookups miss.
         string key = (extension == null ? "" : extension) + EmbeddedResourceLoader.GetCachedString(17636) + (ClientIPAddress == null ? "" : ClientIPAddress)  + EmbeddedResourceLoader.GetCachedString(17636) + (UserAgent == null ? "" : UserAgent);
         lock (mapCache)
         {
            if(mapCache.ContainsKey(key))
               return mapCache[key];
         }
         return null;
      }
      /// <summary>
      /// Returns null when both IP and user agent are null, when no config or no groups exist, or
      /// on an exception. It returns an empty list when the config loads but no profile yields an
      /// available map.
      /// </summary>
      public static List<TranscodeMap> SelectTranscodeMaps(string filename, string ClientIPAddress, string UserAgent, string CustomHeaders, int RequestType)
      {
         if (ClientIPAddress == null && UserAgent == null)
            return null;
         bool log = ServerState.Config.GetBoolParameter(elnoTo.Common.ParameterNames.TranscodingDebugLog);
         // A missing user agent is filled from the last one the web server saw from this IP. The
         // null-conditional yields null when there is no web server host, and the agent is then
         // left unchanged.
         if (UserAgent == null || UserAgent == "")
         {
            string lastUserAgent = ServerState.AgentHost.GetAgent<WebServerAgent>().WebServerHost?.GetLastUserAgentForIPAddress(ClientIPAddress);
            if (!string.IsNullOrEmpty(lastUserAgent))
               UserAgent = lastUserAgent;
         }
         // Only request type 1 consults the cache; other types recompute the maps and refresh the
         // cache entry.
         if(RequestType == 1)
         {
            var tm = FindCachedMap(filename, ClientIPAddress, UserAgent);
            if (tm != null)
               return new List<TranscodeMap>() { tm };
         }
         try
         {
            LoadConfig();
            bool isExternalClient = false;
            try
            {
               // A client outside the local subnet is external. An unparsable IP throws and is
               // treated as local.
               if(ClientIPAddress!=null && ClientIPAddress!="")
                  isExternalClient = !LocalSubnetDetect.IsInLocalSubnet(IPAddress.Parse(ClientIPAddress));
            }
            catch (Exception ex)
            {  // will fail if IP invalid
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88114) + ex.ToString());
               isExternalClient = false; 
            }
            if (config == null) return null;
            if (config.TranscodeMapGroups == null || config.TranscodeMapGroups.Count == 0) return null;       
            List<TranscodeMap> mapsFound = new List<TranscodeMap>();
            var deviceProfiles = ServerState.DeviceProfiles.LoadProfiles();
            if (ServerState.Config.GetBoolParameter(elnoTo.Common.ParameterNames.OrderDeviceProfilesByPriority))
            {
               // OrderBy sorts ascending and Reverse flips the result, so the highest priority
               // comes first: priorities 1, 5, 3 become 5, 3, 1. Without the setting, the order
               // from LoadProfiles is kept.
               deviceProfiles = deviceProfiles.OrderBy(it => it.Priority).ToList();
               deviceProfiles.Reverse();
            }
               var devicesFound = ServerState.AgentHost.GetAgent<DlnaRendererAgent>().KnownRenderers;
               // first check device profiles
               foreach (var bestDevice in deviceProfiles)
               {
                  // Once a profile has produced maps, every later profile is skipped.
                  if (!bestDevice.Active || mapsFound.Count != 0) 
                     continue;
                  if(log)
                     Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(88181) + bestDevice.MatchIP + EmbeddedResourceLoader.GetCachedString(83846) + ClientIPAddress + EmbeddedResourceLoader.GetCachedString(83889) + bestDevice.MatchUserAgent + EmbeddedResourceLoader.GetCachedString(83929) + UserAgent);
                  bool matchedUPNPrenderer = false; // default value
                  foreach (var device in devicesFound.Values)
                  {
                     // A renderer matches only at the same IP, and either its friendly name
                     // matches the label regex or its UDN equals the profile's UDN
                     // case-insensitively.
                     if (device.IP == ClientIPAddress && ((bestDevice.MatchDLNALabel != null && device.FriendlyName != null && Regex.IsMatch(device.FriendlyName, bestDevice.MatchDLNALabel, RegexOptions.IgnoreCase)) || (bestDevice.MatchDLNAUDN != null && device.UDN != null && device.UDN.ToLower() == bestDevice.MatchDLNAUDN.ToLower())))
                     {
                        if (log)
                           Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83917) + device.FriendlyName);
                        matchedUPNPrenderer = true;
                        break;
                     }  
                  }
                  // A profile with neither DLNA criterion counts as matched for every client.
                  if ((bestDevice.MatchDLNALabel == null || bestDevice.MatchDLNALabel == "") && (bestDevice.MatchDLNAUDN == null || bestDevice.MatchDLNAUDN == ""))
                     matchedUPNPrenderer = true;
                  if (matchedUPNPrenderer)
                  { // we've matched the i.p. and DLNA profile of the device
                     bool matchedCustomHeaders = false; // default value
                     if (bestDevice.MatchCustomHTTPHeader != null && bestDevice.MatchCustomHTTPHeader != null && bestDevice.MatchCustomHTTPHeader != "")
                     {
                        // The profile rule and CustomHeaders are both pipe-separated pairs. The
                        // key is the text before the first separator and the pattern is the text
                        // after it. One pair whose keys are equal case-insensitively and whose
                        // received value matches the regex is enough.
                        if (bestDevice.MatchCustomHTTPHeader.Contains(EmbeddedResourceLoader.GetCachedString(15877)) && CustomHeaders != null)
                        {
                           string[] headerPairs = bestDevice.MatchCustomHTTPHeader.Split('|');
                           foreach (string header in headerPairs)
                           {
                              if (log)
                                 Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83762) + bestDevice.Guid + EmbeddedResourceLoader.GetCachedString(83822) + bestDevice.MatchCustomHTTPHeader + EmbeddedResourceLoader.GetCachedString(83608) + CustomHeaders);
                              if (!header.Contains(EmbeddedResourceLoader.GetCachedString(15877)))
                                 continue;
                              string deviceProfileCustomHeaderkey = header.Substring(0, header.IndexOf(EmbeddedResourceLoader.GetCachedString(15877))).Trim();
                              string deviceProfileCustomHeaderPartOfMatchingExpression = header.Substring(header.IndexOf(EmbeddedResourceLoader.GetCachedString(15877)) + 1).Trim();
                              string[] receivedHeaders = CustomHeaders.Split('|');
                              foreach (string receivedHeader in receivedHeaders)
                              {
                                 if (receivedHeader.Contains(EmbeddedResourceLoader.GetCachedString(15877)))
                                 {
                                    string receivedHeaderKey = receivedHeader.Substring(0, receivedHeader.IndexOf(EmbeddedResourceLoader.GetCachedString(15877))).Trim();
                                    string receivedHeaderExpression = receivedHeader.Substring(receivedHeader.IndexOf(EmbeddedResourceLoader.GetCachedString(15877)) + 1).Trim();
                                    if (deviceProfileCustomHeaderkey.ToLower().Trim().Equals(receivedHeaderKey.ToLower().Trim()))
                                    { // matched the header key from this device profile expression
                                       if (Regex.IsMatch(receivedHeaderExpression, deviceProfileCustomHeaderPartOfMatchingExpression, RegexOptions.IgnoreCase))
                                       {
                                          matchedCustomHeaders = true;
                                          if (log)
                                             Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83592) + receivedHeaderKey + EmbeddedResourceLoader.GetCachedString(83705) + receivedHeaderExpression + EmbeddedResourceLoader.GetCachedString(83700) + deviceProfileCustomHeaderkey + EmbeddedResourceLoader.GetCachedString(83608) + deviceProfileCustomHeaderPartOfMatchingExpression);
                                       }
                                    }
                                 }
                              }
                           }
                        }
                     }
                     // A profile that has a header rule but no match, including when CustomHeaders
                     // is null, is skipped.
                     if (bestDevice.MatchCustomHTTPHeader != null && bestDevice.MatchCustomHTTPHeader != "" && matchedCustomHeaders == false)
                        continue;
                     // we matched custom HTTP headers if required
                     if (bestDevice.MatchIP == null || bestDevice.MatchIP == "" || (ClientIPAddress != null && Regex.IsMatch(ClientIPAddress, bestDevice.MatchIP, RegexOptions.IgnoreCase)))
                     {  // we've matched the i.p. of the device
                        if (ClientIPAddress != null && ClientIPAddress.Equals(bestDevice.MatchIP))
                        {
                           if (log)
                              Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83483));
                        }
                        if (bestDevice.MatchUserAgent == null || bestDevice.MatchUserAgent == "" || (UserAgent != null && Regex.IsMatch(UserAgent, bestDevice.MatchUserAgent, RegexOptions.IgnoreCase)))
                        { // we've matched the user agent so break now as we have the transcode group we need selected
                           if(bestDevice.MatchUserAgent != null && bestDevice.MatchUserAgent != "" && UserAgent != null && Regex.IsMatch(UserAgent, bestDevice.MatchUserAgent, RegexOptions.IgnoreCase)) 
                              if (log)
                                 Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83498));
                           // Group ids are compared case-insensitively, and the maps of each
                           // matching group are added. If none are found, the loop goes on to the
                           // next profile.
                           foreach (var tmg in config.TranscodeMapGroups)
                           {
                              if (bestDevice.TranscodeGroup.ToLower() == tmg.Id.ToLower())
                              {
                                 List<TranscodeMap> thisMaps = GetMatchingMaps(tmg, filename);
                                 foreach(var m in thisMaps)
                                 {
                                    if (log)
                                       Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83569) + m.ToString());
                                    mapsFound.Add(m);
                                 }
                              }
                           }
                           if (mapsFound.Count > 0)
                           {  // now go through first matching map group and return a list of compatible transcoders ordered by their priority for the client
                              break;
                           }
                        }
                     }                  
                  }
               }
            // Example with internal priorities A=2, B=5, C=2: the stable OrderBy gives A, C, B and
            // Reverse gives B, C, A, so ties come out in reverse config order.
            List<TranscodeMap> filteredMapsFound = null;
            if(isExternalClient)
               filteredMapsFound = mapsFound.OrderBy(it => it.ExternalPriority).Reverse().ToList();
            else
               filteredMapsFound = mapsFound.OrderBy(it => it.InternalPriority).Reverse().ToList();
            // Only local clients are cached, and only the top map is stored.
            if(!isExternalClient && filteredMapsFound.Count > 0)
               CacheMap(filename, ClientIPAddress, UserAgent, filteredMapsFound[0]);
            return filteredMapsFound;
         }
         catch (Exception ex)
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83390) + ex.ToString());
         }
         finally
         {
            if(log)
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83403));
         }
         return null;
      }
      /// <summary>
      /// A map qualifies when its extension regex matches the file's dotted extension and its path
      /// regex matches the full filename, with an empty pattern accepting anything, and when it is
      /// available. The patterns are unanchored: "mp4" matches ".mp4". Config order is kept.
      /// </summary>
      public static List<TranscodeMap> GetMatchingMaps(TranscodeMapGroup TranscodeGroup, string filename)
      {
         FileInfo f = new FileInfo(filename);
         string extension = f.Extension;
         List<elnoTo.Common.Transcoding.TranscodeMap> mapsFound = new List<elnoTo.Common.Transcoding.TranscodeMap>();
         foreach(var trm in TranscodeGroup.TranscodeMaps)
         {
            if ((trm.Extension == null || trm.Extension == "" || Regex.IsMatch(extension, trm.Extension, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
               && (trm.Path == null || trm.Path == "" || Regex.IsMatch(filename, trm.Path, System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
            {
               if (trm.IsAvailable)
                  mapsFound.Add(trm);
            }
         }
         return mapsFound;
      }
      public static void LoadConfig()
      {
         try
         {
            string configFile = ConfigFilePath;
            if (File.Exists(configFile))
            {
               FileInfo fi = new FileInfo(configFile);
               // ConfigLastWriteTime is updated before parsing, so a file that fails to parse is
               // not retried until it is written again, and the previous config stays in use.
               if (fi.LastWriteTime > ConfigLastWriteTime)
               {
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83293));
                  ConfigLastWriteTime = fi.LastWriteTime;
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83084) + fi.FullName + EmbeddedResourceLoader.GetCachedString(21911));
                  TranscodeMapConfig tmpConfig;
                  // DTD processing is prohibited and there is no resolver, so the XML cannot pull
                  // in external entities.
                  using (TextReader reader = new StreamReader(configFile))
                  using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                  {
                     XmlSerializer xs = new XmlSerializer(typeof(TranscodeMapConfig));
                     tmpConfig = (TranscodeMapConfig)xs.Deserialize(xmlReader);
                  }
                  // ApplyTemplates must run before SetAvailability, because inheritance sets the
                  // Transcoder name that IsMapAvailable looks up.
                  ApplyTemplates(tmpConfig);
                  SetAvailability(tmpConfig);
                  lock (mapCache)
                  {
                     mapCache.Clear();
                  }
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83150));
                  // Ids are assigned after templates are applied, so a generated id can never be
                  // the target of an Inherit.
                  AssignMissingIds(tmpConfig);
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(82965));
                  foreach (var trm in tmpConfig.Templates)
                     Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41624) + trm.ToString());
                  // Assigned only after all processing, so readers of config never see a partly
                  // built object.
                  config = tmpConfig;
                  Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83006));
               }
            }
            else
               Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83437));
         }
         catch (Exception ex)
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(83023) + ex.ToString());
         }
      }
      /// <summary>
      /// Availability is computed once per load; adding plugins later has no effect until the next
      /// reload.
      /// </summary>
      private static void SetAvailability(TranscodeMapConfig mapConfig)
      {  // set each map's IsAvailable property
         foreach (var tm in mapConfig.Templates)
            tm.IsAvailable = IsMapAvailable(tm);
         foreach (var tmg in mapConfig.TranscodeMapGroups)
            foreach (var tm in tmg.TranscodeMaps)
               tm.IsAvailable = IsMapAvailable(tm);
      }
      /// <summary>
      /// Maps without an explicit Id get a fresh GUID on every reload unless SaveConfig has written
      /// them back. An older map id passed to FindRunningStream then no longer matches.
      /// </summary>
      private static void AssignMissingIds(TranscodeMapConfig mapConfig)
      {  // assign a GUID to each pre-defined transcode map which doesn't have one
         foreach (var tm in mapConfig.Templates)
            if (tm.Id == null || tm.Id == "")
               tm.Id = Guid.NewGuid().ToString();
         foreach (var tmg in mapConfig.TranscodeMapGroups)
            foreach (var tm in tmg.TranscodeMaps)
               if (tm.Id == null || tm.Id == "")
                  tm.Id = Guid.NewGuid().ToString();
      }
      /// <summary>
      /// The first plugin whose TranscoderName equals the map's Transcoder case-insensitively
      /// decides through ValidateMap; with no such plugin the map is unavailable.
      /// </summary>
      private static bool IsMapAvailable(TranscodeMap trm)
      {
         if (trm == null)
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(82845));
            return false;
         }
         foreach (var plugin in Plugins)
         {
            if (plugin.TranscoderName.ToLower() == trm.Transcoder.ToLower())
            {
               return plugin.ValidateMap(trm);
            }
         }
         return false;
      }
      private static void ApplyTemplates(TranscodeMapConfig mapConfig)
      {  // import templates setting based on inheritance. NOTE: executed after known transcoders loaded
         // Templates are indexed by Id; templates without an Id are ignored, and for a duplicate
         // Id the first template wins.
         Dictionary<string, TranscodeMap> templateList = new Dictionary<string, TranscodeMap>();
         foreach (var tm in mapConfig.Templates)
         {  // cicle through templates and make a list which can be looked up for inheritance
            if (tm.Id != null && tm.Id != "" && templateList.ContainsKey(tm.Id) == false)
               templateList.Add(tm.Id, tm);
         }
         foreach (var tmg in mapConfig.TranscodeMapGroups)
         {  // cicle through maps in groups and make a list which can be looked up for inheritance
            foreach (var tm in tmg.TranscodeMaps)
            {
               // Inheriting copies the listed fields over the map's own values. Extension, Path,
               // priorities and Id stay the map's own.
               if (tm.Inherit != null && tm.Inherit != "" && templateList.ContainsKey(tm.Inherit))
               {
                  TranscodeMap tmp = templateList[tm.Inherit];
                  tm.Profile = tmp.Profile;
                  tm.Params = tmp.Params;
                  tm.Name = tmp.Name;
                  tm.Transcoder = tmp.Transcoder;
                  tm.TranscodeMimeType = tmp.TranscodeMimeType;
                  tm.AdditionalRESParams = tmp.AdditionalRESParams;
                  tm.FakeContentLength = tmp.FakeContentLength;
                  tm.DLNAContentFeatures = tmp.DLNAContentFeatures;
                  // Async is copied into a new object so the map does not share the template's
                  // instance; a template without Async clears the map's.
                  if (tmp.Async != null)
                  {
                     tm.Async = new Async();
                     tm.Async.RedirectURL = tmp.Async.RedirectURL;
                     tm.Async.ReadyTriggerFile = tmp.Async.ReadyTriggerFile;
                     tm.Async.ReadyTriggerKey = tmp.Async.ReadyTriggerKey;
                     tm.Async.ReadyTriggerSizeMB = tmp.Async.ReadyTriggerSizeMB;
                     tm.Async.ReadyTriggerTimeSeconds = tmp.Async.ReadyTriggerTimeSeconds;
                  }
                  else
                     tm.Async = null;
               }
               else
                  tm.Name = EmbeddedResourceLoader.GetCachedString(82849);
            }
         }
      }
      /// <summary>
      /// Serializes the in-memory config, including inherited values and generated ids, to
      /// ConfigFilePath. Errors are logged. The write moves the file's write time forward, so the
      /// next LoadConfig rereads and reprocesses it.
      /// </summary>
      public static void SaveConfig()
      {
         try
         {
            string configFile = ConfigFilePath;
            using (TextWriter writer = new StreamWriter(configFile))
            {
               XmlSerializer xs = new XmlSerializer(typeof(TranscodeMapConfig));
               xs.Serialize(writer, config);
               writer.Close();
            }
         }
         catch (Exception ex)
         {
            Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(82852) + ex.ToString());
         }
      }
      private static List<ElnoToTranscodePlugin> plugins = new List<ElnoToTranscodePlugin>();
      /// <summary>
      /// Plugins are loaded on first use; if the scan finds none, every access scans again.
      /// </summary>
      public static List<ElnoToTranscodePlugin> Plugins
      {
         get
         {
            if (plugins.Count == 0)            
               LoadPlugins();
            return plugins;
         }
      }
      /// <summary>
      /// Clears the list first so repeated calls do not duplicate entries. It then creates one
      /// instance, through the parameterless constructor, of each type in the executing assembly
      /// that derives directly or indirectly from ElnoToTranscodePlugin.
      /// </summary>
      public static void LoadPlugins()
      {
         plugins.Clear();
         Assembly thisExeAssembly = Assembly.GetExecutingAssembly();
         foreach (var type in thisExeAssembly.GetTypes())
         {
            if (type.IsSubclassOf(typeof(ElnoToTranscodePlugin)))
            {
               ElnoToTranscodePlugin plugin = (ElnoToTranscodePlugin)Activator.CreateInstance(type);
               plugins.Add(plugin);
            }
         }
      }  
   }
}
