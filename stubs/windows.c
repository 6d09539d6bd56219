/*
 * Stand-in for the Windows host under Mono: the user32, gdi32, dwmapi, kernel32 and ole32 entry
 * points that Win.cs, Scanner.cs, Taskbar.cs and DrateTraSetup's C_i___t_DrateTra.cs import, with
 * their signatures. It is a host with no other program's windows: enumeration finds none, window
 * queries fail for handles it does not know (it knows none), moves, shows and z-order calls succeed
 * and change nothing, DWM calls fail, hotkeys register. The keys, the mouse buttons, the foreground
 * window and a window's process come from the X display the program runs on (with no display: keys
 * up, no foreground window, no process). The DIB calls do real work,
 * memory status is this machine's, the process snapshot is empty. CoCreateInstance makes the
 * shell's taskbar list (every call succeeds) and shell link (Save writes a .lnk file).
 * Built by stubs/WinRT/WinRT.csproj into stubs/bin/libwindows.so; stubs/run maps the DLLs to it.
 */
#include <ctype.h>
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <sys/sysinfo.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>

typedef int BOOL;
typedef long HRESULT;                      /* 32-bit in the low half of the return register */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef uint16_t WCHAR;                    /* Mono marshals LPWStr as UTF-16 */

#define S_OK 0L
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define E_HANDLE ((HRESULT)0x80070006)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* ---- user32: no windows of other programs ---- */
BOOL EnumWindows(void *proc, intptr_t l) { return 1; }
BOOL EnumChildWindows(void *parent, void *proc, intptr_t l) { return 1; }
BOOL IsWindow(void *h) { return 0; }
BOOL IsWindowVisible(void *h) { return 0; }
BOOL IsIconic(void *h) { return 0; }
BOOL IsZoomed(void *h) { return 0; }
BOOL IsHungAppWindow(void *h) { return 0; }
BOOL GetWindowRect(void *h, RECT *r) { memset(r, 0, sizeof *r); return 0; }
BOOL ClientToScreen(void *h, POINT *p) { return 0; }
void *GetWindow(void *h, uint32_t cmd) { return 0; }
int GetWindowLong(void *h, int index) { return 0; }
int SetWindowLong(void *h, int index, int value) { return 0; }
intptr_t SetWindowLongPtrW(void *h, int index, intptr_t value) { return 0; }
intptr_t GetClassLongPtrW(void *h, int index) { return 0; }
void *SetParent(void *child, void *parent) { return 0; }
void *SetFocus(void *h) { return 0; }
int GetWindowText(void *h, WCHAR *s, int n) { if (n > 0) s[0] = 0; return 0; }
int GetClassName(void *h, WCHAR *s, int n) { if (n > 0) s[0] = 0; return 0; }
void *FindWindowEx(void *parent, void *after, const WCHAR *cls, const WCHAR *title) { return 0; }

void *GetShellWindow(void) { return 0; }
BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL ShowWindow(void *h, int cmd) { return 0; }  /* "was not visible before" */
BOOL SetForegroundWindow(void *h) { return 1; }
BOOL UpdateLayeredWindow(void *h, void *screen, POINT *at, void *size, void *dc, POINT *from,
                         int key, void *blend, int flags) { return 1; }
