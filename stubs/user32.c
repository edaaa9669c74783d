/* user32.c: a stand-in for the Windows user32.dll functions the program calls through
   DllImport, computed from the X server's state over Xlib (and XRes for process ids).
   Built as libuser32.so beside App.exe, where Mono finds it. An HWND is an X window id;
   a call acts on the handle's top-level ancestor (the child of the root). */
#define _POSIX_C_SOURCE 200809L
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uintptr_t HWND;
typedef int BOOL;
typedef int (*ENUMPROC)(HWND, intptr_t);
typedef struct { int left, top, right, bottom; } RECT;

static Display *d;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler chained;
static int failed;

/* Errors on our connection make the call fail; errors on other connections (Mono's own)
   go to the handler that was installed before ours. */
static int on_error(Display *dpy, XErrorEvent *e) {
    if (dpy == d) { failed = 1; return 0; }
    return chained ? chained(dpy, e) : 0;
}

static int begin(void) {
    XErrorHandler p;
    pthread_mutex_lock(&mu);
    if (!d && !(d = XOpenDisplay(NULL))) { pthread_mutex_unlock(&mu); return 0; }
    if ((p = XSetErrorHandler(on_error)) != on_error) chained = p; /* Mono may have replaced ours */
    failed = 0;
    return 1;
}
static void end(void) { pthread_mutex_unlock(&mu); }
static Atom A(const char *name) { return XInternAtom(d, name, False); }

static unsigned char *prop(Window w, Atom a, Atom *type, int *format, unsigned long *n) {
    Atom t; int f; unsigned long after; unsigned char *v = NULL;
    if (XGetWindowProperty(d, w, a, 0, 65536, False, AnyPropertyType, &t, &f, n, &after, &v)
            != Success || t == None) {
        if (v) XFree(v);
        return NULL;
    }
    if (type) *type = t;
    if (format) *format = f;
    return v;
}
static long card(Window w, const char *name, long fallback) { /* first 32-bit item */
    unsigned long n; int f = 0; unsigned char *v = prop(w, A(name), NULL, &f, &n);
    long r = v && n && f == 32 ? ((long *)v)[0] : fallback; /* Xlib hands 32-bit items as longs */
    if (v) XFree(v);
    return r;
}
static int has(Window w, const char *name) {
    unsigned long n; unsigned char *v = prop(w, A(name), NULL, NULL, &n);
    if (v) XFree(v);
    return v != NULL;
}

/* The ancestor whose parent is the root; 0 for the root, None or a window that is gone. */
static Window top(HWND h) {
    Window w = (Window)h, root, parent, *kids;
    unsigned n;
    while (w) {
        if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (parent == root || !parent) return parent ? w : 0;
        w = parent;
    }
    return 0;
}
/* The window holding the client's properties: the top-level itself, unless a (reparenting,
   EWMH) window manager runs and framed it, then the framed window below, the one with WM_STATE. */
