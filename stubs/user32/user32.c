/* Stand-in for Windows' user32.dll, which these machines lack: only GetWindowThreadProcessId, which
   PrilaLia's ExcelUtils calls. Built into libuser32.so, which Mono loads for "user32.dll". The Excel
   stand-in's window handle (Hwnd) is the id of the placeholder process that it starts for EXCEL.EXE,
   so that process owns the window, and its main thread has the same id. */
#include <signal.h>

int GetWindowThreadProcessId(int hWnd, int *lpdwProcessId)
{
    /* A handle whose process is gone is no window: 0, and the process id is left as it was. */
    if (hWnd <= 0 || kill(hWnd, 0) != 0)
        return 0;
    if (lpdwProcessId)
        *lpdwProcessId = hWnd;
    return hWnd;
}
