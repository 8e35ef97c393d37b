/*
 * STAND-IN for the native Core: subscriptions, monitored items, publishing and event delivery of
 * the simulated server (see ../shared/STANDIN.md). Written from the callers in src/ and the OPC UA
 * standard's subscription and monitored item services; it is not the maker's code.
 *
 * A subscription handle is its server subscription id. Subscriptions belong to a server session
 * id; when the server drops that session they live on for their lifetime and can be transferred.
 * Items queue samples (every value set, CurrentTime once per publishing cycle) and events; a
 * publishing cycle takes what is reportable into one message with a sequence number, keeps a
 * copy for Republish and delivers it outside the lock.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "server.h"

#define SC_BAD_MONITORING_MODE_INVALID  0x80410000u
#define SC_BAD_FILTER_INVALID           0x80430000u   /* BadMonitoredItemFilterInvalid */
#define SC_BAD_FILTER_UNSUPPORTED       0x80440000u   /* BadMonitoredItemFilterUnsupported */
#define SC_BAD_DEADBAND_INVALID         0x808E0000u   /* BadDeadbandFilterInvalid */
#define OVERFLOW_BITS   0x00000480u     /* InfoType DataValue + Overflow */
#define MIN_INTERVAL_MS 50.0
#define MAX_INTERVAL_MS 3600000.0
#define MAX_KEEPALIVE   1000000u
#define MAX_QUEUE       1000u
#define KEPT            32              /* messages kept for Republish per subscription */
#define FT_PER_MS       10000LL

enum { MODE_DISABLED, MODE_SAMPLING, MODE_REPORTING };

typedef struct { UaDataValue dv; const ev_t *ev; } entry_t;

typedef struct item {
    uint32_t id;
    node_t *node;
    int attr;                   /* A_EVENTNOTIFIER for an event item */
    OnDataChange dcb; OnEvent ecb; void *ctx;
    int mode;
    double sampling;            /* revised sampling interval */
    uint32_t qsize; int discard_oldest;
    entry_t *q; uint32_t qn, qcap;
    UaDataValue last; int has_last; /* the last queued sample, the filter's reference */
    int trigger, db_type; double db;
    uint32_t *links; uint32_t n_links;
    int triggered;              /* a trigger fired: report this Sampling item's queue */
    struct item *next;
} item_t;

typedef struct { uint32_t mi; UaDataValue dv; const ev_t *ev; } note_t;
typedef struct { uint32_t seq, n; note_t *notes; } msg_t;

typedef struct sub {
    uint32_t id, sid;
    char *user;
    double interval; uint32_t lifetime, keepalive, max_notif; uint8_t priority;
    int enabled;
    int64_t orphaned_at;        /* when its session was dropped, 0 while it has one */
    int64_t next_pub;
    item_t *items; uint32_t next_mi;
    uint32_t seq;
    msg_t kept[KEPT];
    struct sub *next;
} sub_t;

typedef struct out { uint32_t sub; msg_t m; struct out *next; } out_t;

typedef struct {                /* a session's auto publish thread (session_t.subs) */
    pthread_t t;
    session_t *s;
    int stop, detached;
    pthread_cond_t wake;
} auto_t;

static sub_t *s_subs;
static uint32_t s_next_id;

/* ---------------- helpers (lock held) ---------------- */

static sub_t *sub_find(uint32_t id)
{
    for (sub_t *s = s_subs; s; s = s->next) if (s->id == id) return s;
    return NULL;
}

static item_t *item_find(sub_t *sb, uint32_t mi)
{
    for (item_t *it = sb->items; it; it = it->next) if (it->id == mi) return it;
    return NULL;
}

static int is_event(const item_t *it) { return it->attr == A_EVENTNOTIFIER; }

static void dv_zero(UaDataValue *dv) { memset(dv, 0, sizeof *dv); var_init(&dv->value); }

static void msg_clear(msg_t *m)
{
    for (uint32_t i = 0; i < m->n; i++) var_clear(&m->notes[i].dv.value);
    free(m->notes);
    memset(m, 0, sizeof *m);
}

