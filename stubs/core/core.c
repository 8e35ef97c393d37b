/*
 * STAND-IN for the native Core: library life, logging, status names, sessions with their watch
 * (reconnect) thread, the simulated server's run state and restart, method dispatch, reads and
 * writes, namespaces and the event log (see ../shared/STANDIN.md). Written from the callers in
 * src/ and the OPC UA standard; no cryptography is done.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "server.h"

server_t g_srv;
pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
ev_t **g_events; int g_n_events;

static session_t *s_sessions;
static uint32_t s_next_handle = 1;
static uint32_t *s_live; static int s_n_live;      /* live server session ids */
static int s_init_count, s_loaded;
static pthread_t s_server_thread;

/* ---------------- helpers ---------------- */

char *xstrdup(const char *s) { return s ? strdup(s) : NULL; }
void *xcalloc(size_t n, size_t size) { void *p = calloc(n ? n : 1, size); if (!p) abort(); return p; }
char *xprintf(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    char *r = NULL;
    if (vasprintf(&r, fmt, ap) < 0) r = NULL;
    va_end(ap);
    return r;
}

int64_t now_filetime(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

void sleep_ms(int ms) { struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L }; nanosleep(&ts, NULL); }

/* ---------------- logging ---------------- */

static pthread_mutex_t s_log_lock = PTHREAD_MUTEX_INITIALIZER;
static LogCallback s_log_cb;
static void *s_log_ctx;
static int s_log_level = LOG_INFO;

uint32_t GarlavexUa_SetLogCallback(LogCallback callback, void *user_context)
{
    pthread_mutex_lock(&s_log_lock);
    s_log_cb = callback;
    s_log_ctx = user_context;
    pthread_mutex_unlock(&s_log_lock);
    return SC_GOOD;
}

uint32_t GarlavexUa_SetLogLevel(int level)
{
    if (level < LOG_TRACE || level > LOG_FATAL) return SC_INVALID_ARGUMENT;
    s_log_level = level;
    return SC_GOOD;
}

