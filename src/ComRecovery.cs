using System;
using System.IO;
using System.Threading;

using iTunesLib;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Waits for iTunes to answer over COM, and gets a working connection back after a COM call failed.
	/// </summary>
	internal static class ComRecovery
	{
		/// <summary>
		/// Tries up to the given number of times, ConfigurationStatic.RetrySecondsToWait apart, to reach iTunes.
		/// </summary>
		/// <returns>True when iTunes answered.</returns>
		public static bool WaitForITunes(int attempts)
		{
			for (int attempt = 1; attempt <= attempts; attempt++)
			{
				try
				{
					// Creating the COM object is the probe itself; if iTunes cannot be started or
					// reached, the failure comes out as an exception caught below.
					iTunesApp probe = new iTunesAppClass();
					Logger.LogVerbose("iTunes " + probe.Version + " answered at attempt " + attempt);
					return true;
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("iTunes did not answer at attempt " + attempt + ": " + ex.Message);
				}
				// There is no wait after the last attempt. With attempts 3 and RetrySecondsToWait
				// 10, a full failure sleeps 20 seconds. Attempts of zero or less make no probe and
				// return false.
				if (attempt < attempts)
					Thread.Sleep(TimeSpan.FromSeconds(ConfigurationStatic.RetrySecondsToWait));
			}
			return false;
		}

		/// <summary>
		/// True when the installed iTunes is a 64-bit program (its PE header is for x64), which elnoTo does not support.
		/// </summary>
		public static bool IsITunes64Bit
		{
			get
			{
				try
				{
					string path = ServerState.Config.GetParameter(ParameterNames.iTunesInstallLocation);
					if (!File.Exists(path))
						return false;
					using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
					{
						// Fewer than 64 bytes cannot hold the field at 0x3C that gives the PE
						// header offset.
						if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D) // "MZ"
							return false;
						reader.BaseStream.Position = 0x3C;
						int peOffset = reader.ReadInt32();
						// Six bytes from the offset hold the 4-byte signature and the 2-byte
						// machine field read below.
						if (peOffset < 0 || peOffset + 6 > reader.BaseStream.Length)
							return false;
						reader.BaseStream.Position = peOffset;
						if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
							return false;
						return reader.ReadUInt16() == 0x8664; // IMAGE_FILE_MACHINE_AMD64
					}
				}
				catch (Exception ex)
				{
					Logger.LogVerbose("IsITunes64Bit Exception: " + ex.ToString());
					// Any read or parse error counts as not 64-bit.
					return false;
				}
			}
		}

		/// <summary>
		/// After a failed COM call: drops the bound application object and binds again; with restartITunes, iTunes
		/// is closed and started again first.
		/// </summary>
		public static void Recover(bool restartITunes)
		{
			Logger.LogVerbose("Recovering the iTunes connection" + (restartITunes ? " by restarting iTunes" : ""));
			try
			{
				if (restartITunes)
				{
					// The steps run as quit, release, kill any remaining processes, start. The
					// bind below follows either branch.
					ITunesManager.QuitITunes();
					ITunesManager.ReleaseITunesApp();
					ITunesManager.KillITunesProcesses();
					ITunesController.EnsureITunesRunning();
				}
				else
				{
					ITunesManager.ReleaseITunesApp();
				}
				ITunesManager.ConnectToITunes();
			}
			catch (Exception ex)
			{
				// Failures are only logged, so the caller gets no sign that the connection was not
				// restored.
				Logger.LogVerbose("Recover Exception: " + ex.ToString());
			}
		}
	}
}