static void msg_copy(msg_t *dst, const msg_t *src)
{
    *dst = *src;
    dst->notes = xcalloc(src->n, sizeof(note_t));
    for (uint32_t i = 0; i < src->n; i++) {
        dst->notes[i] = src->notes[i];
        dv_copy(&dst->notes[i].dv, &src->notes[i].dv);
    }
}

static out_t *out_add(out_t **list, uint32_t sub, const msg_t *m)
{
    out_t *o = xcalloc(1, sizeof *o);
    o->sub = sub;
    msg_copy(&o->m, m);
    while (*list) list = &(*list)->next;
    *list = o;
    return o;
}

static void queue_clear(item_t *it)
{
    for (uint32_t i = 0; i < it->qn; i++) var_clear(&it->q[i].dv.value);
    it->qn = 0;
}

static void item_free(item_t *it)
{
    queue_clear(it);
    free(it->q);
    var_clear(&it->last.value);
    free(it->links);
    free(it);
}

static void sub_free(sub_t *sb)
{
    while (sb->items) { item_t *it = sb->items; sb->items = it->next; item_free(it); }
    for (int i = 0; i < KEPT; i++) msg_clear(&sb->kept[i]);
    free(sb->user);
    free(sb);
}

static void sub_unlink(sub_t *sb)
{
    for (sub_t **pp = &s_subs; *pp; pp = &(*pp)->next)
        if (*pp == sb) { *pp = sb->next; return; }
}

static double revise_interval(double ms)
{
    if (!(ms >= MIN_INTERVAL_MS)) return MIN_INTERVAL_MS;   /* also NaN */
    return ms > MAX_INTERVAL_MS ? MAX_INTERVAL_MS : ms;
}

/* a negative sampling interval asks for the publishing interval */
static double revise_sampling(const sub_t *sb, double ms) { return ms < 0 ? sb->interval : revise_interval(ms); }

static uint32_t revise_queue(const item_t *it, uint32_t q)
{
    if (q == 0) return is_event(it) ? MAX_QUEUE : 1;
    return q > MAX_QUEUE ? MAX_QUEUE : q;
}

static void revise_sub(sub_t *sb, double interval, uint32_t lifetime, uint32_t keepalive)
{
    sb->interval = revise_interval(interval);
    sb->keepalive = keepalive == 0 ? 1 : keepalive > MAX_KEEPALIVE ? MAX_KEEPALIVE : keepalive;
    sb->lifetime = lifetime < 3 * sb->keepalive ? 3 * sb->keepalive : lifetime;
}

static void set_queue_size(item_t *it, uint32_t q)
{
    it->qsize = revise_queue(it, q);
    while (it->qn > it->qsize) {            /* shrink by the discard policy */
        uint32_t drop = it->discard_oldest ? 0 : it->qn - 1;
        var_clear(&it->q[drop].dv.value);
        memmove(&it->q[drop], &it->q[drop + 1], sizeof(entry_t) * (it->qn - drop - 1));
        it->qn--;
    }
}

/* queues one entry (ownership of dv moves in), honouring queue size and discard policy, and fires
   the item's triggering links */
static void push(sub_t *sb, item_t *it, UaDataValue *dv, const ev_t *ev)
{
    if (it->qn >= it->qsize) {
        uint32_t drop = it->discard_oldest ? 0 : it->qn - 1;
        var_clear(&it->q[drop].dv.value);
        memmove(&it->q[drop], &it->q[drop + 1], sizeof(entry_t) * (it->qn - drop - 1));
        it->qn--;
        if (it->qsize > 1 && !ev) {
            if (it->discard_oldest) it->q[0].dv.status |= OVERFLOW_BITS;
            else dv->status |= OVERFLOW_BITS;
        }
    }
    if (it->qn == it->qcap) {
        it->qcap = it->qcap ? it->qcap * 2 : 4;
        it->q = realloc(it->q, sizeof(entry_t) * it->qcap);
    }
    it->q[it->qn].dv = *dv;
    it->q[it->qn].ev = ev;
    it->qn++;
    for (uint32_t i = 0; i < it->n_links; i++) {
        item_t *l = item_find(sb, it->links[i]);
        if (l) l->triggered = 1;
    }
}

