/* Stand-in for Windows: the user32, gdi32 and kernel32 calls that src/lzylkr.cs makes,
   answered by the X server. Built into libwinstub.so; lzylkr.exe.config maps the DLLs here. */
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/threads.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <dlfcn.h>

typedef long (*HOOKPROC)(int nCode, long wParam, void *lParam);
typedef struct { int x, y; unsigned mouseData, flags, time; void *dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { int left, top, right, bottom; } RECT;

/* The low-level mouse hook. As on Windows, the procedure runs on the thread that set the hook,
   from its message loop: a watching thread polls the pointer and, for each move, has a Control
   made on the hooking thread BeginInvoke deliver(). The same thread watches the screen's size,
   which Windows announces to every open window with WM_DISPLAYCHANGE (displaychange()). */
static struct {
    HOOKPROC proc;
    pthread_t thread;
    volatile int stop, x, y, width, height;
    uint32_t control, deliver, displaychange;
    MonoMethod *beginInvoke, *dispose, *openForms, *count, *item, *handle, *sendMessage;
    MonoDomain *domain;
} hook;

static Display *display(void)
{
    static Display *d = NULL;
    if (d == NULL)
        d = XOpenDisplay(NULL);
    return d;
}

static void deliver(void)
{
    MSLLHOOKSTRUCT info = { hook.x, hook.y };
    if (hook.proc)
        hook.proc(0, 0x0200, &info);
}

static void displaychange(void)
{
    MonoObject *forms = mono_runtime_invoke(hook.openForms, NULL, NULL, NULL);
    int i, n = *(int *)mono_object_unbox(mono_runtime_invoke(hook.count, forms, NULL, NULL));
    int msg = 0x7E;
    void *wParam = NULL, *lParam = (void *)(long)(hook.width | hook.height << 16);
    for (i = 0; i < n; i++) {
        void *index[1] = { &i };
        MonoObject *form = mono_runtime_invoke(hook.item, forms, index, NULL);
        void *args[4] = { mono_object_unbox(mono_runtime_invoke(hook.handle, form, NULL, NULL)), &msg, &wParam, &lParam };
        mono_runtime_invoke(hook.sendMessage, NULL, args, NULL);
    }
}

static void post(uint32_t callback)
{
    MonoObject *exc = NULL;
    void *args[1] = { mono_gchandle_get_target(callback) };
    mono_runtime_invoke(hook.beginInvoke, mono_gchandle_get_target(hook.control), args, &exc);
}

static void *watch(void *arg)
{
    MonoThread *self = mono_thread_attach(hook.domain);
    Display *d = XOpenDisplay(NULL);
    Window root = DefaultRootWindow(d), child;
    XWindowAttributes a;
    int x, y, wx, wy;
    unsigned mask;
    XQueryPointer(d, root, &root, &child, &x, &y, &wx, &wy, &mask);
    XGetWindowAttributes(d, root, &a);
    hook.x = x;
    hook.y = y;
    hook.width = a.width;
    hook.height = a.height;
    while (!hook.stop) {
        usleep(50000);
        if (XQueryPointer(d, root, &root, &child, &x, &y, &wx, &wy, &mask) && (x != hook.x || y != hook.y)) {
            hook.x = x;
            hook.y = y;
            post(hook.deliver);
        }
        if (XGetWindowAttributes(d, root, &a) && (a.width != hook.width || a.height != hook.height)) {
            hook.width = a.width;
            hook.height = a.height;
            post(hook.displaychange);
        }
    }
    XCloseDisplay(d);
    mono_thread_detach(self);
    return NULL;
}

/* A MethodInvoker delegate that calls a function of this file. */
static uint32_t invoker(MonoImage *forms, void (*fn)(void))
{
    MonoClass *marshal = mono_class_from_name(mono_get_corlib(), "System.Runtime.InteropServices", "Marshal");
    MonoClass *invoker = mono_class_from_name(forms, "System.Windows.Forms", "MethodInvoker");
    void *args[2] = { &fn, mono_type_get_object(mono_domain_get(), mono_class_get_type(invoker)) };
    return mono_gchandle_new(mono_runtime_invoke(mono_class_get_method_from_name(marshal, "GetDelegateForFunctionPointer", 2), NULL, args, NULL), 0);
}

void *SetWindowsHookEx(int idHook, HOOKPROC proc, void *hMod, unsigned threadId)
{
    MonoImage *forms = mono_assembly_get_image(mono_assembly_load_with_partial_name("System.Windows.Forms", NULL));
    MonoClass *control = mono_class_from_name(forms, "System.Windows.Forms", "Control");
    MonoClass *collection = mono_class_from_name(forms, "System.Windows.Forms", "FormCollection");
    MonoObject *c = mono_object_new(hook.domain = mono_domain_get(), control);
    mono_runtime_object_init(c);
    hook.handle = mono_class_get_method_from_name(control, "get_Handle", 0);
    mono_runtime_invoke(hook.handle, c, NULL, NULL);
    hook.control = mono_gchandle_new(c, 0);
    hook.deliver = invoker(forms, deliver);
    hook.displaychange = invoker(forms, displaychange);
    hook.beginInvoke = mono_class_get_method_from_name(control, "BeginInvoke", 1);
    hook.dispose = mono_class_get_method_from_name(mono_class_get_parent(control), "Dispose", 0);
    hook.openForms = mono_class_get_method_from_name(mono_class_from_name(forms, "System.Windows.Forms", "Application"), "get_OpenForms", 0);
    hook.count = mono_class_get_method_from_name(mono_class_get_parent(collection), "get_Count", 0);
    hook.item = mono_class_get_method_from_name(collection, "get_Item", 1);
    hook.sendMessage = mono_class_get_method_from_name(mono_class_from_name(forms, "System.Windows.Forms", "XplatUI"), "SendMessage", 4);
    hook.proc = proc;
    hook.stop = 0;
    pthread_create(&hook.thread, NULL, watch, NULL);
    return &hook;
}

int UnhookWindowsHookEx(void *hhk)
{
    hook.stop = 1;
    pthread_join(hook.thread, NULL);
    hook.proc = NULL;
    mono_runtime_invoke(hook.dispose, mono_gchandle_get_target(hook.control), NULL, NULL);
    mono_gchandle_free(hook.control);
    mono_gchandle_free(hook.deliver);
    mono_gchandle_free(hook.displaychange);
    return 1;
}

long CallNextHookEx(void *hhk, int nCode, long wParam, void *lParam)
{
    return 0;
}

/* The lock screen: the stand-in says that the workstation was locked. */
int LockWorkStation(void)
{
    printf("LockWorkStation\n");
    fflush(stdout);
    return 1;
}

int GetDeviceCaps(void *hdc, int nIndex)
{
    XWindowAttributes a;
    XGetWindowAttributes(display(), DefaultRootWindow(display()), &a);
    return nIndex == 8 ? a.width : nIndex == 10 ? a.height : 0;
}

void *GetModuleHandle(const char *name)
{
    return dlopen(NULL, RTLD_LAZY);
}

Window GetDesktopWindow(void)
{
    return DefaultRootWindow(display());
}

/* Windows are X windows: a class is the WM_CLASS name or class, a title the WM_NAME. */
Window FindWindowEx(Window parent, Window after, const char *cls, const char *title)
{
    Display *d = display();
    Window root, up, *children = NULL, found = 0;
    unsigned n, i = 0;
    if (!XQueryTree(d, parent ? parent : DefaultRootWindow(d), &root, &up, &children, &n))
        return 0;
    if (after)
        while (i < n && children[i++] != after);
    for (; i < n && !found; i++) {
        XClassHint hint = { NULL, NULL };
        char *name = NULL;
        if (XGetClassHint(d, children[i], &hint)
            && (!cls || !strcmp(hint.res_name, cls) || !strcmp(hint.res_class, cls))
            && (!title || (XFetchName(d, children[i], &name) && !strcmp(name, title))))
            found = children[i];
        XFree(hint.res_name);
        XFree(hint.res_class);
        XFree(name);
    }
    XFree(children);
    return found;
}

Window FindWindow(const char *cls, const char *title)
{
    return FindWindowEx(0, 0, cls, title);
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(display(), w, &a) && a.map_state == IsViewable;
}

int ShowWindow(Window w, int nCmd)
{
    int was = IsWindowVisible(w);
    if (nCmd == 0)
        XUnmapWindow(display(), w);
    else
        XMapWindow(display(), w);
    XSync(display(), False);
    return was;
}

int GetWindowRect(Window w, RECT *r)
{
    Display *d = display();
    XWindowAttributes a;
    Window child;
    if (!XGetWindowAttributes(d, w, &a)
        || !XTranslateCoordinates(d, w, DefaultRootWindow(d), 0, 0, &r->left, &r->top, &child))
        return 0;
    r->left -= a.border_width;
    r->top -= a.border_width;
    r->right = r->left + a.width + 2 * a.border_width;
    r->bottom = r->top + a.height + 2 * a.border_width;
    return 1;
}
