/* Plain stand-in for the two user32 calls MainForm makes, built to libuser32.so on Linux so that
   Mono finds them: there is no Windows window manager here, so they do nothing and report success. */
int ReleaseCapture(void) { return 1; }

void *SendMessage(void *hWnd, int msg, int wParam, int lParam) { return 0; }
