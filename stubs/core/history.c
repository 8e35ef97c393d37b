/*
 * STAND-IN for the native Core: the simulated server's history of historizing variables and
 * events (see ../shared/STANDIN.md). Each historizing variable keeps its raw values (every value
 * change, plus what HistoryUpdateData inserts) and its modified values (what updates replaced or
 * removed), both ordered by source timestamp, which is the key of a history entry.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "server.h"

/* standard status codes used only here */
#define SC_UNCERTAIN_DATA_SUBNORMAL      0x40A40000u
#define SC_BAD_INVALID_TIMESTAMP         0x80230000u
#define SC_BAD_HISTORY_OPERATION_INVALID 0x80710000u
#define SC_BAD_INVALID_TIMESTAMP_ARGUMENT 0x80BD0000u

typedef struct { UaDataValue *v; int n, cap; } dvs_t;   /* ordered by source_ts */
typedef struct { dvs_t raw, mod; } hist_t;

static hist_t *hist_of(node_t *n)
{
    if (!n->hist) n->hist = xcalloc(1, sizeof(hist_t));
    return n->hist;
}

/* first index whose time is >= t (after > t when after is set) */
static int lower(const dvs_t *d, int64_t t, int after)
{
    int lo = 0, hi = d->n;
    while (lo < hi) {
        int mid = (lo + hi) / 2;
        int64_t m = d->v[mid].source_ts;
        if (m < t || (after && m == t)) lo = mid + 1; else hi = mid;
    }
    return lo;
}

/* inserts a deep copy after the entries of the same time */
static void dvs_insert(dvs_t *d, const UaDataValue *dv)
{
    if (d->n == d->cap) {
        d->cap = d->cap ? d->cap * 2 : 64;
        d->v = realloc(d->v, sizeof *d->v * (size_t)d->cap);
    }
    int i = lower(d, dv->source_ts, 1);
    memmove(d->v + i + 1, d->v + i, sizeof *d->v * (size_t)(d->n - i));
    dv_copy(&d->v[i], dv);
    d->n++;
}

/* removes entry i; moves it to the store to (when given) */
static void dvs_remove(dvs_t *d, int i, dvs_t *to)
{
    if (to) dvs_insert(to, &d->v[i]);
    var_clear(&d->v[i].value);
    memmove(d->v + i, d->v + i + 1, sizeof *d->v * (size_t)(d->n - i - 1));
    d->n--;
}

static int dvs_find(const dvs_t *d, int64_t t)
{
    int i = lower(d, t, 0);
    return i < d->n && d->v[i].source_ts == t ? i : -1;
}

void hist_append(node_t *n, const UaDataValue *dv)
{
    dvs_insert(&hist_of(n)->raw, dv);
}

/* ---------------- common checks ---------------- */

/* session and node checks of every history service; *st gets the failure */
static node_t *hist_node(uint32_t h, const char *id, int for_events, uint32_t *st)
{
    *st = sess_check(sess_get(h));
    if (*st != SC_GOOD) return NULL;
    node_t *n = node_lookup(id, st);
    if (!n) return NULL;
    if (for_events ? !n->notifier : !n->historizing) *st = SC_BAD_HISTORY_UNSUPPORTED;
    return *st == SC_GOOD ? n : NULL;
}

static void report(const char *what, const char *id, uint32_t st)
{
    if (st != SC_GOOD) log_msg(LOG_WARN, "history", "%s %s: %s", what, id ? id : "", GarlavexUa_StatusName(st));
}

/* ---------------- results ---------------- */

typedef struct { UaDataValue **a; uint32_t n, cap, max; } out_t;

static void out_init(out_t *o, uint32_t cap, uint32_t max)
{
    o->a = malloc(sizeof *o->a * (cap ? cap : 1));
    o->n = 0; o->cap = cap; o->max = max;
}

static UaDataValue *out_new(out_t *o)
{
    if ((o->max && o->n >= o->max) || o->n >= o->cap) return NULL;
    return o->a[o->n++] = dv_new();
}

static void out_copy(out_t *o, const UaDataValue *src)
{
    UaDataValue *d = out_new(o);
    if (d) dv_copy(d, src);
}

