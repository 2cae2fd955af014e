/* Stand-in for Windows' user32.dll (outside code these machines lack, see README): built as
 * libuser32.so over Xlib, with just the ten functions StudioWindows declares, working on the
 * top-level windows of the X display. A window that is gone makes a call fail as user32 would
 * (it returns 0) instead of ending the process through Xlib's default error handler. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <iconv.h>
#include <math.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumProc)(void *window, void *param);
typedef struct { int32_t left, top, right, bottom; } Rect;

static Display *display;
static XErrorHandler saved;
static int failed;
/* DPI_AWARENESS_CONTEXT_UNAWARE until a thread asks for another. */
static __thread intptr_t awareness = -1;

static int on_error(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

/* Our handler is set only around our own requests, so the error handler of the host's own X
 * connection stays in force. */
static int begin(void)
{
    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    failed = 0;
    saved = XSetErrorHandler(on_error);
    return 1;
}

static int end(int result)
{
    XSync(display, False);
    XSetErrorHandler(saved);
    return failed ? 0 : result;
}

/* Copies UTF-8 text into a UTF-16 buffer of n units, ending with a zero; returns the units written. */
static int utf16(const char *text, size_t length, uint16_t *out, int n)
{
    if (n <= 0)
        return 0;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *to = (char *)out;
    size_t left = (size_t)(n - 1) * 2;
    iconv(cd, &in, &length, &to, &left);
    iconv_close(cd);
    int units = (int)((uint16_t *)to - out);
    out[units] = 0;
    return units;
}

static int text_property(Window w, Atom property, uint16_t *out, int n)
{
    Atom type;
    int format, units = -1;
    unsigned long count, rest;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, w, property, 0, 4096, False, AnyPropertyType, &type, &format, &count, &rest, &data) == Success && data && format == 8)
        units = utf16((char *)data, count, out, n);
    if (data)
        XFree(data);
    return units;
}

int EnumWindows(EnumProc proc, void *param)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!begin() || !end(XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)))
        return 0;
    for (unsigned int i = 0; i < count && proc((void *)children[i], param); i++)
        ;
    if (children)
        XFree(children);
    return 1;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    return begin() && end(XGetWindowAttributes(display, (Window)h, &a) && a.map_state == IsViewable);
}

uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long count, rest, found = 0;
    unsigned char *data = NULL;
    *pid = 0;
    if (!begin())
        return 0;
    if (XGetWindowProperty(display, (Window)h, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format, &count, &rest, &data) == Success && data && count == 1)
        found = *(unsigned long *)data;
    if (data)
        XFree(data);
    /* There are no window threads here; the process id stands in for the thread's. */
    *pid = (uint32_t)end((int)found);
    return *pid;
}

int GetWindowText(void *h, uint16_t *text, int n)
{
    if (!begin())
        return 0;
    int units = text_property((Window)h, XInternAtom(display, "_NET_WM_NAME", False), text, n);
    if (units < 0)
        units = text_property((Window)h, XA_WM_NAME, text, n);
    return end(units < 0 ? 0 : units);
}

int GetClassName(void *h, uint16_t *name, int n)
{
    XClassHint hint = { NULL, NULL };
    int units = 0;
    if (!begin())
        return 0;
    if (XGetClassHint(display, (Window)h, &hint) && hint.res_class)
        units = utf16(hint.res_class, strlen(hint.res_class), name, n);
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    return end(units);
}

int GetClientRect(void *h, Rect *r)
{
    XWindowAttributes a;
    if (!begin() || !end(XGetWindowAttributes(display, (Window)h, &a)))
        return 0;
    *r = (Rect){ 0, 0, a.width, a.height };
    return 1;
}

int GetWindowRect(void *h, Rect *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!begin() || !end(XGetWindowAttributes(display, (Window)h, &a) && XTranslateCoordinates(display, (Window)h, a.root, 0, 0, &x, &y, &child)))
        return 0;
    *r = (Rect){ x - a.border_width, y - a.border_width, x + a.width + a.border_width, y + a.height + a.border_width };
    return 1;
}

uint32_t GetDpiForWindow(void *h)
{
    XWindowAttributes a;
    if (!begin() || !end(XGetWindowAttributes(display, (Window)h, &a)) || WidthMMOfScreen(a.screen) <= 0)
        return 0;
    return (uint32_t)lround(WidthOfScreen(a.screen) * 25.4 / WidthMMOfScreen(a.screen));
}

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    intptr_t previous = awareness;
    awareness = context;
    return previous;
}

int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned int flags)
{
    XWindowAttributes a;
    (void)after;
    if (!begin())
        return 0;
    if (!XGetWindowAttributes(display, (Window)h, &a))
        return end(0);
    /* The size asked for is the frame's, border included; SWP_NOMOVE is 0x0002. */
    if (flags & 0x0002)
        XResizeWindow(display, (Window)h, cx - 2 * a.border_width, cy - 2 * a.border_width);
    else
        XMoveResizeWindow(display, (Window)h, x, y, cx - 2 * a.border_width, cy - 2 * a.border_width);
    return end(1);
}