BOOL ReleaseCapture(void) { return 1; }
BOOL RegisterHotKey(void *h, int id, uint32_t modifiers, uint32_t key) { return 1; }
BOOL UnregisterHotKey(void *h, int id) { return 1; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageTimeout(void *h, int msg, intptr_t w, intptr_t l, uint32_t flags,
                            uint32_t timeout, intptr_t *result) { *result = 0; return 0; }
BOOL PostMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
BOOL PrintWindow(void *h, void *dc, uint32_t flags) { return 0; }
uint32_t GetDpiForWindow(void *h) { return 0; }
BOOL SetProcessDPIAware(void) { return 1; }
int PrivateExtractIcons(const WCHAR *file, int index, int cx, int cy, void **icons, int *ids,
                        int count, int flags) { return 0; }

/* ---- user32 from the X display: keys, mouse buttons, the foreground window, a window's process ---- */
static Display *x;                         /* this library's own connection, opened on first use */
static pthread_mutex_t xLock = PTHREAD_MUTEX_INITIALIZER;
static int (*xOthers)(Display *, XErrorEvent *);
static int xFailed;

/* A window gone in the meantime is a failed call, not the end of the program. */
static int XFailed(Display *d, XErrorEvent *e) { if (d != x) return xOthers(d, e); xFailed = 1; return 0; }
static Display *XBegin(void)
{
    static int tried;
    pthread_mutex_lock(&xLock);
    if (!tried) tried = 1, x = XOpenDisplay(NULL);
    if (!x) { pthread_mutex_unlock(&xLock); return 0; }
    xOthers = XSetErrorHandler(XFailed);
    xFailed = 0;
    return x;
}
static void XEnd(void) { XSetErrorHandler(xOthers); pthread_mutex_unlock(&xLock); }

/* The window's parent and its first child (0 if none); 0 when w is no window. */
static int Tree(Window w, Window *parent, Window *child)
{
    Window root, *children = 0;
    unsigned n = 0;
    if (!w || !XQueryTree(x, w, &root, parent, &children, &n) || xFailed) return 0;
    *child = n ? children[0] : 0;
    if (children) XFree(children);
    return 1;
}

/* The process of the X client that made the window, as the server knows it; 0 if none. */
static uint32_t Owner(Window w)
{
    Window parent, child;
    XResClientIdSpec spec = {w, XRES_CLIENT_ID_PID_MASK};
    XResClientIdValue *ids = 0;
    long n = 0;
    pid_t pid = -1;
    if (!Tree(w, &parent, &child) || XResQueryClientIds(x, 1, &spec, &n, &ids) != Success) return 0;
    for (long i = 0; i < n && pid <= 0; i++) pid = XResGetClientPid(&ids[i]);
    XResClientIdsDestroy(n, ids);
    return pid > 0 ? (uint32_t)pid : 0;
}

/* The process of the window; the process's first thread has the process's id. */
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    uint32_t owner = 0;
    if (XBegin()) owner = Owner((Window)h), XEnd();
    if (pid) *pid = owner;
    return owner;
}

/* The window with the keyboard focus (the one under the pointer when the focus follows it), taken
   up to the outermost window its process made, below a window manager's frame. Mono's WinForms
   makes each form an outer window holding its client area, and hands out the client area's id as
   the form's Handle: that inner window is the answer. The root window is no foreground window. */
void *GetForegroundWindow(void)
{
    Window focus = 0, top, parent, child, root, under;
    int revert, at;
    unsigned buttons;
    if (!XBegin()) return 0;
    root = DefaultRootWindow(x);
    XGetInputFocus(x, &focus, &revert);
    if (focus == PointerRoot && !XQueryPointer(x, root, &under, &focus, &at, &at, &at, &at, &buttons)) focus = 0;
    uint32_t pid = focus && focus != root ? Owner(focus) : 0;
    for (top = focus; pid && Tree(top, &parent, &child) && parent != root && Owner(parent) == pid; ) top = parent;
    if (!pid || !Tree(top, &parent, &child)) top = child = 0;
    XEnd();
    return (void *)(child ? child : top);
}

/* The window on top at a screen point, as GetForegroundWindow answers it: the outermost window its
   process made there (below a window manager's frame), then that form's client area. The root and
   windows that take no input (InputOnly) are no answer. */
void *WindowFromPoint(POINT p)
{
    Window root, top = 0, parent, child = 0, under;
    int x0, y0;
    uint32_t pid = 0;
    if (!XBegin()) return 0;
    root = DefaultRootWindow(x);
    if (XTranslateCoordinates(x, root, root, p.x, p.y, &x0, &y0, &under) && under)
        for (top = under; top && !(pid = Owner(top)) && Tree(top, &parent, &child); top = child) { }
    if (!pid || !Tree(top, &parent, &child)) top = child = 0;
    XEnd();
    return (void *)(child ? child : top);
}

/* Down (the high bit) when the key or mouse button is held now. Virtual keys known: the mouse
   buttons, Shift, Ctrl, Alt (either side or one side), Esc, 0-9, A-Z, F1-F24; others are up. */