void log_msg(int level, const char *category, const char *fmt, ...)
{
    if (level < s_log_level) return;
    pthread_mutex_lock(&s_log_lock);
    LogCallback cb = s_log_cb;
    void *ctx = s_log_ctx;
    pthread_mutex_unlock(&s_log_lock);
    if (!cb) return;
    char msg[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    cb(level, category, msg, ctx);
}

/* ---------------- status names and version ---------------- */

static const struct { uint32_t code; const char *name; } s_names[] = {
    { 0x00000000u, "Good" }, { 0x40000000u, "Uncertain" }, { 0x80000000u, "Bad" },
    { 0x80010000u, "BadUnexpectedError" }, { 0x80020000u, "BadInternalError" }, { 0x80030000u, "BadOutOfMemory" },
    { 0x80050000u, "BadCommunicationError" }, { 0x80060000u, "BadEncodingError" }, { 0x80070000u, "BadDecodingError" },
    { 0x800A0000u, "BadTimeout" }, { 0x800B0000u, "BadServiceUnsupported" }, { 0x800D0000u, "BadServerNotConnected" },
    { 0x800E0000u, "BadServerHalted" }, { 0x800F0000u, "BadNothingToDo" }, { 0x80100000u, "BadTooManyOperations" },
    { 0x80120000u, "BadCertificateInvalid" }, { 0x80130000u, "BadSecurityChecksFailed" },
    { 0x801F0000u, "BadUserAccessDenied" }, { 0x80200000u, "BadIdentityTokenInvalid" },
    { 0x80210000u, "BadIdentityTokenRejected" }, { 0x80250000u, "BadSessionIdInvalid" },
    { 0x80260000u, "BadSessionClosed" }, { 0x80270000u, "BadSessionNotActivated" },
    { 0x80280000u, "BadSubscriptionIdInvalid" }, { 0x80330000u, "BadNodeIdInvalid" }, { 0x80340000u, "BadNodeIdUnknown" },
    { 0x80350000u, "BadAttributeIdInvalid" }, { 0x80360000u, "BadIndexRangeInvalid" },
    { 0x80370000u, "BadIndexRangeNoData" }, { 0x803A0000u, "BadNotReadable" }, { 0x803B0000u, "BadNotWritable" },
    { 0x803C0000u, "BadOutOfRange" }, { 0x803D0000u, "BadNotSupported" }, { 0x803E0000u, "BadNotFound" },
    { 0x80400000u, "BadNotImplemented" }, { 0x80420000u, "BadMonitoredItemIdInvalid" },
    { 0x80450000u, "BadFilterNotAllowed" }, { 0x804A0000u, "BadContinuationPointInvalid" },
    { 0x804B0000u, "BadNoContinuationPoints" }, { 0x804C0000u, "BadReferenceTypeIdInvalid" },
    { 0x80540000u, "BadSecurityModeRejected" }, { 0x80550000u, "BadSecurityPolicyRejected" },
    { 0x806F0000u, "BadNoMatch" }, { 0x80720000u, "BadHistoryOperationUnsupported" },
    { 0x80740000u, "BadTypeMismatch" }, { 0x80750000u, "BadMethodInvalid" }, { 0x80760000u, "BadArgumentsMissing" },
    { 0x80770000u, "BadTooManySubscriptions" }, { 0x80790000u, "BadNoSubscription" },
    { 0x807A0000u, "BadSequenceNumberUnknown" }, { 0x807B0000u, "BadMessageNotAvailable" },
    { 0x807D0000u, "BadTcpServerTooBusy" }, { 0x807E0000u, "BadTcpMessageTypeInvalid" },
    { 0x80800000u, "BadTcpMessageTooLarge" }, { 0x80830000u, "BadTcpEndpointUrlInvalid" },
    { 0x80860000u, "BadSecureChannelClosed" }, { 0x80980000u, "BadConditionAlreadyDisabled" },
    { 0x80990000u, "BadConditionDisabled" }, { 0x809A0000u, "BadEventIdUnknown" }, { 0x809B0000u, "BadNoData" },
    { 0x809D0000u, "BadDataLost" }, { 0x809F0000u, "BadEntryExists" }, { 0x80A00000u, "BadNoEntryExists" },
    { 0x80AB0000u, "BadInvalidArgument" }, { 0x80AC0000u, "BadConnectionRejected" }, { 0x80AD0000u, "BadDisconnect" },
    { 0x80AE0000u, "BadConnectionClosed" }, { 0x80AF0000u, "BadInvalidState" },
    { 0x80CC0000u, "BadConditionAlreadyEnabled" }, { 0x80CF0000u, "BadConditionBranchAlreadyAcked" },
    { 0x80D00000u, "BadConditionBranchAlreadyConfirmed" }, { 0x80D10000u, "BadConditionAlreadyShelved" },
    { 0x80D20000u, "BadConditionNotShelved" }, { 0x80D30000u, "BadShelvingTimeOutOfRange" },
    { 0x80D50000u, "BadAggregateNotSupported" }, { 0x80D70000u, "BadBoundNotFound" },
    { 0x80E50000u, "BadTooManyArguments" }, { 0x80230000u, "BadInvalidTimestamp" },
    { 0x80410000u, "BadMonitoringModeInvalid" }, { 0x80430000u, "BadMonitoredItemFilterInvalid" },
    { 0x80440000u, "BadMonitoredItemFilterUnsupported" }, { 0x80710000u, "BadHistoryOperationInvalid" },
    { 0x808E0000u, "BadDeadbandFilterInvalid" }, { 0x80BD0000u, "BadInvalidTimestampArgument" },
    { 0x40A40000u, "UncertainDataSubNormal" }, { 0x00A20000u, "GoodEntryInserted" }, { 0x00A30000u, "GoodEntryReplaced" },
    { 0x00A50000u, "GoodNoData" }, { 0x00A60000u, "GoodMoreData" },
    { 0x8F000003u, "GarlavexInvalidHandle" }, { 0x8F000004u, "GarlavexInvalidArgument" },
    { 0x8F000005u, "GarlavexOutOfMemory" }, { 0x8F000006u, "GarlavexNotImplemented" },
};

const char *GarlavexUa_StatusName(uint32_t code)
{
    for (size_t i = 0; i < sizeof s_names / sizeof s_names[0]; i++)
        if (s_names[i].code == code) return s_names[i].name;
    return "Unknown";
}

const char *GarlavexUa_GetVersion(void) { return "0.5.0"; }

/* ---------------- server run state ---------------- */

int sid_alive(uint32_t sid)
{
    for (int i = 0; i < s_n_live; i++) if (s_live[i] == sid) return 1;
    return 0;
}

static void sid_remove(uint32_t sid)
{
    for (int i = 0; i < s_n_live; i++)
        if (s_live[i] == sid) { s_live[i] = s_live[--s_n_live]; return; }
}

static void set_status_node(const char *id, int type, int64_t i, const char *text)
{
    if (type == T_LTEXT) space_update_ltext(node_find(id), text);
    else space_update_int(node_find(id), type, i);
}

uint32_t srv_state_change(int state, int64_t estimated_return, uint32_t seconds, const char *reason, int restart)
{
    if (state < 0 || state > 7) return SC_BAD_INVALID_ARGUMENT;
    int64_t now = now_filetime();
    set_status_node("i=2259", T_INT32, state, NULL);
    set_status_node("i=2992", T_UINT32, seconds, NULL);
    set_status_node("i=2993", T_LTEXT, 0, reason ? reason : "");
    if (restart) {
        g_srv.drop_at = now + (int64_t)seconds * 10000000LL;
        g_srv.return_at = estimated_return > g_srv.drop_at ? estimated_return : g_srv.drop_at;
    }
    char *msg = xprintf("Server state changed to %d%s", state, restart ? " (restart requested)" : "");
    ev_emit(node_find("i=2253"), 200, msg, "i=11446", NULL);
    free(msg);
    return SC_GOOD;
}

static void *server_thread(void *arg)
{
    (void)arg;
    for (;;) {
        sleep_ms(50);
        int64_t now = now_filetime();
        int dropped = 0, back = 0;
        LOCK();
        if (g_srv.drop_at && now >= g_srv.drop_at) {
            g_srv.drop_at = 0;
            g_srv.accepting = 0;
            while (s_n_live) {
                uint32_t sid = s_live[--s_n_live];
                subs_session_dropped(sid);
                for (session_t *s = s_sessions; s; s = s->next) if (s->sid == sid) s->lost = 1;
                dropped++;
            }
        } else if (g_srv.drop_at) {
            set_status_node("i=2992", T_UINT32, (g_srv.drop_at - now) / 10000000LL, NULL);
        }
        if (!g_srv.drop_at && g_srv.return_at && now >= g_srv.return_at) {
            g_srv.return_at = 0;
            g_srv.accepting = 1;
            set_status_node("i=2259", T_INT32, 0, NULL);
            set_status_node("i=2992", T_UINT32, 0, NULL);
            set_status_node("i=2993", T_LTEXT, 0, "");
            ev_emit(node_find("i=2253"), 200, "Server running", "i=11446", NULL);
            back = 1;
        }
        UNLOCK();
        if (dropped) log_msg(LOG_WARN, "server", "restart: %d session(s) dropped", dropped);
        if (back) log_msg(LOG_INFO, "server", "restart: running again");
        subs_tick(now);
        alarm_tick(now);
    }
    return NULL;
}

static char *setup_path(void)
{
    const char *env = getenv("FENLEVO_STANDIN_SETUP");
    if (env && *env) return xstrdup(env);
    Dl_info info;
    if (dladdr((void *)setup_path, &info) && info.dli_fname) {
        const char *slash = strrchr(info.dli_fname, '/');
        if (slash) return xprintf("%.*s/standin-setup.txt", (int)(slash - info.dli_fname), info.dli_fname);
    }
    return xstrdup("standin-setup.txt");
}

uint32_t GarlavexUa_Initialize(void)
{
    uint32_t st = SC_GOOD;
    LOCK();
    if (!s_loaded) {
        char *path = setup_path();
        if (space_load(path)) {
            s_loaded = 1;
            g_srv.accepting = 1;
            set_status_node("i=2257", T_DATETIME, now_filetime(), NULL);
            pthread_create(&s_server_thread, NULL, server_thread, NULL);
            pthread_detach(s_server_thread);
        } else {
            fprintf(stderr, "stand-in: cannot load setup file %s\n", path);
            st = SC_BAD_INTERNAL;
        }
        free(path);
    }
    if (st == SC_GOOD) s_init_count++;
    UNLOCK();
    return st;
}

/* The simulated server keeps running (and keeps its data) until the process ends, as a real
   server would; Shutdown only counts the client stack down. */
uint32_t GarlavexUa_Shutdown(void)
{
    LOCK();
    if (s_init_count > 0) s_init_count--;
    UNLOCK();
    return SC_GOOD;
}

/* ---------------- sessions ---------------- */

session_t *sess_get(uint32_t h)
{
    for (session_t *s = s_sessions; s; s = s->next) if (s->handle == h) return s;
    return NULL;
}

uint32_t sess_check(session_t *s)
{
    if (!s) return SC_INVALID_HANDLE;
    if (s->state != SS_CONNECTED || !s->sid) return SC_BAD_SERVER_NOT_CONNECTED;
    if (!sid_alive(s->sid)) return SC_BAD_SESSION_ID_INVALID;
    return SC_GOOD;
}

void GarlavexUa_SessionConfig_Init(SessionConfig *cfg)
{
    if (!cfg) return;
    memset(cfg, 0, sizeof *cfg);
    cfg->security_mode = 1;
    cfg->session_timeout_ms = 60000;
    cfg->connect_timeout_ms = 10000;
    cfg->request_timeout_ms = 10000;
    cfg->keepalive_interval_ms = 1000;
    cfg->auto_reconnect = 1;
    cfg->reconnect_max_retries = 30;
    cfg->reconnect_delay_ms = 1000;
}

static int url_valid(const char *url)
{
    if (!url || strncmp(url, "opc.tcp://", 10)) return 0;
    const char *host = url + 10, *colon = strchr(host, ':');
    if (!colon || colon == host) return 0;
    char *end;
    long port = strtol(colon + 1, &end, 10);
    if (end == colon + 1 || port < 1 || port > 65535) return 0;
    return *end == 0 || *end == '/';
}

uint32_t GarlavexUa_Session_Create(const SessionConfig *cfg, uint32_t *out_handle)
{
    if (!cfg || !out_handle) return SC_INVALID_ARGUMENT;
    if (!url_valid(cfg->endpoint_url)) return SC_BAD_TCP_URL_INVALID;
    session_t *s = xcalloc(1, sizeof *s);
    s->cfg = *cfg;
    s->url = xstrdup(cfg->endpoint_url);
    s->policy = xstrdup(cfg->security_policy_uri);
    s->user = xstrdup(cfg->username);
    s->password = xstrdup(cfg->password);
    s->cert = xstrdup(cfg->client_cert_path);
    s->key = xstrdup(cfg->client_key_path);
    s->mode = cfg->security_mode;
    s->token_type = cfg->user_token_type;
    s->cfg.endpoint_url = s->cfg.security_policy_uri = s->cfg.username = s->cfg.password = NULL;
    s->cfg.client_cert_path = s->cfg.client_key_path = s->cfg.server_cert_path = NULL;
    pthread_cond_init(&s->wake, NULL);
    LOCK();
    s->handle = s_next_handle++;
    s->next = s_sessions;
    s_sessions = s;
    *out_handle = s->handle;
    UNLOCK();
    return SC_GOOD;
}

uint32_t GarlavexUa_Session_SetStateCallback(uint32_t h, OnSessionStateChange cb, void *user_context)
{
    LOCK();
    session_t *s = sess_get(h);
    if (s) { s->cb = cb; s->cb_ctx = user_context; }
    UNLOCK();
    return s ? SC_GOOD : SC_INVALID_HANDLE;
}

int GarlavexUa_Session_GetState(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    int st = s ? s->state : SS_DISCONNECTED;
    UNLOCK();
    return st;
}

/* sets the state and calls the state callback outside the lock */
static void notify(session_t *s, int state, uint32_t status)
{
    LOCK();
    s->state = state;
    OnSessionStateChange cb = s->cb;
    void *ctx = s->cb_ctx;
    uint32_t h = s->handle;
    UNLOCK();
    if (cb) cb(h, state, status, ctx);
}

static void load_namespaces(session_t *s)
{
    for (int i = 0; i < s->n_ns; i++) free(s->ns[i]);
    free(s->ns);
    s->n_ns = g_srv.n_ns;
    s->ns = xcalloc((size_t)s->n_ns, sizeof(char *));
    for (int i = 0; i < s->n_ns; i++) s->ns[i] = xstrdup(g_srv.ns[i]);
}

#define POLICY_NONE "http://opcfoundation.org/UA/SecurityPolicy#None"
#define POLICY_B256 "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256"

/* the server side of CreateSession + ActivateSession (lock held) */
static uint32_t server_accept(session_t *s)
{
    int served = 0;
    for (int i = 0; i < g_srv.n_endpoints; i++) if (!strcmp(g_srv.endpoints[i], s->url)) served = 1;
    if (!served || !g_srv.accepting) return SC_BAD_CONNECTION_REJECTED;
    if (s->mode == 1) {
        if (s->policy && *s->policy && strcmp(s->policy, POLICY_NONE)) return SC_BAD_SECURITY_POLICY_REJECTED;
    } else if (s->mode == 2 || s->mode == 3) {
        if (!s->policy || strcmp(s->policy, POLICY_B256)) return SC_BAD_SECURITY_POLICY_REJECTED;
        if (!s->cert || !s->key || access(s->cert, R_OK) || access(s->key, R_OK)) return SC_BAD_CERTIFICATE_INVALID;
    } else return SC_BAD_SECURITY_MODE_REJECTED;
    if (s->token_type == 1) {
        int ok = 0;
        for (int i = 0; i < g_srv.n_users; i++)
            if (s->user && !strcmp(g_srv.users[i].name, s->user) && s->password && !strcmp(g_srv.users[i].password, s->password)) ok = 1;
        if (!ok) return SC_BAD_IDENTITY_REJECTED;
    } else if (s->token_type != 0) return SC_BAD_IDENTITY_REJECTED;
    s->sid = ++g_srv.next_sid;
    s_live = realloc(s_live, sizeof(uint32_t) * (size_t)(s_n_live + 1));
    s_live[s_n_live++] = s->sid;
    load_namespaces(s);
    return SC_GOOD;
}

/* waits up to ms on the session's wake condition; 1 when asked to stop (lock held) */
static int watch_wait(session_t *s, uint32_t ms)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += ms / 1000;
    ts.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
    while (!s->watch_stop)
        if (pthread_cond_timedwait(&s->wake, &g_lock, &ts) == ETIMEDOUT) break;
    return s->watch_stop;
}