static Window framed(Window w, int depth) {
    Window root, parent, *kids, found = 0;
    unsigned n, i;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    for (i = 0; i < n && !found; i++) if (has(kids[i], "WM_STATE")) found = kids[i];
    for (i = 0; i < n && !found && depth > 1; i++) found = framed(kids[i], depth - 1);
    if (kids) XFree(kids);
    return found;
}
static int under(Window w, Window t, int depth) { /* is t an ancestor of w within depth? */
    Window root, parent, *kids;
    unsigned n;
    while (depth-- > 0 && XQueryTree(d, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == t) return 1;
        w = parent;
    }
    return 0;
}
static Window client(Window t) {
    static struct { Window top, client; } seen[64]; /* frames found before, checked on reuse */
    static unsigned next;
    unsigned i;
    Window c;
    if (!t || !has(DefaultRootWindow(d), "_NET_SUPPORTING_WM_CHECK") || has(t, "WM_STATE")) return t;
    for (i = 0; i < 64; i++)
        if (seen[i].top == t && under(seen[i].client, t, 2) && has(seen[i].client, "WM_STATE")) return seen[i].client;
    if (!(c = framed(t, 2))) return t;
    seen[next % 64].top = t;
    seen[next++ % 64].client = c;
    return c;
}
static int screen(Window w) {
    XWindowAttributes a;
    return XGetWindowAttributes(d, w, &a) ? XScreenNumberOfScreen(a.screen) : DefaultScreen(d);
}
static void set_state(Window w, long state) {
    long v[2] = { state, None };
    XChangeProperty(d, w, A("WM_STATE"), A("WM_STATE"), 32, PropModeReplace, (unsigned char *)v, 2);
}
static int visible(Window t) { /* as Windows: a minimized window still counts as visible */
    XWindowAttributes a;
    if (!XGetWindowAttributes(d, t, &a)) return 0;
    return a.map_state != IsUnmapped || card(client(t), "WM_STATE", 0) == IconicState;
}
static void message(Window w, Window to, long mask, const char *type, long l0, long l1) {
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = A(type);
    e.xclient.format = 32;
    e.xclient.data.l[0] = l0;
    e.xclient.data.l[1] = l1;
    XSendEvent(d, to, False, mask, &e);
}
static int speaks(Window w, const char *protocol) {
    Atom *p; int n, i, r = 0;
    if (XGetWMProtocols(d, w, &p, &n)) {
        for (i = 0; i < n; i++) r |= p[i] == A(protocol);
        XFree(p);
    }
    return r;
}

/* A window manager carries requests out asynchronously: wait up to 250 ms for the effect.
   want: the WM_STATE to reach, or 0 for the input focus to land in top-level t. */
static void settle(Window t, Window c, long want) {
    struct timespec tick = { 0, 10 * 1000 * 1000 };
    Window f;
    int i, revert;
    for (i = 0; i < 25; i++) {
        if (want ? card(c, "WM_STATE", 0) == want : (XGetInputFocus(d, &f, &revert), f > PointerRoot && top(f) == t)) return;
        nanosleep(&tick, NULL);
    }
}

/* UTF-8 to UTF-16 (NUL-terminated, at most n-1 units); returns the units written. */
static int utf16(const char *s, uint16_t *out, int n) {
    int k = 0;
    if (!out || n <= 0) return 0;
    while (s && *s) {
        unsigned c = (unsigned char)*s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (k + 2 > n - 1) break;
            out[k++] = 0xD800 + ((c - 0x10000) >> 10);
            out[k++] = 0xDC00 + (c & 0x3FF);
        } else {
            if (k + 1 > n - 1) break;
            out[k++] = c;
        }
    }
    out[k] = 0;
    return k;
}
/* Title (_NET_WM_NAME, else WM_NAME in any encoding) or class (WM_CLASS class part) as UTF-8. */
static char *text(Window w, int cls) {
    char *r = NULL, **list;
    unsigned long n;
    Atom type;
    int count;
    unsigned char *v;
    XClassHint hint;
    XTextProperty tp;
    if (cls) {
        if (!XGetClassHint(d, w, &hint)) return NULL;
        r = strdup(hint.res_class ? hint.res_class : "");
        XFree(hint.res_name);
        XFree(hint.res_class);
        return r;
    }
    if ((v = prop(w, A("_NET_WM_NAME"), &type, NULL, &n)) && type == A("UTF8_STRING")) r = strndup((char *)v, n);
    if (v) XFree(v);
    if (!r && XGetWMName(d, w, &tp)) {
        if (Xutf8TextPropertyToTextList(d, &tp, &list, &count) >= Success && count > 0) {
            r = strdup(list[0]);
            XFreeStringList(list);
        } else {
            r = strndup((char *)tp.value, tp.nitems);
        }
        XFree(tp.value);
    }
    return r;
}
static int get_text(HWND h, uint16_t *buf, int n, int cls) {
    Window t;
    char *s = NULL;
    int k;
    if (buf && n > 0) buf[0] = 0;
    if (!begin()) return 0;
    if ((t = top(h))) s = text(client(t), cls);
    end();
    k = utf16(s, buf, n);
    free(s);
    return k;
}