short GetAsyncKeyState(int key)
{
    static const struct { int key; KeySym sym, other; } named[] = {
        {0x10, XK_Shift_L, XK_Shift_R}, {0x11, XK_Control_L, XK_Control_R}, {0x12, XK_Alt_L, XK_Alt_R},
        {0x1B, XK_Escape}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L},
        {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}};
    KeySym sym[2] = {0, 0};
    int down = 0;
    if (key >= '0' && key <= '9') sym[0] = XK_0 + key - '0';
    else if (key >= 'A' && key <= 'Z') sym[0] = XK_a + key - 'A';
    else if (key >= 0x70 && key <= 0x87) sym[0] = XK_F1 + key - 0x70;
    for (size_t i = 0; i < sizeof named / sizeof *named; i++)
        if (named[i].key == key) sym[0] = named[i].sym, sym[1] = named[i].other;
    if (!XBegin()) return 0;
    if (key == 1 || key == 2 || key == 4) {                /* left, right, middle */
        Window root, child;
        int at;
        unsigned buttons = 0;
        XQueryPointer(x, DefaultRootWindow(x), &root, &child, &at, &at, &at, &at, &buttons);
        down = buttons & (key == 1 ? Button1Mask : key == 2 ? Button3Mask : Button2Mask);
    } else {
        char keys[32];
        XQueryKeymap(x, keys);
        for (int i = 0; i < 2; i++) {
            KeyCode code = sym[i] ? XKeysymToKeycode(x, sym[i]) : 0;
            if (code && keys[code / 8] & (1 << code % 8)) down = 1;
        }
    }
    XEnd();
    return down ? (short)0x8000 : 0;
}

/* Same name, same id, in every process (Windows ignores case): 0xC000..0xFFFF. */
int RegisterWindowMessage(const WCHAR *name)
{
    uint32_t hash = 2166136261u;
    for (; name && *name; name++) hash = (hash ^ (*name < 128 ? (WCHAR)tolower(*name) : *name)) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

/* Mono's Bitmap.GetHicon and GetHbitmap hand out GDI+ images: freeing them is GdipDisposeImage. */
extern int GdipDisposeImage(void *image);
BOOL DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }

/* ---- gdi32: DIB sections and memory DCs ---- */
typedef struct { int size, width, height; short planes, bits; } DIBHEADER;
typedef struct Dib { struct Dib *next; void *pixels; } Dib;
typedef struct { void *selected; } DC;
static Dib *dibs;
static char stock;                         /* the bitmap a fresh DC holds */

void *CreateDIBSection(void *dc, const DIBHEADER *h, uint32_t usage, void **bits, void *section,
                       uint32_t offset)
{
    *bits = 0;
    if (h->width <= 0 || h->height == 0 || h->bits <= 0) return 0;
    size_t stride = ((size_t)h->width * h->bits + 31) / 32 * 4;
    Dib *dib = malloc(sizeof *dib);
    dib->pixels = calloc(stride, (size_t)abs(h->height));
    dib->next = dibs; dibs = dib;
    return *bits = dib->pixels, dib;
}

BOOL DeleteObject(void *item)
{
    for (Dib **at = &dibs; *at; at = &(*at)->next)
        if (*at == item) { *at = (*at)->next; free(((Dib *)item)->pixels); free(item); return 1; }
    return item && GdipDisposeImage(item) == 0;    /* an HBITMAP from Bitmap.GetHbitmap */
}

static void *NewDC(void) { DC *dc = malloc(sizeof *dc); dc->selected = &stock; return dc; }
void *CreateCompatibleDC(void *dc) { return NewDC(); }
void *GetDC(void *h) { return NewDC(); }
BOOL DeleteDC(void *dc) { free(dc); return 1; }
int ReleaseDC(void *h, void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *item)
{
    void *old = ((DC *)dc)->selected;
    ((DC *)dc)->selected = item;
    return old;
}

/* ---- dwmapi: no desktop window manager ---- */
HRESULT DwmGetWindowAttribute(void *h, int attr, void *value, int size) { return E_HANDLE; }
HRESULT DwmSetWindowAttribute(void *h, int attr, const void *value, int size) { return E_HANDLE; }
HRESULT DwmSetIconicThumbnail(void *h, void *bitmap, uint32_t flags) { return E_HANDLE; }
HRESULT DwmSetIconicLivePreviewBitmap(void *h, void *bitmap, POINT *client, uint32_t flags) { return E_HANDLE; }
HRESULT DwmInvalidateIconicBitmaps(void *h) { return E_HANDLE; }