static void *watch_thread(void *arg)
{
    session_t *s = arg;
    int missed = 0;
    uint32_t interval = s->cfg.keepalive_interval_ms ? s->cfg.keepalive_interval_ms : 1000;
    LOCK();
    while (!watch_wait(s, s->state == SS_RECONNECTING ? 0 : interval)) {
        int resume = s->state == SS_RECONNECTING;   /* Connect handed a lost session over */
        if (!resume && (s->state != SS_CONNECTED || sid_alive(s->sid))) { missed = 0; continue; }
        if (!resume && ++missed < 2) continue;
        missed = 0;
        s->sid = 0;
        UNLOCK();
        if (!resume) {
            log_msg(LOG_WARN, "session", "session %u lost its server session", s->handle);
            if (!s->cfg.auto_reconnect) { notify(s, SS_FAILED, SC_BAD_SESSION_ID_INVALID); LOCK(); break; }
            notify(s, SS_RECONNECTING, SC_BAD_SESSION_ID_INVALID);
        }
        uint32_t st = SC_BAD_CONNECTION_REJECTED, tries = 0;
        int by_connect = 0;
        LOCK();
        while (!watch_wait(s, s->cfg.reconnect_delay_ms ? s->cfg.reconnect_delay_ms : 1000)) {
            if (s->state == SS_CONNECTED && sid_alive(s->sid)) { by_connect = 1; break; }
            st = server_accept(s);
            if (st == SC_GOOD) { s->lost = 0; break; }
            if (s->cfg.reconnect_max_retries && ++tries >= s->cfg.reconnect_max_retries) break;
        }
        if (s->watch_stop) break;
        if (by_connect) continue;
        UNLOCK();
        log_msg(st == SC_GOOD ? LOG_INFO : LOG_ERROR, "session", "session %u reconnect: %s", s->handle, GarlavexUa_StatusName(st));
        notify(s, st == SC_GOOD ? SS_CONNECTED : SS_FAILED, st);
        LOCK();
        if (st != SC_GOOD) break;
    }
    s->watch_on = 0;
    UNLOCK();
    return NULL;
}

