/* Stand-in for the Windows user32.dll functions the add-in imports, so that its Win32 calls
 * return on Linux. There are no windows here: nothing is posted, sent or hooked. */
#include <stdint.h>
#include <stddef.h>

typedef void *HWND;

unsigned int MapVirtualKey(unsigned int code, unsigned int mapType) { (void)mapType; return code; }
int PostMessage(HWND hwnd, unsigned int msg, unsigned int wParam, unsigned int lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 1; }
intptr_t SendMessage(HWND hwnd, unsigned int msg, int wParam, int lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 0; }
int SetForegroundWindow(HWND hwnd) { (void)hwnd; return 1; }
HWND GetWindow(HWND hwnd, unsigned int cmd) { (void)hwnd; (void)cmd; return NULL; }

/* No window has a title here. */
int GetWindowText(HWND hwnd, char *text, int maxCount) { (void)hwnd; if (maxCount > 0) text[0] = 0; return 0; }

/* A hook handle that is never called. */
void *SetWindowsHookEx(int idHook, void *proc, void *module, unsigned int threadId) { (void)idHook; (void)proc; (void)module; (void)threadId; return (void *)1; }
int UnhookWindowsHookEx(void *hook) { (void)hook; return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam) { (void)hook; (void)code; (void)wParam; (void)lParam; return 0; }
