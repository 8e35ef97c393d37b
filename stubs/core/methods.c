/*
 * STAND-IN for the native Core: the simulated server's method handlers (the Add method, the
 * alarm's condition and shelving methods, ConditionRefresh, the FileType methods) and its alarm
 * evaluation (see ../shared/STANDIN.md). Written from the callers in src/ and the OPC UA standard
 * (Part 9 conditions and shelving, Part 5 FileType).
 */
#include <fcntl.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "server.h"

#define HANDLER(name) static uint32_t name(session_t *s, node_t *object, node_t *method, \
                                           UaVariant **in, uint32_t n_in, UaVariant **out, uint32_t *n_out)
#define UNUSED (void)s; (void)object; (void)method; (void)in; (void)n_in; (void)out; (void)n_out

/* ---------------- helpers ---------------- */

static void put_out(UaVariant **out, uint32_t *n_out, UaVariant *v) { out[(*n_out)++] = v; }

static int get_bool(const node_t *n) { return n && n->dv.value.type == T_BOOLEAN && n->dv.value.v.i; }

/* the parent type of a type-level method (inverse HasComponent), or NULL */
static node_t *method_owner(const node_t *m)
{
    for (int i = 0; i < m->n_refs; i++)
        if (!m->refs[i].forward && m->refs[i].type == R_HASCOMPONENT) return m->refs[i].target;
    return NULL;
}

/* 1 when the method belongs to the object: its own child, or a method of its type or a supertype */
static int method_applies(const node_t *object, const node_t *method)
{
    const node_t *owner = method_owner(method);
    if (owner == object) return 1;
    node_t *t = object->type_def ? node_find(object->type_def) : NULL;
    for (int guard = 0; t && guard < 16; guard++) {
        if (t == owner) return 1;
        node_t *super = NULL;
        for (int i = 0; i < t->n_refs; i++)
            if (!t->refs[i].forward && t->refs[i].type == R_HASSUBTYPE) super = t->refs[i].target;
        t = super;
    }
    return 0;
}

/* ---------------- Add ---------------- */

HANDLER(m_add)
{
    UNUSED;
    if (!method_applies(object, method)) return SC_BAD_METHOD_INVALID;
    UaVariant *sum = GarlavexUa_Variant_New();
    var_set_double(sum, T_DOUBLE, in[0]->v.d + in[1]->v.d);
    put_out(out, n_out, sum);
    return SC_GOOD;
}

/* ---------------- alarms ---------------- */

typedef struct {
    int64_t unshelve_at;        /* TimedShelved: when it ends (FILETIME), else 0 */
    int64_t shown_at;           /* when UnshelveTime was last brought up to date */
} alarm_rt_t;
static alarm_rt_t *s_rt;        /* one per g_srv.alarms entry */

static alarm_rt_t *alarm_rt(const alarm_cfg_t *a)
{
    if (!s_rt) s_rt = xcalloc((size_t)g_srv.n_alarms, sizeof *s_rt);
    return &s_rt[a - g_srv.alarms];
}

static node_t *cvar(const alarm_cfg_t *a, const char *name) { return node_child(a->condition, name); }
static node_t *cvar_id(const alarm_cfg_t *a, const char *name)
{
    node_t *n = cvar(a, name);
    return n ? node_child(n, "Id") : NULL;
}
static node_t *svar(const alarm_cfg_t *a, const char *name) { return a->shelving ? node_child(a->shelving, name) : NULL; }

/* a two-state variable (text + Id) */
static void set_state(const alarm_cfg_t *a, const char *name, int on, const char *on_text, const char *off_text)
{
    space_update_ltext(cvar(a, name), on ? on_text : off_text);
    space_update_int(cvar_id(a, name), T_BOOLEAN, on);
}

static int is_enabled(const alarm_cfg_t *a) { return get_bool(cvar_id(a, "EnabledState")); }
static int is_active(const alarm_cfg_t *a) { return get_bool(cvar_id(a, "ActiveState")); }
static int is_acked(const alarm_cfg_t *a) { return get_bool(cvar_id(a, "AckedState")); }
static int is_confirmed(const alarm_cfg_t *a) { return get_bool(cvar_id(a, "ConfirmedState")); }

