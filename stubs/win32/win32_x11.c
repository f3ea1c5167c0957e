/* Stand-in for the Windows user32/gdi32 calls that src/Native.cs (class N) imports, for
 * running under Mono on Linux only: the dllmap in CalroZoHizli.exe.config points
 * user32.dll/gdi32.dll here on non-Windows systems. The real Windows calls stay in
 * src/Native.cs. Work is done on the X display named by $DISPLAY (Xlib + XTest).
 * Only what ScreenGrabber and input injection need: screen capture into a 32-bit BGRA
 * DIB, cursor position, SendInput, screen metrics. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;

/* ---- Win32 structures (x64 layouts) ---- */
typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
                 uint32_t biCompression, biSizeImage; int32_t biXPels, biYPels;
                 uint32_t biClrUsed, biClrImportant; } BITMAPINFOHEADER;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { int32_t dx, dy, mouseData; uint32_t dwFlags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

/* ---- handles: every object starts with a tag ---- */
enum { T_SCREEN = 0x5C4EE401, T_MEMDC = 0x3E3DC002, T_DIB = 0xD1B00003, T_STOCK = 0x570C0004 };
typedef struct { uint32_t tag; } obj_t;
typedef struct { uint32_t tag; int w, h, topdown, selected; unsigned char *bits; } dib_t;
typedef struct { uint32_t tag; obj_t *sel; int mode; } dc_t;
static dc_t screen_dc = { T_SCREEN, NULL, 3 };
static obj_t stock_bitmap = { T_STOCK };   /* what a fresh memory DC has selected */
#define IS(p, t) ((p) != NULL && ((obj_t *)(p))->tag == (uint32_t)(t))

/* ---- display, opened once ---- */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int tried, xtest;
static int (*prev_handler)(Display *, XErrorEvent *);

/* Errors on our connection are ignored (the default handler would exit the process);
 * others, e.g. from the WinForms connection, go to the handler that was there before. */
static int on_xerror(Display *d, XErrorEvent *e)
{
    return d == dpy ? 0 : prev_handler ? prev_handler(d, e) : 0;
}

/* Called with the lock held. */
static Display *display(void)
{
    if (!tried) {
        int ev, er, maj, min;
        tried = 1;
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL))) {
            xtest = XTestQueryExtension(dpy, &ev, &er, &maj, &min);
            prev_handler = XSetErrorHandler(on_xerror);
        }
    }
    return dpy;
}

static void root_size(int *w, int *h)
{
    Window r; int x, y; unsigned int rw = 0, rh = 0, b, dep;
    *w = *h = 0;
    if (display() && XGetGeometry(dpy, DefaultRootWindow(dpy), &r, &x, &y, &rw, &rh, &b, &dep))
        *w = (int)rw, *h = (int)rh;
}

EXPORT int GetSystemMetrics(int index)
{
    int w, h;                                       /* 76/77: virtual desktop origin = 0 */
    if (index != 78 && index != 79) return 0;
    pthread_mutex_lock(&lock); root_size(&w, &h); pthread_mutex_unlock(&lock);
    return index == 78 ? w : h;
}

/* ---- DCs and DIBs ---- */
EXPORT void *GetDC(void *hwnd) { (void)hwnd; return &screen_dc; }
EXPORT int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; return IS(hdc, T_SCREEN); }

EXPORT void *CreateCompatibleDC(void *hdc)
{
    dc_t *dc = calloc(1, sizeof *dc);
    (void)hdc;
    if (dc) dc->tag = T_MEMDC, dc->sel = &stock_bitmap, dc->mode = 1;   /* BLACKONWHITE */
    return dc;
}

EXPORT BOOL DeleteDC(void *hdc)
{
    dc_t *dc = hdc;
    if (!IS(dc, T_MEMDC)) return 0;
    if (IS(dc->sel, T_DIB)) ((dib_t *)dc->sel)->selected--;
    dc->tag = 0; free(dc);
    return 1;
}

