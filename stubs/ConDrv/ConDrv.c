/*
 * ConDrv.c - stand-in for ConDrv.dll, the bridge between SynoZa and the virtual smart-card
 * driver (two CCID readers: CV = BLU V.Connect, CPS = BLU Precision, plus a keyboard input for
 * the QR code). The real bridge talks to a driver this machine does not have; this library keeps
 * a plain model of it instead, so that SynoZa runs under Mono on Linux:
 *
 *   gcc -shared -fPIC -Wall -o libConDrv.so ConDrv.c -lpthread
 *
 * (Mono resolves [DllImport("ConDrv.dll")] to libConDrv.so beside the .exe.)
 *
 * Model: initialized / started / connection state. Entry points are those of src/DllDriver.cs
 * (cdecl, managed bool = 4-byte int):
 *   InitializeDriver(cbCV, cbCPS)   refused when a callback is NULL; starts the command thread once
 *   DllLoaded()                     always true
 *   DisposeDriver()                 refused when not initialized; then not initialized, not started
 *   SetConnectionState(bool)        recorded
 *   StartDriver() / StopDriver()    refused when not initialized
 *   NotifySlotChangeCV/CPS, SendDataToDriverCV/CPS, SendAsciiBufferAsKeyboard (data, len)
 *                                   refused when not initialized or not started (or data NULL
 *                                   with len > 0, or len < 0)
 * A refusal returns false and sets errno (read by Marshal.GetLastWin32Error under Mono):
 * ENODEV for a driver not initialized / not started, EINVAL for bad arguments; success sets 0.
 *
 * Journal: every call is one line "<Name> <result> <hex bytes>", bytes in uppercase hex separated
 * by spaces, e.g.
 *   SendDataToDriverCV OK 80 0B 00 00 00 00 01 00 00 00 3B ...
 *   SetConnectionState 1
 *   StartDriver OK
 *   NotifySlotChangeCPS REFUSED 50 03
 * File: $SYNOZA_CONDRV_JOURNAL, else $SYNOZA_SIM_DIR/condrv.log; SYNOZA_SIM_DIR defaults to
 * $TMPDIR/synoza-sim when TMPDIR is set, else /tmp/synoza-sim (folders are created if missing).
 *
 * Smart-card side: InitializeDriver starts one background thread (once per process) that tails a
 * command file: $SYNOZA_CONDRV_COMMANDS, else $SYNOZA_SIM_DIR/condrv-cmd.txt (created if missing).
 * Only lines appended after the first InitializeDriver are read, every 100 ms, complete lines only:
 *   CV <hex>     a CCID command from an application to the CV reader  -> cbCV(buffer[517], len)
 *   CPS <hex>    the same for the CPS reader                           -> cbCPS(buffer[517], len)
 * Hex with or without spaces; keyword case-insensitive; empty lines and lines starting with '#'
 * are skipped; 1 to 517 bytes. Journal: "Command CV <hex>" when the callback is called,
 * "Command CV IGNORED <hex>" when the driver is not initialized or not started, and
 * "Command INVALID <line>" for a line that cannot be read.
 * Each callback runs on a short-lived helper thread that the command thread starts and joins
 * (commands stay in order, one at a time). Mono makes a native thread that enters managed code a
 * foreground thread and waits for it at exit: a helper ends after its callback, the command
 * thread never enters managed code, so the program can still exit.
 * DisposeDriver waits for a callback in progress (unless called from that callback) and then
 * drops the callbacks: a disposed callback is never called.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define CCID_MAX 517

typedef void (*CallbackDelegate)(unsigned char *buffer, int size);

/* Driver model, guarded by state_lock. */
static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;
static int drv_initialized;
static int drv_started;
static int drv_connected;
static CallbackDelegate cb_cv;
static CallbackDelegate cb_cps;
static int thread_running;
static char cmd_path[4096];
static long cmd_start_pos;

/* A callback in progress (also guarded by state_lock): InitializeDriver and DisposeDriver wait
 * for it to end, unless they are called by the callback itself (cb_thread). */
static int cb_busy;
static int cb_thread_known;
static pthread_t cb_thread;
static pthread_cond_t cb_done = PTHREAD_COND_INITIALIZER;

