/* Stand-in for the Windows shell's shell32.dll, for running ViewerStub under Mono off Windows.
 * Built by src/ViewerStub.csproj as libshell32.so beside the exe, where Mono's
 * [DllImport("shell32.dll")] finds it. It holds only the entry points the program calls. */
#include <stdio.h>

/* Associations.NotifyShell: there is no shell to refresh, so the notification is reported. */
void SHChangeNotify(int wEventId, unsigned int uFlags, void *dwItem1, void *dwItem2)
{
    (void)uFlags; (void)dwItem1; (void)dwItem2;
    fprintf(stderr, "shell32 stand-in: SHChangeNotify event 0x%08x\n", (unsigned int)wEventId);
}