EXPORT void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, uint32_t usage,
                              void **bits, void *section, uint32_t offset)
{
    dib_t *d; int w, h;
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bi || bi->biBitCount != 32 || bi->biCompression != 0) return NULL;
    w = bi->biWidth; h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    if (w <= 0 || h <= 0 || (size_t)w * h > (size_t)1 << 28) return NULL;
    if (!(d = calloc(1, sizeof *d))) return NULL;
    if (!(d->bits = calloc((size_t)w * h, 4))) { free(d); return NULL; }
    d->tag = T_DIB; d->w = w; d->h = h; d->topdown = bi->biHeight < 0;
    if (bits) *bits = d->bits;
    return d;
}

EXPORT void *SelectObject(void *hdc, void *o)
{
    dc_t *dc = hdc; obj_t *old;
    if (!IS(dc, T_MEMDC) || !(IS(o, T_DIB) || IS(o, T_STOCK))) return NULL;
    old = dc->sel;
    if (IS(old, T_DIB)) ((dib_t *)old)->selected--;
    if (IS(o, T_DIB)) ((dib_t *)o)->selected++;
    dc->sel = o;
    return old;
}

EXPORT BOOL DeleteObject(void *o)
{
    dib_t *d = o;
    if (!IS(d, T_DIB) || d->selected > 0) return 0;     /* Windows refuses a selected bitmap */
    d->tag = 0; free(d->bits); free(d);
    return 1;
}

EXPORT int SetStretchBltMode(void *hdc, int mode)
{
    dc_t *dc = hdc; int old;
    if (IS(dc, T_SCREEN) || IS(dc, T_MEMDC)) { old = dc->mode; dc->mode = mode; return old; }
    return 0;
}

EXPORT BOOL SetBrushOrgEx(void *hdc, int x, int y, POINT *prev)
{
    (void)hdc; (void)x; (void)y;
    if (prev) prev->x = prev->y = 0;
    return 1;
}

/* ---- capture ---- */
static int mask_shift(unsigned long m) { int s = 0; if (!m) return 0; while (!(m & 1)) { m >>= 1; s++; } return s; }
static int mask_bits(unsigned long m) { int n = 0; while (m) { n += m & 1; m >>= 1; } return n; }
static unsigned chan(unsigned long p, unsigned long m, int s, int n)
{
    unsigned v = (unsigned)((p & m) >> s);
    if (n >= 8) return v >> (n - 8);
    return n ? v * 255u / ((1u << n) - 1) : 0;
}

