/* Stand-in for user32 and kernel32 on Linux: a window table, one message queue and a stand-in shell that makes
 * the wallpaper layer in the layout that STANDIN_DESKTOP_LAYOUT names. The last error is errno. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

typedef intptr_t (*WNDPROC)(intptr_t, uint32_t, intptr_t, intptr_t);
typedef struct { intptr_t hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct {
    uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra;
    void *instance, *icon, *cursor, *background; const char16_t *menuName, *className; void *iconSmall;
} WNDCLASSEXW;

enum { NAME = 64, FIRST_HANDLE = 0x100 /* past HWND_BOTTOM */, WM_CREATE = 0x1, WM_DESTROY = 0x2, WM_QUIT = 0x12,
       WM_NCCREATE = 0x81, WM_NCDESTROY = 0x82, GW_HWNDPREV = 3, GW_CHILD = 5, SWP_NOSIZE = 1 };

static struct { char16_t name[NAME]; WNDPROC proc; } classes[64];
static int class_count;
static struct window {
    int used; char16_t cls[NAME], title[NAME]; WNDPROC proc;
    int32_t width, height; intptr_t parent;
    double order; /* z-order among siblings: a smaller order is nearer the top */
} windows[256];
static double next_order;
static intptr_t progman, def_view;

static void copy(char16_t *to, const char16_t *from) {
    int i = 0;
    for (; from && from[i] && i < NAME - 1; i++) to[i] = from[i];
    to[i] = 0;
}

