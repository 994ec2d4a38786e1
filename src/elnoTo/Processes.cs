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
            public IntPtr ProcessHandle;
            public IntPtr ThreadHandle;
            public uint ProcessId;
            public uint ThreadId;
        }

        public struct StartupInfo
        {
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

        public static List<Process> FindProcesses(ParameterNames p, bool waitForExit, TimeSpan timeOutToExit)
        {

            List<Process> output = new List<Process>();
            string licensesString = ServerState.Config.GetParameter(p);
            foreach (string processFullPath in licensesString.Split('\n'))
            {
                Logger.LogVerbose("Attempting to start process " + processFullPath);
                //Set up some parameters
                StartupInfo sInfo = new StartupInfo();
                ProcessInformation procInfo;
                bool started = CreateProcess(null, processFullPath, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref sInfo, out procInfo);

                //Create a process based on the underlying windows process id
                Process process = started ? Process.GetProcessById((int)procInfo.ProcessId) : null;
                if (process != null)
                {
                    if (waitForExit)
                    {
                        Logger.LogVerbose("\tWaiting for process (" + process.Id + ") to exit.");
                        DateTime startTime = DateTime.Now;
                        while ((DateTime.Now - startTime) < timeOutToExit && !process.HasExited)
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                        if (!process.HasExited)
                            Logger.LogVerbose("\tHit time-out while waiting for process to exit");
                    }
                    else
                    {
                        Logger.LogVerbose("\tWaiting for process (" + process.Id + ") to exit.");
                    }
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