/* Reads root rectangle (sx,sy,sw,sh) into a BGRA buffer; parts off the screen stay black. */
static uint32_t *grab(int sx, int sy, int sw, int sh)
{
    int W, H, x0, y0, x1, y1, x, y;
    uint32_t *buf; XImage *img;
    root_size(&W, &H);
    if (!dpy || !W || !(buf = malloc((size_t)sw * sh * 4))) return NULL;
    for (size_t i = 0; i < (size_t)sw * sh; i++) buf[i] = 0xFF000000u;
    x0 = sx < 0 ? 0 : sx; y0 = sy < 0 ? 0 : sy;
    x1 = sx + sw > W ? W : sx + sw; y1 = sy + sh > H ? H : sy + sh;
    if (x1 <= x0 || y1 <= y0) return buf;
    img = XGetImage(dpy, DefaultRootWindow(dpy), x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (!img) { free(buf); return NULL; }
    {
        unsigned long rm = img->red_mask, gm = img->green_mask, bm = img->blue_mask;
        int rs = mask_shift(rm), gs = mask_shift(gm), bs = mask_shift(bm);
        int rn = mask_bits(rm), gn = mask_bits(gm), bn = mask_bits(bm);
        int fast = img->bits_per_pixel == 32 && img->byte_order == LSBFirst &&
                   rm == 0xFF0000 && gm == 0xFF00 && bm == 0xFF;
        for (y = 0; y < y1 - y0; y++) {
            uint32_t *out = buf + (size_t)(y + y0 - sy) * sw + (x0 - sx);
            const uint32_t *in = (const uint32_t *)(img->data + (size_t)y * img->bytes_per_line);
            if (fast) { for (x = 0; x < x1 - x0; x++) out[x] = in[x] | 0xFF000000u; continue; }
            for (x = 0; x < x1 - x0; x++) {
                unsigned long p = XGetPixel(img, x, y);
                out[x] = 0xFF000000u | chan(p, rm, rs, rn) << 16 | chan(p, gm, gs, gn) << 8 | chan(p, bm, bs, bn);
            }
        }
    }
    XDestroyImage(img);
    return buf;
}

/* Screen (sx,sy,sw,sh) -> DIB of the memory DC at (x,y,w,h); box filter when shrinking. */
static BOOL blit(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, int sw, int sh, int box)
{
    dc_t *dc = dst; dib_t *d; uint32_t *buf; int i, j;
    if (!IS(dc, T_MEMDC) || !IS(dc->sel, T_DIB) || !IS(src, T_SCREEN)) return 0;
    if (w <= 0 || h <= 0 || sw <= 0 || sh <= 0) return 0;
    d = (dib_t *)dc->sel;
    pthread_mutex_lock(&lock);
    buf = display() ? grab(sx, sy, sw, sh) : NULL;
    pthread_mutex_unlock(&lock);
    if (!buf) return 0;
    for (j = 0; j < h; j++) {
        int ty = y + j, ya = (int)((int64_t)j * sh / h), yb = (int)((int64_t)(j + 1) * sh / h);
        uint32_t *row;
        if (ty < 0 || ty >= d->h) continue;
        row = (uint32_t *)d->bits + (size_t)(d->topdown ? ty : d->h - 1 - ty) * d->w;
        if (yb <= ya || !box) yb = ya + 1;
        for (i = 0; i < w; i++) {
            int tx = x + i, xa = (int)((int64_t)i * sw / w), xb = (int)((int64_t)(i + 1) * sw / w);
            unsigned r = 0, g = 0, b = 0, n = 0; int u, v;
            if (tx < 0 || tx >= d->w) continue;
            if (xb <= xa || !box) xb = xa + 1;
            for (v = ya; v < yb; v++)
                for (u = xa; u < xb; u++) {
                    uint32_t p = buf[(size_t)v * sw + u];
                    r += p >> 16 & 255; g += p >> 8 & 255; b += p & 255; n++;
                }
            row[tx] = 0xFF000000u | (r / n) << 16 | (g / n) << 8 | (b / n);
        }
    }
    free(buf);
    return 1;
}

EXPORT BOOL BitBlt(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, uint32_t rop)
{
    (void)rop; return blit(dst, x, y, w, h, src, sx, sy, w, h, 0);
}

EXPORT BOOL StretchBlt(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, int sw, int sh, uint32_t rop)
{
    int box = IS(dst, T_MEMDC) && ((dc_t *)dst)->mode == 4 && (sw > w || sh > h);   /* HALFTONE */
    (void)rop; return blit(dst, x, y, w, h, src, sx, sy, sw, sh, box);
}

EXPORT BOOL GetCursorInfo(CURSORINFO *ci)
{
    Window r, c; int rx, ry, wx, wy; unsigned int m; BOOL ok = 0;
    if (!ci) return 0;
    pthread_mutex_lock(&lock);
    if (display() && XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &c, &rx, &ry, &wx, &wy, &m)) {
        ci->flags = 1; ci->hCursor = NULL; ci->pt.x = rx; ci->pt.y = ry; ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- input ---- */
static void click(unsigned b, int down) { XTestFakeButtonEvent(dpy, b, down, CurrentTime); }
static void notches(int *acc, int delta, unsigned pos, unsigned neg)   /* 120 per notch */
{
    for (*acc += delta; *acc >= 120; *acc -= 120) { click(pos, 1); click(pos, 0); }
    for (; *acc <= -120; *acc += 120) { click(neg, 1); click(neg, 0); }
}

static void mouse(const MOUSEINPUT *mi)
{
    static const uint32_t bt[] = { 0x2, 1, 0x4, 1, 0x8, 3, 0x10, 3, 0x20, 2, 0x40, 2 };  /* L, R, M down/up */
    static int wheel, hwheel;
    uint32_t f = mi->dwFlags, i;
    if (f & 0x1) {                           /* absolute: 0..65535 over the (virtual) desktop; origin 0 here */
        int W, H, px, py;
        root_size(&W, &H);
        px = (int)((int64_t)mi->dx * W / 65536); py = (int)((int64_t)mi->dy * H / 65536);
        px = px < 0 ? 0 : px >= W ? W - 1 : px; py = py < 0 ? 0 : py >= H ? H - 1 : py;
        XTestFakeMotionEvent(dpy, DefaultScreen(dpy), px, py, CurrentTime);
    }
    for (i = 0; i < 12; i += 2) if (f & bt[i]) click(bt[i + 1], !(i & 2));
    if (f & 0x800) notches(&wheel, mi->mouseData, 4, 5);     /* + = away from the user: up */
    if (f & 0x1000) notches(&hwheel, mi->mouseData, 7, 6);   /* + = tilt right */
}

static KeySym vk_keysym(unsigned vk, int ext)
{
    static const struct { unsigned char vk; unsigned short ks; } t[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x10, XK_Shift_L},
        {0x11, XK_Control_L}, {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape},
        {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
        {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
        {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
        {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract},
        {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock},
        {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
        {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma},
        {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft},
        {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}, {0xE2, XK_less} };
    size_t i;
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (ext && vk == 0x0D) return XK_KP_Enter;
    if (ext && vk == 0x11) return XK_Control_R;
    if (ext && vk == 0x12) return XK_Alt_R;
    for (i = 0; i < sizeof t / sizeof t[0]; i++) if (t[i].vk == vk) return t[i].ks;
    return NoSymbol;
}

/* A keycode for ks. If none has it, a spare (unmapped) keycode is remapped to it; a few
 * spares are used in turn so a pending event is not re-labelled under a client. */
static KeyCode remap(KeySym ks)
{
    static KeyCode spare[8]; static KeySym on[8]; static int nspare = -1, next;
    KeySym both[2] = { ks, ks };
    KeyCode kc;
    if (nspare < 0) {
        int lo, hi, per, k, j;
        KeySym *map;
        nspare = 0;
        XDisplayKeycodes(dpy, &lo, &hi);
        map = XGetKeyboardMapping(dpy, (KeyCode)lo, hi - lo + 1, &per);
        for (k = hi; map && k >= lo && nspare < 8; k--) {
            for (j = 0; j < per && map[(k - lo) * per + j] == NoSymbol; j++) ;
            if (j == per) spare[nspare++] = (KeyCode)k;
        }
        if (map) XFree(map);
    }
    if (!nspare) return 0;
    for (int i = 0; i < nspare; i++) if (on[i] == ks) return spare[i];   /* already on a spare */
    kc = spare[next]; on[next] = ks; next = (next + 1) % nspare;
    XChangeKeyboardMapping(dpy, kc, 2, both, 1);
    XSync(dpy, False);
    return kc;
}

/* Nothing is selected on this connection, but mapping changes still arrive: keep Xlib's
 * keymap current and the queue empty. */
static void drain(void)
{
    XEvent ev;
    while (XPending(dpy)) { XNextEvent(dpy, &ev); if (ev.type == MappingNotify) XRefreshKeyboardMapping(&ev.xmapping); }
}

/* A keycode that types ks under the current modifiers, or with Shift added (*shift = 1). */
static KeyCode pick(KeySym ks, int *shift)
{
    Window r, c; int a, b, x, y; unsigned int m = 0, mr; KeySym got;
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    *shift = 0;
    if (!kc) return 0;
    XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &c, &a, &b, &x, &y, &m);
    if (XkbLookupKeySym(dpy, kc, m, &mr, &got) && got == ks) return kc;
    if (!(m & ShiftMask) && XkbLookupKeySym(dpy, kc, m | ShiftMask, &mr, &got) && got == ks) *shift = 1;
    return *shift ? kc : 0;
}

static void press(KeyCode kc, int shift)
{
    KeyCode sk = shift ? XKeysymToKeycode(dpy, XK_Shift_L) : 0;
    if (sk) XTestFakeKeyEvent(dpy, sk, True, CurrentTime);
    XTestFakeKeyEvent(dpy, kc, True, CurrentTime);
    if (sk) XTestFakeKeyEvent(dpy, sk, False, CurrentTime);
}

static void key(const KEYBDINPUT *ki)
{
    static uint16_t hi_sur[2];             /* pending UTF-16 high surrogate, per direction */
    static struct { uint32_t cp; KeyCode kc; } held[16];
    static int nheld;
    int up = (ki->dwFlags & 0x2) != 0, i, shift = 0;
    uint32_t cp = ki->wScan, vk = ki->wVk;
    KeySym ks; KeyCode kc = 0;
    if (!(ki->dwFlags & 0x4)) {
        if ((ks = vk_keysym(vk, ki->dwFlags & 0x1)) == NoSymbol) return;
        if ((vk >= 0x60 && vk <= 0x69) || vk == 0x6E) {    /* digits even with NumLock off */
            if (!(kc = pick(ks, &shift))) kc = remap(ks);
        } else if (!(kc = XKeysymToKeycode(dpy, ks))) kc = remap(ks);
        if (!kc) return;
        if (up) XTestFakeKeyEvent(dpy, kc, False, CurrentTime); else press(kc, shift);
        return;
    }
    if (cp >= 0xD800 && cp < 0xDC00) { hi_sur[up] = (uint16_t)cp; return; }
    if (cp >= 0xDC00 && cp < 0xE000) {
        if (!hi_sur[up]) return;
        cp = 0x10000 + ((uint32_t)(hi_sur[up] - 0xD800) << 10) + (cp - 0xDC00); hi_sur[up] = 0;
    }
    if (up) {                              /* release whatever key the press used */
        for (i = 0; i < nheld; i++)
            if (held[i].cp == cp) { XTestFakeKeyEvent(dpy, held[i].kc, False, CurrentTime); held[i] = held[--nheld]; return; }
        return;
    }
    ks = cp == '\r' || cp == '\n' ? XK_Return : cp == '\t' ? XK_Tab : cp == 8 ? XK_BackSpace :
         cp == 0x1B ? XK_Escape : (cp >= 0x20 && cp < 0x7F) || (cp >= 0xA0 && cp < 0x100) ? cp : 0x01000000 + cp;
    if (!(kc = pick(ks, &shift)) && !(kc = remap(ks))) return;
    press(kc, shift);
    if (nheld == 16) { XTestFakeKeyEvent(dpy, held[0].kc, False, CurrentTime); held[0] = held[--nheld]; }
    held[nheld].cp = cp; held[nheld].kc = kc; nheld++;
}

EXPORT uint32_t SendInput(uint32_t n, const void *inputs, int size)
{
    uint32_t i;
    if (!inputs || size < (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    if (!display() || !xtest) { pthread_mutex_unlock(&lock); return 0; }
    drain();
    for (i = 0; i < n; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type == 0) mouse(&in->u.mi);
        else if (in->type == 1) key(&in->u.ki);
    }
    XFlush(dpy);
    pthread_mutex_unlock(&lock);
    return n;
}

/* These only tune Windows (wallpaper, animations): report failure. */
EXPORT BOOL SystemParametersInfoW(uint32_t a, uint32_t p, void *pv, uint32_t w) { (void)a; (void)p; (void)pv; (void)w; return 0; }
EXPORT BOOL SystemParametersInfoA(uint32_t a, uint32_t p, void *pv, uint32_t w) { (void)a; (void)p; (void)pv; (void)w; return 0; }
EXPORT BOOL SystemParametersInfo(uint32_t a, uint32_t p, void *pv, uint32_t w) { (void)a; (void)p; (void)pv; (void)w; return 0; }