static const char *shelved_state(const alarm_cfg_t *a)
{
    node_t *n = svar(a, "CurrentState");
    return n && n->dv.value.type == T_LTEXT && n->dv.value.v.s ? n->dv.value.v.s : "Unshelved";
}
static int is_shelved(const alarm_cfg_t *a) { return strcmp(shelved_state(a), "Unshelved") != 0; }

static void update_retain(const alarm_cfg_t *a)
{
    int retain = is_enabled(a) && (is_active(a) || !is_acked(a) || !is_confirmed(a));
    space_update_int(cvar(a, "Retain"), T_BOOLEAN, retain);
}

static void set_shelving(const alarm_cfg_t *a, const char *state, double unshelve_ms, int64_t unshelve_at)
{
    alarm_rt_t *rt = alarm_rt(a);
    rt->unshelve_at = unshelve_at;
    rt->shown_at = now_filetime();
    space_update_ltext(svar(a, "CurrentState"), state);
    space_update_double(svar(a, "UnshelveTime"), unshelve_ms);
}

/* emits the condition's event (none while shelved) and keeps Message, Severity and EventId */
static void cond_event(const alarm_cfg_t *a, const char *what)
{
    if (is_shelved(a)) return;
    char *text = what ? xprintf("%s (%s)", a->message, what) : xstrdup(a->message);
    space_update_ltext(cvar(a, "Message"), text);
    space_update_int(cvar(a, "Severity"), T_UINT16, a->severity);
    ev_t *e = ev_emit(a->source, a->severity, text, "i=2915", a->condition);
    free(text);
    UaVariant v; var_init(&v);
    var_set_bytes(&v, e->event_id, sizeof e->event_id);
    space_update(cvar(a, "EventId"), &v);
    var_clear(&v);
}

static void evaluate(const alarm_cfg_t *a)
{
    double d;
    if (!is_enabled(a) || !var_to_double(&a->source->dv.value, &d)) return;
    if (!is_active(a) && d > a->limit) {
        set_state(a, "ActiveState", 1, "Active", "Inactive");
        set_state(a, "AckedState", 0, "Acknowledged", "Unacknowledged");
        set_state(a, "ConfirmedState", 0, "Confirmed", "Unconfirmed");
        update_retain(a);
        cond_event(a, NULL);
    } else if (is_active(a) && d <= a->limit) {
        set_state(a, "ActiveState", 0, "Active", "Inactive");
        update_retain(a);
        cond_event(a, "returned to normal");
        if (!strcmp(shelved_state(a), "OneShotShelved")) set_shelving(a, "Unshelved", 0, 0);
    }
}

static alarm_cfg_t *alarm_of_condition(const node_t *object)
{
    for (int i = 0; i < g_srv.n_alarms; i++) if (g_srv.alarms[i].condition == object) return &g_srv.alarms[i];
    return NULL;
}

static alarm_cfg_t *alarm_of_shelving(const node_t *object)
{
    for (int i = 0; i < g_srv.n_alarms; i++) if (g_srv.alarms[i].shelving == object) return &g_srv.alarms[i];
    return NULL;
}

/* the alarm the condition method applies to, or NULL (BadMethodInvalid) */
static alarm_cfg_t *cond_target(node_t *object, node_t *method)
{
    alarm_cfg_t *a = alarm_of_condition(object);
    return a && method_applies(object, method) ? a : NULL;
}