uint32_t GarlavexUa_Session_Connect(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    if (!s) { UNLOCK(); return SC_INVALID_HANDLE; }
    if (sess_check(s) == SC_GOOD) { UNLOCK(); return SC_GOOD; }
    /* a session whose server session was lost reconnects: Reconnecting, then Connected, or the
       watch thread keeps trying while the server restarts */
    int lost = s->lost && s->cfg.auto_reconnect;
    UNLOCK();
    notify(s, lost ? SS_RECONNECTING : SS_CONNECTING, SC_GOOD);
    LOCK();
    uint32_t st = server_accept(s);
    int resume = lost && st == SC_BAD_CONNECTION_REJECTED && !g_srv.accepting;
    if (st == SC_GOOD) s->lost = 0;
    if ((st == SC_GOOD || resume) && !s->watch_on) {
        s->watch_on = 1;
        s->watch_stop = 0;
        pthread_create(&s->watch, NULL, watch_thread, s);
    }
    UNLOCK();
    if (st == SC_GOOD) log_msg(LOG_INFO, "session", "session %u connected to %s", h, s->url);
    else log_msg(LOG_WARN, "session", "session %u connect to %s failed: %s%s", h, s->url, GarlavexUa_StatusName(st), resume ? ", reconnecting" : "");
    if (!resume) notify(s, st == SC_GOOD ? SS_CONNECTED : SS_FAILED, st);
    return st;
}