int GetWindowText(HWND h, uint16_t *buf, int n) { return get_text(h, buf, n, 0); }
int GetWindowTextW(HWND h, uint16_t *buf, int n) { return get_text(h, buf, n, 0); }
int GetClassName(HWND h, uint16_t *buf, int n) { return get_text(h, buf, n, 1); }
int GetClassNameW(HWND h, uint16_t *buf, int n) { return get_text(h, buf, n, 1); }

BOOL EnumWindows(ENUMPROC callback, intptr_t l) {
    Window root, parent, *kids = NULL;
    unsigned n = 0, i;
    if (!callback || !begin()) return 0;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) n = 0;
    end();
    for (i = n; i-- > 0;) /* XQueryTree lists bottom to top; Windows enumerates topmost first */
        if (!callback(kids[i], l)) break;
    if (kids) XFree(kids);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid) {
    Window t, c;
    long p = 0, count = 0, i;
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    if (pid) *pid = 0;
    if (!begin()) return 0;
    if ((t = top(h))) {
        c = client(t);
        p = card(c, "_NET_WM_PID", 0);
        spec.client = c;
        spec.mask = XRES_CLIENT_ID_PID_MASK;
        if (p <= 0 && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
            for (i = 0; i < count; i++)
                if (XResGetClientPid(&ids[i]) > 0) p = XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(count, ids);
        }
    }
    end();
    if (p <= 0) return 0;
    if (pid) *pid = (uint32_t)p;
    return (uint32_t)p; /* no threads in X: the pid stands for the thread id */
}

BOOL IsWindow(HWND h) {
    XWindowAttributes a;
    int r;
    if (!h || !begin()) return 0;
    r = XGetWindowAttributes(d, (Window)h, &a) != 0;
    end();
    return r;
}
BOOL IsWindowVisible(HWND h) {
    Window t;
    int r = 0;
    if (!begin()) return 0;
    if ((t = top(h))) r = visible(t);
    end();
    return r;
}
BOOL IsIconic(HWND h) {
    Window t;
    int r = 0;
    if (!begin()) return 0;
    if ((t = top(h))) r = card(client(t), "WM_STATE", 0) == IconicState;
    end();
    return r;
}
BOOL GetWindowRect(HWND h, RECT *r) {
    Window t;
    XWindowAttributes a;
    int ok = 0;
    if (!r) return 0;
    memset(r, 0, sizeof *r);
    if (!begin()) return 0;
    if ((t = top(h)) && XGetWindowAttributes(d, t, &a)) { /* parent is the root: root coordinates */
        r->left = a.x;
        r->top = a.y;
        r->right = a.x + a.width + 2 * a.border_width;
        r->bottom = a.y + a.height + 2 * a.border_width;
        ok = 1;
    }
    end();
    return ok;
}
BOOL IsChild(HWND parent, HWND child) {
    Window w = (Window)child, root, up, *kids;
    unsigned n;
    int r = 0;
    if (!parent || !child || !begin()) return 0;
    while (!r && XQueryTree(d, w, &root, &up, &kids, &n)) {
        if (kids) XFree(kids);
        if (!up || up == root) break;
        r = up == (Window)parent;
        w = up;
    }
    end();
    return r;
}
HWND GetWindow(HWND h, unsigned cmd) {
    Window t, owner = 0;
    HWND r = 0;
    if (cmd != 4 || !begin()) return 0; /* only GW_OWNER */
    if ((t = top(h)) && XGetTransientForHint(d, client(t), &owner) && owner) r = top(owner);
    end();
    return r;
}