/* Innermost lock: state_lock may be held when it is taken, never the reverse. */
static pthread_mutex_t journal_lock = PTHREAD_MUTEX_INITIALIZER;

/* Called with state_lock held. */
static void wait_callback_end(void)
{
    while (cb_busy && !(cb_thread_known && pthread_equal(cb_thread, pthread_self())))
        pthread_cond_wait(&cb_done, &state_lock);
}

/* ---------- paths ---------- */

static void mkdir_p(const char *dir)
{
    char tmp[4096];
    size_t n = strlen(dir);
    if (n == 0 || n >= sizeof tmp) return;
    memcpy(tmp, dir, n + 1);
    for (char *p = tmp + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            mkdir(tmp, 0777);
            *p = '/';
        }
    }
    mkdir(tmp, 0777);
}

static void mkdir_parent(const char *file)
{
    char tmp[4096];
    size_t n = strlen(file);
    if (n == 0 || n >= sizeof tmp) return;
    memcpy(tmp, file, n + 1);
    char *slash = strrchr(tmp, '/');
    if (slash == NULL || slash == tmp) return;
    *slash = '\0';
    mkdir_p(tmp);
}

static void sim_dir(char *out, size_t size)
{
    const char *d = getenv("SYNOZA_SIM_DIR");
    if (d != NULL && *d) {
        snprintf(out, size, "%s", d);
        return;
    }
    const char *t = getenv("TMPDIR");
    if (t != NULL && *t) {
        size_t n = strlen(t);
        while (n > 1 && t[n - 1] == '/') n--;
        snprintf(out, size, "%.*s/synoza-sim", (int)n, t);
    } else {
        snprintf(out, size, "/tmp/synoza-sim");
    }
}

/* Path from env var `var`, else <SYNOZA_SIM_DIR>/<name>; the parent folder is created. */
static void sim_file(const char *var, const char *name, char *out, size_t size)
{
    const char *v = getenv(var);
    if (v != NULL && *v) {
        snprintf(out, size, "%s", v);
    } else {
        char dir[4096];
        sim_dir(dir, sizeof dir);
        if (snprintf(out, size, "%s/%s", dir, name) >= (int)size) out[size - 1] = '\0';
    }
    mkdir_parent(out);
}

/* ---------- journal ---------- */

/* Writes "<name> <result> <hex bytes>" (parts that are NULL or empty are left out). */
static void journal(const char *name, const char *result, const unsigned char *data, int len)
{
    if (data == NULL || len < 0) len = 0;
    size_t cap = strlen(name) + (result ? strlen(result) : 0) + 3 * (size_t)len + 4;
    char *line = malloc(cap);
    if (line == NULL) return;
    size_t pos = (size_t)snprintf(line, cap, "%s", name);
    if (result != NULL && *result) pos += (size_t)snprintf(line + pos, cap - pos, " %s", result);
    for (int i = 0; i < len; i++) pos += (size_t)snprintf(line + pos, cap - pos, " %02X", data[i]);
    line[pos++] = '\n';
    line[pos] = '\0';

    int saved = errno;
    pthread_mutex_lock(&journal_lock);
    char path[4096];
    sim_file("SYNOZA_CONDRV_JOURNAL", "condrv.log", path, sizeof path);
    FILE *f = fopen(path, "a");
    if (f != NULL) {
        fputs(line, f);
        fflush(f);
        fclose(f);
    }
    pthread_mutex_unlock(&journal_lock);
    errno = saved;
    free(line);
}

static int finish(const char *name, int ok, int err, const unsigned char *data, int len)
{
    journal(name, ok ? "OK" : "REFUSED", data, len);
    errno = ok ? 0 : err;
    return ok ? 1 : 0;
}

/* ---------- smart-card side: the command file ---------- */