/* Acknowledge, Confirm, AddComment: EventId (ByteString) and Comment (LocalizedText) */
static uint32_t event_method(node_t *object, node_t *method, UaVariant **in, const char *state, alarm_cfg_t **pa)
{
    alarm_cfg_t *a = *pa = cond_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    if (!is_enabled(a)) return SC_BAD_CONDITION_DISABLED;
    node_t *eid = cvar(a, "EventId");
    if (!eid || in[0]->type != T_BYTESTRING || eid->dv.value.type != T_BYTESTRING ||
        in[0]->v.len != eid->dv.value.v.len || !in[0]->v.len || memcmp(in[0]->v.s, eid->dv.value.v.s, (size_t)in[0]->v.len))
        return SC_BAD_EVENT_ID_UNKNOWN;
    if (state && !strcmp(state, "AckedState") && is_acked(a)) return SC_BAD_CONDITION_BRANCH_ALREADY_ACKED;
    if (state && !strcmp(state, "ConfirmedState") && is_confirmed(a)) return SC_BAD_CONDITION_BRANCH_ALREADY_CONFIRMED;
    if (!state || (in[1]->v.s && *in[1]->v.s)) space_update(cvar(a, "Comment"), in[1]);
    return SC_GOOD;
}

HANDLER(m_cond_acknowledge)
{
    UNUSED;
    alarm_cfg_t *a;
    uint32_t st = event_method(object, method, in, "AckedState", &a);
    if (st != SC_GOOD) return st;
    set_state(a, "AckedState", 1, "Acknowledged", "Unacknowledged");
    update_retain(a);
    cond_event(a, "acknowledged");
    return SC_GOOD;
}

HANDLER(m_cond_confirm)
{
    UNUSED;
    alarm_cfg_t *a;
    uint32_t st = event_method(object, method, in, "ConfirmedState", &a);
    if (st != SC_GOOD) return st;
    set_state(a, "ConfirmedState", 1, "Confirmed", "Unconfirmed");
    update_retain(a);
    cond_event(a, "confirmed");
    return SC_GOOD;
}

HANDLER(m_cond_add_comment)
{
    UNUSED;
    alarm_cfg_t *a;
    uint32_t st = event_method(object, method, in, NULL, &a);
    if (st == SC_GOOD) cond_event(a, "comment added");
    return st;
}

HANDLER(m_cond_enable)
{
    UNUSED;
    alarm_cfg_t *a = cond_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    if (is_enabled(a)) return SC_BAD_CONDITION_ALREADY_ENABLED;
    set_state(a, "EnabledState", 1, "Enabled", "Disabled");
    update_retain(a);
    cond_event(a, "enabled");
    evaluate(a);
    return SC_GOOD;
}

HANDLER(m_cond_disable)
{
    UNUSED;
    alarm_cfg_t *a = cond_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    if (!is_enabled(a)) return SC_BAD_CONDITION_ALREADY_DISABLED;
    set_state(a, "EnabledState", 0, "Enabled", "Disabled");
    update_retain(a);
    cond_event(a, "disabled");
    return SC_GOOD;
}

/* shelving methods are called on the ShelvingState object */
static alarm_cfg_t *shelving_target(node_t *object, node_t *method)
{
    alarm_cfg_t *a = alarm_of_shelving(object);
    return a && method_applies(object, method) ? a : NULL;
}

HANDLER(m_unshelve)
{
    UNUSED;
    alarm_cfg_t *a = shelving_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    if (!is_shelved(a)) return SC_BAD_CONDITION_NOT_SHELVED;
    set_shelving(a, "Unshelved", 0, 0);
    return SC_GOOD;
}

HANDLER(m_oneshot_shelve)
{
    UNUSED;
    alarm_cfg_t *a = shelving_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    if (!strcmp(shelved_state(a), "OneShotShelved")) return SC_BAD_CONDITION_ALREADY_SHELVED;
    set_shelving(a, "OneShotShelved", 0, 0);
    return SC_GOOD;
}

HANDLER(m_timed_shelve)
{
    UNUSED;
    alarm_cfg_t *a = shelving_target(object, method);
    if (!a) return SC_BAD_METHOD_INVALID;
    double ms = in[0]->v.d;
    if (!(ms > 0) || !isfinite(ms)) return SC_BAD_SHELVING_TIME_OUT_OF_RANGE;
    if (!strcmp(shelved_state(a), "TimedShelved")) return SC_BAD_CONDITION_ALREADY_SHELVED;
    set_shelving(a, "TimedShelved", ms, now_filetime() + (int64_t)(ms * 10000.0));
    return SC_GOOD;
}

