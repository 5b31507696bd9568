/* Stand-in for Windows' user32.dll under Mono on Linux: the six functions that src/Program.cs
   declares, answered with Xlib on the program's X display. Mono loads it as libuser32.so. */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } Rect;

static Display *display;

static int ignore(Display *d, XErrorEvent *error) { return 0; }

/* Reads a window's attributes; a window that is gone gives 0 instead of an X error. */
static int attributes(Window window, XWindowAttributes *result)
{
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    XErrorHandler old = XSetErrorHandler(ignore);
    int found = XGetWindowAttributes(display, window, result);
    XSync(display, False);
    XSetErrorHandler(old);
    return found;
}

int SetProcessDPIAware(void) { return 1; }

int IsWindow(Window window)
{
    XWindowAttributes result;
    return attributes(window, &result);
}

int GetClientRect(Window window, Rect *rect)
{
    XWindowAttributes result;
    if (!attributes(window, &result)) return 0;
    rect->left = rect->top = 0;
    rect->right = result.width;
    rect->bottom = result.height;
    return 1;
}

/* Moves the child, with the frame window that Mono puts each form in, into the new parent. */
Window SetParent(Window child, Window parent)
{
    XWindowAttributes result;
    if (!attributes(child, &result) || !attributes(parent, &result)) return 0;
    Window root, above, *children;
    unsigned int count;
    for (;;)
    {
        if (!XQueryTree(display, child, &root, &above, &children, &count)) return 0;
        if (children) XFree(children);
        if (above == root) break;
        child = above;
    }
    XReparentWindow(display, child, parent, 0, 0);
    XFlush(display);
    return above;
}

int GetWindowLong(Window window, int index) { return 0; }

int SetWindowLong(Window window, int index, int value) { return 0; }
