/*
 * Stand-in for the Win32 functions (user32, gdi32, kernel32, advapi32) that the project's
 * DllImports name. Mono on Linux has none of them; this library answers as a Windows system
 * that has no windows at all: window messages get registered ids, enumeration finds nothing,
 * posting reaches nobody, device contexts and layered windows are unavailable, and process
 * tokens cannot be opened. stubs/mono.config maps the DLL names onto this library. Mono binds a
 * CharSet.Unicode import to its "W" name first and any other import to its plain name, so each
 * function has the one name that Mono binds.
 */
#include <stdint.h>
#include <stddef.h>
#include <pthread.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;

#define MAX_MESSAGES 256
static WCHAR names[MAX_MESSAGES][256];
static uint32_t ids[MAX_MESSAGES];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int same_name(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *b; a++, b++)
    {
        WCHAR x = (*a >= 'a' && *a <= 'z') ? *a - 32 : *a, y = (*b >= 'a' && *b <= 'z') ? *b - 32 : *b;
        if (x != y) return 0;
    }
    return *a == *b;
}

/* Same name (ignoring ASCII case, as Windows does) gives the same id in 0xC000-0xFFFF. */
uint32_t RegisterWindowMessageW(const WCHAR *name)
{
    uint32_t id = 0, hash = 2166136261u;
    if (name == NULL || name[0] == 0) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
        if (same_name(names[i], name)) { id = ids[i]; break; }
    if (id == 0 && count < MAX_MESSAGES)
    {
        size_t n = 0;
        for (; name[n] && n < 255; n++)
        {
            WCHAR c = (name[n] >= 'a' && name[n] <= 'z') ? name[n] - 32 : name[n];
            hash = (hash ^ c) * 16777619u;
            names[count][n] = name[n];
        }
        names[count][n] = 0;
        id = 0xC000 + hash % 0x4000;
        for (int i = 0; i < count; i++)
            if (ids[i] == id) { id = 0xC000 + (id - 0xC000 + 1) % 0x4000; i = -1; }
        ids[count++] = id;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

/* No window exists, so posting or sending to one never arrives. */
BOOL PostMessage(HANDLE window, uint32_t message, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL PostThreadMessage(uint32_t thread, uint32_t message, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageTimeout(HANDLE window, uint32_t message, uintptr_t wParam, intptr_t lParam,
    uint32_t flags, uint32_t timeout, uintptr_t *result) { if (result) *result = 0; return 0; }

/* Enumeration finds no top-level windows. */
BOOL EnumWindows(void *callback, intptr_t parameter) { return 1; }
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *processId) { if (processId) *processId = 0; return 0; }
int GetWindowTextW(HANDLE window, WCHAR *text, int maxCount) { if (text && maxCount > 0) text[0] = 0; return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
BOOL IsWindowVisible(HANDLE window) { return 0; }
HANDLE GetSystemMenu(HANDLE window, BOOL revert) { return 0; }
int GetMenuItemCount(HANDLE menu) { return -1; }
uint32_t GetMenuItemID(HANDLE menu, int position) { return 0xFFFFFFFFu; }
int GetMenuStringW(HANDLE menu, uint32_t item, WCHAR *text, int maxCount, uint32_t flags) { if (text && maxCount > 0) text[0] = 0; return 0; }

/* Window styles and device contexts are unavailable; layered windows cannot be updated. */
intptr_t GetWindowLongPtrW(HANDLE window, int index) { return 0; }
intptr_t SetWindowLongPtrW(HANDLE window, int index, intptr_t value) { return 0; }
HANDLE GetDC(HANDLE window) { return 0; }
int ReleaseDC(HANDLE window, HANDLE dc) { return 0; }
BOOL UpdateLayeredWindow(HANDLE window, HANDLE dcDst, void *pointDst, void *size, HANDLE dcSrc,
    void *pointSrc, uint32_t key, void *blend, uint32_t flags) { return 0; }

/* gdi32 */
HANDLE CreateCompatibleDC(HANDLE dc) { return 0; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { return 0; }
BOOL DeleteObject(HANDLE object) { return 0; }
BOOL DeleteDC(HANDLE dc) { return 0; }

/* kernel32 and advapi32: no process token can be opened; closing a handle succeeds. */
BOOL CloseHandle(HANDLE handle) { return 1; }
BOOL OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token) { if (token) *token = 0; return 0; }
