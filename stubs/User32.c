/* Stand-in for User32 (Windows' window functions) over Xlib: windows are the X display's windows,
   found by their title (WM_NAME), and WM_CLOSE is sent as WM_PROTOCOLS/WM_DELETE_WINDOW. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>

#define WM_CLOSE 0x10

static int ignore_error(Display *display, XErrorEvent *error) { return 0; } /* a window can go between two calls */

static Window find_by_title(Display *display, Window window, const char *title)
{
    char *name = NULL;
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;
    if (XFetchName(display, window, &name) && name) {
        if (strcmp(name, title) == 0) found = window;
        XFree(name);
    }
    if (!found && XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (i = 0; i < count && !found; i++) found = find_by_title(display, children[i], title);
        if (children) XFree(children);
    }
    return found;
}

/* One connection for the process: under load, Xvfb drops a starting client while others connect and close. */
static Display *open_display(void)
{
    static Display *display;
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(ignore_error);
    return display;
}

/* The class name is not compared: the updater passes none. */
static Window find_window(const char *title)
{
    Display *display = open_display();
    if (!display || !title) return 0;
    return find_by_title(display, DefaultRootWindow(display), title);
}

void *FindWindowA(const char *class_name, const char *window_name)
{
    return (void *)find_window(window_name);
}

int FindWindowEx(int parent, int child_after, const char *class_name, const char *window_title)
{
    return (int)find_window(window_title);
}

int PostMessage(int window, unsigned int message, int wparam, int lparam)
{
    Display *display;
    XEvent event;
    if (message != WM_CLOSE || !(display = open_display())) return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, window, False, NoEventMask, &event);
    XFlush(display);
    return 1;
}
