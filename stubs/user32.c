/* Stand-in for Windows' user32.dll, built into libuser32.so for Mono: the two calls with which
   LauncherForm drags its borderless window by the background. SendMessage with WM_NCLBUTTONDOWN
   and HTCAPTION moves the window with the pointer until the left button is released, as
   Windows' caption drag does; ReleaseCapture has nothing to release here. */
#include <X11/Xlib.h>
#include <unistd.h>

int ReleaseCapture(void) { return 1; }

void *SendMessage(void *window, int message, void *wparam, void *lparam)
{
    Display *d;
    Window w = (Window)window, root, parent, child, *kids;
    unsigned int n, mask;
    int x0, y0, x, y, wx, wy, wx0, wy0;
    char *name = 0;
    if (message != 0xA1 || (long)wparam != 2 || !(d = XOpenDisplay(0))) return 0;
    /* Climbs from the client area to the top-level window, the one that bears the title. */
    while (!XFetchName(d, w, &name) && XQueryTree(d, w, &root, &parent, &kids, &n) && parent != root)
    {
        if (kids) XFree(kids);
        w = parent;
    }
    if (name) XFree(name);
    XTranslateCoordinates(d, w, DefaultRootWindow(d), 0, 0, &wx0, &wy0, &child);
    XQueryPointer(d, w, &root, &child, &x0, &y0, &wx, &wy, &mask);
    for (x = x0, y = y0; mask & Button1Mask; usleep(10000))
    {
        XMoveWindow(d, w, wx0 + x - x0, wy0 + y - y0);
        XFlush(d);
        XQueryPointer(d, w, &root, &child, &x, &y, &wx, &wy, &mask);
    }
    XCloseDisplay(d);
    return 0;
}
