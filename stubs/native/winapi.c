/* Stand-in for the Windows API functions the service calls: kernel32 (console
 * mode, sessions, LocalFree, CloseHandle), winspool.drv (printers, drivers, ports, monitors, print
 * processors), wtsapi32 (sessions, user token), advapi32 (service control manager, token SID),
 * kernel32 version, path, volume and process image names, gdi32 AddFontResource and shell32
 * CommandLineToArgvW.
 * Built as libwinapi.so; the exe's config maps those dll names here with <dllmap>.
 * Everything is kept in memory. Errors are set in errno, which Mono hands to
 * Marshal.GetLastWin32Error for imports declared with SetLastError=true.
 * Strings come in the encoding Mono gives the project's declarations: UTF-16 (wch) for
 * CharSet.Unicode and LPWStr, UTF-8 (char) for CharSet.Auto/none and for LPTStr struct fields. */
#include <ctype.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wch;
enum {
    E_INVALID_HANDLE = 6, E_PARAM = 87, E_INSUFFICIENT_BUFFER = 122, E_LEVEL = 124, E_EXISTS = 183,
    E_NO_TOKEN = 1008, E_BAD_CONTROL = 1052, E_SVC_RUNNING = 1056, E_SVC_DISABLED = 1058,
    E_NO_SVC = 1060, E_SVC_NOT_ACTIVE = 1062, E_SVC_DELETED = 1072, E_SVC_EXISTS = 1073,
    E_UNKNOWN_PORT = 1796, E_UNKNOWN_DRIVER = 1797, E_UNKNOWN_PROCESSOR = 1798,
    E_BAD_PRINTER_NAME = 1801, E_PRINTER_EXISTS = 1802, E_BAD_ENV = 1805,
    E_MONITOR_EXISTS = 3006, E_PROCESSOR_EXISTS = 3007, E_NO_SESSION = 7022
};

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static void seed(void);
#define LOCK (pthread_mutex_lock(&mu), seed())
/* Unlocks and sets the Windows error; answers TRUE when there was none. */
static int done(int err) { pthread_mutex_unlock(&mu); errno = err; return err == 0; }