/* ---- kernel32 ---- */
typedef struct
{
    uint32_t length, load;
    uint64_t total, avail, totalPage, availPage, totalVirtual, availVirtual, extended;
} MEMSTATUS;

BOOL GlobalMemoryStatusEx(MEMSTATUS *m)
{
    struct sysinfo s;
    unsigned long long availKb = 0;
    char line[128];
    FILE *f = fopen("/proc/meminfo", "r");     /* MemAvailable counts reclaimable cache, as Windows does */
    while (f && fgets(line, sizeof line, f)) if (sscanf(line, "MemAvailable: %llu kB", &availKb) == 1) break;
    if (f) fclose(f);
    if (m->length != sizeof *m || sysinfo(&s) != 0) return 0;
    m->total = (uint64_t)s.totalram * s.mem_unit;
    m->avail = availKb ? availKb * 1024 : (uint64_t)s.freeram * s.mem_unit;
    m->load = (uint32_t)(100 - m->avail * 100 / m->total);
    m->totalPage = m->total + (uint64_t)s.totalswap * s.mem_unit;
    m->availPage = m->avail + (uint64_t)s.freeswap * s.mem_unit;
    m->totalVirtual = m->availVirtual = 0x7FFFFFFE0000ull;   /* 64-bit user address space */
    m->extended = 0;
    return 1;
}

static char snapshot;                      /* a valid handle to a snapshot with no processes */
void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) { return &snapshot; }
BOOL Process32FirstW(void *snap, void *entry) { return 0; }
BOOL Process32NextW(void *snap, void *entry) { return 0; }
void *OpenProcess(uint32_t access, BOOL inherit, int pid) { return 0; }
BOOL GetProcessTimes(void *h, int64_t *created, int64_t *exited, int64_t *kernel, int64_t *user) { return 0; }
BOOL CloseHandle(void *h) { return 1; }

/* ---- ole32: the two COM classes the code creates ---- */
/* Each object starts with a vtable pointer whose slots follow the C# interface order, IUnknown's
   three first. Slots nobody calls share one function: on x86-64 the caller clears the stack. */
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_TaskbarList =
    {0x56FDF344, 0xFD6D, 0x11d0, {0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90}};
static const GUID IID_ITaskbarList =
    {0x56FDF342, 0xFD6D, 0x11d0, {0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90}};
static const GUID IID_ITaskbarList2 =
    {0x602D4995, 0xB13A, 0x429b, {0xA6, 0x6E, 0x19, 0x35, 0xE4, 0x4F, 0x43, 0x17}};
static const GUID IID_ITaskbarList3 =
    {0xEA1AFB91, 0x9E28, 0x4B86, {0x90, 0xE9, 0x9E, 0x9F, 0x8A, 0x5E, 0xEF, 0xAF}};
static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static int Is(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }
static HRESULT Succeed() { return S_OK; }
static HRESULT NotImpl() { return E_NOTIMPL; }

/* Taskbar list: one shared object for ITaskbarList, 2 and 3 (each extends the one before). */
typedef struct { void **vtbl; } Taskbar;
static HRESULT TaskbarQuery(Taskbar *t, const GUID *iid, void **out)
{
    int ok = Is(iid, &IID_IUnknown) || Is(iid, &IID_ITaskbarList) || Is(iid, &IID_ITaskbarList2)
        || Is(iid, &IID_ITaskbarList3);
    *out = ok ? t : 0;
    return ok ? S_OK : E_NOINTERFACE;
}
static uint32_t TaskbarRef(Taskbar *t) { return 1; }
static void *TaskbarSlots[3 + 18] = {TaskbarQuery, TaskbarRef, TaskbarRef,
    Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed,
    Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed, Succeed};
static Taskbar taskbar = {TaskbarSlots};

