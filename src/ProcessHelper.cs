/*
 * Starts the programs listed in a configuration parameter, or in a supplied string, with one
 * command line per line. Each line is split into an executable and its arguments and started
 * through Process.Start without the shell. The method can poll each process until it exits or a
 * timeout passes. It returns only the processes that are still running. The Win32 CreateProcess
 * signature and its two structs sit alongside for native process creation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using elnoTo.Common;
namespace elnoTo
{
    class ProcessHelper
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, [System.Runtime.InteropServices.In] ref StartupInfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        //We do this using poinvoke, rather than System.Diagnostics because we do not want process to track the children processes. When using the .NET Process class the children processes are killed when service stops which we do not want
        //http://support.microsoft.com/kb/135929
        public struct ProcessInformation
        {
            /// <summary>
            /// The fields follow the Win32 PROCESS_INFORMATION layout that CreateProcess fills in.
            /// </summary>
            public IntPtr ProcessHandle;
            public IntPtr ThreadHandle;
            public uint ProcessId;
            public uint ThreadId;
        }

        public struct StartupInfo
        {
            /// <summary>
            /// In the Win32 STARTUPINFO layout, this size field must hold the struct's byte size
            /// before the call.
            /// </summary>
            public uint Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public uint X;
            public uint Y;
            public uint Width;
            public uint Height;
            public uint ConsoleColumns;
            public uint ConsoleRows;
            public uint FillAttribute;
            public uint Flags;
            public short ShowWindow;
            public short ReservedLength;
            public IntPtr Reserved2;
            public IntPtr StandardInput;
            public IntPtr StandardOutput;
            public IntPtr StandardError;
        }

        public static List<Process> StartProcesses(ParameterNames parameter, bool waitForExit, TimeSpan timeOutToExit, string commands = null)
        {

            List<Process> output = new List<Process>();
            // A non-null commands string takes priority over the configured parameter.
            string commandLines = commands ?? ServerState.Config.GetParameter(parameter);
            // Lines are split on '\n'. A trailing '\r' is removed by the Trim below.
            foreach (string processFullPath in commandLines.Split('\n'))
            {
                Logger.LogVerbose("Attempting to start process " + processFullPath);
                //Set up some parameters
                //The program is the first word of the command line (quoted if it has spaces), as CreateProcess reads it
                string commandLine = processFullPath.Trim();
                // For "\"C:\\My App\\a.exe\" -x", split falls just after the closing quote, so the
                // file is C:\My App\a.exe and the arguments are "-x". For "a.exe -x", split falls
                // at the first space.
                int split = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
                // A line with no space, or a quote with no closing match, has split -1 or 0 and is
                // treated as an executable with no arguments.
                if (split <= 0)
                    split = commandLine.Length;
                ProcessStartInfo sInfo = new ProcessStartInfo(commandLine.Substring(0, split).Trim('"'), commandLine.Substring(split).Trim());
                sInfo.UseShellExecute = false;
                Process process = null;
                try
                {
                    process = Process.Start(sInfo);
                }
                catch (Exception e)
                {
                    // An empty line ends up here, because starting an empty file name throws.
                    Logger.LogVerbose("\tUnable to start the process: " + e.Message);
                }
                if (process != null)
                {
                    if (waitForExit)
                    {
                        Logger.LogVerbose("\tWaiting for process (" + process.Id + ") to exit.");
                        DateTime startTime = DateTime.Now;
                        // Polls in 100 ms steps until the process exits or timeOutToExit elapses.
                        // A zero timeout skips the wait.
                        while ((DateTime.Now - startTime) < timeOutToExit && !process.HasExited)
                        {
                            process.WaitForExit(100);
                        }
                        if (!process.HasExited)
                            Logger.LogVerbose("\tHit time-out while waiting for process to exit");
                    }
                    else
                    {
                        Logger.LogVerbose("\tWaiting for process (" + process.Id + ") to exit.");
                    }
                    // Only processes that are still running are returned. Those that already
                    // finished are dropped.
                    if (!process.HasExited)
                        output.Add(process);
                }
                else
                {
                    Logger.LogVerbose("\tUnable to retrieve the process id");
                }
            }

            return output;
        }
    }
}
