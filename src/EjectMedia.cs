using System;
using System.Diagnostics;
using elnoTo.Common;

namespace elnoTo
{
    /// <summary>
    /// Ejects a disc once it has been converted (ConversionAgent, Conversion.ConversionFlags.Eject), with the
    /// system's eject program.
    /// </summary>
    internal static class EjectMedia
    {
        public static void Eject(string drive)
        {
            // Every failure, such as a missing eject program, is only logged, so the caller never
            // gets an exception.
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "eject";
                    p.StartInfo.Arguments = "\"" + drive + "\"";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    // Waits at most 60000 ms. ExitCode is read only after exit because reading it
                    // while the process runs throws.
                    if (!p.WaitForExit(60000))
                        Logger.LogVerbose("EjectMedia: eject " + drive + " did not finish within a minute");
                    else
                        Logger.LogVerbose("EjectMedia: eject " + drive + " exited with code " + p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("EjectMedia: could not eject " + drive + ": " + ex.Message);
            }
        }
    }
}