/* the data change filter: 1 when the new sample is a change worth queuing */
static int passes(const item_t *it, const UaDataValue *dv)
{
    if (!it->has_last || dv->status != it->last.status) return 1;
    if (it->trigger == 0) return 0;
    if (it->trigger == 2 && dv->source_ts != it->last.source_ts) return 1;
    double a, b;
    if (it->db_type == 1 && var_to_double(&dv->value, &a) && var_to_double(&it->last.value, &b))
        return fabs(a - b) > it->db;
    return !var_equal(&dv->value, &it->last.value);
}

/* samples a data item's attribute and queues it when the filter lets it through */
static void sample(sub_t *sb, item_t *it)
{
    UaDataValue dv;
    dv_zero(&dv);
    space_read(it->node, it->attr, sb->user, &dv);
    if (!passes(it, &dv)) { var_clear(&dv.value); return; }
    var_clear(&it->last.value);
    dv_copy(&it->last, &dv);
    it->has_last = 1;
    push(sb, it, &dv, NULL);
}

static void set_mode(sub_t *sb, item_t *it, int mode)
{
    int old = it->mode;
    it->mode = mode;
    if (mode == MODE_DISABLED) {
        queue_clear(it);
        it->has_last = it->triggered = 0;
    } else if (old == MODE_DISABLED && !is_event(it)) sample(sb, it);
}

static void item_delete(sub_t *sb, item_t *it)
{
    for (item_t **pp = &sb->items; *pp; pp = &(*pp)->next)
        if (*pp == it) { *pp = it->next; break; }
    for (item_t *o = sb->items; o; o = o->next)     /* links that point at it go too */
        for (uint32_t i = 0; i < o->n_links; i++)
            if (o->links[i] == it->id) { o->links[i--] = o->links[--o->n_links]; }
    item_free(it);
}

static item_t *item_new(sub_t *sb, node_t *n, int attr)
{
    item_t *it = xcalloc(1, sizeof *it);
    it->id = ++sb->next_mi;
    it->node = n;
    it->attr = attr;
    it->mode = MODE_REPORTING;
    it->discard_oldest = 1;
    it->trigger = 1;
    dv_zero(&it->last);
    it->qsize = revise_queue(it, 0);
    item_t **pp = &sb->items;
    while (*pp) pp = &(*pp)->next;
    *pp = it;
    return it;
}

static node_t *server_node(void)
{
    static node_t *n;
    if (!n) n = node_find("i=2253");
    return n;
}

/* one publishing cycle (lock held): samples CurrentTime, then takes what is reportable into a
   message. Returns the message to deliver, or NULL (nothing to report: a keep-alive). */
static out_t *cycle(sub_t *sb, out_t **list)
{
    for (item_t *it = sb->items; it; it = it->next)
        if (it->mode != MODE_DISABLED && it->attr == A_VALUE && !strcmp(it->node->id, "i=2258")) sample(sb, it);
    if (!sb->enabled) return NULL;
    msg_t m = { 0, 0, NULL };
    uint32_t budget = sb->max_notif ? sb->max_notif : UINT32_MAX;
    for (item_t *it = sb->items; it; it = it->next) {
        int report = it->mode == MODE_REPORTING || (it->mode == MODE_SAMPLING && it->triggered);
        uint32_t k = report ? (it->qn < budget ? it->qn : budget) : 0;
        if (k) {
            m.notes = realloc(m.notes, sizeof(note_t) * (m.n + k));
            for (uint32_t i = 0; i < k; i++) {
                m.notes[m.n + i].mi = it->id;
                m.notes[m.n + i].dv = it->q[i].dv;
                m.notes[m.n + i].ev = it->q[i].ev;
            }
            memmove(it->q, it->q + k, sizeof(entry_t) * (it->qn - k));
            it->qn -= k;
            m.n += k;
            budget -= k;
        }
        if (it->triggered && (!report || it->qn == 0)) it->triggered = 0;
    }
    if (!m.n) return NULL;
    m.seq = ++sb->seq;
    msg_t *slot = &sb->kept[(m.seq - 1) % KEPT];
    msg_clear(slot);
    *slot = m;
    return out_add(list, sb->id, slot);
}