/* a value without data: status and time only */
static void out_status(out_t *o, uint32_t st, int64_t t)
{
    UaDataValue *d = out_new(o);
    if (d) { d->status = st; d->source_ts = d->server_ts = t; }
}

static void out_give(out_t *o, UaDataValue ***arr, uint32_t *count)
{
    if (!o->n) { free(o->a); o->a = NULL; }
    *arr = o->a; *count = o->n;
}

/* ---------------- raw and modified ---------------- */

/* Values from s (included) towards e (excluded), backwards when s is after e; e = 0 reads on
   without end. Bounds: the value at or before the start and the one at or after the end (in the
   reading direction), BadBoundNotFound where there is none. max counts every value (0 = all). */
static uint32_t read_range(const dvs_t *d, int64_t s, int64_t e, uint32_t max, int bounds,
                           UaDataValue ***arr, uint32_t *count)
{
    if (!s && !e) return SC_BAD_INVALID_TIMESTAMP_ARGUMENT;
    out_t o;
    out_init(&o, (uint32_t)d->n + 2, max);
    if (!e || s <= e) {
        int first = lower(d, s, 0), end = e ? lower(d, e, 0) : d->n;
        if (bounds && !(first < d->n && d->v[first].source_ts == s)) {
            if (first > 0) out_copy(&o, &d->v[first - 1]); else out_status(&o, SC_BAD_BOUND_NOT_FOUND, s);
        }
        for (int i = first; i < end; i++) out_copy(&o, &d->v[i]);
        if (bounds && e) {
            if (end < d->n) out_copy(&o, &d->v[end]); else out_status(&o, SC_BAD_BOUND_NOT_FOUND, e);
        }
    } else {
        int last = lower(d, s, 1) - 1, stop = lower(d, e, 1) - 1;  /* last <= s, stop <= e */
        if (bounds && !(last >= 0 && d->v[last].source_ts == s)) {
            if (last + 1 < d->n) out_copy(&o, &d->v[last + 1]); else out_status(&o, SC_BAD_BOUND_NOT_FOUND, s);
        }
        for (int i = last; i > stop; i--) out_copy(&o, &d->v[i]);
        if (bounds) {
            if (stop >= 0) out_copy(&o, &d->v[stop]); else out_status(&o, SC_BAD_BOUND_NOT_FOUND, e);
        }
    }
    out_give(&o, arr, count);
    return SC_GOOD;
}

static uint32_t read_store(const char *what, uint32_t h, const char *id, int modified, int64_t s, int64_t e,
                           uint32_t max, int bounds, UaDataValue ***arr, uint32_t *count)
{
    if (!arr || !count) return SC_INVALID_ARGUMENT;
    *arr = NULL; *count = 0;
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 0, &st);
    if (n) st = read_range(modified ? &hist_of(n)->mod : &hist_of(n)->raw, s, e, max, bounds, arr, count);
    UNLOCK();
    report(what, id, st);
    return st;
}

uint32_t GarlavexUa_Session_HistoryReadRaw(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t max, int bounds,
                                           UaDataValue ***arr, uint32_t *count)
{
    return read_store("HistoryReadRaw", h, id, 0, s, e, max, bounds, arr, count);
}

uint32_t GarlavexUa_Session_HistoryReadModified(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t max, int bounds,
                                                UaDataValue ***arr, uint32_t *count)
{
    return read_store("HistoryReadModified", h, id, 1, s, e, max, bounds, arr, count);
}

/* ---------------- values at a time ---------------- */

/* The value at time t (Part 13 bounding values): the raw value at t, else the interpolation
   between the one before and the one after, else (nothing after) the value before, extrapolated
   as Uncertain; nothing before gives BadNoData. Simple bounds take the nearest values whatever
   their status; otherwise Bad values are skipped. out's value must be empty. */