/* Shell link: IShellLinkW and IPersistFile on one object, strings kept until Save. */
typedef struct { void **link, **file; int refs; WCHAR *path, *dir, *text; } Link;
#define LINK(p, member) ((Link *)((char *)(p) - offsetof(Link, member)))
static HRESULT LinkQuery(Link *k, const GUID *iid, void **out)
{
    if (Is(iid, &IID_IUnknown) || Is(iid, &IID_IShellLinkW)) *out = &k->link;
    else if (Is(iid, &IID_IPersistFile)) *out = &k->file;
    else return *out = 0, E_NOINTERFACE;
    k->refs++;
    return S_OK;
}
static uint32_t LinkAddRef(Link *k) { return ++k->refs; }
static uint32_t LinkRelease(Link *k)
{
    if (--k->refs) return k->refs;
    free(k->path); free(k->dir); free(k->text); free(k);
    return 0;
}
static size_t Length(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static WCHAR *Copy(const WCHAR *s) { size_t n = Length(s); WCHAR *c = calloc(n + 1, 2); return n ? memcpy(c, s, n * 2) : c; }
static HRESULT SetText(Link *k, const WCHAR *s) { free(k->text); k->text = Copy(s); return S_OK; }
static HRESULT SetDir(Link *k, const WCHAR *s) { free(k->dir); k->dir = Copy(s); return S_OK; }
static HRESULT SetPath(Link *k, const WCHAR *s) { free(k->path); k->path = Copy(s); return S_OK; }
static void *LinkSlots[3 + 18] = {LinkQuery, LinkAddRef, LinkRelease,
    NotImpl, NotImpl, NotImpl, NotImpl, SetText, NotImpl, SetDir, NotImpl, NotImpl, /* GetPath..SetArguments */
    NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, SetPath};   /* GetHotkey..SetPath */

static HRESULT FileQuery(void *p, const GUID *iid, void **out) { return LinkQuery(LINK(p, file), iid, out); }
static uint32_t FileAddRef(void *p) { return LinkAddRef(LINK(p, file)); }
static uint32_t FileRelease(void *p) { return LinkRelease(LINK(p, file)); }

/* One MS-SHLLINK string: a UTF-16 character count, then the characters. */
static void PutString(FILE *f, const WCHAR *s)
{
    uint16_t n = (uint16_t)Length(s);
    fwrite(&n, 2, 1, f);
    fwrite(s, 2, n, f);
}

/* Writes a shell link file (MS-SHLLINK): the 76-byte header, then the description (NAME_STRING),
   target (RELATIVE_PATH) and working folder (WORKING_DIR) as string data, then the terminal
   block. The name turns into UTF-8, with \ taken as a separator as Windows takes it. */
static HRESULT FileSave(void *p, const WCHAR *name, BOOL remember)
{
    Link *k = LINK(p, file);
    char path[4096], *in = (char *)name, *out = path;
    size_t inLeft = Length(name) * 2, outLeft = sizeof path - 1;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(utf8, &in, &inLeft, &out, &outLeft);
    iconv_close(utf8);
    *out = 0;
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
    FILE *f = converted != (size_t)-1 && *path ? fopen(path, "wb") : 0;
    if (!f) return E_FAIL;
    uint32_t header[19] = {0x4C}, end = 0;
    memcpy(&header[1], &CLSID_ShellLink, 16);
    /* IsUnicode, then HasName, HasRelativePath and HasWorkingDir for the strings that were set */
    header[5] = 0x80 | (k->text ? 0x04 : 0) | (k->path ? 0x08 : 0) | (k->dir ? 0x10 : 0);
    header[6] = 0x20;                                          /* FILE_ATTRIBUTE_ARCHIVE */
    header[15] = 1;                                            /* SW_SHOWNORMAL */
    fwrite(header, 4, 19, f);
    if (k->text) PutString(f, k->text);
    if (k->path) PutString(f, k->path);
    if (k->dir) PutString(f, k->dir);
    fwrite(&end, 4, 1, f);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}
static void *FileSlots[3 + 6] = {FileQuery, FileAddRef, FileRelease,  /* then GetClassID, IsDirty, Load, */
    NotImpl, NotImpl, NotImpl, FileSave, NotImpl, NotImpl};         /* Save, SaveCompleted, GetCurFile */

HRESULT CoCreateInstance(const GUID *cls, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = 0;
    if (Is(cls, &CLSID_TaskbarList)) return TaskbarQuery(&taskbar, iid, out);
    if (!Is(cls, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    Link *k = calloc(1, sizeof *k);
    k->link = LinkSlots; k->file = FileSlots; k->refs = 1;
    HRESULT hr = LinkQuery(k, iid, out);
    LinkRelease(k);
    return hr;
}
