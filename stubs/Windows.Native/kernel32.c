/* Stand-in for the kernel32.dll calls on the start-up path (Windows only). Mapped for Mono by the
   <dllmap> entries in the programs' .exe.config files.
   AllocConsole: a process started here already has the terminal it was started from as its
   console, so, as Windows does for a process that has a console, it returns FALSE. */
int AllocConsole(void)
{
    return 0;
}

/* Named pipes: Mono carries a named pipe over a Unix domain socket, and the pipe handle it
   passes is that socket's descriptor. The process at the other end is the socket's peer
   (SO_PEERCRED); the end that has a bound path is the server's. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>

static int PeerProcessId(long pipe, unsigned int *processId)
{
    struct ucred credentials;
    socklen_t length = sizeof(credentials);
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0)
        return 0;
    *processId = (unsigned int)credentials.pid;
    return 1;
}

static int IsServerEnd(long pipe)
{
    struct sockaddr_un address;
    socklen_t length = sizeof(address);
    memset(&address, 0, sizeof(address));
    return getsockname((int)pipe, (struct sockaddr *)&address, &length) == 0 && address.sun_path[0] != 0;
}

int GetNamedPipeClientProcessId(long pipe, unsigned int *clientProcessId)
{
    if (!IsServerEnd(pipe)) { *clientProcessId = (unsigned int)getpid(); return 1; }
    return PeerProcessId(pipe, clientProcessId);
}

int GetNamedPipeServerProcessId(long pipe, unsigned int *serverProcessId)
{
    if (IsServerEnd(pipe)) { *serverProcessId = (unsigned int)getpid(); return 1; }
    return PeerProcessId(pipe, serverProcessId);
}

/* WaitNamedPipe("\\.\pipe\<name>"): TRUE when the server has created the pipe, which Mono keeps
   as the socket <temp folder>/CoreFxPipe_<name>. */
int WaitNamedPipe(const char *name, int timeout)
{
    const char *separator = strrchr(name, '\\');
    const char *pipeName = separator ? separator + 1 : name;
    const char *folder = getenv("TMPDIR");
    if (!folder || !*folder) folder = "/tmp";
    char path[4096];
    struct stat status;
    snprintf(path, sizeof(path), "%s%sCoreFxPipe_%s", folder, folder[strlen(folder) - 1] == '/' ? "" : "/", pipeName);
    return stat(path, &status) == 0 && S_ISSOCK(status.st_mode);
}
