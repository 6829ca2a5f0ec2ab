/* Stands in for user32.dll and shell32.dll off Windows: the four calls that Program declares,
   each doing nothing and answering success. Built as libuser32.so and libshell32.so. */
int SetProcessDPIAware(void) { return 1; }
int SetCurrentProcessExplicitAppUserModelID(const void *appId) { return 0; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int message, void *wparam, void *lparam) { return 0; }
