/* Stand-in for the Windows DLLs dwmapi, user32 and kernel32 off Windows: the build makes
   libdwmapi.so, libuser32.so and libkernel32.so from this file. Mono looks the Unicode calls up
   without their W suffix. Each call does nothing and reports success. */
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size) { return 0; }
void *FindWindow(const void *className, const void *caption) { return (void *)1; }
int ShowWindow(void *window, int command) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
int MoveFileEx(const void *existingFile, const void *newFile, int flags) { return 1; }