static int same(const char16_t *a, const char16_t *b) {
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

static struct window *find(intptr_t hwnd) {
    intptr_t i = hwnd - FIRST_HANDLE;
    return i >= 0 && i < 256 && windows[i].used ? &windows[i] : NULL;
}

static intptr_t handle(struct window *w) { return w ? w - windows + FIRST_HANDLE : 0; }

static intptr_t send(intptr_t hwnd, uint32_t message, intptr_t wParam, intptr_t lParam) {
    return find(hwnd) && find(hwnd)->proc ? find(hwnd)->proc(hwnd, message, wParam, lParam) : 0;
}

/* The child of parent nearest to `order`, below it or (backwards) above it. */
static struct window *sibling(intptr_t parent, double order, int backwards) {
    struct window *best = NULL;
    for (struct window *c = windows; c < windows + 256; c++)
        if (c->used && c->parent == parent && (backwards ? c->order < order : c->order > order) &&
            (!best || (backwards ? c->order > best->order : c->order < best->order)))
            best = c;
    return best;
}

/* A new window, behind its siblings, full-screen until the caller says otherwise. */
static struct window *create(const char16_t *cls, const char16_t *title, intptr_t parent) {
    struct window *w = windows;
    while (w->used) w++;
    *w = (struct window){ .used = 1, .width = 1920, .height = 1080, .parent = parent, .order = ++next_order };
    copy(w->cls, cls);
    copy(w->title, title);
    return w;
}

int DestroyWindow(intptr_t hwnd) {
    if (!find(hwnd)) {
        errno = 1400; /* ERROR_INVALID_WINDOW_HANDLE */
        return 0;
    }
    for (struct window *child; (child = sibling(hwnd, 0, 0));) DestroyWindow(handle(child));
    send(hwnd, WM_DESTROY, 0, 0);
    send(hwnd, WM_NCDESTROY, 0, 0);
    find(hwnd)->used = 0;
    return 1;
}

int IsWindow(intptr_t hwnd) { return find(hwnd) != NULL; }

uint16_t RegisterClassExW(const WNDCLASSEXW *wc) {
    for (int i = 0; i < class_count; i++)
        if (same(classes[i].name, wc->className)) return errno = 1410 /* ERROR_CLASS_ALREADY_EXISTS */, 0;
    copy(classes[class_count].name, wc->className);
    classes[class_count].proc = wc->proc;
    return 0xC000 + class_count++;
}

intptr_t CreateWindowExW(uint32_t ex_style, const char16_t *cls, const char16_t *title, uint32_t style, int32_t x,
                         int32_t y, int32_t width, int32_t height, intptr_t parent, intptr_t menu, void *instance,
                         void *param) {
    int c = 0;
    while (c < class_count && !same(classes[c].name, cls)) c++;
    if (c == class_count) return errno = 1407 /* ERROR_CANNOT_FIND_WND_CLASS */, 0;
    struct window *w = create(cls, title, parent);
    intptr_t hwnd = handle(w);
    w->proc = classes[c].proc, w->width = width, w->height = height;
    /* As on Windows, a window procedure that refuses WM_NCCREATE fails the creation. */
    if (!send(hwnd, WM_NCCREATE, 0, 0)) return DestroyWindow(hwnd), 0;
    send(hwnd, WM_CREATE, 0, 0);
    return hwnd;
}

intptr_t DefWindowProcW(intptr_t hwnd, uint32_t message, intptr_t wParam, intptr_t lParam) {
    return message == WM_NCCREATE;
}

intptr_t FindWindowExW(intptr_t parent, intptr_t after, const char16_t *cls, const char16_t *title) {
    struct window *w = find(after);
    for (w = sibling(parent, w ? w->order : 0, 0); w; w = sibling(parent, w->order, 0))
        if ((!cls || same(w->cls, cls)) && (!title || same(w->title, title))) return handle(w);
    return 0;
}

intptr_t FindWindowW(const char16_t *cls, const char16_t *title) { return FindWindowExW(0, 0, cls, title); }

intptr_t GetWindow(intptr_t hwnd, uint32_t relation) {
    struct window *w = find(hwnd);
    if (!w || relation == GW_CHILD) return w ? handle(sibling(hwnd, 0, 0)) : 0;
    return handle(sibling(w->parent, w->order, relation == GW_HWNDPREV)); /* else GW_HWNDNEXT */
}

int GetClientRect(intptr_t hwnd, int32_t rect[4]) {
    struct window *w = find(hwnd);
    if (w) rect[0] = rect[1] = 0, rect[2] = w->width, rect[3] = w->height;
    return w != NULL;
}

int SetWindowPos(intptr_t hwnd, intptr_t insert_after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) {
    struct window *w = find(hwnd), *after = find(insert_after), *next;
    if (!w) return 0;
    if (after && after != w && after->parent == w->parent)
        w->order = (next = sibling(after->parent, after->order, 0)) ? (after->order + next->order) / 2 : after->order + 1;
    if (!(flags & SWP_NOSIZE)) w->width = cx, w->height = cy;
    return 1;
}

/* Nothing is drawn, so visibility and alpha are not kept. */
int ShowWindow(intptr_t hwnd, int32_t command) { return 0; }

int SetLayeredWindowAttributes(intptr_t hwnd, uint32_t key, uint8_t alpha, uint32_t flags) { return IsWindow(hwnd); }

intptr_t SendMessageTimeoutW(intptr_t hwnd, uint32_t message, intptr_t wParam, intptr_t lParam, uint32_t flags,
                             uint32_t timeout, intptr_t *result) {
    static int layer_made;
    if (!find(hwnd)) return 0;
    /* The shell makes the wallpaper layer once, in one of the two layouts. */
    if (hwnd == progman && message == 0x052C && !layer_made++) {
        const char *layout = getenv("STANDIN_DESKTOP_LAYOUT");
        if (layout && !strcmp(layout, "progman")) {
            create(u"WorkerW", u"", progman);
        } else {
            find(def_view)->parent = handle(create(u"WorkerW", u"", 0));
            create(u"WorkerW", u"", 0);
        }
    }
    intptr_t answer = send(hwnd, message, wParam, lParam);
    if (result) *result = answer;
    return 1;
}

static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_ready = PTHREAD_COND_INITIALIZER;
static MSG queue[1024];
static unsigned queue_head, queue_tail;

static int post(uint32_t message, intptr_t wParam, intptr_t lParam) {
    pthread_mutex_lock(&queue_lock);
    int room = queue_tail - queue_head < 1024;
    if (room) queue[queue_tail++ % 1024] = (MSG){ 0, message, wParam, lParam };
    pthread_cond_signal(&queue_ready);
    pthread_mutex_unlock(&queue_lock);
    return room;
}

int PostThreadMessageW(uint32_t thread, uint32_t message, intptr_t wParam, intptr_t lParam) {
    return post(message, wParam, lParam);
}

void PostQuitMessage(int32_t code) { post(WM_QUIT, code, 0); }

int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max) {
    pthread_mutex_lock(&queue_lock);
    while (queue_head == queue_tail) pthread_cond_wait(&queue_ready, &queue_lock);
    *msg = queue[queue_head++ % 1024];
    pthread_mutex_unlock(&queue_lock);
    return msg->message != WM_QUIT;
}

intptr_t DispatchMessageW(const MSG *msg) { return send(msg->hwnd, msg->message, msg->wParam, msg->lParam); }

void *GetModuleHandleW(const char16_t *name) { return name ? NULL : dlopen(NULL, RTLD_LAZY); }

uint32_t GetCurrentThreadId(void) { return gettid(); }

__attribute__((constructor)) static void start_shell(void) {
    progman = handle(create(u"Progman", u"Program Manager", 0));
    def_view = handle(create(u"SHELLDLL_DefView", u"", progman));
}
