/* Stand-in for the three user32.dll calls of TrayApp where Windows is missing (built into
 * libuser32.so by DsiTray.csproj). There is no Win32 foreground window here: the calling process
 * is reported as the owner of the foreground window, and SetForegroundWindow succeeds. */
#include <stdint.h>
#include <unistd.h>

void *GetForegroundWindow(void) { return (void *)1; }

int SetForegroundWindow(void *hWnd) { (void)hWnd; return 1; }

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *pid)
{
    (void)hWnd;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();
}