/* calls the callbacks of each message WITHOUT the lock; an item deleted meanwhile is skipped */
static void deliver(out_t *list)
{
    while (list) {
        out_t *o = list;
        for (uint32_t i = 0; i < o->m.n; i++) {
            note_t *n = &o->m.notes[i];
            LOCK();
            sub_t *sb = sub_find(o->sub);
            item_t *it = sb ? item_find(sb, n->mi) : NULL;
            OnDataChange dcb = it ? it->dcb : NULL;
            OnEvent ecb = it ? it->ecb : NULL;
            void *ctx = it ? it->ctx : NULL;
            GarlavexUaEvent ev;
            if (n->ev) ev = n->ev->pub;
            UNLOCK();
            if (n->ev && ecb) ecb(o->sub, n->mi, &ev, ctx);
            else if (!n->ev && dcb) dcb(o->sub, n->mi, &n->dv, ctx);
        }
        list = o->next;
        msg_clear(&o->m);
        free(o);
    }
}

static int same_user(const char *a, const char *b) { return !strcmp(a ? a : "", b ? b : ""); }

/* ---------------- subscriptions ---------------- */

void GarlavexUa_SubscriptionConfig_Init(SubscriptionConfig *c)
{
    if (!c) return;
    memset(c, 0, sizeof *c);
    c->publishing_interval_ms = 500;
    c->lifetime_count = 1200;
    c->max_keep_alive_count = 50;
    c->max_notifications = 0;
    c->priority = 0;
    c->publishing_enabled = 1;
}

