/* Stand-in for VirtRegModule.dll, the native registry module that fronts the kernel registry
 * filter. Built as libVirtRegModule.so beside the exe; it keeps everything it is given in memory
 * (keys, values, allowed sessions, CAP directories, redirects, pass-through rules, ignored
 * processes, monitored process names, started flag) and filters nothing.
 * Signatures follow src/VirtualReg/NativeVirtRegInterface.cs: CharSet.Unicode, so strings are
 * UTF-16 (uint16_t), bool is a 4-byte int, string[] is an array of pointers. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wch;
enum { ERR_MORE = 122, ERR_PARAM = 87, ERR_NOT_FOUND = 1168 };

typedef struct { wch *name; uint32_t kind; uint8_t *data; uint64_t size; int32_t cap; int alt; } val_t;
typedef struct {
    wch *path; int32_t cap; int cloak, persistent, system_wide, handle_creates;
    int32_t *sess; int nsess; val_t *vals; int nvals;
} rkey;
typedef struct { wch *a, *b; } pair_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static rkey *keys; static int nkeys;
static wch **capdirs; static int ncapdirs;        /* index = position + 1 */
static pair_t *redirs; static int nredirs;
static wch **rules; static int nrules;
static wch **ignored_names; static int nignored_names;
static wch **monitored; static int nmonitored;
static uint32_t *pids; static int npids;
static int started;
static wch **installed; static int ninstalled;    /* printer drivers and SxS manifests */

#define GROW(arr, n) ((arr) = realloc((arr), sizeof(*(arr)) * ((n) + 1)))
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static wch *wdup(const wch *s) {
    if (!s) return NULL;
    size_t n = wlen(s) + 1; wch *d = malloc(n * 2); memcpy(d, s, n * 2); return d;
}
static wch up(wch c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }
static int weqn(const wch *a, const wch *b, size_t n) {   /* case-insensitive (ASCII), as registry names */
    for (size_t i = 0; i < n; i++) { if (up(a[i]) != up(b[i])) return 0; if (!a[i]) return 1; }
    return 1;
}
static int weq(const wch *a, const wch *b) {
    if (!a || !b) return a == b;
    return wlen(a) == wlen(b) && weqn(a, b, wlen(a));
}
static int find_key(const wch *p) { for (int i = 0; i < nkeys; i++) if (weq(keys[i].path, p)) return i; return -1; }
static void add_list(wch ***l, int *n, const wch *s) {
    for (int i = 0; i < *n; i++) if (weq((*l)[i], s)) return;
    GROW(*l, *n); (*l)[(*n)++] = wdup(s);
}
static void free_list(wch **l, int n) { for (int i = 0; i < n; i++) free(l[i]); free(l); }
static void add_session(rkey *k, int32_t s) {
    for (int i = 0; i < k->nsess; i++) if (k->sess[i] == s) return;
    GROW(k->sess, k->nsess); k->sess[k->nsess++] = s;
}
static void del_session(rkey *k, int32_t s) {
    for (int i = 0; i < k->nsess; i++)
        if (k->sess[i] == s) { k->sess[i] = k->sess[--k->nsess]; return; }
}
static void free_key(rkey *k) {
    for (int i = 0; i < k->nvals; i++) { free(k->vals[i].name); free(k->vals[i].data); }
    free(k->vals); free(k->sess); free(k->path);
}
/* Copies a UTF-16 string into a caller buffer of `len` chars; answers the chars needed. */
static int put(const wch *s, wch *buf, uint32_t len, uint32_t *req) {
    uint32_t n = (uint32_t)wlen(s) + 1;
    if (req) *req = n;
    if (!buf || len < n) return 0;
    memcpy(buf, s, n * 2);
    return 1;
}