BOOL SetWindowPos(HWND h, HWND after, int x, int y, int w, int hh, unsigned flags) {
    Window t, c;
    XWindowAttributes a, ca;
    XWindowChanges ch;
    unsigned mask = 0;
    int ok = 0, dw = 0, dh = 0;
    if (!begin()) return 0;
    if ((t = top(h)) && XGetWindowAttributes(d, t, &a)) {
        c = client(t);
        if (c != t && XGetWindowAttributes(d, c, &ca)) { /* framed: ask for the client's size */
            dw = a.width - ca.width;
            dh = a.height - ca.height;
        }
        if (!(flags & 0x2)) { ch.x = x; ch.y = y; mask |= CWX | CWY; }                  /* SWP_NOMOVE */
        if (!(flags & 0x1)) {                                                             /* SWP_NOSIZE */
            ch.width = w - 2 * a.border_width - dw;
            ch.height = hh - 2 * a.border_width - dh;
            if (ch.width < 1) ch.width = 1;
            if (ch.height < 1) ch.height = 1;
            mask |= CWWidth | CWHeight;
        }
        if (!(flags & 0x4)) {                                                           /* SWP_NOZORDER */
            ch.stack_mode = after == 1 ? Below : Above; /* HWND_BOTTOM; HWND_TOP, HWND_TOPMOST */
            if (after != (HWND)-2 && (after <= 1 || after == (HWND)-1)) mask |= CWStackMode;
        }
        if (c != t) XReconfigureWMWindow(d, c, screen(c), mask, &ch);
        else XConfigureWindow(d, t, mask, &ch);
        if (flags & 0x40) XMapWindow(d, c);   /* SWP_SHOWWINDOW */
        if (flags & 0x80) XUnmapWindow(d, c); /* SWP_HIDEWINDOW */
        XSync(d, False);
        ok = !failed;
    }
    end();
    return ok;
}

BOOL ShowWindow(HWND h, int cmd) {
    Window t, c;
    int was = 0;
    if (!begin()) return 0;
    if ((t = top(h))) {
        c = client(t);
        was = visible(t);
        if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) {   /* minimize */
            if (c == t) { XUnmapWindow(d, t); set_state(t, IconicState); }
            else if (XIconifyWindow(d, c, screen(c))) settle(t, c, IconicState);
        } else if (cmd == 0) {                                 /* SW_HIDE */
            if (c != t) XWithdrawWindow(d, c, screen(c));
            else XUnmapWindow(d, t);
        } else if (cmd >= 1 && cmd <= 10) {                    /* show, restore, maximize */
            if (c == t) set_state(t, NormalState);
            XMapWindow(d, c);
            if (c != t) { XSync(d, False); settle(t, c, NormalState); }
        }
        XSync(d, False);
    }
    end();
    return was;
}

BOOL SetForegroundWindow(HWND h) {
    Window t, c;
    XWindowAttributes a;
    XWMHints *hints;
    int ok = 0, input = 1;
    if (!begin()) return 0;
    if ((t = top(h)) && XGetWindowAttributes(d, t, &a)) {
        c = client(t);
        if (c != t) { /* a window manager runs: ask it to activate (and map) the window */
            message(c, a.root, SubstructureRedirectMask | SubstructureNotifyMask, "_NET_ACTIVE_WINDOW", 2, CurrentTime);
            XSync(d, False);
            ok = !failed;
            if (ok) settle(t, c, 0);
        } else {
            if (a.map_state == IsUnmapped) { set_state(t, NormalState); XMapWindow(d, t); }
            XRaiseWindow(d, t);
            if ((hints = XGetWMHints(d, t))) { /* ICCCM input model */
                if (hints->flags & InputHint) input = hints->input;
                XFree(hints);
            }
            if (input) XSetInputFocus(d, t, RevertToParent, CurrentTime);
            if (speaks(t, "WM_TAKE_FOCUS")) message(t, t, NoEventMask, "WM_PROTOCOLS", A("WM_TAKE_FOCUS"), CurrentTime);
            XSync(d, False);
            ok = !failed;
        }
    }
    end();
    return ok;
}

HWND GetForegroundWindow(void) {
    Window f = None;
    int revert;
    HWND r = 0;
    if (!begin()) return 0;
    XGetInputFocus(d, &f, &revert);
    if (f != None && f != PointerRoot) r = top(f); /* the root resolves to 0 */
    end();
    return r;
}