uint32_t GarlavexUa_Subscription_Create(uint32_t h, const SubscriptionConfig *c, uint32_t *out)
{
    if (!c || !out) return SC_INVALID_ARGUMENT;
    *out = 0;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    if (st == SC_GOOD) {
        sub_t *sb = xcalloc(1, sizeof *sb);
        do sb->id = ++s_next_id & 0x0FFFFFFFu; while (!sb->id || sub_find(sb->id));
        sb->sid = s->sid;
        sb->user = xstrdup(s->user);
        revise_sub(sb, c->publishing_interval_ms, c->lifetime_count, c->max_keep_alive_count);
        sb->max_notif = c->max_notifications;
        sb->priority = c->priority;
        sb->enabled = c->publishing_enabled != 0;
        sb->next_pub = now_filetime() + (int64_t)(sb->interval * FT_PER_MS);
        sb->next = s_subs;
        s_subs = sb;
        *out = sb->id;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Subscription_Delete(uint32_t id)
{
    LOCK();
    sub_t *sb = sub_find(id);
    if (sb) { sub_unlink(sb); sub_free(sb); }
    UNLOCK();
    return sb ? SC_GOOD : SC_BAD_SUBSCRIPTION_INVALID;
}

uint32_t GarlavexUa_Subscription_SetPublishingMode(uint32_t id, int enabled)
{
    LOCK();
    sub_t *sb = sub_find(id);
    if (sb) sb->enabled = enabled != 0;
    UNLOCK();
    return sb ? SC_GOOD : SC_BAD_SUBSCRIPTION_INVALID;
}

uint32_t GarlavexUa_Subscription_Modify(uint32_t id, double interval, uint32_t lifetime, uint32_t keepalive, uint32_t max_notif,
                                        uint8_t priority, double *r_interval, uint32_t *r_lifetime, uint32_t *r_keepalive)
{
    LOCK();
    sub_t *sb = sub_find(id);
    if (sb) {
        revise_sub(sb, interval, lifetime, keepalive);
        sb->max_notif = max_notif;
        sb->priority = priority;
        sb->next_pub = now_filetime() + (int64_t)(sb->interval * FT_PER_MS);
        if (r_interval) *r_interval = sb->interval;
        if (r_lifetime) *r_lifetime = sb->lifetime;
        if (r_keepalive) *r_keepalive = sb->keepalive;
    }
    UNLOCK();
    return sb ? SC_GOOD : SC_BAD_SUBSCRIPTION_INVALID;
}

uint32_t GarlavexUa_Subscription_Republish(uint32_t id, uint32_t seq)
{
    out_t *list = NULL;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = sb ? SC_BAD_MESSAGE_NOT_AVAILABLE : SC_BAD_SUBSCRIPTION_INVALID;
    if (sb && seq && sb->kept[(seq - 1) % KEPT].seq == seq) {
        out_add(&list, id, &sb->kept[(seq - 1) % KEPT]);
        st = SC_GOOD;
    }
    UNLOCK();
    deliver(list);
    return st;
}

uint32_t GarlavexUa_Session_TransferSubscriptions(uint32_t h, const uint32_t *ids, uint32_t count, int send_initial, uint32_t *results)
{
    if (count && !ids) return SC_INVALID_ARGUMENT;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    if (st == SC_GOOD && !count) st = SC_BAD_NOTHING_TO_DO;
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        sub_t *sb = sub_find(ids[i]);
        uint32_t r = SC_GOOD;
        if (!sb) r = SC_BAD_SUBSCRIPTION_INVALID;
        else if (!same_user(sb->user, s->user)) r = SC_BAD_USER_ACCESS_DENIED;
        else {
            sb->sid = s->sid;
            sb->orphaned_at = 0;
            for (item_t *it = sb->items; send_initial && it; it = it->next)
                if (!is_event(it) && it->mode != MODE_DISABLED) { it->has_last = 0; sample(sb, it); }
        }
        if (results) results[i] = r;
    }
    UNLOCK();
    return st;
}

/* ---------------- monitored items ---------------- */

static uint32_t add_data_item(sub_t *sb, const char *text, int attr, double sampling, OnDataChange cb, void *ctx, uint32_t *out_mi)
{
    uint32_t st;
    node_t *n = node_lookup(text, &st);
    if (!n) return st;
    UaDataValue probe;
    dv_zero(&probe);
    st = space_read(n, attr, sb->user, &probe);
    var_clear(&probe.value);
    if (st != SC_GOOD) return st;
    item_t *it = item_new(sb, n, attr);
    it->dcb = cb;
    it->ctx = ctx;
    it->sampling = revise_sampling(sb, sampling);
    sample(sb, it);                         /* the initial value */
    *out_mi = it->id;
    return SC_GOOD;
}

uint32_t GarlavexUa_Subscription_AddNode(uint32_t id, const char *node_id, int attr, double sampling, OnDataChange cb, void *ctx, uint32_t *out_mi)
{
    if (!out_mi) return SC_INVALID_ARGUMENT;
    *out_mi = 0;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = sb ? add_data_item(sb, node_id, attr, sampling, cb, ctx, out_mi) : SC_BAD_SUBSCRIPTION_INVALID;
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Subscription_AddNodes(uint32_t id, const char **ids, const uint32_t *attrs, uint32_t count, OnDataChange cb,
                                          uint32_t *out_mi, uint32_t *out_status)
{
    if (count && (!ids || !out_mi)) return SC_INVALID_ARGUMENT;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = sb ? (count ? SC_GOOD : SC_BAD_NOTHING_TO_DO) : SC_BAD_SUBSCRIPTION_INVALID;
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        out_mi[i] = 0;
        uint32_t r = add_data_item(sb, ids[i], attrs ? (int)attrs[i] : A_VALUE, -1, cb, NULL, &out_mi[i]);
        if (out_status) out_status[i] = r;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Subscription_AddEventItem(uint32_t id, const char *node_id, OnEvent cb, void *ctx, uint32_t *out_mi)
{
    if (!out_mi) return SC_INVALID_ARGUMENT;
    *out_mi = 0;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = SC_BAD_SUBSCRIPTION_INVALID;
    node_t *n = sb ? node_lookup(node_id, &st) : NULL;
    if (n && !space_has_attr(n, A_EVENTNOTIFIER)) st = SC_BAD_ATTRIBUTE_INVALID;
    else if (n) {
        item_t *it = item_new(sb, n, A_EVENTNOTIFIER);
        it->ecb = cb;
        it->ctx = ctx;
        it->sampling = 0;
        *out_mi = it->id;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_MonitoredItem_Delete(uint32_t id, uint32_t mi)
{
    LOCK();
    sub_t *sb = sub_find(id);
    item_t *it = sb ? item_find(sb, mi) : NULL;
    if (it) item_delete(sb, it);
    UNLOCK();
    return !sb ? SC_BAD_SUBSCRIPTION_INVALID : it ? SC_GOOD : SC_BAD_MONITORED_ITEM_INVALID;
}

uint32_t GarlavexUa_Subscription_SetMonitoringMode(uint32_t id, int mode, const uint32_t *mis, uint32_t count, uint32_t *results)
{
    if (mode < MODE_DISABLED || mode > MODE_REPORTING) return SC_BAD_MONITORING_MODE_INVALID;
    if (count && !mis) return SC_INVALID_ARGUMENT;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = sb ? (count ? SC_GOOD : SC_BAD_NOTHING_TO_DO) : SC_BAD_SUBSCRIPTION_INVALID;
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        item_t *it = item_find(sb, mis[i]);
        if (it && it->mode != mode) set_mode(sb, it, mode);
        if (results) results[i] = it ? SC_GOOD : SC_BAD_MONITORED_ITEM_INVALID;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Subscription_ModifyMonitoredItems(uint32_t id, const MonitoredItemModifyRequest *req, uint32_t count,
                                                      uint32_t *results, double *intervals, uint32_t *queues)
{
    if (count && !req) return SC_INVALID_ARGUMENT;
    LOCK();
    sub_t *sb = sub_find(id);
    uint32_t st = sb ? (count ? SC_GOOD : SC_BAD_NOTHING_TO_DO) : SC_BAD_SUBSCRIPTION_INVALID;
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        item_t *it = item_find(sb, req[i].mi_handle);
        if (it) {
            if (!is_event(it)) it->sampling = revise_sampling(sb, req[i].sampling_interval_ms);
            it->discard_oldest = req[i].discard_oldest != 0;
            set_queue_size(it, req[i].queue_size);
        }
        if (results) results[i] = it ? SC_GOOD : SC_BAD_MONITORED_ITEM_INVALID;
        if (intervals) intervals[i] = it ? it->sampling : 0;
        if (queues) queues[i] = it ? it->qsize : 0;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Subscription_SetTriggering(uint32_t id, uint32_t trigger, const uint32_t *add, uint32_t n_add,
                                               const uint32_t *rem, uint32_t n_rem, uint32_t *add_results, uint32_t *rem_results)
{
    if ((n_add && !add) || (n_rem && !rem)) return SC_INVALID_ARGUMENT;
    LOCK();
    sub_t *sb = sub_find(id);
    item_t *t = sb ? item_find(sb, trigger) : NULL;
    uint32_t st = !sb ? SC_BAD_SUBSCRIPTION_INVALID : !t ? SC_BAD_MONITORED_ITEM_INVALID
                : !n_add && !n_rem ? SC_BAD_NOTHING_TO_DO : SC_GOOD;
    for (uint32_t i = 0; st == SC_GOOD && i < n_rem; i++) {    /* removes first, as the standard orders them */
        uint32_t r = SC_BAD_MONITORED_ITEM_INVALID;
        for (uint32_t j = 0; j < t->n_links; j++)
            if (t->links[j] == rem[i]) { t->links[j] = t->links[--t->n_links]; r = SC_GOOD; break; }
        if (rem_results) rem_results[i] = r;
    }
    for (uint32_t i = 0; st == SC_GOOD && i < n_add; i++) {
        uint32_t r = item_find(sb, add[i]) ? SC_GOOD : SC_BAD_MONITORED_ITEM_INVALID, j = 0;
        while (j < t->n_links && t->links[j] != add[i]) j++;
        if (r == SC_GOOD && j == t->n_links) {
            t->links = realloc(t->links, sizeof(uint32_t) * (t->n_links + 1));
            t->links[t->n_links++] = add[i];
        }
        if (add_results) add_results[i] = r;
    }
    UNLOCK();
    return st;
}

static int numeric_type(int t) { return (t >= T_SBYTE && t <= T_DOUBLE) || t == T_VARIANT; }

uint32_t GarlavexUa_MonitoredItem_SetDataChangeFilter(uint32_t id, uint32_t mi, int trigger, int db_type, double db)
{
    LOCK();
    sub_t *sb = sub_find(id);
    item_t *it = sb ? item_find(sb, mi) : NULL;
    uint32_t st = SC_GOOD;
    if (!sb) st = SC_BAD_SUBSCRIPTION_INVALID;
    else if (!it) st = SC_BAD_MONITORED_ITEM_INVALID;
    else if (it->attr != A_VALUE) st = SC_BAD_FILTER_NOT_ALLOWED;
    else if (trigger < 0 || trigger > 2 || db_type < 0 || db_type > 2) st = SC_BAD_FILTER_INVALID;
    else if (db_type && !(db >= 0)) st = SC_BAD_DEADBAND_INVALID;
    else if (db_type && !numeric_type(it->node->vtype)) st = SC_BAD_FILTER_NOT_ALLOWED;
    else if (db_type == 2) st = SC_BAD_FILTER_UNSUPPORTED;     /* percent needs an EURange; none here has one */
    else { it->trigger = trigger; it->db_type = db_type; it->db = db_type ? db : 0; }
    UNLOCK();
    return st;
}

/* ---------------- publishing ---------------- */

uint32_t GarlavexUa_Session_Publish(uint32_t h, uint32_t timeout_ms)
{
    (void)timeout_ms;   /* services are synchronous: what is due is delivered now */
    out_t *list = NULL;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    if (st == SC_GOOD) {
        int any = 0;
        int64_t now = now_filetime();
        for (sub_t *sb = s_subs; sb; sb = sb->next) {
            if (sb->sid != s->sid) continue;
            any = 1;
            cycle(sb, &list);
            sb->next_pub = now + (int64_t)(sb->interval * FT_PER_MS);
        }
        if (!any) st = SC_BAD_NO_SUBSCRIPTION;
    }
    UNLOCK();
    deliver(list);
    return st;
}

static void *auto_thread(void *arg)
{
    auto_t *a = arg;
    session_t *s = a->s;
    LOCK();
    while (!a->stop) {
        int64_t now = now_filetime(), next = now + 100 * FT_PER_MS;
        out_t *list = NULL;
        if (s->sid && sid_alive(s->sid))
            for (sub_t *sb = s_subs; sb; sb = sb->next) {
                if (sb->sid != s->sid) continue;
                if (now >= sb->next_pub) {
                    cycle(sb, &list);
                    sb->next_pub = now + (int64_t)(sb->interval * FT_PER_MS);
                }
                if (sb->next_pub < next) next = sb->next_pub;
            }
        if (list) { UNLOCK(); deliver(list); LOCK(); continue; }
        int64_t wait_ms = (next - now) / FT_PER_MS;
        if (wait_ms < 1) wait_ms = 1;
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_sec += wait_ms / 1000;
        ts.tv_nsec += (long)(wait_ms % 1000) * 1000000L;
        if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
        pthread_cond_timedwait(&a->wake, &g_lock, &ts);
    }
    if (a->detached) { pthread_cond_destroy(&a->wake); free(a); }
    UNLOCK();
    return NULL;
}

uint32_t GarlavexUa_Session_StartAutoPublish(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    if (s && !s->subs) {
        auto_t *a = xcalloc(1, sizeof *a);
        pthread_cond_init(&a->wake, NULL);
        a->s = s;
        s->subs = a;
        pthread_create(&a->t, NULL, auto_thread, a);
    }
    UNLOCK();
    return s ? SC_GOOD : SC_INVALID_HANDLE;
}

/* stops and joins the session's auto publish thread; from that thread itself (a callback) it
   only detaches, and the thread frees its state when it ends */
static void auto_stop(session_t *s)
{
    LOCK();
    auto_t *a = s->subs;
    s->subs = NULL;
    int self = a && pthread_equal(pthread_self(), a->t);
    if (a) { a->stop = 1; a->detached = self; pthread_cond_broadcast(&a->wake); }
    UNLOCK();
    if (!a) return;
    if (self) { pthread_detach(a->t); return; }
    pthread_join(a->t, NULL);
    pthread_cond_destroy(&a->wake);
    free(a);
}

uint32_t GarlavexUa_Session_StopAutoPublish(uint32_t h)
{
    LOCK();
    session_t *s = sess_get(h);
    UNLOCK();
    if (!s) return SC_INVALID_HANDLE;
    auto_stop(s);
    return SC_GOOD;
}

/* the stand-in's services complete before they return, so no request is ever pending */
uint32_t GarlavexUa_Session_Cancel(uint32_t h, uint32_t request_handle, uint32_t *cancelled)
{
    (void)request_handle;
    if (!cancelled) return SC_INVALID_ARGUMENT;
    *cancelled = 0;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    UNLOCK();
    return st;
}

/* ---------------- hooks ---------------- */

void subs_value_changed(node_t *n)
{
    for (sub_t *sb = s_subs; sb; sb = sb->next)
        for (item_t *it = sb->items; it; it = it->next)
            if (it->node == n && it->attr == A_VALUE && it->mode != MODE_DISABLED) sample(sb, it);
}

static void push_event(sub_t *sb, item_t *it, const ev_t *e)
{
    UaDataValue none;
    dv_zero(&none);
    push(sb, it, &none, e);
}

void subs_event(const ev_t *e)
{
    node_t *server = server_node();
    for (sub_t *sb = s_subs; sb; sb = sb->next)
        for (item_t *it = sb->items; it; it = it->next)
            if (is_event(it) && it->mode != MODE_DISABLED &&
                (it->node == server || (e->source && node_is_below(e->source, it->node))))
                push_event(sb, it, e);
}

uint32_t subs_event_to(uint32_t sub_id, uint32_t mi, const ev_t *e)
{
    sub_t *sb = sub_find(sub_id);
    if (!sb) return SC_BAD_SUBSCRIPTION_INVALID;
    if (mi) {
        item_t *it = item_find(sb, mi);
        if (!it || !is_event(it)) return SC_BAD_MONITORED_ITEM_INVALID;
        if (it->mode != MODE_DISABLED) push_event(sb, it, e);
        return SC_GOOD;
    }
    for (item_t *it = sb->items; it; it = it->next)
        if (is_event(it) && it->mode != MODE_DISABLED) push_event(sb, it, e);
    return SC_GOOD;
}

void subs_session_dropped(uint32_t sid)
{
    int64_t now = now_filetime();
    for (sub_t *sb = s_subs; sb; sb = sb->next)
        if (sb->sid == sid && !sb->orphaned_at) sb->orphaned_at = now;
}

void subs_session_ended(uint32_t sid)
{
    for (sub_t **pp = &s_subs; *pp;) {
        sub_t *sb = *pp;
        if (sb->sid == sid) { *pp = sb->next; sub_free(sb); }
        else pp = &sb->next;
    }
}

void subs_session_closing(session_t *s) { auto_stop(s); }

/* deletes the subscriptions whose session is gone once their lifetime has passed */
void subs_tick(int64_t now)
{
    int expired = 0;
    LOCK();
    for (sub_t **pp = &s_subs; *pp;) {
        sub_t *sb = *pp;
        if (sb->orphaned_at && now - sb->orphaned_at >= (int64_t)(sb->lifetime * sb->interval * FT_PER_MS)) {
            *pp = sb->next;
            sub_free(sb);
            expired++;
        } else pp = &sb->next;
    }
    UNLOCK();
    if (expired) log_msg(LOG_INFO, "subscription", "%d subscription(s) expired without a session", expired);
}
