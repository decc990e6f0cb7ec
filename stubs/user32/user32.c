/* Stands in for the few user32.dll, dwmapi.dll and uxtheme.dll calls the launcher makes, for runs under
 * Mono on Linux/X11 (mapped in by stubs/launcher.sh through Mono's dllmap; the launcher's own code is unchanged).
 * Without a window manager there is no foreground window, so the top-most mapped top-level window
 * counts as the foreground one; a Mono form's handle is the first child of its top-level X window.
 * FlashWindowEx sets or clears the X urgency hint, which `xprop WM_HINTS` shows. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>

static Display *display;

static Display *open_display(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

static Window first_child(Display *x, Window window) {
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    if (XQueryTree(x, window, &root, &parent, &children, &count) && count) found = children[0];
    if (children) XFree(children);
    return found;
}

static Window top_level(Display *x, Window window) {
    Window root, parent, *children = NULL;
    unsigned int count;
    while (window && XQueryTree(x, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        children = NULL;
        if (parent == root) return window;
        window = parent;
    }
    return 0;
}

void *GetForegroundWindow(void) {
    Display *x = open_display();
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    if (!x || !XQueryTree(x, DefaultRootWindow(x), &root, &parent, &children, &count)) return 0;
    for (int i = (int)count - 1; i >= 0 && !found; i--) {
        XWindowAttributes attributes;
        if (XGetWindowAttributes(x, children[i], &attributes) && attributes.map_state == IsViewable
            && attributes.class == InputOutput) found = first_child(x, children[i]);
    }
    if (children) XFree(children);
    return (void *)(uintptr_t)found;
}

void *GetAncestor(void *window, unsigned int flags) {
    Display *x = open_display();
    (void)flags;
    if (!x || !window) return 0;
    return (void *)(uintptr_t)first_child(x, top_level(x, (Window)(uintptr_t)window));
}

typedef struct { uint32_t size; void *window; uint32_t flags; uint32_t count; uint32_t timeout; } FlashInfo;

int FlashWindowEx(FlashInfo *info) {
    Display *x = open_display();
    Window window;
    XWMHints *hints;
    if (!x || !info || !info->window) return 0;
    window = top_level(x, (Window)(uintptr_t)info->window);
    hints = XGetWMHints(x, window);
    if (!hints) hints = XAllocWMHints();
    if (info->flags) hints->flags |= XUrgencyHint; else hints->flags &= ~XUrgencyHint;
    XSetWMHints(x, window, hints);
    XFree(hints);
    XFlush(x);
    return 1;
}

unsigned int GetDpiForWindow(void *window) { (void)window; return 96; }

int DestroyIcon(void *icon) { (void)icon; return 1; }

/* DWMWA_USE_IMMERSIVE_DARK_MODE (20, and 19 on older builds) becomes the X property _GTK_THEME_VARIANT that
 * X window managers read for a dark title bar. Caption colours have no X counterpart: E_INVALIDARG. */
int DwmSetWindowAttribute(void *window, int attribute, const int *value, int size) {
    Display *x = open_display();
    Window top;
    if (!x || !window || !value || size != (int)sizeof(int)) return (int)0x80070057;
    if (attribute != 20 && attribute != 19) return (int)0x80070057;
    top = top_level(x, (Window)(uintptr_t)window);
    if (!top) return (int)0x80070057;
    if (*value) XChangeProperty(x, top, XInternAtom(x, "_GTK_THEME_VARIANT", False), XInternAtom(x, "UTF8_STRING", False),
                                8, PropModeReplace, (const unsigned char *)"dark", 4);
    else XDeleteProperty(x, top, XInternAtom(x, "_GTK_THEME_VARIANT", False));
    XFlush(x);
    return 0;
}

/* With no window manager drawing a caption there is no caption icon to hide: E_NOTIMPL. */
int SetWindowThemeAttribute(void *window, int type, const void *options, int size) {
    (void)window; (void)type; (void)options; (void)size;
    return (int)0x80004001;
}