/* ends the server session and stops the watch thread; no callback */
static void disconnect(session_t *s)
{
    LOCK();
    if (s->sid && sid_alive(s->sid)) {
        subs_session_ended(s->sid);
        sid_remove(s->sid);
        s->lost = 0;
    }
    s->sid = 0;
    s->state = SS_DISCONNECTED;
    int join = s->watch_on && !pthread_equal(pthread_self(), s->watch);
    pthread_t t = s->watch;
    if (s->watch_on) { s->watch_stop = 1; pthread_cond_broadcast(&s->wake); }
    if (!join && s->watch_on) pthread_detach(t);
    UNLOCK();
    if (join) pthread_join(t, NULL);
}

uint32_t GarlavexUa_Session_Disconnect(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    UNLOCK();
    if (!s) return SC_INVALID_HANDLE;
    disconnect(s);
    log_msg(LOG_INFO, "session", "session %u disconnected", h);
    return SC_GOOD;
}

uint32_t GarlavexUa_Session_Close(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    UNLOCK();
    if (!s) return SC_INVALID_HANDLE;
    disconnect(s);
    subs_session_closing(s);
    LOCK();
    for (session_t **pp = &s_sessions; *pp; pp = &(*pp)->next)
        if (*pp == s) { *pp = s->next; break; }
    s->cb = NULL;
    UNLOCK();
    log_msg(LOG_INFO, "session", "session %u closed", h);
    free(s->url); free(s->policy); free(s->user); free(s->password); free(s->cert); free(s->key);
    for (int i = 0; i < s->n_ns; i++) free(s->ns[i]);
    free(s->ns);
    pthread_cond_destroy(&s->wake);
    free(s);
    return SC_GOOD;
}