static int hexval(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

struct call {
    CallbackDelegate cb;
    unsigned char buffer[CCID_MAX];
    int len;
};

static void *callback_thread(void *arg)
{
    struct call *c = arg;
    pthread_mutex_lock(&state_lock);
    cb_thread = pthread_self();
    cb_thread_known = 1;
    pthread_mutex_unlock(&state_lock);
    c->cb(c->buffer, c->len);
    return NULL;
}

static void handle_line(char *line)
{
    size_t n = strlen(line);
    while (n > 0 && (line[n - 1] == '\r' || line[n - 1] == ' ' || line[n - 1] == '\t')) line[--n] = '\0';
    char *p = line;
    while (*p == ' ' || *p == '\t') p++;
    if (*p == '\0' || *p == '#') return;
    const char *text = p; /* the line as written, for the journal */

    int cps;
    if (strncasecmp(p, "CPS", 3) == 0 && (p[3] == ' ' || p[3] == '\t')) { cps = 1; p += 3; }
    else if (strncasecmp(p, "CV", 2) == 0 && (p[2] == ' ' || p[2] == '\t')) { cps = 0; p += 2; }
    else { journal("Command INVALID", text, NULL, 0); return; }

    unsigned char buf[CCID_MAX];
    int len = 0, half = -1, bad = 0;
    for (const char *q = p; *q && !bad; q++) {
        if (*q == ' ' || *q == '\t') {
            if (half >= 0) bad = 1; /* a lone hex digit */
            continue;
        }
        int v = hexval(*q);
        if (v < 0) { bad = 1; break; }
        if (half < 0) { half = v; continue; }
        if (len >= CCID_MAX) { bad = 1; break; }
        buf[len++] = (unsigned char)(half << 4 | v);
        half = -1;
    }
    if (bad || half >= 0 || len == 0) {
        journal("Command INVALID", text, NULL, 0);
        return;
    }

    const char *tag = cps ? "Command CPS" : "Command CV";
    pthread_mutex_lock(&state_lock);
    CallbackDelegate cb = (drv_initialized && drv_started) ? (cps ? cb_cps : cb_cv) : NULL;
    journal(tag, cb ? NULL : "IGNORED", buf, len);
    if (cb != NULL) {
        cb_busy = 1;
        cb_thread_known = 0;
    }
    pthread_mutex_unlock(&state_lock);
    if (cb == NULL) return;

    /* The managed side marshals a 517-byte array: always hand over a full buffer. */
    struct call c;
    memset(&c, 0, sizeof c);
    c.cb = cb;
    memcpy(c.buffer, buf, (size_t)len);
    c.len = len;
    pthread_t t;
    if (pthread_create(&t, NULL, callback_thread, &c) == 0)
        pthread_join(t, NULL);
    else
        callback_thread(&c); /* no thread to be had: call it from here */

    pthread_mutex_lock(&state_lock);
    cb_busy = 0;
    cb_thread_known = 0;
    pthread_cond_broadcast(&cb_done);
    pthread_mutex_unlock(&state_lock);
}

static void *command_thread(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&state_lock);
    char path[sizeof cmd_path];
    memcpy(path, cmd_path, sizeof path);
    long pos = cmd_start_pos;
    pthread_mutex_unlock(&state_lock);

    char *pending = NULL;  /* incomplete last line */
    size_t plen = 0;
    const struct timespec delay = { 0, 100 * 1000 * 1000 };

    for (;;) {
        nanosleep(&delay, NULL);
        struct stat st;
        if (stat(path, &st) != 0) continue;
        if ((long)st.st_size < pos) { /* truncated or replaced: read it again from the start */
            pos = 0;
            plen = 0;
        }
        if ((long)st.st_size == pos) continue;
        FILE *f = fopen(path, "rb");
        if (f == NULL) continue;
        if (fseek(f, pos, SEEK_SET) != 0) { fclose(f); continue; }
        char chunk[4096];
        size_t got;
        while ((got = fread(chunk, 1, sizeof chunk, f)) > 0) {
            pos += (long)got;
            char *grown = realloc(pending, plen + got + 1);
            if (grown == NULL) { plen = 0; continue; }
            pending = grown;
            memcpy(pending + plen, chunk, got);
            plen += got;
        }
        fclose(f);
        /* Hand over every complete line, keep the rest. */
        size_t start = 0;
        for (size_t i = 0; i < plen; i++) {
            if (pending[i] == '\n') {
                pending[i] = '\0';
                handle_line(pending + start);
                start = i + 1;
            }
        }
        if (start > 0) {
            memmove(pending, pending + start, plen - start);
            plen -= start;
        }
    }
    return NULL;
}

