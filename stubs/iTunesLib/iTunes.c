/*
 * Stand-in for the iTunes program (iTunes.exe). The stand-in library (iTunesLib, Library.cs) runs inside the
 * process that uses it, as the COM object of a running iTunes answers; this program is the process that elnoTo's
 * ITunesController starts (the setting iTunesInstallLocation names it), finds by the name "iTunes", watches and
 * closes (Mono's CloseMainWindow sends SIGTERM). It runs until it is told to stop.
 * Built next to Interop.iTunesLib.dll by iTunesLib.csproj (target iTunesProgram).
 */
#include <signal.h>
#include <unistd.h>

static volatile sig_atomic_t stopping = 0;

static void on_stop(int signal_number)
{
	(void)signal_number;
	stopping = 1;
}

int main(void)
{
	signal(SIGTERM, on_stop);
	signal(SIGINT, on_stop);
	while (!stopping)
		pause();
	return 0;
}