short GetAsyncKeyState(int vk) {
    static const struct { int vk; KeySym a, b; } keys[] = {
        { 8, XK_BackSpace, 0 }, { 9, XK_Tab, 0 }, { 13, XK_Return, XK_KP_Enter },
        { 16, XK_Shift_L, XK_Shift_R }, { 17, XK_Control_L, XK_Control_R },
        { 18, XK_Alt_L, XK_Alt_R }, { 27, XK_Escape, 0 }, { 32, XK_space, 0 },
        { 91, XK_Super_L, 0 }, { 92, XK_Super_R, 0 },
        { 0xA0, XK_Shift_L, 0 }, { 0xA1, XK_Shift_R, 0 }, { 0xA2, XK_Control_L, 0 },
        { 0xA3, XK_Control_R, 0 }, { 0xA4, XK_Alt_L, 0 }, { 0xA5, XK_Alt_R, 0 },
    };
    KeySym ks[2] = { 0, 0 };
    char map[32];
    unsigned i;
    int down = 0;
    if (vk >= 'A' && vk <= 'Z') ks[0] = XK_a + (vk - 'A');
    else if (vk >= '0' && vk <= '9') ks[0] = XK_0 + (vk - '0');
    for (i = 0; i < sizeof keys / sizeof *keys; i++)
        if (keys[i].vk == vk) { ks[0] = keys[i].a; ks[1] = keys[i].b; }
    if (!ks[0] || !begin()) return 0;
    XQueryKeymap(d, map);
    for (i = 0; i < 2; i++) {
        KeyCode k = ks[i] ? XKeysymToKeycode(d, ks[i]) : 0;
        if (k && map[k / 8] & (1 << (k % 8))) down = 1;
    }
    end();
    return down ? (short)0x8000 : 0;
}

BOOL PostMessage(HWND h, unsigned msg, uintptr_t w, intptr_t l) {
    Window t, c;
    int ok = 0;
    (void)w; (void)l;
    if (msg != 16 || !begin()) return 0; /* only WM_CLOSE: ask the window to close */
    if ((t = top(h))) {
        c = client(t);
        message(c, c, NoEventMask, "WM_PROTOCOLS", A("WM_DELETE_WINDOW"), CurrentTime);
        XSync(d, False);
        ok = !failed;
    }
    end();
    return ok;
}

/* WM_NCLBUTTONDOWN on HTCAPTION: move the top-level window with the pointer until button 1
   is released, as the Windows caption drag does. */
static void drag(HWND h) {
    Window t, root, child;
    XWindowAttributes a;
    int x0, y0, x, y, wx, wy, lx, ly, held = 1;
    unsigned state;
    struct timespec tick = { 0, 10 * 1000 * 1000 };
    if (!begin()) return;
    if (!(t = top(h)) || !XGetWindowAttributes(d, t, &a)
            || !XQueryPointer(d, t, &root, &child, &x0, &y0, &wx, &wy, &state) || !(state & Button1Mask)) {
        end();
        return;
    }
    end();
    lx = a.x; ly = a.y;
    while (held) {
        nanosleep(&tick, NULL);
        if (!begin()) return;
        held = XQueryPointer(d, t, &root, &child, &x, &y, &wx, &wy, &state) && (state & Button1Mask);
        if (a.x + x - x0 != lx || a.y + y - y0 != ly) {
            lx = a.x + x - x0;
            ly = a.y + y - y0;
            XMoveWindow(d, t, lx, ly);
        }
        XSync(d, False);
        if (failed) held = 0;
        end();
    }
}
intptr_t SendMessageW(HWND h, int msg, uintptr_t w, intptr_t l) {
    (void)l;
    if (msg == 0xA1 && w == 2) drag(h); /* everything else, e.g. EM_SETCUEBANNER, is ignored */
    return 0;
}
intptr_t SendMessage(HWND h, int msg, uintptr_t w, intptr_t l) { return SendMessageW(h, msg, w, l); }

BOOL ReleaseCapture(void) {
    if (!begin()) return 0;
    XUngrabPointer(d, CurrentTime); /* only a grab this connection holds; Mono's stays Mono's */
    XFlush(d);
    end();
    return 1;
}

/* No X counterpart: answer as Windows does when the call fails. */
HWND SetWinEventHook(unsigned min, unsigned max, void *module, void *callback, unsigned process,
                     unsigned thread, unsigned flags) {
    (void)min; (void)max; (void)module; (void)callback; (void)process; (void)thread; (void)flags;
    return 0;
}
BOOL UnhookWinEvent(HWND hook) { (void)hook; return 0; }
intptr_t SetThreadDpiAwarenessContext(intptr_t context) { (void)context; return 0; }