void AddAllowedSession(const wch *key, int32_t session) {
    LOCK; int i = find_key(key); if (i >= 0) add_session(&keys[i], session); UNLOCK;
}
void RemoveAllowedSession(const wch *key, int32_t session) {
    LOCK; int i = find_key(key); if (i >= 0) del_session(&keys[i], session); UNLOCK;
}
void RemoveAllowedSessionFromAll(int32_t session) {
    LOCK; for (int i = 0; i < nkeys; i++) del_session(&keys[i], session); UNLOCK;
}
int32_t AddCapDirectory(const wch *dir) {
    LOCK;
    int i = 0;
    while (i < ncapdirs && !weq(capdirs[i], dir)) i++;
    if (i == ncapdirs) { GROW(capdirs, ncapdirs); capdirs[ncapdirs++] = wdup(dir); }
    UNLOCK;
    return i + 1;
}
int32_t AddIgnoredProcessById(uint32_t pid) {
    LOCK;
    int i = 0; while (i < npids && pids[i] != pid) i++;
    if (i == npids) { GROW(pids, npids); pids[npids++] = pid; }
    UNLOCK; return 0;
}
int32_t RemoveIgnoredProcessById(uint32_t pid) {
    int rc = ERR_NOT_FOUND;
    LOCK;
    for (int i = 0; i < npids; i++) if (pids[i] == pid) { pids[i] = pids[--npids]; rc = 0; break; }
    UNLOCK; return rc;
}
int32_t AddRegPassThroughRule(int32_t n, const wch **r) {
    LOCK; for (int i = 0; i < n && r; i++) if (r[i]) add_list(&rules, &nrules, r[i]); UNLOCK;
    return 0;
}
int32_t AddRedirect(const wch *src, const wch *dst) {
    if (!src || !dst) return ERR_PARAM;
    LOCK;
    int i = 0; while (i < nredirs && !weq(redirs[i].a, src)) i++;
    if (i == nredirs) { GROW(redirs, nredirs); redirs[nredirs++].a = wdup(src); }
    else free(redirs[i].b);
    redirs[i].b = wdup(dst);
    UNLOCK; return 0;
}
int32_t RemoveRedirect(const wch *src) {
    int rc = ERR_NOT_FOUND;
    LOCK;
    for (int i = 0; i < nredirs; i++)
        if (weq(redirs[i].a, src)) {
            free(redirs[i].a); free(redirs[i].b); redirs[i] = redirs[--nredirs]; rc = 0; break;
        }
    UNLOCK; return rc;
}

/* Adds the key if new; with a value name, adds or replaces that value. A value already given by
 * another CAP keeps its place and the new one is kept as its alternate. */
int32_t AddVirtualRegKey(const wch *keyName, int32_t createOnly, uint32_t kind, const wch *valueName,
                         const uint8_t *data, uint64_t size, int32_t cap, int32_t persistent,
                         int32_t session, int32_t cloak, int32_t systemWide, int32_t handleCreates) {
    if (!keyName) return 0;
    LOCK;
    int i = find_key(keyName);
    if (i < 0) {
        GROW(keys, nkeys); i = nkeys++;
        memset(&keys[i], 0, sizeof keys[i]);
        keys[i].path = wdup(keyName); keys[i].cap = cap;
    }
    rkey *k = &keys[i];
    k->cloak = cloak; k->persistent = persistent; k->system_wide = systemWide; k->handle_creates = handleCreates;
    add_session(k, session);
    if (valueName && !createOnly) {
        int j, primary = 0;
        for (j = 0; j < k->nvals; j++)
            if (weq(k->vals[j].name, valueName)) { primary = 1; if (k->vals[j].cap == cap) break; }
        if (j == k->nvals) {
            GROW(k->vals, k->nvals); k->nvals++;
            k->vals[j].name = wdup(valueName); k->vals[j].cap = cap; k->vals[j].alt = primary;
            k->vals[j].data = NULL;
        }
        val_t *v = &k->vals[j];
        free(v->data);
        v->kind = kind; v->size = data ? size : 0;
        v->data = malloc(v->size ? v->size : 1);
        if (v->size) memcpy(v->data, data, v->size);
    }
    UNLOCK;
    return 1;
}

/* Removes the key and every key below it. */
void CleanupVirtualRegKey(const wch *keyName) {
    size_t n = wlen(keyName);
    if (!n) return;
    LOCK;
    for (int i = nkeys - 1; i >= 0; i--) {
        const wch *p = keys[i].path;
        if (!weqn(p, keyName, n) || (p[n] && p[n] != '\\')) continue;
        free_key(&keys[i]); memmove(&keys[i], &keys[i + 1], sizeof(rkey) * (nkeys - i - 1)); nkeys--;
    }
    UNLOCK;
}

static int has_alt(const rkey *k) { for (int i = 0; i < k->nvals; i++) if (k->vals[i].alt) return 1; return 0; }

uint64_t GetRegEntryCount(void) { LOCK; uint64_t n = (uint64_t)nkeys; UNLOCK; return n; }

/* Entry `index` is the index-th key added; the buffer gets its path. */
int32_t GetRegEntry(uint64_t index, wch *buf, uint32_t len, uint32_t *req, int32_t *hasAlt) {
    int ok = 0;
    LOCK;
    if (req) *req = 0;
    if (hasAlt) *hasAlt = 0;
    if (index < (uint64_t)nkeys) {
        if (hasAlt) *hasAlt = has_alt(&keys[index]);
        ok = put(keys[index].path, buf, len, req);
    }
    UNLOCK;
    return ok;
}