static void value_at(const dvs_t *d, int64_t t, int simple, UaDataValue *out)
{
    int b = lower(d, t, 1) - 1, a = b + 1;       /* b: last at or before t, a: first after t */
    while (!simple && b >= 0 && IS_BAD(d->v[b].status)) b--;
    while (!simple && a < d->n && IS_BAD(d->v[a].status)) a++;
    out->source_ts = out->server_ts = t;
    if (b < 0) { out->status = SC_BAD_NO_DATA; return; }
    const UaDataValue *pb = &d->v[b];
    double x, y;
    var_copy(&out->value, &pb->value);
    out->status = pb->status ? SC_UNCERTAIN_DATA_SUBNORMAL : SC_GOOD;
    if (pb->source_ts == t) { out->status = pb->status; return; }
    if (a >= d->n) { out->status = SC_UNCERTAIN_DATA_SUBNORMAL; return; }
    const UaDataValue *pa = &d->v[a];
    if (pa->status) out->status = SC_UNCERTAIN_DATA_SUBNORMAL;
    if (!var_to_double(&pb->value, &x) || !var_to_double(&pa->value, &y)) return;  /* stepped */
    double v = x + (y - x) * (double)(t - pb->source_ts) / (double)(pa->source_ts - pb->source_ts);
    if (type_is_int(pb->value.type)) var_set_int(&out->value, pb->value.type, llround(v));
    else var_set_double(&out->value, pb->value.type, v);
}

uint32_t GarlavexUa_Session_HistoryReadAtTime(uint32_t h, const char *id, const int64_t *times, uint32_t n_times,
                                              int simple, UaDataValue ***arr, uint32_t *count)
{
    if (!arr || !count || (n_times && !times)) return SC_INVALID_ARGUMENT;
    *arr = NULL; *count = 0;
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 0, &st);
    if (n) {
        out_t o;
        out_init(&o, n_times, 0);
        for (uint32_t i = 0; i < n_times; i++) value_at(&hist_of(n)->raw, times[i], simple, out_new(&o));
        out_give(&o, arr, count);
    }
    UNLOCK();
    report("HistoryReadAtTime", id, st);
    return st;
}

/* ---------------- aggregates ---------------- */

enum { AG_AVERAGE, AG_TIMEAVERAGE, AG_TOTAL, AG_MINIMUM, AG_MAXIMUM, AG_RANGE, AG_COUNT, AG_DELTA, AG_STDDEV_SAMPLE };
static const struct { const char *id; int kind; } s_aggregates[] = {
    { "i=2342", AG_AVERAGE }, { "i=2343", AG_TIMEAVERAGE }, { "i=11285", AG_TIMEAVERAGE },
    { "i=2344", AG_TOTAL }, { "i=2346", AG_MINIMUM }, { "i=2347", AG_MAXIMUM }, { "i=2350", AG_RANGE },
    { "i=2352", AG_COUNT }, { "i=2359", AG_DELTA }, { "i=11426", AG_STDDEV_SAMPLE },
};

/* the time integral (value x 100 ns) of the sloped line through the interval's Good values,
   from its start bound (else its first value, d->v[first]) to its end bound; *covered gets the
   time it spans */
static double integral(const dvs_t *d, int first, int end, int64_t a, int64_t b, int64_t *covered)
{
    UaDataValue sb, eb;
    double x0 = 0, y, area = 0;
    int64_t t0 = a;
    var_init(&sb.value); var_init(&eb.value);
    value_at(d, a, 1, &sb);
    value_at(d, b, 1, &eb);
    if (IS_BAD(sb.status) || !var_to_double(&sb.value, &x0)) { t0 = d->v[first].source_ts; var_to_double(&d->v[first].value, &x0); }
    *covered = b - t0;
    for (int i = first; i <= end; i++) {
        const UaDataValue *p = i < end ? &d->v[i] : &eb;
        if (IS_BAD(p->status) || !var_to_double(&p->value, &y)) continue;
        int64_t t1 = i < end ? p->source_ts : b;
        area += (x0 + y) / 2 * (double)(t1 - t0);
        x0 = y; t0 = t1;
    }
    var_clear(&sb.value); var_clear(&eb.value);
    return area;
}