/* ConditionRefresh: RefreshStart, each retained condition's state, RefreshEnd to one subscription.
   These records go to that subscription only, not to the event log; like the log's they are kept. */
static ev_t *refresh_record(node_t *source, uint16_t severity, const char *message, const char *type, node_t *condition)
{
    static uint32_t counter;
    ev_t *e = xcalloc(1, sizeof *e);
    e->source = source;
    e->condition = condition;
    e->pub.severity = severity;
    e->pub.message = xstrdup(message);
    e->pub.source_name = xstrdup(source ? source->bname : "");
    e->pub.time = now_filetime();
    e->pub.event_type = xstrdup(type);
    char id[17];                /* no zero byte: the C# side reads event ids as text */
    snprintf(id, sizeof id, "Rf%06X%08X", ++counter & 0xFFFFFFu, (uint32_t)(e->pub.time / 10000));
    memcpy(e->event_id, id, sizeof e->event_id);
    return e;
}

static uint32_t refresh(node_t *object, uint32_t sub, uint32_t mi)
{
    if (strcmp(object->id, "i=2253") && strcmp(object->id, "i=2782")) return SC_BAD_METHOD_INVALID;
    node_t *server = node_find("i=2253");
    uint32_t st = subs_event_to(sub, mi, refresh_record(server, 100, "ConditionRefresh start", "i=2787", NULL));
    if (st != SC_GOOD) return st;
    for (int i = 0; i < g_srv.n_alarms; i++) {
        const alarm_cfg_t *a = &g_srv.alarms[i];
        if (!get_bool(cvar(a, "Retain")) || is_shelved(a)) continue;
        node_t *msg = cvar(a, "Message"), *eid = cvar(a, "EventId");
        ev_t *e = refresh_record(a->source, a->severity, msg && msg->dv.value.v.s ? msg->dv.value.v.s : a->message, "i=2915", a->condition);
        if (eid && eid->dv.value.type == T_BYTESTRING && eid->dv.value.v.len == (int32_t)sizeof e->event_id)
            memcpy(e->event_id, eid->dv.value.v.s, sizeof e->event_id);
        subs_event_to(sub, mi, e);
    }
    subs_event_to(sub, mi, refresh_record(server, 100, "ConditionRefresh end", "i=2788", NULL));
    return SC_GOOD;
}

HANDLER(m_condition_refresh) { UNUSED; return refresh(object, (uint32_t)in[0]->v.i, 0); }
HANDLER(m_condition_refresh2) { UNUSED; return refresh(object, (uint32_t)in[0]->v.i, (uint32_t)in[1]->v.i); }

/* ---------------- files ---------------- */

enum { FM_READ = 1, FM_WRITE = 2, FM_ERASE = 4, FM_APPEND = 8 };

typedef struct fhandle {
    uint32_t id, sid;           /* the handle and the session that opened it */
    int file;                   /* index into g_srv.files */
    int fd, mode;
    uint64_t pos;
    struct fhandle *next;
} fhandle_t;
static fhandle_t *s_handles;
static uint32_t s_next_handle = 1;
static int s_files_ready;

static node_t *fvar(int file, const char *name) { return node_child(g_srv.files[file].object, name); }

/* keeps Size and OpenCount of a file object current */
static void file_props(int file)
{
    struct stat st;
    int open_count = 0;
    for (fhandle_t *h = s_handles; h; h = h->next) if (h->file == file) open_count++;
    space_update_int(fvar(file, "Size"), T_UINT64, stat(g_srv.files[file].path, &st) ? 0 : (int64_t)st.st_size);
    space_update_int(fvar(file, "OpenCount"), T_UINT16, open_count);
}

/* closes the handles of sessions that are gone, then updates every file object */
static void files_refresh(void)
{
    s_files_ready = 1;
    for (fhandle_t **pp = &s_handles; *pp; ) {
        fhandle_t *h = *pp;
        if (sid_alive(h->sid)) { pp = &h->next; continue; }
        *pp = h->next;
        close(h->fd);
        free(h);
    }
    for (int i = 0; i < g_srv.n_files; i++) file_props(i);
}