typedef struct { uint8_t has_alt, cloak; int32_t nsess; int32_t *sess; } key_info_t;

/* As GetRegEntry, and fills the info; AllowedSessions is malloc'd (free it with
 * Marshal.FreeHGlobal) or NULL when there are none. */
int32_t GetRegKeyInfo(uint64_t index, wch *buf, uint32_t len, uint32_t *req, key_info_t *info) {
    int ok = 0;
    LOCK;
    if (req) *req = 0;
    if (index < (uint64_t)nkeys) {
        rkey *k = &keys[index];
        ok = put(k->path, buf, len, req);
        if (ok && info) {
            info->has_alt = (uint8_t)has_alt(k); info->cloak = (uint8_t)(k->cloak != 0);
            info->nsess = k->nsess; info->sess = NULL;
            if (k->nsess) { info->sess = malloc(sizeof(int32_t) * k->nsess); memcpy(info->sess, k->sess, sizeof(int32_t) * k->nsess); }
        }
    }
    UNLOCK;
    return ok;
}

/* ---- JSON for GetVirtualizedKeys, built as UTF-16 ---- */
typedef struct { wch *s; size_t n, cap; } sb_t;
static void sb_w(sb_t *b, const wch *s, size_t n) {
    if (b->n + n + 1 > b->cap) { b->cap = (b->n + n + 1) * 2; b->s = realloc(b->s, b->cap * 2); }
    memcpy(b->s + b->n, s, n * 2); b->n += n; b->s[b->n] = 0;
}
static void sb_a(sb_t *b, const char *s) { while (*s) { wch c = (uint8_t)*s++; sb_w(b, &c, 1); } }
static void sb_num(sb_t *b, long long v) { char t[32]; snprintf(t, sizeof t, "%lld", v); sb_a(b, t); }
static void sb_str(sb_t *b, const wch *s, size_t n) {   /* JSON string of n UTF-16 units */
    sb_a(b, "\"");
    for (size_t i = 0; i < n; i++) {
        if (s[i] == '"' || s[i] == '\\') { sb_a(b, "\\"); sb_w(b, &s[i], 1); }
        else if (s[i] < 0x20) { char t[8]; snprintf(t, sizeof t, "\\u%04x", s[i]); sb_a(b, t); }
        else sb_w(b, &s[i], 1);
    }
    sb_a(b, "\"");
}
static void sb_b64(sb_t *b, const uint8_t *d, uint64_t n) {
    static const char *t = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    sb_a(b, "\"");
    for (uint64_t i = 0; i < n; i += 3) {
        uint32_t v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        char q[5] = { t[v >> 18 & 63], t[v >> 12 & 63], i + 1 < n ? t[v >> 6 & 63] : '=', i + 2 < n ? t[v & 63] : '=', 0 };
        sb_a(b, q);
    }
    sb_a(b, "\"");
}
/* Data as the registry kind reads: strings for SZ/EXPAND_SZ/LINK, numbers for DWORD/QWORD, an
 * array of strings for MULTI_SZ, base64 of the bytes otherwise. */
static void sb_data(sb_t *b, const val_t *v) {
    const wch *w = (const wch *)v->data; size_t nw = v->size / 2;
    if (v->kind == 1 || v->kind == 2 || v->kind == 6) {
        size_t n = 0; while (n < nw && w[n]) n++;
        sb_str(b, w, n);
    } else if (v->kind == 4 && v->size >= 4) { int32_t x; memcpy(&x, v->data, 4); sb_num(b, x); }
    else if (v->kind == 11 && v->size >= 8) { int64_t x; memcpy(&x, v->data, 8); sb_num(b, x); }
    else if (v->kind == 7) {
        sb_a(b, "[");
        for (size_t i = 0, first = 1; i < nw && w[i];) {
            size_t n = 0; while (i + n < nw && w[i + n]) n++;
            if (!first) sb_a(b, ",");
            sb_str(b, w + i, n); first = 0; i += n + 1;
        }
        sb_a(b, "]");
    } else sb_b64(b, v->data, v->size);
}
static void sb_val(sb_t *b, const rkey *k, const val_t *v) {
    sb_a(b, "{\"Name\":"); sb_str(b, v->name, wlen(v->name));
    sb_a(b, ",\"CapIndex\":"); sb_num(b, v->cap);
    sb_a(b, ",\"DataSize\":"); sb_num(b, (long long)v->size);
    sb_a(b, ",\"Kind\":"); sb_num(b, v->kind);
    sb_a(b, ",\"Data\":"); sb_data(b, v);
    sb_a(b, ",\"AlernateValues\":[");
    for (int j = 0, first = 1; !v->alt && j < k->nvals; j++)
        if (k->vals[j].alt && weq(k->vals[j].name, v->name)) {
            if (!first) sb_a(b, ",");
            sb_val(b, k, &k->vals[j]); first = 0;
        }
    sb_a(b, "]}");
}