/* one processing interval [a, b) of the raw values d->v[first..end) */
static void aggregate(const dvs_t *d, int kind, int first, int end, int64_t a, int64_t b, UaDataValue *out)
{
    int n = 0, good = 0, ifirst = -1, imin = -1, imax = -1;
    double sum = 0, sq = 0, vmin = 0, vmax = 0, v0 = 0, vl = 0, x;
    for (int i = first; i < end; i++) {
        if (IS_BAD(d->v[i].status)) continue;
        good++;
        if (!var_to_double(&d->v[i].value, &x)) continue;
        if (!n) { v0 = x; ifirst = i; }
        vl = x; n++; sum += x;
        if (imin < 0 || x < vmin) { vmin = x; imin = i; }
        if (imax < 0 || x > vmax) { vmax = x; imax = i; }
    }
    out->source_ts = out->server_ts = a;
    out->status = SC_GOOD;
    if (kind == AG_COUNT) { var_set_int(&out->value, T_INT32, good); return; }
    if (!n) { out->status = SC_BAD_NO_DATA; return; }
    double mean = sum / n, r = 0;
    int64_t covered;
    switch (kind) {
    case AG_AVERAGE: r = mean; break;
    case AG_TIMEAVERAGE: r = integral(d, ifirst, end, a, b, &covered); r = covered > 0 ? r / (double)covered : v0; break;
    case AG_TOTAL: r = integral(d, ifirst, end, a, b, &covered) / 1e7; break;   /* value x seconds */
    case AG_MINIMUM: var_copy(&out->value, &d->v[imin].value); return;
    case AG_MAXIMUM: var_copy(&out->value, &d->v[imax].value); return;
    case AG_RANGE: r = vmax - vmin; break;
    case AG_DELTA: r = vl - v0; break;
    case AG_STDDEV_SAMPLE:
        for (int i = first; i < end; i++)
            if (!IS_BAD(d->v[i].status) && var_to_double(&d->v[i].value, &x)) sq += (x - mean) * (x - mean);
        r = n > 1 ? sqrt(sq / (n - 1)) : 0;
        break;
    }
    var_set_double(&out->value, T_DOUBLE, r);
}

uint32_t GarlavexUa_Session_HistoryReadProcessed(uint32_t h, const char *id, int64_t s, int64_t e, double interval_ms,
                                                 const char *aggregate_id, UaDataValue ***arr, uint32_t *count)
{
    if (!arr || !count) return SC_INVALID_ARGUMENT;
    *arr = NULL; *count = 0;
    char canon[64];
    int kind = -1;
    if (aggregate_id && nodeid_canon(aggregate_id, canon, sizeof canon))
        for (size_t i = 0; i < sizeof s_aggregates / sizeof s_aggregates[0]; i++)
            if (!strcmp(canon, s_aggregates[i].id)) kind = s_aggregates[i].kind;
    int64_t step = interval_ms > 0 ? (int64_t)llround(interval_ms * 10000.0) : e - s;  /* 0: one interval */
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 0, &st);
    if (n && kind < 0) st = SC_BAD_AGGREGATE_NOT_SUPPORTED;
    else if (n && (e <= s || step <= 0 || (e - s) / step >= 100000)) st = SC_BAD_INVALID_ARGUMENT;
    if (st == SC_GOOD) {
        const dvs_t *d = &hist_of(n)->raw;
        out_t o;
        out_init(&o, (uint32_t)((e - s + step - 1) / step), 0);
        for (int64_t a = s; a < e; a += step) {
            int64_t b = e - a > step ? a + step : e;
            aggregate(d, kind, lower(d, a, 0), lower(d, b, 0), a, b, out_new(&o));
        }
        out_give(&o, arr, count);
    }
    UNLOCK();
    report("HistoryReadProcessed", id, st);
    return st;
}

/* ---------------- events ---------------- */

