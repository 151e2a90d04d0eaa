/* Stand-in for Windows' user32.dll, built into libuser32.so for Mono: the two calls with which
   LauncherForm starts a caption drag of its borderless window. There is no Windows caption
   here to hand the drag to, so both only answer as Windows would. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