/* Writes the JSON into buf (len chars); *req gets the chars needed with the terminator.
 * Returns 0 when written, ERROR_INSUFFICIENT_BUFFER (122) when buf is missing or too small. */
int32_t GetVirtualizedKeys(wch *buf, uint32_t len, uint32_t *req) {
    sb_t b = { 0 };
    LOCK;
    sb_a(&b, "{\"Keys\":[");
    for (int i = 0; i < nkeys; i++) {
        rkey *k = &keys[i]; int nprim = 0;
        for (int j = 0; j < k->nvals; j++) nprim += !k->vals[j].alt;
        if (i) sb_a(&b, ",");
        sb_a(&b, "{\"Path\":"); sb_str(&b, k->path, wlen(k->path));
        sb_a(&b, ",\"CapIndex\":"); sb_num(&b, k->cap);
        sb_a(&b, ",\"ValueCount\":"); sb_num(&b, nprim);
        sb_a(&b, ",\"AllowedSessions\":[");
        for (int j = 0; j < k->nsess; j++) { if (j) sb_a(&b, ","); sb_num(&b, k->sess[j]); }
        sb_a(&b, "],\"Values\":[");
        for (int j = 0, first = 1; j < k->nvals; j++)
            if (!k->vals[j].alt) { if (!first) sb_a(&b, ","); sb_val(&b, k, &k->vals[j]); first = 0; }
        sb_a(&b, "]}");
    }
    sb_a(&b, "],\"CapDirectories\":[");
    for (int i = 0; i < ncapdirs; i++) {
        if (i) sb_a(&b, ",");
        sb_a(&b, "{\"Index\":"); sb_num(&b, i + 1);
        sb_a(&b, ",\"CapDirectory\":"); sb_str(&b, capdirs[i], wlen(capdirs[i]));
        sb_a(&b, ",\"Products\":[]}");
    }
    sb_a(&b, "]}");
    UNLOCK;
    int rc = put(b.s, buf, len, req) ? 0 : ERR_MORE;
    free(b.s);
    return rc;
}

/* Session 0 is LocalSystem; a user session answers the SID of the account running this process. */
void GetUserSidForSession(int32_t session, wch *buf, uint32_t len) {
    char sid[64]; wch w[64]; int i, err = 0;
    if (session < 0) { errno = ERR_PARAM; return; }
    if (session == 0) snprintf(sid, sizeof sid, "S-1-5-18");
    else snprintf(sid, sizeof sid, "S-1-5-21-1000-1000-1000-%u", (unsigned)getuid());
    for (i = 0; sid[i]; i++) w[i] = (uint8_t)sid[i];
    w[i] = 0;
    if (!put(w, buf, len, NULL)) err = ERR_MORE;
    errno = err;
}

uint64_t InstallPrinterDriver(const wch *inf, const wch *driver, const wch *env) {
    (void)inf; (void)env;
    LOCK; if (driver) add_list(&installed, &ninstalled, driver); UNLOCK;
    return 0;
}
uint32_t InstallSxsManifest(const wch *manifest) {
    LOCK; if (manifest) add_list(&installed, &ninstalled, manifest); UNLOCK;
    return 0;
}

int32_t IsStarted(void) { LOCK; int s = started; UNLOCK; return s; }

void Start(int32_t n, const wch **names) {
    LOCK;
    free_list(ignored_names, nignored_names); ignored_names = NULL; nignored_names = 0;
    for (int i = 0; i < n && names; i++) if (names[i]) add_list(&ignored_names, &nignored_names, names[i]);
    started = 1;
    UNLOCK;
}
void Stop(int32_t cleanup) {
    LOCK;
    started = 0;
    if (cleanup) { for (int i = 0; i < nkeys; i++) free_key(&keys[i]); free(keys); keys = NULL; nkeys = 0; }
    UNLOCK;
}
int32_t StartProcessMonitor(int32_t n, const wch **names) {
    LOCK; for (int i = 0; i < n && names; i++) if (names[i]) add_list(&monitored, &nmonitored, names[i]); UNLOCK;
    return 0;
}
int32_t StopProcessMonitor(void) {
    LOCK; free_list(monitored, nmonitored); monitored = NULL; nmonitored = 0; UNLOCK;
    return 0;
}