uint32_t GarlavexUa_Session_HistoryReadEvents(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t max,
                                             GarlavexUaEvent ***arr, uint32_t *count)
{
    if (!arr || !count) return SC_INVALID_ARGUMENT;
    *arr = NULL; *count = 0;
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 1, &st);
    if (n && !s && !e) st = SC_BAD_INVALID_TIMESTAMP_ARGUMENT;
    if (st == SC_GOOD) {
        int all = !strcmp(n->id, "i=2253"), back = e && s > e;
        GarlavexUaEvent **a = malloc(sizeof *a * (size_t)(g_n_events ? g_n_events : 1));
        uint32_t k = 0;
        for (int j = 0; j < g_n_events && (!max || k < max); j++) {
            const ev_t *ev = g_events[back ? g_n_events - 1 - j : j];
            int64_t t = ev->pub.time;
            if (back ? (t > s || t <= e) : (t < s || (e && t >= e))) continue;
            if (!all && !(ev->source && node_is_below(ev->source, n))) continue;
            GarlavexUaEvent *c = xcalloc(1, sizeof *c);
            c->severity = ev->pub.severity;
            c->message = xstrdup(ev->pub.message);
            c->source_name = xstrdup(ev->pub.source_name);
            c->time = t;
            c->event_type = xstrdup(ev->pub.event_type);
            a[k++] = c;
        }
        if (!k) { free(a); a = NULL; }
        *arr = a; *count = k;
    }
    UNLOCK();
    report("HistoryReadEvents", id, st);
    return st;
}

void GarlavexUa_EventArray_Delete(GarlavexUaEvent **arr, uint32_t count)
{
    if (!arr) return;
    for (uint32_t i = 0; i < count; i++) {
        if (!arr[i]) continue;
        free((char *)arr[i]->message);
        free((char *)arr[i]->source_name);
        free((char *)arr[i]->event_type);
        free(arr[i]);
    }
    free(arr);
}

/* ---------------- updates ---------------- */

enum { UP_INSERT = 1, UP_REPLACE, UP_UPDATE, UP_REMOVE };

/* one value of HistoryUpdateData, keyed by its source timestamp */
static uint32_t update_one(node_t *n, int type, const UaDataValue *dv)
{
    hist_t *hs = hist_of(n);
    if (!dv) return SC_INVALID_ARGUMENT;
    if (dv->source_ts <= 0) return SC_BAD_INVALID_TIMESTAMP;
    int i = dvs_find(&hs->raw, dv->source_ts);
    if (type == UP_REMOVE) {
        if (i < 0) return SC_BAD_NO_ENTRY_EXISTS;
        dvs_remove(&hs->raw, i, &hs->mod);
        return SC_GOOD;
    }
    if (type == UP_INSERT && i >= 0) return SC_BAD_ENTRY_EXISTS;
    if (type == UP_REPLACE && i < 0) return SC_BAD_NO_ENTRY_EXISTS;
    UaDataValue nv = *dv;
    if (!space_coerce(n->vtype, n->rank, &dv->value, &nv.value)) return SC_BAD_TYPE_MISMATCH;
    if (!nv.server_ts) nv.server_ts = now_filetime();
    if (i >= 0) dvs_remove(&hs->raw, i, &hs->mod);
    dvs_insert(&hs->raw, &nv);
    var_clear(&nv.value);
    return i >= 0 ? SC_GOOD_ENTRY_REPLACED : SC_GOOD_ENTRY_INSERTED;
}

uint32_t GarlavexUa_Session_HistoryUpdateData(uint32_t h, const char *id, int type, UaDataValue **values, uint32_t count,
                                              uint32_t *results)
{
    if ((count && !values) || (count && !results)) return SC_INVALID_ARGUMENT;
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 0, &st);
    if (n && (type < UP_INSERT || type > UP_REMOVE)) st = SC_BAD_HISTORY_OPERATION_INVALID;
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) results[i] = update_one(n, type, values[i]);
    UNLOCK();
    report("HistoryUpdateData", id, st);
    return st;
}

uint32_t GarlavexUa_Session_HistoryDeleteRange(uint32_t h, const char *id, int64_t s, int64_t e, int modified)
{
    uint32_t st;
    LOCK();
    node_t *n = hist_node(h, id, 0, &st);
    if (n && e <= s) st = SC_BAD_INVALID_TIMESTAMP_ARGUMENT;
    if (st == SC_GOOD) {
        hist_t *hs = hist_of(n);
        dvs_t *d = modified ? &hs->mod : &hs->raw;
        int first = lower(d, s, 0), end = lower(d, e, 0);
        if (first == end) st = SC_BAD_NO_DATA;
        /* deleted raw values are kept as modified values; deleted modified values are gone */
        for (int i = end - 1; i >= first; i--) dvs_remove(d, i, modified ? NULL : &hs->mod);
    }
    UNLOCK();
    report("HistoryDeleteRange", id, st);
    return st;
}
