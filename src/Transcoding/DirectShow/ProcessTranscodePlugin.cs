/*
 * Starts an external preview executable for each transcode request and returns a TranscodeStream
 * that reads either the process's standard output (synchronous maps) or a file the process writes
 * into a per-transcode temporary directory (async maps). For async maps the start method blocks
 * its caller while it polls for a ready trigger file, waits an optional extra number of seconds,
 * and then waits for an optional minimum size or key string. Abort and completion notifications
 * kill the process using the PID stored on the stream. Standard error lines are only logged, and
 * only a zero exit code is reported to TranscodeManager. A byte transform overwrites six fixed
 * output offsets for one exact user agent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using elnoTo.Common;
using elnoTo.Common.Plugins;
using elnoTo.Common.Transcoding;
using static elnoTo.Common.Install.Checks;

namespace elnoTo.Transcoding
{
        /// <summary>
        /// The data contract serializer reads and writes this type under the contract name and
        /// namespace given here, not under the CLR class name.
        /// </summary>
        [System.Runtime.Serialization.DataContract(Name = "ElnoToPlugin", Namespace = "http://schemas.datacontract.org/2004/07/elnoTo.Common.Plugins")]
        public class ProcessTranscodePlugin : ElnoToTranscodePlugin
        {

       
            //-----------------------------------------------------------------
            public ProcessTranscodePlugin()
                : base()
            {
                this.TranscoderName = "DirectShow Preview";
            }

            //-----------------------------------------------------------------
            protected override void OnTranscodeAborted(TranscodeStream transcode)
            {
                TerminateProcess(transcode);
            }

            //-----------------------------------------------------------------
            protected override void OnTranscodeCompleted(TranscodeStream transcode)
            {
                Logger.LogVerbose("DirectShowPlugin: Notify Transcode Completed for PID: " + transcode.TranscodePID);
                TerminateProcess(transcode);
            }

            //-----------------------------------------------------------------------------
            private void TerminateProcess(TranscodeStream transcode)
            {
                if (transcode.TranscodePID == 0) return;

                try
                {
                    Logger.LogVerbose("DirectShowPlugin: Attempting to kill PID:" + transcode.TranscodePID);
                    // GetProcessById throws when no process with that id is running. The catch
                    // below treats that as already gone.
                    Process oProcess = Process.GetProcessById(transcode.TranscodePID);
                    if(oProcess != null && !oProcess.HasExited)
                    {
                        oProcess.Kill();
                        Logger.LogVerbose("DirectShowPlugin: Process Terminated!");
                    }
                    else Logger.LogVerbose("DirectShowPlugin: Process not found or already terminated.");
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("DirectShowPlugin: Process PID:" + transcode.TranscodePID + " not found -> " + ex.ToString()); // Oh well
                }
            }

            //-----------------------------------------------------------------------------
            protected override bool OnValidateMap(TranscodeMap map)
            {
                // Every map is accepted. Bad parameters only show up when the process starts or
                // fails.
                return true;
            }

            //-----------------------------------------------------------------------------
            protected override TranscodeStream OnTranscodeStream(UInt64 persistentID, string filename, TranscodeMap map)
            {
                try
                {
                    string dsPreviewPath = elnoToServiceInstallFolder.FullName;
                    // The executable is found relative to the service install folder, not the
                    // current directory.
                    string exeFile = Path.Combine(dsPreviewPath, "elnoToPlugins\\dp\\iHomeDSPreview.exe");
                    string param = "";

                    // The source path is wrapped in quotes so a path with spaces stays one
                    // argument: C:\My Videos\a.avi becomes "C:\My Videos\a.avi".
                    param = map.Params.Replace("%SRCFILE%", "\"" + filename + "\"");
                                        
                    // The stream is created before the process because its Guid names the
                    // temporary directory and the redirect URL.
                    TranscodeStream ts = new TranscodeStream(this, map);

                    string transcodeTempDirectory = "";
                    bool transcodeAsync = false;
                    string redirectURL = "";

                    if (map.Async != null)
                    {
                        transcodeTempDirectory = TranscodeManager.GetTemporaryPath(ts.Guid);
                        // In the parameters %TEMPDIR% becomes the full temporary path, but in the
                        // redirect URL it becomes only the Guid.
                        param = param.Replace("%TEMPDIR%", transcodeTempDirectory);

                        if (map.Async.RedirectURL != null)
                            redirectURL = map.Async.RedirectURL.Replace("%TEMPDIR%", ts.Guid);

                        transcodeAsync = true;
                    }

                    Process DSPreview = new Process();
                    DSPreview.StartInfo.FileName = exeFile;
                    DSPreview.StartInfo.Arguments = param;
                    DSPreview.EnableRaisingEvents = true;

                    Logger.LogVerbose("DirectShowPlugin: Executing version [core]:" + exeFile);
                    Logger.LogVerbose("DirectShowPlugin: Parameters: " + DSPreview.StartInfo.Arguments);
                    // Shell execute must be off for standard output and standard error to be
                    // redirected.
                    DSPreview.StartInfo.UseShellExecute = false;

                    if (transcodeTempDirectory != null) DSPreview.StartInfo.WorkingDirectory = transcodeTempDirectory;
                    // Synchronous output is read from the stdout pipe. Async output goes to a
                    // file, so stdout is left alone.
                    if (!transcodeAsync) DSPreview.StartInfo.RedirectStandardOutput = true;
                    DSPreview.StartInfo.RedirectStandardError = true;
                    DSPreview.ErrorDataReceived += new DataReceivedEventHandler(DSPreview_ErrorDataReceived);
                    DSPreview.Exited += new EventHandler(DSPreview_Exited);
                    DSPreview.StartInfo.CreateNoWindow = true;

                    DSPreview.Start();

                    // The priority can only be set once the process is running, so this must
                    // follow Start.
                    DSPreview.PriorityClass = ProcessPriorityClass.BelowNormal;

                    // Standard error is drained through events so that a full error pipe does not
                    // stall the child. This must follow Start.
                    DSPreview.BeginErrorReadLine();
                    Logger.LogVerbose("DirectShowPlugin: Started DSPreview process...");

                    ts.TranscodeTemporaryDirectory = transcodeTempDirectory;
                    // Storing the PID here lets TerminateProcess find the process on abort or
                    // completion.
                    ts.TranscodePID = DSPreview.Id;
                    ts.TranscodedPersistentID = persistentID;

                    if (!transcodeAsync)
                    {
                        ts.Stream = DSPreview.StandardOutput.BaseStream;
                    }
                    else
                    {
                        ts.RedirectURL = redirectURL;
                    }

                    // A synchronous transcode is returned at once with the live stdout stream.
                    // Everything below is for async maps only.
                    if (!transcodeAsync) return ts;

                    string readyFilename = Path.Combine(ts.TranscodeTemporaryDirectory, map.Async.ReadyTriggerFile);
                    ts.TranscodeAsyncFile = readyFilename;

                    // The Ready Trigger File does not exist yet, or even the directory, as the transcoder has just started. 
                    // Wait for up to 60 seconds for the file to appear.
                    string readyKey = map.Async.ReadyTriggerKey;
                    // This one start time bounds the trigger file wait, the size wait and the key
                    // wait together. If the file appears after 20 seconds, the later waits share
                    // the remaining 40, less any extra delay below.
                    DateTime maxWaitBegin = DateTime.Now;
                    TimeSpan maxWaitTime = new TimeSpan(0, 1, 0);

                    Logger.LogVerbose("DirectShowPlugin: Async Transcode, waiting for the ready trigger file...");
            
   	                // The file is polled every 500 ms. The loop exits when the file appears or the
   	                // minute ends, whichever comes first.
   	                while (!File.Exists(readyFilename) && (DateTime.Now - maxWaitBegin) < maxWaitTime)
                    {
                        Thread.Sleep(500);
                    }

			        // File Exists or 60 seconds!

                    if (map.Async.ReadyTriggerTimeSeconds > 0)
                    {
                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, waiting an additional " + map.Async.ReadyTriggerTimeSeconds + " seconds...");

    			        DateTime lastWaitBegin = DateTime.Now;
	                    // The extra delay is measured from its own start, so it is not cut short
	                    // by the one-minute limit.
	                    while ((DateTime.Now - lastWaitBegin) < new TimeSpan(0, 0, map.Async.ReadyTriggerTimeSeconds))
                        {
                            Thread.Sleep(500);
                        }

                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, Timer has expired.");
                    }

                    // If the file never appeared, the stream goes back with no Stream assigned and
                    // only RedirectURL set.
                    if (!File.Exists(readyFilename)) return ts;

                    if(map.Async.ReadyTriggerSizeMB > 0)
                    {
                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, waiting until the file is " + map.Async.ReadyTriggerSizeMB + " MB large...");
                        while ((DateTime.Now - maxWaitBegin) < maxWaitTime)
                        {
                            Int64 minimum = 0;
                            try
                            {
                                FileInfo readyFileInfo = new FileInfo(readyFilename);
                                readyFileInfo.Refresh();
                                // Integer division truncates to whole megabytes: 3,145,727 bytes
                                // gives 3071 KB and then 2 MB.
                                minimum = readyFileInfo.Length / 1024L / 1024L;
                                Logger.LogVerbose("DirectShowPlugin: Async Transcode, File Size: " + minimum + " MB");
                                Thread.Sleep(500);
                            }
                            catch (Exception ex)
                            {
                                // On an exception, minimum stays 0, so the size check below fails
                                // and the loop tries again.
                                Logger.LogVerbose("DirectShowPlugin: File Locked, waiting...");
                            }

                            if (minimum >= map.Async.ReadyTriggerSizeMB)
                            {
                                Logger.LogVerbose("DirectShowPlugin: Async Transcode, Minimum file size has been met");
                                break;
                            }
                        }
                    }

                    // Now wait for a trigger in the file...
                    if (readyKey == null)
                    {
                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, no Ready Trigger Key.");
                        // FileShare.ReadWrite lets the stream read while the transcoder keeps
                        // writing the file.
                        ts.Stream = new FileStream(readyFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    else
                    {
                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, waiting for Ready Trigger Key in ready trigger file...");

                        // The whole file is reopened and read on each pass, with no pause between
                        // passes, until the key appears or the shared minute runs out. On timeout
                        // Stream stays unassigned.
                        while ((DateTime.Now - maxWaitBegin) < maxWaitTime)
                        {

                            using (FileStream fs = new FileStream(readyFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    string content = sr.ReadToEnd();
                                    if (content.Contains(readyKey))
                                    {
                                        Logger.LogVerbose("DirectShowPlugin: Async Transcode, Ready Trigger Key Found.");
                                        // A fresh stream is opened because the reader has consumed
                                        // fs to the end and is about to dispose it. The caller
                                        // needs to read from the beginning.
                                        ts.Stream = new FileStream(readyFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    return ts;

                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("DirectShowPlugin: caught exception: " + ex.ToString());
                    // Any failure, including a failure to start the process, makes the caller get
                    // null instead of a stream.
                    return null;
                }

            }
            
            private void DSPreview_Exited(object sender, EventArgs e)
            {
                Process p = (Process)sender;
                Logger.LogVerbose(String.Format("DirectShowPlugin: DSPreview process {0} terminated with code {1}", p.Id, p.ExitCode));
                // Nonzero exit codes are only logged. Only a clean exit is passed on to
                // TranscodeManager.
                if (p.ExitCode != 0) return;

                TranscodeManager.MarkProcessExited(p);
            }

            //-----------------------------------------------------------------------------
            void DSPreview_ErrorDataReceived(object sender, DataReceivedEventArgs e)
            {
                // Data is null when the error stream closes, so a final empty message is logged
                // then.
                Logger.LogVerbose("DirectShowPlugin: Received DSPreview Message: " + e.Data);
            }

            //-----------------------------------------------------------------------------
            protected override void OnTransformByteStream(string ipAddress, string userAgent, TranscodeStream transcode, ulong position, byte[] bytes)
            {
                #region MOTOROLA X FIX
                // Only an exact, whole user agent string matches. Any other client passes through
                // unchanged.
                switch (userAgent)
                {
                    case "Motorola-CPH5500/02.03.00 UP.Browser/6.3.1.17.c.4 (GUI) MMP/2.0":
                        if (transcode.TranscodedMimeType != null && transcode.TranscodedMimeType == "video/mpeg")
                        {
                            Logger.LogVerbose("DirectShowPlugin: Nulling out Version / ID for Motorola X");
                            // The offsets are absolute positions in the transcoded output.
                            // SetByteArrayValue maps them into the current chunk, so each byte is
                            // written only by the chunk that contains it.
                            SetByteArrayValue(position, bytes, 70, 255);
                            SetByteArrayValue(position, bytes, 71, 255);
                            SetByteArrayValue(position, bytes, 72, 255);

                            SetByteArrayValue(position, bytes, 86, 255);
                            SetByteArrayValue(position, bytes, 87, 255);
                            SetByteArrayValue(position, bytes, 88, 255);
                        }
                        break;
                }
                #endregion
            }

            //-------------------------------------------------------------------
            private void SetByteArrayValue(ulong rangeBegin, byte[] ar, ulong start, byte val)
            {
                // The chunk covers the absolute positions from rangeBegin up to, but not
                // including, rangeBegin plus its length. For position 64 and a 16-byte chunk (64
                // to 79), offset 70 lands at index 6, and offset 86 is skipped and logged.
                if (start < rangeBegin || start >= (ulong)((long)rangeBegin + ar.Length))
                {
                    Logger.LogVerbose("DirectShowPlugin: DID NOT SET Value in Array at: " + (start - rangeBegin));
                    return;
                }

                ar[start - rangeBegin] = val;
                return;
            }

            


        }

}
