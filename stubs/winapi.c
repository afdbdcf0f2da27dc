/*
 * Stand-in for the Windows session calls off Windows (kernel32, User32 and wtsapi32).
 * Windows' session manager is not rebuilt here: a Linux session (getsid) stands for a
 * terminal session, and a log-off is only reported on standard error, never carried out.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { WTSActive = 0, WTSDisconnected = 4 };

/* Laid out as the C# struct WTS_SESSION_INFO is marshaled. */
typedef struct
{
	int SessionID;
	char *pWinStationName;
	int State;
} WTS_SESSION_INFO;

static int server;
static char stationName[] = "Linux";

int ProcessIdToSessionId(unsigned int pid, unsigned int *session)
{
	pid_t sid = getsid((pid_t)pid);
	if (sid < 0)
		return 0;
	*session = (unsigned int)sid;
	return 1;
}

int ExitWindowsEx(int flags, int reserved)
{
	fprintf(stderr, "ExitWindowsEx: would log off session %d (flags %d)\n", (int)getsid(0), flags);
	return 1;
}

void *WTSOpenServer(const char *name)
{
	return &server;
}

void WTSCloseServer(void *server)
{
}

/* One entry for each session among the running processes; active where any of its processes has a terminal. */
int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **sessions, int *count)
{
	WTS_SESSION_INFO *list = NULL;
	int n = 0;
	DIR *proc = opendir("/proc");
	struct dirent *entry;
	while (proc && (entry = readdir(proc)))
	{
		char path[300], line[1024];
		int session, tty, i;
		FILE *stat;
		char *fields;
		if (!isdigit((unsigned char)entry->d_name[0]))
			continue;
		snprintf(path, sizeof(path), "/proc/%s/stat", entry->d_name);
		stat = fopen(path, "r");
		if (!stat)
			continue;
		fields = fgets(line, sizeof(line), stat) ? strrchr(line, ')') : NULL;
		fclose(stat);
		/* After the name: state, parent, process group, session, terminal. */
		if (!fields || sscanf(fields + 1, " %*c %*d %*d %d %d", &session, &tty) != 2)
			continue;
		for (i = 0; i < n && list[i].SessionID != session; i++)
			;
		if (i == n)
		{
			list = realloc(list, (n + 1) * sizeof(WTS_SESSION_INFO));
			list[n].SessionID = session;
			list[n].pWinStationName = stationName;
			list[n++].State = WTSDisconnected;
		}
		if (tty != 0)
			list[i].State = WTSActive;
	}
	if (proc)
		closedir(proc);
	*sessions = list;
	*count = n;
	return 1;
}

void WTSFreeMemory(void *memory)
{
	free(memory);
}