/* ---------------- namespaces ---------------- */

uint32_t GarlavexUa_Session_LoadNamespaceArray(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    if (st == SC_GOOD) load_namespaces(s);
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Session_GetNamespaceCount(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    uint32_t n = s ? (uint32_t)s->n_ns : 0;
    UNLOCK();
    return n;
}

const char *GarlavexUa_Session_GetNamespaceUri(uint32_t h, uint32_t index)
{
    LOCK();
    session_t *s = sess_get(h);
    const char *r = s && index < (uint32_t)s->n_ns ? s->ns[index] : NULL;
    UNLOCK();
    return r;
}

int GarlavexUa_Session_FindNamespaceIndex(uint32_t h, const char *uri)
{
    int r = -1;
    LOCK();
    session_t *s = sess_get(h);
    for (int i = 0; s && uri && i < s->n_ns; i++) if (!strcmp(s->ns[i], uri)) { r = i; break; }
    UNLOCK();
    return r;
}

/* ---------------- read / write ---------------- */

UaDataValue *GarlavexUa_Session_ReadNode(uint32_t h, const char *node_id_str, int attribute, uint32_t *out_status)
{
    UaDataValue *dv = NULL;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    node_t *n = st == SC_GOOD ? node_lookup(node_id_str, &st) : NULL;
    if (n) {
        dv = dv_new();
        st = space_read(n, attribute, s->user, dv);
        if (st != SC_GOOD) { dv_free(dv); dv = NULL; }
    }
    UNLOCK();
    if (st != SC_GOOD) log_msg(LOG_WARN, "service", "Read %s attribute %d: %s", node_id_str ? node_id_str : "", attribute, GarlavexUa_StatusName(st));
    if (out_status) *out_status = st;
    return dv;
}

uint32_t GarlavexUa_Session_WriteNode(uint32_t h, const char *node_id_str, int attribute, const UaVariant *variant)
{
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    node_t *n = st == SC_GOOD ? node_lookup(node_id_str, &st) : NULL;
    if (n && !variant) st = SC_INVALID_ARGUMENT;
    else if (n && attribute == A_VALUE) st = space_write_value(n, variant, s->user);
    else if (n) st = space_has_attr(n, attribute) ? SC_BAD_NOT_WRITABLE : SC_BAD_ATTRIBUTE_INVALID;
    UNLOCK();
    if (st != SC_GOOD) log_msg(LOG_WARN, "service", "Write %s attribute %d: %s", node_id_str ? node_id_str : "", attribute, GarlavexUa_StatusName(st));
    return st;
}

uint32_t GarlavexUa_Session_ReadNodes(uint32_t h, const char **node_id_strs, const uint32_t *attribute_ids, uint32_t count, UaDataValue **out_values)
{
    if ((count && (!node_id_strs || !attribute_ids)) || !out_values) return SC_INVALID_ARGUMENT;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        uint32_t ist;
        node_t *n = node_lookup(node_id_strs[i], &ist);
        out_values[i] = NULL;
        if (!n) continue;
        UaDataValue *dv = dv_new();
        if (space_read(n, (int)attribute_ids[i], s->user, dv) == SC_GOOD) out_values[i] = dv;
        else dv_free(dv);
    }
    UNLOCK();
    return st;
}

