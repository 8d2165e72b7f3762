/*
 * Stand-in for the Windows shell (shell32.dll) on Linux, where there is no Explorer.
 * It holds the one function the program calls, SHChangeNotify, with the signature that
 * src/ShellIntegration.cs declares. On Windows it tells Explorer that file associations
 * changed; here there is nobody to tell, so it returns.
 *
 * Built into libshell32.so beside BrisaRel.exe, which Mono loads for "shell32.dll":
 *   gcc -shared -fPIC -o src/bin/Debug/net48/libshell32.so stubs/shell32.c
 */
#include <stdint.h>

void SHChangeNotify(int32_t eventId, uint32_t flags, void *item1, void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
