/* Stand-in for the Windows shell's shell32.dll, for running ViewerStub under Mono off Windows.
 * Built by src/ViewerStub.csproj as libshell32.so beside the exe, where Mono's
 * [DllImport("shell32.dll")] finds it. It holds only the entry points the program calls. */
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/types.h>

extern char **environ;

/* Associations.NotifyShell: there is no shell to refresh, so the notification is reported. */
void SHChangeNotify(int wEventId, unsigned int uFlags, void *dwItem1, void *dwItem2)
{
    (void)uFlags; (void)dwItem1; (void)dwItem2;
    fprintf(stderr, "shell32 stand-in: SHChangeNotify event 0x%08x\n", (unsigned int)wEventId);
}

/* Program.OpenFile: hands the URL to xdg-open (Debian's xdg-utils) without waiting for it.
 * Like the real one, it returns a value above 32 when that started, and 32 or below when not. */
intptr_t ShellExecute(void *hwnd, const char *lpOperation, const char *lpFile,
                      const char *lpParameters, const char *lpDirectory, int nShowCmd)
{
    pid_t pid;
    char *argv[] = { "xdg-open", (char *)lpFile, NULL };
    (void)hwnd; (void)lpOperation; (void)lpParameters; (void)lpDirectory; (void)nShowCmd;
    if (posix_spawnp(&pid, "xdg-open", NULL, NULL, argv, environ) != 0)
        return 2; /* SE_ERR_FNF */
    return 42;
}