/* ---- strings ---- */
static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static char *to8n(const wch *w, size_t n) {
    if (!w) return NULL;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n && w[i]; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 63)); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
    }
    *p = 0;
    return o;
}
static char *to8(const wch *w) { return to8n(w, wlen(w)); }
/* UTF-8 to UTF-16 into d (NULL only counts); answers the units written, terminator not counted. */
static size_t to16(const char *s, wch *d) {
    size_t n = 0;
    for (const uint8_t *p = (const uint8_t *)s; p && *p;) {
        uint32_t c = *p++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3Fu >> k;
        while (k-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {
            if (d) { d[n] = (wch)(0xD800 + ((c - 0x10000) >> 10)); d[n + 1] = (wch)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else { if (d) d[n] = (wch)c; n++; }
    }
    if (d) d[n] = 0;
    return n;
}
static wch *dup16(const char *s) { wch *d = malloc((to16(s, NULL) + 1) * 2); to16(s, d); return d; }
static char *sdup(const char *s) { return s ? strdup(s) : NULL; }
static int same(const char *a, const char *b) { return a && b && !strcasecmp(a, b); }

/* ---- handles: every one handed out is listed, so a stray value is refused, not read ---- */
enum { H_SCM = 1, H_SVC, H_PRN, H_XCV, H_SRV, H_TOKEN };
typedef struct { int kind; char *name; } hobj;
static hobj **live; static int nlive;
static void *hnew(int kind, const char *name) {
    hobj *o = malloc(sizeof *o); o->kind = kind; o->name = sdup(name);
    live = realloc(live, sizeof *live * (nlive + 1)); live[nlive++] = o;
    return o;
}
static hobj *hget(void *h, int kind) {
    for (int i = 0; i < nlive; i++) if (live[i] == h && live[i]->kind == kind) return live[i];
    return NULL;
}
static int hclose(void *h, int kind) {
    for (int i = 0; i < nlive; i++)
        if (live[i] == h && live[i]->kind == kind) { free(live[i]->name); free(live[i]); live[i] = live[--nlive]; return 0; }
    return E_INVALID_HANDLE;
}

/* ---- the user: one account, the one running this process ---- */
static const char *user_name(void) { struct passwd *p = getpwuid(getuid()); return p ? p->pw_name : "user"; }

/* ======================= kernel32 ======================= */
static int console_modes[3] = { 0x1F7, 0x3, 0x3 };   /* input, output, error */
static int std_index(void *h) { intptr_t v = (intptr_t)h; return v == 0x10 ? 0 : v == 0x14 ? 1 : v == 0x18 ? 2 : -1; }

void *GetStdHandle(int32_t which) {
    return which == -10 ? (void *)0x10 : which == -11 ? (void *)0x14 : which == -12 ? (void *)0x18 : (void *)-1;
}
int32_t GetConsoleMode(void *h, int32_t *mode) {
    LOCK; int i = std_index(h);
    if (i >= 0 && mode) *mode = console_modes[i];
    return done(i < 0 || !mode ? E_INVALID_HANDLE : 0);
}
int32_t SetConsoleMode(void *h, int32_t mode) {
    LOCK; int i = std_index(h);
    if (i >= 0) console_modes[i] = mode;
    return done(i < 0 ? E_INVALID_HANDLE : 0);
}
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
void *LocalFree(void *p) { free(p); return NULL; }
int32_t CloseHandle(void *h) { LOCK; return done(hclose(h, H_TOKEN)); }

/* ======================= winspool.drv ======================= */
/* Records are the Windows structs themselves (64-bit layouts as PrinterUtil declares them), with
 * their strings owned by the table. offs lists the string fields, the name first. */
typedef struct { void **v; int n; size_t size; const size_t *offs; int noffs; size_t envoff; } tbl;
#define STR(rec, off) (*(char **)((char *)(rec) + (off)))
#define NOENV ((size_t)-1)

typedef struct { char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode; char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters; void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; } PI2;
typedef struct { char *pName, *pEnvironment, *pDLLName; } MI2;
typedef struct { char *pPortName, *pMonitorName, *pDescription; uint32_t fPortType, Reserved; } PO2;
typedef struct { char *pName, *pEnvironment, *pPath; } PP1;
typedef struct { uint32_t lo, hi; } FT;
typedef struct { uint32_t cVersion; char *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile;
    char *pHelpFile; void *pDependentFiles; char *pMonitorName, *pDefaultDataType, *pPreviousNames;
    FT ftDriverDate; uint64_t dwlDriverVersion; char *pMfgName, *pOEMUrl, *pHardwareID, *pProvider;
    char *pPrintProcessor, *pVendorSetup, *pColorProfiles, *pInfPath; uint32_t dwPrinterDriverAttributes;
    char *pCoreDriverDependencies; FT ftMinInboxDriverVerDate; uint64_t dwlMinInboxDriverVerVersion; } DI8;

#define O(T, f) offsetof(T, f)
static const size_t pi2_offs[] = { O(PI2, pPrinterName), O(PI2, pServerName), O(PI2, pShareName), O(PI2, pPortName),
    O(PI2, pDriverName), O(PI2, pComment), O(PI2, pLocation), O(PI2, pSepFile), O(PI2, pPrintProcessor),
    O(PI2, pDatatype), O(PI2, pParameters) };
static const size_t mi2_offs[] = { O(MI2, pName), O(MI2, pEnvironment), O(MI2, pDLLName) };
static const size_t po2_offs[] = { O(PO2, pPortName), O(PO2, pMonitorName), O(PO2, pDescription) };
static const size_t pp1_offs[] = { O(PP1, pName), O(PP1, pEnvironment), O(PP1, pPath) };
static const size_t di8_offs[] = { O(DI8, pName), O(DI8, pEnvironment), O(DI8, pDriverPath), O(DI8, pDataFile),
    O(DI8, pConfigFile), O(DI8, pHelpFile), O(DI8, pMonitorName), O(DI8, pDefaultDataType), O(DI8, pPreviousNames),
    O(DI8, pMfgName), O(DI8, pOEMUrl), O(DI8, pHardwareID), O(DI8, pProvider), O(DI8, pPrintProcessor),
    O(DI8, pVendorSetup), O(DI8, pColorProfiles), O(DI8, pInfPath), O(DI8, pCoreDriverDependencies) };
#define TBL(T, offs, env) { NULL, 0, sizeof(T), offs, sizeof(offs) / sizeof(offs[0]), env }
static tbl printers = TBL(PI2, pi2_offs, NOENV), monitors = TBL(MI2, mi2_offs, NOENV),
    ports = TBL(PO2, po2_offs, NOENV), procs = TBL(PP1, pp1_offs, O(PP1, pEnvironment)),
    drivers = TBL(DI8, di8_offs, O(DI8, pEnvironment));

/* Adds a copy of the first srclen bytes of src (later fields zero), its strings duplicated. */
static void *tadd(tbl *t, const void *src, size_t srclen) {
    char *r = calloc(1, t->size);
    memcpy(r, src, srclen < t->size ? srclen : t->size);
    for (int i = 0; i < t->noffs; i++) STR(r, t->offs[i]) = t->offs[i] < srclen ? sdup(STR(r, t->offs[i])) : NULL;
    t->v = realloc(t->v, sizeof(void *) * (t->n + 1)); t->v[t->n++] = r;
    return r;
}
static void tdel(tbl *t, int i) {
    for (int k = 0; k < t->noffs; k++) free(STR(t->v[i], t->offs[k]));
    free(t->v[i]); memmove(&t->v[i], &t->v[i + 1], sizeof(void *) * (t->n - i - 1)); t->n--;
}
static int tmatch(tbl *t, int i, const char *env) { return !env || t->envoff == NOENV || same(STR(t->v[i], t->envoff), env); }
static int tfind(tbl *t, const char *name, const char *env) {
    for (int i = 0; i < t->n; i++) if (same(STR(t->v[i], t->offs[0]), name) && tmatch(t, i, env)) return i;
    return -1;
}
/* Fills buf with the records (stride bytes each) followed by their strings; the two-call protocol:
 * a missing or short buffer answers ERROR_INSUFFICIENT_BUFFER with *needed set. */
static int tenum(tbl *t, size_t stride, const char *env, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    size_t need = 0, pos; uint32_t n = 0;
    for (int i = 0; i < t->n; i++) {
        if (!tmatch(t, i, env)) continue;
        n++; need += stride;
        for (int k = 0; k < t->noffs; k++)
            if (t->offs[k] < stride && STR(t->v[i], t->offs[k])) need += strlen(STR(t->v[i], t->offs[k])) + 1;
    }
    *needed = (uint32_t)need; *ret = 0;
    if (need > cb || (need && !buf)) return E_INSUFFICIENT_BUFFER;
    pos = n * stride; n = 0;
    for (int i = 0; i < t->n; i++) {
        if (!tmatch(t, i, env)) continue;
        uint8_t *d = buf + stride * n++;
        memcpy(d, t->v[i], stride);
        for (int k = 0; k < t->noffs; k++) {
            const char *s = t->offs[k] < stride ? STR(t->v[i], t->offs[k]) : NULL;
            if (!s) continue;
            size_t l = strlen(s) + 1;
            memcpy(buf + pos, s, l); STR(d, t->offs[k]) = (char *)buf + pos; pos += l;
        }
    }
    *ret = n;
    return 0;
}

static const char *X64 = "Windows x64", *X86 = "Windows NT x86";
static const char *norm_env(const char *env) { return !env || !*env ? X64 : env; }
static const char *env_dir(const char *env) { return same(norm_env(env), X64) ? "x64" : same(env, X86) ? "W32X86" : NULL; }

static void seed(void) {
    static int seeded;
    if (seeded) return;
    seeded = 1;
    MI2 m[] = { { "Local Port", (char *)X64, "localspl.dll" }, { "Standard TCP/IP Port", (char *)X64, "tcpmon.dll" } };
    for (int i = 0; i < 2; i++) tadd(&monitors, &m[i], sizeof m[i]);
    const char *pn[] = { "LPT1:", "COM1:", "FILE:" };
    for (int i = 0; i < 3; i++) { PO2 p = { (char *)pn[i], "Local Port", "Local Port", 1, 0 }; tadd(&ports, &p, sizeof p); }
    PP1 p1 = { "winprint", (char *)X64, "winprint.dll" }, p2 = { "winprint", (char *)X86, "winprint.dll" };
    tadd(&procs, &p1, sizeof p1); tadd(&procs, &p2, sizeof p2);
    DI8 d = { 0 };
    d.cVersion = 3; d.pName = "Generic / Text Only"; d.pEnvironment = (char *)X64;
    d.pDriverPath = "UNIDRV.DLL"; d.pDataFile = "TTY.GPD"; d.pConfigFile = "UNIDRVUI.DLL"; d.pDefaultDataType = "RAW";
    tadd(&drivers, &d, sizeof d);
}

static size_t driver_level_size(int level) {
    switch (level) {
    case 2: return O(DI8, pHelpFile);
    case 3: return O(DI8, pPreviousNames);
    case 4: return O(DI8, ftDriverDate);
    case 6: return O(DI8, pPrintProcessor);
    case 8: return sizeof(DI8);
    }
    return 0;
}

int32_t EnumPrinters(uint32_t flags, const wch *name, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    (void)flags; (void)name;
    LOCK;
    return done(level != 2 ? E_LEVEL : tenum(&printers, sizeof(PI2), NULL, buf, cb, needed, ret));
}
int32_t EnumMonitors(const char *server, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    (void)server;
    LOCK;
    return done(level < 1 || level > 2 ? E_LEVEL : tenum(&monitors, level == 1 ? sizeof(char *) : sizeof(MI2), NULL, buf, cb, needed, ret));
}
int32_t EnumPorts(const char *server, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    (void)server;
    LOCK;
    return done(level < 1 || level > 2 ? E_LEVEL : tenum(&ports, level == 1 ? sizeof(char *) : sizeof(PO2), NULL, buf, cb, needed, ret));
}
int32_t EnumPrintProcessors(const char *server, const char *env, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    (void)server;
    LOCK;
    return done(level != 1 ? E_LEVEL : tenum(&procs, sizeof(char *), norm_env(env), buf, cb, needed, ret));
}
/* env NULL or "" is this machine's ("Windows x64"); "all" lists every environment. */
int32_t EnumPrinterDrivers(const char *server, const char *env, uint32_t level, uint8_t *buf, uint32_t cb, uint32_t *needed, uint32_t *ret) {
    (void)server;
    size_t size = driver_level_size((int)level);
    LOCK;
    return done(!size ? E_LEVEL : tenum(&drivers, size, same(env, "all") ? NULL : norm_env(env), buf, cb, needed, ret));
}

int32_t AddMonitor(void *server, uint32_t level, const MI2 *m) {
    (void)server;
    LOCK;
    if (level != 2) return done(E_LEVEL);
    if (!m || !m->pName) return done(E_PARAM);
    if (tfind(&monitors, m->pName, NULL) >= 0) return done(E_MONITOR_EXISTS);
    MI2 *r = tadd(&monitors, m, sizeof *m);
    if (!r->pEnvironment) r->pEnvironment = strdup(X64);
    return done(0);
}
int32_t AddPrintProcessor(void *server, const char *env, const char *path, const char *name) {
    (void)server;
    LOCK;
    if (!name || !path) return done(E_PARAM);
    if (!env_dir(env)) return done(E_BAD_ENV);
    if (tfind(&procs, name, norm_env(env)) >= 0) return done(E_PROCESSOR_EXISTS);
    PP1 p = { (char *)name, (char *)norm_env(env), (char *)path };
    tadd(&procs, &p, sizeof p);
    return done(0);
}
/* Records the driver (levels 2, 3, 4, 6, 8), replacing one of the same name and environment. */
int32_t AddPrinterDriverEx(void *server, int32_t level, const void *info, uint32_t flags) {
    (void)server; (void)flags;
    size_t size = driver_level_size(level);
    LOCK;
    if (!size) return done(E_LEVEL);
    const DI8 *in = info;
    if (!in || !in->pName) return done(E_PARAM);
    const char *env = norm_env(in->pEnvironment);
    if (!env_dir(env)) return done(E_BAD_ENV);
    int i = tfind(&drivers, in->pName, env);
    if (i >= 0) tdel(&drivers, i);
    DI8 *r = tadd(&drivers, in, size);
    r->pDependentFiles = NULL;
    if (!r->pEnvironment) r->pEnvironment = strdup(env);
    return done(0);
}
/* Adds a local printer: its driver (this machine's environment), ports and print processor must
 * be known. Answers a printer handle. */
void *AddPrinter(const char *server, uint32_t level, const PI2 *p) {
    (void)server;
    void *h = NULL; int err = 0;
    LOCK;
    if (level != 2) err = E_LEVEL;
    else if (!p || !p->pPrinterName || !p->pPortName || !p->pDriverName || !p->pPrintProcessor) err = E_PARAM;
    else if (tfind(&printers, p->pPrinterName, NULL) >= 0) err = E_PRINTER_EXISTS;
    else if (tfind(&drivers, p->pDriverName, X64) < 0) err = E_UNKNOWN_DRIVER;
    else if (tfind(&procs, p->pPrintProcessor, X64) < 0) err = E_UNKNOWN_PROCESSOR;
    else {
        char *list = strdup(p->pPortName), *save = NULL;
        for (char *t = strtok_r(list, ",", &save); t && !err; t = strtok_r(NULL, ",", &save))
            if (tfind(&ports, t + strspn(t, " "), NULL) < 0) err = E_UNKNOWN_PORT;
        free(list);
    }
    if (!err) {
        PI2 *r = tadd(&printers, p, sizeof *p);
        free(r->pServerName); r->pServerName = NULL;
        r->pDevMode = r->pSecurityDescriptor = NULL; r->Status = r->cJobs = r->AveragePPM = 0;
        h = hnew(H_PRN, p->pPrinterName);
    }
    done(err);
    return h;
}
/* NULL or "" opens the server; ",XcvMonitor <monitor>" and ",XcvPort <port>" open the monitor
 * side for XcvData; otherwise a printer by name. */
int32_t OpenPrinter(const char *name, void **ph, const void *defaults) {
    (void)defaults;
    int err = 0;
    LOCK;
    if (!ph) return done(E_PARAM);
    *ph = NULL;
    if (!name || !*name) *ph = hnew(H_SRV, "");
    else if (!strncmp(name, ",XcvMonitor ", 12)) {
        if (tfind(&monitors, name + 12, NULL) >= 0) *ph = hnew(H_XCV, name + 12); else err = E_BAD_PRINTER_NAME;
    } else if (!strncmp(name, ",XcvPort ", 9)) {
        int i = tfind(&ports, name + 9, NULL);
        if (i >= 0) *ph = hnew(H_XCV, ((PO2 *)ports.v[i])->pMonitorName); else err = E_BAD_PRINTER_NAME;
    } else if (tfind(&printers, name, NULL) >= 0) *ph = hnew(H_PRN, name);
    else err = E_BAD_PRINTER_NAME;
    return done(err);
}
int32_t ClosePrinter(void *h) {
    LOCK;
    int err = hclose(h, H_PRN);
    if (err) err = hclose(h, H_XCV);
    if (err) err = hclose(h, H_SRV);
    return done(err);
}
int32_t DeletePrinter(void *h) {
    LOCK;
    hobj *o = hget(h, H_PRN);
    if (!o) return done(E_INVALID_HANDLE);
    int i = tfind(&printers, o->name, NULL);
    if (i < 0) return done(E_BAD_PRINTER_NAME);
    tdel(&printers, i);
    return done(0);
}
/* The monitor's commands: "AddPort" and "DeletePort" change the port list (input is the port name
 * in UTF-16, or a PORT_DATA_1 for the TCP/IP monitor, whose name is its first 64 chars); any other
 * command is accepted. The monitor's answer is in *status. */
int32_t XcvData(void *h, const wch *cmd, const uint8_t *in, uint32_t cbIn, uint8_t *out, uint32_t cbOut,
                uint32_t *needed, uint32_t *status) {
    (void)out; (void)cbOut;
    LOCK;
    hobj *o = hget(h, H_XCV);
    if (!o) return done(E_INVALID_HANDLE);
    char *c = to8(cmd);
    uint32_t st = 0;
    if (in && (same(c, "AddPort") || same(c, "DeletePort"))) {
        size_t n = same(o->name, "Standard TCP/IP Port") ? 64 : cbIn / 2;
        wch *w = calloc(n + 1, 2);
        memcpy(w, in, n * 2 < cbIn ? n * 2 : cbIn);
        char *port = to8(w);
        int i = tfind(&ports, port, NULL);
        if (same(c, "AddPort")) {
            if (!*port) st = E_PARAM;
            else if (i >= 0) st = E_EXISTS;
            else { PO2 p = { port, o->name, o->name, 1, 0 }; tadd(&ports, &p, sizeof p); }
        } else if (i < 0) st = E_UNKNOWN_PORT;
        else tdel(&ports, i);
        free(w); free(port);
    }
    free(c);
    if (needed) *needed = 0;
    if (status) *status = st;
    return done(0);
}

/* Driver and print processor folders live under /tmp/winspool, made on first ask. */
static int spool_dir(const char *kind, const char *env, char *out, size_t n) {
    const char *d = env_dir(env);
    if (!d) return 0;
    snprintf(out, n, "/tmp/winspool/%s/%s", kind, d);
    for (char *p = out + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(out, 0777); *p = '/'; }
    mkdir(out, 0777);
    return 1;
}
int32_t GetPrintProcessorDirectory(void *server, const char *env, int32_t level, char *out, int32_t cb, int32_t *needed) {
    (void)server; char dir[PATH_MAX];
    LOCK;
    if (level != 1) return done(E_LEVEL);
    if (!spool_dir("prtprocs", env, dir, sizeof dir)) return done(E_BAD_ENV);
    int32_t n = (int32_t)strlen(dir) + 1;
    if (needed) *needed = n;
    if (!out || cb < n) return done(E_INSUFFICIENT_BUFFER);
    memcpy(out, dir, n);
    return done(0);
}
int32_t GetPrinterDriverDirectory(void *server, const wch *env16, int32_t level, wch *out, int32_t cb, int32_t *needed) {
    (void)server; char dir[PATH_MAX], *env = to8(env16);
    LOCK;
    int ok = spool_dir("drivers", env, dir, sizeof dir);
    free(env);
    if (level != 1) return done(E_LEVEL);
    if (!ok) return done(E_BAD_ENV);
    int32_t n = (int32_t)(to16(dir, NULL) + 1) * 2;
    if (needed) *needed = n;
    if (!out || cb < n) return done(E_INSUFFICIENT_BUFFER);
    to16(dir, out);
    return done(0);
}

/* ======================= wtsapi32 ======================= */
/* Two sessions: 0 "Services" (disconnected, no user) and 1 "Console" (active, this account). */
enum { WTSActive = 0, WTSDisconnected = 4 };
typedef struct { uint32_t SessionId; wch *pWinStationName; int32_t State; } WSI;

int32_t WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, WSI **pp, uint32_t *count) {
    (void)server;
    if (reserved || version != 1 || !pp || !count) { errno = E_PARAM; return 0; }
    const char *names[] = { "Services", "Console" };
    WSI *s = malloc(2 * sizeof(WSI) + 64);
    wch *str = (wch *)(s + 2);
    for (int i = 0; i < 2; i++) {
        s[i].SessionId = (uint32_t)i; s[i].State = i ? WTSActive : WTSDisconnected;
        s[i].pWinStationName = str; str += to16(names[i], str) + 1;
    }
    *pp = s; *count = 2;
    errno = 0; return 1;
}
/* Classes: WTSSessionId 4, WTSUserName 5, WTSWinStationName 6, WTSDomainName 7,
 * WTSConnectState 8, WTSClientProtocolType 16. The buffer is freed with WTSFreeMemory. */
int32_t WTSQuerySessionInformationW(void *server, uint32_t session, int32_t cls, void **pp, uint32_t *bytes) {
    (void)server;
    char host[256] = "";
    const char *s = NULL;
    uint32_t num = 0, size = 4;
    if (!pp || !bytes) { errno = E_PARAM; return 0; }
    if (session > 1) { errno = E_NO_SESSION; return 0; }
    switch (cls) {
    case 4: num = session; break;
    case 5: s = session ? user_name() : ""; break;
    case 6: s = session ? "Console" : "Services"; break;
    case 7:
        if (session) { gethostname(host, sizeof host - 1); for (char *p = host; *p; p++) *p = (char)toupper((unsigned char)*p); }
        s = host; break;
    case 8: num = session ? WTSActive : WTSDisconnected; break;
    case 16: num = 0; size = 2; break;
    default: errno = E_PARAM; return 0;
    }
    if (s) { *pp = dup16(s); *bytes = (uint32_t)(to16(s, NULL) + 1) * 2; }
    else {
        *pp = calloc(1, 4);
        if (size == 2) *(uint16_t *)*pp = (uint16_t)num; else *(uint32_t *)*pp = num;
        *bytes = size;
    }
    errno = 0; return 1;
}
void WTSFreeMemory(void *p) { free(p); }
/* A user token for session 1; session 0 has no user logged on. CloseHandle releases it. */
int32_t WTSQueryUserToken(uint32_t session, void **ph) {
    LOCK;
    if (!ph) return done(E_PARAM);
    *ph = NULL;
    if (session > 1) return done(E_NO_SESSION);
    if (session == 0) return done(E_NO_TOKEN);
    *ph = hnew(H_TOKEN, user_name());
    return done(0);
}

/* ======================= kernel32: version, paths, volumes ======================= */
/* OSVERSIONINFOEXW for Windows Server 2019 with terminal services in multi-session mode
 * (VER_SUITE_TERMINAL, no VER_SUITE_SINGLEUSERTS), so the host acts as a terminal server;
 * WINAPI_TERMINAL_SERVER=0 in the environment answers a single-user system. */
typedef struct { uint32_t size, major, minor, build, platform; wch csd[128];
                 uint16_t sp_major, sp_minor, suite; uint8_t product, reserved; } OSVX;
int32_t GetVersionExW(OSVX *v) {
    const char *e = getenv("WINAPI_TERMINAL_SERVER");
    if (!v || v->size < sizeof *v) { errno = E_PARAM; return 0; }
    memset((char *)v + 4, 0, sizeof *v - 4);
    v->major = 10; v->build = 17763; v->platform = 2; v->product = 3;
    v->suite = e && !strcmp(e, "0") ? 0x0110 : 0x0010;
    return 1;
}

/* A Windows path as this machine's path: backslashes as slashes, a drive letter dropped. */
static char *host_path(const wch *w) {
    char *p = to8(w), *q = p;
    for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
    if (isalpha((unsigned char)q[0]) && q[1] == ':') memmove(q, q + 2, strlen(q + 2) + 1);
    return p;
}

/* There are no 8.3 names here: an existing path is its own short and long form. Answers the
 * length copied, or the size needed (with the terminator) when the buffer is too small. */
static uint32_t same_path(const wch *in, wch *out, uint32_t cch) {
    char *p = host_path(in);
    int exists = access(p, F_OK) == 0;
    free(p);
    if (!exists) { errno = 2; return 0; }
    uint32_t n = (uint32_t)wlen(in);
    if (n + 1 > cch) return n + 1;
    memcpy(out, in, (n + 1) * 2);
    return n;
}
uint32_t GetShortPathNameW(const wch *in, wch *out, uint32_t cch) { return same_path(in, out, cch); }
uint32_t GetLongPathNameW(const wch *in, wch *out, uint32_t cch) { return same_path(in, out, cch); }

/* QueryFullProcessImageName (ANSI, as the service declares it). The handle is the one Mono hands
 * out for a Process: its own handle object (Mono 6.8, 64-bit: type 4 for a process first, and at
 * offset 104 a pointer to the process data, which begins with the pid). The image is
 * /proc/<pid>/exe, in Windows form: one under the current folder relative to it, as Mono reads
 * "C:\x\app" as ./C:/x/app, and backslashes for slashes. */
int32_t QueryFullProcessImageName(void *h, uint32_t flags, char *out, uint32_t *size) {
    (void)flags;
    if (!h || h == (void *)-1 || *(int32_t *)h != 4 || !out || !size) { errno = E_INVALID_HANDLE; return 0; }
    char link[32], exe[PATH_MAX], cwd[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%d/exe", **(int32_t **)((char *)h + 104));
    ssize_t n = readlink(link, exe, sizeof exe - 1);
    if (n <= 0) { errno = 5; return 0; }   /* ERROR_ACCESS_DENIED: another user's process */
    exe[n] = 0;
    char *p = exe;
    size_t c = getcwd(cwd, sizeof cwd) ? strlen(cwd) : 0;
    if (c > 1 && !strncmp(exe, cwd, c) && exe[c] == '/') p += c + 1;
    for (char *q = p; *q; q++) if (*q == '/') *q = '\\';
    if (strlen(p) + 1 > *size) { errno = E_INSUFFICIENT_BUFFER; return 0; }
    strcpy(out, p); *size = (uint32_t)strlen(p);
    errno = 0; return 1;
}

/* The volume of a mount point, named from the device number of the folder it names. */
int32_t GetVolumeNameForVolumeMountPointW(const wch *mount, wch *out, uint32_t cch) {
    char *p = host_path(mount), name[64];
    struct stat st;
    int ok = stat(*p ? p : "/", &st) == 0;
    free(p);
    if (!ok) { errno = 2; return 0; }
    snprintf(name, sizeof name, "\\\\?\\Volume{%08lx-0000-0000-0000-000000000000}\\", (unsigned long)st.st_dev);
    if (to16(name, NULL) + 1 > cch) { errno = E_INSUFFICIENT_BUFFER; return 0; }
    to16(name, out);
    return 1;
}

/* ======================= advapi32: tokens ======================= */
/* TokenUser (1): TOKEN_USER { PSID Sid; DWORD Attributes; } followed by the SID;
 * TokenSessionId (12): a DWORD. */
int32_t GetTokenInformation(void *h, int32_t cls, void *buf, uint32_t len, uint32_t *ret) {
    LOCK;
    if (!hget(h, H_TOKEN)) return done(E_INVALID_HANDLE);
    uint32_t need = cls == 1 ? 16 + 28 : cls == 12 ? 4 : 0;
    if (!need) return done(E_PARAM);
    if (ret) *ret = need;
    if (!buf || len < need) return done(E_INSUFFICIENT_BUFFER);
    if (cls == 12) { *(uint32_t *)buf = 1; return done(0); }
    uint8_t *sid = (uint8_t *)buf + 16;
    uint32_t sub[5] = { 21, 1000, 1000, 1000, (uint32_t)getuid() };
    memset(buf, 0, 16); *(void **)buf = sid;
    memcpy(sid, "\x01\x05\0\0\0\0\0\x05", 8);   /* revision 1, 5 sub-authorities, NT authority */
    memcpy(sid + 8, sub, sizeof sub);
    return done(0);
}
/* The string form of a binary SID, allocated for LocalFree. */
int32_t ConvertSidToStringSidW(const uint8_t *sid, wch **out) {
    char s[256]; int n;
    if (!sid || !out || sid[0] != 1 || sid[1] > 15) { errno = E_PARAM; return 0; }
    uint64_t auth = 0;
    for (int i = 2; i < 8; i++) auth = auth << 8 | sid[i];
    n = snprintf(s, sizeof s, "S-1-%llu", (unsigned long long)auth);
    for (int i = 0; i < sid[1]; i++) { uint32_t v; memcpy(&v, sid + 8 + 4 * i, 4); n += snprintf(s + n, sizeof s - n, "-%u", v); }
    *out = dup16(s);
    errno = 0; return 1;
}

/* ======================= advapi32: service control manager ======================= */
/* Services are kept by name; starting one only marks it running, nothing is launched. */
typedef struct { uint32_t type, state, accepted, exit, svc_exit, checkpoint, wait; } SVC_STATUS;
typedef struct { char *name, *display, *path; uint32_t type, start, errctl, state; } svc_t;
static svc_t *svcs; static int nsvcs;
enum { STOPPED = 1, RUNNING = 4, NO_CHANGE = 0xFFFFFFFF, DISABLED = 4 };

static int svc_find(const char *name) { for (int i = 0; i < nsvcs; i++) if (same(svcs[i].name, name)) return i; return -1; }
/* The service behind a service handle, or -1 with *err set. */
static int svc_of(void *h, int *err) {
    hobj *o = hget(h, H_SVC);
    int i = o ? svc_find(o->name) : -1;
    *err = !o ? E_INVALID_HANDLE : i < 0 ? E_SVC_DELETED : 0;
    return i;
}
static void svc_status(int i, SVC_STATUS *st) {
    if (!st) return;
    memset(st, 0, sizeof *st);
    st->type = svcs[i].type; st->state = svcs[i].state; st->accepted = svcs[i].state == RUNNING ? 1 : 0;
}
static void set_str(char **dst, const wch *src) { if (src) { free(*dst); *dst = to8(src); } }

void *OpenSCManagerW(const wch *machine, const wch *db, uint32_t access) {
    (void)machine; (void)db; (void)access;
    LOCK; void *h = hnew(H_SCM, ""); done(0); return h;
}
void *CreateServiceW(void *scm, const wch *name, const wch *display, uint32_t access, uint32_t type, uint32_t start,
                     uint32_t errctl, const wch *path, const wch *group, uint32_t *tag, const wch *deps,
                     const wch *startName, const wch *password) {
    (void)access; (void)group; (void)deps; (void)startName; (void)password;
    void *h = NULL; int err = 0;
    char *n = to8(name);
    LOCK;
    if (!hget(scm, H_SCM)) err = E_INVALID_HANDLE;
    else if (!n || !*n) err = 123;  /* ERROR_INVALID_NAME */
    else if (svc_find(n) >= 0) err = E_SVC_EXISTS;
    else {
        svcs = realloc(svcs, sizeof *svcs * (nsvcs + 1));
        svc_t *s = &svcs[nsvcs++];
        memset(s, 0, sizeof *s);
        s->name = strdup(n); s->display = display ? to8(display) : strdup(n); s->path = to8(path);
        s->type = type; s->start = start; s->errctl = errctl; s->state = STOPPED;
        if (tag) *tag = 0;
        h = hnew(H_SVC, n);
    }
    done(err); free(n);
    return h;
}
void *OpenServiceW(void *scm, const wch *name, uint32_t access) {
    (void)access;
    void *h = NULL; int err = 0;
    char *n = to8(name);
    LOCK;
    if (!hget(scm, H_SCM)) err = E_INVALID_HANDLE;
    else if (!n || svc_find(n) < 0) err = E_NO_SVC;
    else h = hnew(H_SVC, n);
    done(err); free(n);
    return h;
}
int32_t DeleteService(void *h) {
    int err; LOCK;
    int i = svc_of(h, &err);
    if (i >= 0) {
        free(svcs[i].name); free(svcs[i].display); free(svcs[i].path);
        svcs[i] = svcs[--nsvcs];
    }
    return done(err);
}
int32_t StartServiceW(void *h, uint32_t argc, const wch **argv) {
    (void)argc; (void)argv;
    int err; LOCK;
    int i = svc_of(h, &err);
    if (i >= 0) {
        if (svcs[i].start == DISABLED) err = E_SVC_DISABLED;
        else if (svcs[i].state == RUNNING) err = E_SVC_RUNNING;
        else svcs[i].state = RUNNING;
    }
    return done(err);
}
/* SERVICE_CONTROL_STOP (1) stops a running service; SERVICE_CONTROL_INTERROGATE (4) reports. */
int32_t ControlService(void *h, uint32_t control, SVC_STATUS *st) {
    int err; LOCK;
    int i = svc_of(h, &err);
    if (i >= 0) {
        if (control != 1 && control != 4) err = E_BAD_CONTROL;
        else if (svcs[i].state != RUNNING) err = E_SVC_NOT_ACTIVE;
        else if (control == 1) svcs[i].state = STOPPED;
        svc_status(i, st);
    }
    return done(err);
}
int32_t QueryServiceStatus(void *h, SVC_STATUS *st) {
    int err; LOCK;
    int i = svc_of(h, &err);
    if (i >= 0) svc_status(i, st);
    return done(err);
}
int32_t ChangeServiceConfigW(void *h, uint32_t type, uint32_t start, uint32_t errctl, const wch *path, const wch *group,
                             uint32_t *tag, const wch *deps, const wch *startName, const wch *password, const wch *display) {
    (void)group; (void)deps; (void)startName; (void)password;
    int err; LOCK;
    int i = svc_of(h, &err);
    if (i >= 0) {
        if (type != NO_CHANGE) svcs[i].type = type;
        if (start != NO_CHANGE) svcs[i].start = start;
        if (errctl != NO_CHANGE) svcs[i].errctl = errctl;
        set_str(&svcs[i].path, path); set_str(&svcs[i].display, display);
        if (tag) *tag = 0;
    }
    return done(err);
}
int32_t CloseServiceHandle(void *h) {
    LOCK;
    int err = hclose(h, H_SVC);
    if (err) err = hclose(h, H_SCM);
    return done(err);
}

/* ======================= gdi32 ======================= */
/* Records the font; answers 1 when the file exists (backslashes read as slashes, a drive letter
 * dropped), else 0. */
static char **fonts; static int nfonts;
int32_t AddFontResource(const char *path) {
    if (!path) return 0;
    char *p = strdup(path), *q = p;
    for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
    if (isalpha((unsigned char)q[0]) && q[1] == ':') q += 2;
    int found = access(q, F_OK) == 0;
    LOCK;
    if (found) { fonts = realloc(fonts, sizeof *fonts * (nfonts + 1)); fonts[nfonts++] = strdup(q); }
    done(0);
    free(p);
    return found;
}

/* ======================= shell32 ======================= */
/* Splits a command line the Windows way. The program name ends at whitespace or, when quoted, at
 * the next quote. In other arguments 2n backslashes before a quote give n backslashes and the
 * quote toggles quoting; 2n+1 give n and a literal quote; other backslashes are literal; inside
 * quotes "" gives a literal quote and ends the quoting. One block (pointers, then strings) that a
 * single LocalFree releases. */
wch **CommandLineToArgvW(const wch *cmd, int32_t *count) {
    if (!count) { errno = E_PARAM; return NULL; }
    if (!cmd || !*cmd) {
        char exe[PATH_MAX] = ""; ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
        exe[n > 0 ? n : 0] = 0;
        wch **argv = malloc(2 * sizeof(wch *) + (to16(exe, NULL) + 1) * 2);
        argv[0] = (wch *)(argv + 2); to16(exe, argv[0]); argv[1] = NULL;
        *count = 1; errno = 0; return argv;
    }
    size_t len = wlen(cmd), max = len / 2 + 2;
    wch **argv = malloc((max + 1) * sizeof(wch *) + (len + max + 1) * sizeof(wch));
    wch *d = (wch *)(argv + max + 1);
    const wch *s = cmd;
    int n = 0;
    argv[n++] = d;
    if (*s == '"') { s++; while (*s && *s != '"') *d++ = *s++; if (*s) s++; }
    else while (*s && *s != ' ' && *s != '\t') *d++ = *s++;
    *d++ = 0;
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[n++] = d;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') {
                size_t b = 0; while (s[b] == '\\') b++;
                size_t keep = s[b] == '"' ? b / 2 : b;
                for (size_t i = 0; i < keep; i++) *d++ = '\\';
                s += b;
                if (*s == '"' && (b & 1)) { *d++ = '"'; s++; }
            } else if (*s == '"') {
                if (quoted && s[1] == '"') { *d++ = '"'; s += 2; quoted = 0; }
                else { quoted = !quoted; s++; }
            } else *d++ = *s++;
        }
        *d++ = 0;
    }
    argv[n] = NULL;
    *count = n; errno = 0;
    return argv;
}