static int file_of(const node_t *object)
{
    for (int i = 0; i < g_srv.n_files; i++) if (g_srv.files[i].object == object) return i;
    return -1;
}

/* the handle for a FileType method call; *st gets BadMethodInvalid or BadInvalidArgument */
static fhandle_t *handle_of(session_t *s, node_t *object, node_t *method, const UaVariant *v, uint32_t *st)
{
    int file = file_of(object);
    *st = SC_BAD_METHOD_INVALID;
    if (file < 0 || !method_applies(object, method)) return NULL;
    *st = SC_BAD_INVALID_ARGUMENT;
    for (fhandle_t *h = s_handles; h; h = h->next)
        if (h->id == (uint32_t)v->v.i && h->file == file && h->sid == s->sid) { *st = SC_GOOD; return h; }
    return NULL;
}

HANDLER(m_file_open)
{
    UNUSED;
    int file = file_of(object);
    if (file < 0 || !method_applies(object, method)) return SC_BAD_METHOD_INVALID;
    files_refresh();
    int mode = (int)in[0]->v.i;
    if (!mode || (mode & ~0x0F) || ((mode & (FM_ERASE | FM_APPEND)) && !(mode & FM_WRITE))) return SC_BAD_INVALID_ARGUMENT;
    int writers = 0, opened = 0;
    for (fhandle_t *h = s_handles; h; h = h->next)
        if (h->file == file) { opened++; if (h->mode & FM_WRITE) writers++; }
    if (mode & FM_WRITE) {
        node_t *w = fvar(file, "Writable"), *uw = fvar(file, "UserWritable");
        if (w && !get_bool(w)) return SC_BAD_NOT_WRITABLE;
        if (uw && !get_bool(uw)) return SC_BAD_USER_ACCESS_DENIED;
        if (opened) return SC_BAD_NOT_WRITABLE;      /* the file is locked by another opener */
    } else if (writers) return SC_BAD_NOT_READABLE;
    int flags = (mode & FM_WRITE) ? (O_RDWR | O_CREAT) : O_RDONLY;
    if (mode & FM_ERASE) flags |= O_TRUNC;
    int fd = open(g_srv.files[file].path, flags, 0644);
    if (fd < 0) return SC_BAD_NOT_FOUND;
    fhandle_t *h = xcalloc(1, sizeof *h);
    h->id = s_next_handle++;
    if (!s_next_handle) s_next_handle = 1;
    h->sid = s->sid;
    h->file = file;
    h->fd = fd;
    h->mode = mode;
    if (mode & FM_APPEND) { off_t end = lseek(fd, 0, SEEK_END); h->pos = end > 0 ? (uint64_t)end : 0; }
    h->next = s_handles;
    s_handles = h;
    file_props(file);
    UaVariant *v = GarlavexUa_Variant_New();
    var_set_int(v, T_UINT32, h->id);
    put_out(out, n_out, v);
    return SC_GOOD;
}

HANDLER(m_file_close)
{
    UNUSED;
    uint32_t st;
    fhandle_t *h = handle_of(s, object, method, in[0], &st);
    if (!h) return st;
    for (fhandle_t **pp = &s_handles; *pp; pp = &(*pp)->next)
        if (*pp == h) { *pp = h->next; break; }
    int file = h->file;
    close(h->fd);
    free(h);
    file_props(file);
    return SC_GOOD;
}

#define MAX_READ (16 * 1024 * 1024)

HANDLER(m_file_read)
{
    UNUSED;
    uint32_t st;
    fhandle_t *h = handle_of(s, object, method, in[0], &st);
    if (!h) return st;
    if (!(h->mode & FM_READ)) return SC_BAD_INVALID_STATE;
    int64_t len = in[1]->v.i;
    if (len < 0) return SC_BAD_INVALID_ARGUMENT;
    if (len > MAX_READ) len = MAX_READ;
    uint8_t *buf = malloc((size_t)len + 1);
    ssize_t got = len ? pread(h->fd, buf, (size_t)len, (off_t)h->pos) : 0;
    if (got < 0) { free(buf); return SC_BAD_UNEXPECTED; }
    h->pos += (uint64_t)got;
    UaVariant *v = GarlavexUa_Variant_New();
    var_set_bytes(v, buf, (int32_t)got);
    free(buf);
    put_out(out, n_out, v);
    return SC_GOOD;
}