/* ---------------- events ---------------- */

ev_t *ev_emit(node_t *source, uint16_t severity, const char *message, const char *event_type, node_t *condition)
{
    static uint32_t counter;
    ev_t *e = xcalloc(1, sizeof *e);
    e->source = source;
    e->condition = condition;
    e->pub.severity = severity;
    e->pub.message = xstrdup(message ? message : "");
    e->pub.source_name = xstrdup(source ? source->bname : "");
    e->pub.time = now_filetime();
    e->pub.event_type = xstrdup(event_type ? event_type : "i=2041");
    /* hex digits: an id without zero bytes survives the C# side's string round trip */
    char hex[17];
    snprintf(hex, sizeof hex, "%08X%08X", ++counter, (uint32_t)(e->pub.time / 10000));
    memcpy(e->event_id, hex, 16);
    g_events = realloc(g_events, sizeof(ev_t *) * (size_t)(g_n_events + 1));
    g_events[g_n_events++] = e;
    subs_event(e);
    return e;
}

/* ---------------- node id export and method calls ---------------- */

typedef struct { uint32_t magic; uint32_t _r; char *text; } nodeid_export_t;
#define EXPORT_MAGIC 0x4E4F4445u

int GarlavexUa_NodeId_ParseString(const char *text, void *out_nodeid)
{
    char canon[512];
    if (!out_nodeid || !nodeid_canon(text, canon, sizeof canon)) return 0;
    nodeid_export_t *e = out_nodeid;
    e->magic = EXPORT_MAGIC;
    e->text = xstrdup(canon);
    return 1;
}