/* Called with state_lock held. */
static void start_command_thread(void)
{
    if (thread_running) return;
    sim_file("SYNOZA_CONDRV_COMMANDS", "condrv-cmd.txt", cmd_path, sizeof cmd_path);
    FILE *f = fopen(cmd_path, "ab"); /* create it if missing */
    if (f != NULL) fclose(f);
    struct stat st;
    cmd_start_pos = stat(cmd_path, &st) == 0 ? (long)st.st_size : 0;
    pthread_t t;
    pthread_attr_t a;
    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &a, command_thread, NULL) == 0) thread_running = 1;
    pthread_attr_destroy(&a);
}

/* ---------- entry points ---------- */

EXPORT int InitializeDriver(CallbackDelegate cbCV, CallbackDelegate cbCPS)
{
    pthread_mutex_lock(&state_lock);
    wait_callback_end();
    int ok = cbCV != NULL && cbCPS != NULL;
    if (ok) {
        cb_cv = cbCV;
        cb_cps = cbCPS;
        drv_initialized = 1;
        start_command_thread();
    }
    int r = finish("InitializeDriver", ok, EINVAL, NULL, 0);
    pthread_mutex_unlock(&state_lock);
    errno = ok ? 0 : EINVAL;
    return r;
}

EXPORT int DllLoaded(void)
{
    return finish("DllLoaded", 1, 0, NULL, 0);
}

EXPORT int DisposeDriver(void)
{
    pthread_mutex_lock(&state_lock);
    wait_callback_end();
    int ok = drv_initialized;
    if (ok) {
        drv_initialized = 0;
        drv_started = 0;
        drv_connected = 0;
        cb_cv = NULL;
        cb_cps = NULL;
    }
    int r = finish("DisposeDriver", ok, ENODEV, NULL, 0);
    pthread_mutex_unlock(&state_lock);
    errno = ok ? 0 : ENODEV;
    return r;
}

EXPORT void SetConnectionState(int state)
{
    pthread_mutex_lock(&state_lock);
    drv_connected = state != 0;
    journal("SetConnectionState", drv_connected ? "1" : "0", NULL, 0);
    pthread_mutex_unlock(&state_lock);
    errno = 0;
}

EXPORT int StartDriver(void)
{
    pthread_mutex_lock(&state_lock);
    int ok = drv_initialized;
    if (ok) drv_started = 1;
    finish("StartDriver", ok, ENODEV, NULL, 0);
    pthread_mutex_unlock(&state_lock);
    errno = ok ? 0 : ENODEV;
    return ok;
}

EXPORT int StopDriver(void)
{
    pthread_mutex_lock(&state_lock);
    int ok = drv_initialized;
    if (ok) drv_started = 0;
    finish("StopDriver", ok, ENODEV, NULL, 0);
    pthread_mutex_unlock(&state_lock);
    errno = ok ? 0 : ENODEV;
    return ok;
}

/* Common part of the five data entry points: refused unless initialized and started. */
static int data_call(const char *name, const unsigned char *data, int len)
{
    pthread_mutex_lock(&state_lock);
    int err = 0;
    if (len < 0 || (data == NULL && len > 0)) err = EINVAL;
    else if (!drv_initialized || !drv_started) err = ENODEV;
    finish(name, err == 0, err, data, len);
    pthread_mutex_unlock(&state_lock);
    errno = err;
    return err == 0;
}

EXPORT int NotifySlotChangeCV(const unsigned char *data, int len)
{
    return data_call("NotifySlotChangeCV", data, len);
}

EXPORT int NotifySlotChangeCPS(const unsigned char *data, int len)
{
    return data_call("NotifySlotChangeCPS", data, len);
}

EXPORT int SendDataToDriverCV(const unsigned char *data, int len)
{
    return data_call("SendDataToDriverCV", data, len);
}

EXPORT int SendDataToDriverCPS(const unsigned char *data, int len)
{
    return data_call("SendDataToDriverCPS", data, len);
}

EXPORT int SendAsciiBufferAsKeyboard(const unsigned char *data, int len)
{
    return data_call("SendAsciiBufferAsKeyboard", data, len);
}