HANDLER(m_file_write)
{
    UNUSED;
    uint32_t st;
    fhandle_t *h = handle_of(s, object, method, in[0], &st);
    if (!h) return st;
    if (!(h->mode & FM_WRITE)) return SC_BAD_INVALID_STATE;
    const UaScalar *d = &in[1]->v;
    for (int32_t done = 0; done < d->len; ) {
        ssize_t n = pwrite(h->fd, d->s + done, (size_t)(d->len - done), (off_t)(h->pos + (uint64_t)done));
        if (n <= 0) return SC_BAD_UNEXPECTED;
        done += (int32_t)n;
    }
    h->pos += (uint64_t)d->len;
    file_props(h->file);
    return SC_GOOD;
}

HANDLER(m_file_get_position)
{
    UNUSED;
    uint32_t st;
    fhandle_t *h = handle_of(s, object, method, in[0], &st);
    if (!h) return st;
    UaVariant *v = GarlavexUa_Variant_New();
    var_set_int(v, T_UINT64, (int64_t)h->pos);
    put_out(out, n_out, v);
    return SC_GOOD;
}

HANDLER(m_file_set_position)
{
    UNUSED;
    uint32_t st;
    fhandle_t *h = handle_of(s, object, method, in[0], &st);
    if (!h) return st;
    struct stat fs;
    uint64_t pos = (uint64_t)in[1]->v.i, size = fstat(h->fd, &fs) ? 0 : (uint64_t)fs.st_size;
    h->pos = pos > size ? size : pos;   /* past the end: the end of the file */
    return SC_GOOD;
}

/* ---------------- hooks ---------------- */

static const struct { const char *name; method_fn fn; } s_methods[] = {
    { "add", m_add },
    { "cond_enable", m_cond_enable }, { "cond_disable", m_cond_disable },
    { "cond_add_comment", m_cond_add_comment }, { "cond_acknowledge", m_cond_acknowledge },
    { "cond_confirm", m_cond_confirm },
    { "condition_refresh", m_condition_refresh }, { "condition_refresh2", m_condition_refresh2 },
    { "unshelve", m_unshelve }, { "oneshot_shelve", m_oneshot_shelve }, { "timed_shelve", m_timed_shelve },
    { "file_open", m_file_open }, { "file_close", m_file_close }, { "file_read", m_file_read },
    { "file_write", m_file_write }, { "file_get_position", m_file_get_position },
    { "file_set_position", m_file_set_position },
};

method_fn methods_find(const char *name)
{
    for (size_t i = 0; name && i < sizeof s_methods / sizeof s_methods[0]; i++)
        if (!strcmp(s_methods[i].name, name)) return s_methods[i].fn;
    return NULL;
}

void alarm_on_value(node_t *n)
{
    if (!s_files_ready) files_refresh();    /* first value set at start-up: show the files' sizes */
    for (int i = 0; i < g_srv.n_alarms; i++)
        if (g_srv.alarms[i].source == n) evaluate(&g_srv.alarms[i]);
}

void alarm_tick(int64_t now)
{
    LOCK();
    for (int i = 0; i < g_srv.n_alarms; i++) {
        const alarm_cfg_t *a = &g_srv.alarms[i];
        alarm_rt_t *rt = alarm_rt(a);
        if (!rt->unshelve_at || strcmp(shelved_state(a), "TimedShelved")) continue;
        if (now >= rt->unshelve_at) set_shelving(a, "Unshelved", 0, 0);
        else if (now - rt->shown_at >= 10000000LL) {      /* UnshelveTime counts down once a second */
            rt->shown_at = now;
            space_update_double(svar(a, "UnshelveTime"), (double)(rt->unshelve_at - now) / 10000.0);
        }
    }
    files_refresh();
    UNLOCK();
}