void GarlavexUa_NodeId_ClearExport(void *nodeid)
{
    nodeid_export_t *e = nodeid;
    if (!e || e->magic != EXPORT_MAGIC) return;
    free(e->text);
    memset(e, 0, sizeof *e);
}

static uint32_t server_state_change_method(session_t *s, node_t *object, node_t *method,
                                           UaVariant **in, uint32_t n_in, UaVariant **out, uint32_t *n_out)
{
    (void)s; (void)method; (void)n_in; (void)out; (void)n_out;
    if (strcmp(object->id, "i=2253")) return SC_BAD_METHOD_INVALID;
    return srv_state_change((int)in[0]->v.i, in[1]->v.i, (uint32_t)in[2]->v.i, in[3]->v.s, (int)in[4]->v.i);
}

#define MAX_OUTPUTS 32

uint32_t GarlavexUa_Session_Call(uint32_t h, const void *object_id, const void *method_id, UaVariant **input_args,
                                 uint32_t input_count, UaVariant **out_args, uint32_t *out_count, uint32_t *out_status)
{
    const nodeid_export_t *oe = object_id, *me = method_id;
    if (!oe || !me || oe->magic != EXPORT_MAGIC || me->magic != EXPORT_MAGIC || !out_count || !out_status) return SC_INVALID_ARGUMENT;
    *out_count = 0;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s), mst = SC_GOOD;
    if (st != SC_GOOD) { UNLOCK(); return st; }
    node_t *object = node_find_canon(oe->text), *method = node_find_canon(me->text);
    UaVariant *conv[MAX_OUTPUTS] = {0};
    uint32_t n_conv = 0;
    method_fn fn = NULL;
    if (!object) mst = SC_BAD_NODE_ID_UNKNOWN;
    else if (!method || method->nclass != NC_METHOD) mst = SC_BAD_METHOD_INVALID;
    else if (input_count < (uint32_t)method->n_in) mst = SC_BAD_ARGUMENTS_MISSING;
    else if (input_count > (uint32_t)method->n_in) mst = SC_BAD_TOO_MANY_ARGUMENTS;
    else if (!method->handler) mst = SC_BAD_METHOD_INVALID;
    else if (!strcmp(method->handler, "server_state_change")) fn = server_state_change_method;
    else if (!(fn = methods_find(method->handler))) mst = SC_BAD_NOT_IMPLEMENTED;
    for (uint32_t i = 0; mst == SC_GOOD && i < input_count && i < MAX_OUTPUTS; i++) {
        conv[i] = GarlavexUa_Variant_New();
        n_conv = i + 1;
        if (!input_args || !space_coerce(method->in_types[i], -1, input_args[i], conv[i])) mst = SC_BAD_TYPE_MISMATCH;
    }
    UaVariant *outs[MAX_OUTPUTS] = {0};
    uint32_t n_out = 0;
    if (mst == SC_GOOD) mst = fn(s, object, method, conv, input_count, outs, &n_out);
    UNLOCK();
    for (uint32_t i = 0; i < n_conv; i++) GarlavexUa_Variant_Delete(conv[i]);
    for (uint32_t i = 0; i < n_out && i < MAX_OUTPUTS; i++) {
        if (mst == SC_GOOD && out_args) out_args[(*out_count)++] = outs[i];
        else GarlavexUa_Variant_Delete(outs[i]);
    }
    *out_status = mst;
    if (mst != SC_GOOD) log_msg(LOG_WARN, "service", "Call %s on %s: %s", me->text, oe->text, GarlavexUa_StatusName(mst));
    return SC_GOOD;
}
