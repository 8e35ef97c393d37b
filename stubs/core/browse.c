/*
 * STAND-IN for the native Core: browsing (pages and continuation points, filtered browse), browse
 * paths, node registration, index ranges and discovery of the simulated server (see
 * ../shared/STANDIN.md). Written from the callers in src/ and the OPC UA standard's numbers.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include "server.h"

struct UaRef { char *bname, *dname, *node_id; int nclass; };
struct UaBrowseResult { uint32_t count; UaRef *refs; uint8_t cp[8]; int cp_len; };

#define MASK_NODECLASS 4
#define MASK_BROWSENAME 8
#define MASK_DISPLAYNAME 16

/* ---------------- references and pages ---------------- */

static void ref_fill(UaRef *r, const node_t *n, uint32_t mask)
{
    r->node_id = xstrdup(n->id);
    if (mask & MASK_BROWSENAME) r->bname = node_qname_text(n);
    if (mask & MASK_DISPLAYNAME) r->dname = xstrdup(n->dname);
    if (mask & MASK_NODECLASS) r->nclass = n->nclass;
}

static void refs_free(UaRef *refs, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++) { free(refs[i].bname); free(refs[i].dname); free(refs[i].node_id); }
    free(refs);
}

/* the references of n that pass direction (0 forward, 1 inverse, 2 both), reference type and
   node class mask (0 = all) */
static UaRef *collect(const node_t *n, int direction, int reftype, int subtypes, int nc_mask, uint32_t mask, uint32_t *count)
{
    UaRef *refs = xcalloc((size_t)n->n_refs + 1, sizeof(UaRef));
    uint32_t k = 0;
    for (int i = 0; i < n->n_refs; i++) {
        const ref_t *r = &n->refs[i];
        if ((direction == 0 && !r->forward) || (direction == 1 && r->forward)) continue;
        if (subtypes ? !reftype_is_subtype(r->type, reftype) : r->type != reftype) continue;
        if (nc_mask && !(r->target->nclass & nc_mask)) continue;
        ref_fill(&refs[k++], r->target, mask);
    }
    *count = k;
    return refs;
}

/* continuation points: what is left of a browse result */
typedef struct cpoint { uint32_t id; UaRef *refs; uint32_t count, pos; struct cpoint *next; } cpoint_t;
static cpoint_t *s_cps;
static uint32_t s_next_cp = 1;

/* cuts refs[pos..] to one page; the rest stays behind a continuation point */
static UaBrowseResult *page(UaRef *refs, uint32_t count, uint32_t pos, cpoint_t *cp)
{
    uint32_t size = g_srv.page_size > 0 ? (uint32_t)g_srv.page_size : count;
    uint32_t n = count - pos < size ? count - pos : size;
    UaBrowseResult *r = xcalloc(1, sizeof *r);
    r->count = n;
    r->refs = xcalloc((size_t)n + 1, sizeof(UaRef));
    memcpy(r->refs, refs + pos, sizeof(UaRef) * n);
    memset(refs + pos, 0, sizeof(UaRef) * n);
    if (pos + n < count) {
        if (!cp) {
            cp = xcalloc(1, sizeof *cp);
            cp->id = s_next_cp++;
            cp->refs = refs;
            cp->count = count;
            cp->next = s_cps;
            s_cps = cp;
        }
        cp->pos = pos + n;
        memcpy(r->cp, &cp->id, 4);
        memcpy(r->cp + 4, "FnCP", 4);
        r->cp_len = 8;
    } else if (!cp) refs_free(refs, count);
    return r;
}

static cpoint_t *cp_take(const uint8_t *bytes, int len)
{
    uint32_t id;
    if (!bytes || len != 8 || memcmp(bytes + 4, "FnCP", 4)) return NULL;
    memcpy(&id, bytes, 4);
    for (cpoint_t **pp = &s_cps; *pp; pp = &(*pp)->next)
        if ((*pp)->id == id) { cpoint_t *c = *pp; *pp = c->next; return c; }
    return NULL;
}

static uint32_t browse_one(const char *id, int nc_mask, UaBrowseResult **out)
{
    uint32_t st, count;
    node_t *n = node_lookup(id, &st);
    if (!n) return st;
    UaRef *refs = collect(n, 0, R_HIERARCHICAL, 1, nc_mask, 0xFFFFFFFFu, &count);
    *out = page(refs, count, 0, NULL);
    return SC_GOOD;
}

uint32_t GarlavexUa_Session_BrowseNode(uint32_t h, const char *node_id_str, int filter_node_class, UaBrowseResult **out_result)
{
    if (!out_result) return SC_INVALID_ARGUMENT;
    *out_result = NULL;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    if (st == SC_GOOD) st = browse_one(node_id_str, filter_node_class, out_result);
    UNLOCK();
    if (st != SC_GOOD) log_msg(LOG_WARN, "service", "Browse %s: %s", node_id_str ? node_id_str : "", GarlavexUa_StatusName(st));
    return st;
}

uint32_t GarlavexUa_Session_BrowseNodes(uint32_t h, const char **node_id_strs, uint32_t count, int filter_node_class, UaBrowseResult **out_results)
{
    if (!out_results || (count && !node_id_strs)) return SC_INVALID_ARGUMENT;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        out_results[i] = NULL;
        browse_one(node_id_strs[i], filter_node_class, &out_results[i]);
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Session_BrowseWithFilter(uint32_t h, const char *node_id_str, int filter_node_class, int direction,
                                             const char *reference_type_id, int include_subtypes, uint32_t result_mask,
                                             UaBrowseResult **out_result)
{
    if (!out_result) return SC_INVALID_ARGUMENT;
    *out_result = NULL;
    int reftype = R_REFERENCES;
    if (reference_type_id && *reference_type_id) {
        char canon[64];
        unsigned v;
        if (!nodeid_canon(reference_type_id, canon, sizeof canon) || sscanf(canon, "i=%u", &v) != 1 ||
            !reftype_is_subtype((int)v, R_REFERENCES)) return SC_BAD_REFTYPE_INVALID;
        reftype = (int)v;
    }
    if (direction < 0 || direction > 2) return SC_BAD_INVALID_ARGUMENT;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    node_t *n = st == SC_GOOD ? node_lookup(node_id_str, &st) : NULL;
    if (n) {
        UaBrowseResult *r = xcalloc(1, sizeof *r);
        r->refs = collect(n, direction, reftype, include_subtypes, filter_node_class, result_mask, &r->count);
        *out_result = r;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Session_BrowseNext(uint32_t h, int release, const uint8_t *cp, int cp_len, UaBrowseResult **out_result)
{
    if (!out_result) return SC_INVALID_ARGUMENT;
    *out_result = NULL;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    cpoint_t *c = st == SC_GOOD ? cp_take(cp, cp_len) : NULL;
    if (st == SC_GOOD && !c) st = SC_BAD_CONTINUATION_INVALID;
    if (c && release) { refs_free(c->refs, c->count); free(c); }
    else if (c) {
        *out_result = page(c->refs, c->count, c->pos, c);
        if (c->pos < c->count && (*out_result)->cp_len) { c->next = s_cps; s_cps = c; }
        else { refs_free(c->refs, c->count); free(c); }
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_BrowseResult_GetCount(const UaBrowseResult *r) { return r ? r->count : 0; }
UaRef *GarlavexUa_BrowseResult_GetReference(UaBrowseResult *r, uint32_t index) { return r && index < r->count ? &r->refs[index] : NULL; }
void GarlavexUa_BrowseResult_Delete(UaBrowseResult *r) { if (r) { refs_free(r->refs, r->count); free(r); } }
const uint8_t *GarlavexUa_BrowseResult_GetContinuationPoint(const UaBrowseResult *r, int *out_len)
{
    if (out_len) *out_len = r ? r->cp_len : 0;
    return r && r->cp_len ? r->cp : NULL;
}
const char *GarlavexUa_Ref_GetBrowseName(const UaRef *rd) { return rd ? rd->bname : NULL; }
const char *GarlavexUa_Ref_GetDisplayName(const UaRef *rd) { return rd ? rd->dname : NULL; }
int GarlavexUa_Ref_GetNodeClass(const UaRef *rd) { return rd ? rd->nclass : 0; }
int GarlavexUa_Ref_GetNodeIdString(const UaRef *rd, char *buf, int buf_size)
{
    if (!rd || !buf || buf_size <= 0 || (int)strlen(rd->node_id) >= buf_size) return 0;
    strcpy(buf, rd->node_id);
    return 1;
}

/* ---------------- browse paths ---------------- */

/* follows '/'-separated browse names from start down hierarchical references */
static uint32_t resolve(const char *start, const char *path, node_t **out)
{
    uint32_t st;
    node_t *n = node_lookup(start, &st);
    if (!n) return st;
    char *copy = xstrdup(path ? path : ""), *save = NULL;
    for (char *el = strtok_r(copy, "/", &save); el && n; el = strtok_r(NULL, "/", &save))
        n = node_child(n, el);
    free(copy);
    *out = n;
    return n ? SC_GOOD : SC_BAD_NO_MATCH;
}

int GarlavexUa_Session_ResolveBrowsePath(uint32_t h, const char *start_node_id, const char *path, char *out_buf, int buf_size)
{
    node_t *n = NULL;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    if (st == SC_GOOD) st = resolve(start_node_id, path, &n);
    int ok = st == SC_GOOD && out_buf && (int)strlen(n->id) < buf_size;
    if (ok) strcpy(out_buf, n->id);
    UNLOCK();
    return ok;
}

uint32_t GarlavexUa_Session_TranslateBrowsePaths(uint32_t h, const char **starting_node_ids, const char **browse_paths, uint32_t count,
                                                 char ***out_node_ids, uint32_t *out_status_per_path)
{
    if (!out_node_ids || !out_status_per_path || (count && (!starting_node_ids || !browse_paths))) return SC_INVALID_ARGUMENT;
    *out_node_ids = NULL;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    if (st == SC_GOOD) {
        *out_node_ids = xcalloc((size_t)count + 1, sizeof(char *));
        for (uint32_t i = 0; i < count; i++) {
            node_t *n = NULL;
            out_status_per_path[i] = resolve(starting_node_ids[i], browse_paths[i], &n);
            if (n) (*out_node_ids)[i] = xstrdup(n->id);
        }
    }
    UNLOCK();
    return st;
}

/* ---------------- registered nodes ---------------- */

uint32_t GarlavexUa_Session_RegisterNodes(uint32_t h, const char **node_ids_to_register, uint32_t count, char ***out_registered_node_ids)
{
    static uint32_t next_alias = 1;
    if (!out_registered_node_ids || (count && !node_ids_to_register)) return SC_INVALID_ARGUMENT;
    *out_registered_node_ids = NULL;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    if (st == SC_GOOD) {
        char **out = xcalloc((size_t)count + 1, sizeof(char *));
        for (uint32_t i = 0; i < count; i++) {
            node_t *n = node_find(node_ids_to_register[i]);
            if (!n) continue;
            out[i] = xprintf("ns=1;s=Registered/%u", next_alias++);
            alias_add(out[i], n);
        }
        *out_registered_node_ids = out;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_Session_UnregisterNodes(uint32_t h, const char **registered_node_ids, uint32_t count)
{
    if (count && !registered_node_ids) return SC_INVALID_ARGUMENT;
    LOCK();
    uint32_t st = sess_check(sess_get(h));
    for (uint32_t i = 0; st == SC_GOOD && i < count; i++) {
        char canon[512];
        if (nodeid_canon(registered_node_ids[i], canon, sizeof canon)) alias_remove(canon);
    }
    UNLOCK();
    return st;
}

/* ---------------- index ranges ---------------- */

/* one-dimensional "a" or "a:b" (a < b) → [first, last] */
static int parse_range(const char *text, int32_t *first, int32_t *last)
{
    if (!text || !isdigit((unsigned char)*text)) return 0;
    char *end;
    long a = strtol(text, &end, 10), b = a;
    if (*end == ':') {
        const char *p = end + 1;
        if (!isdigit((unsigned char)*p)) return 0;
        b = strtol(p, &end, 10);
        if (b <= a) return 0;
    }
    if (*end || a > INT32_MAX || b > INT32_MAX) return 0;
    *first = (int32_t)a;
    *last = (int32_t)b;
    return 1;
}

uint32_t GarlavexUa_Session_ReadAttributeWithRange(uint32_t h, const char *node_id_str, int attribute, const char *index_range, UaDataValue **out_value)
{
    if (!out_value) return SC_INVALID_ARGUMENT;
    *out_value = NULL;
    int32_t first, last;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    node_t *n = st == SC_GOOD ? node_lookup(node_id_str, &st) : NULL;
    UaDataValue *dv = n ? dv_new() : NULL;
    if (n) st = space_read(n, attribute, s->user, dv);
    if (st == SC_GOOD && (!parse_range(index_range, &first, &last) || dv->value.n < 0)) st = SC_BAD_INDEX_RANGE_INVALID;
    else if (st == SC_GOOD && first >= dv->value.n) st = SC_BAD_INDEX_RANGE_NO_DATA;
    if (st == SC_GOOD) {
        UaVariant *v = &dv->value;
        int32_t end = last < v->n ? last + 1 : v->n, k = end - first;
        for (int32_t i = 0; i < v->n; i++) if (i < first || i >= end) scalar_clear(v->type, &v->a[i]);
        memmove(v->a, v->a + first, sizeof(UaScalar) * (size_t)k);
        v->n = k;
        *out_value = dv;
    } else dv_free(dv);
    UNLOCK();
    if (st != SC_GOOD) log_msg(LOG_WARN, "service", "Read %s [%s]: %s", node_id_str ? node_id_str : "", index_range ? index_range : "", GarlavexUa_StatusName(st));
    return st;
}

uint32_t GarlavexUa_Session_WriteAttributeWithRange(uint32_t h, const char *node_id_str, int attribute, const char *index_range, const UaVariant *variant)
{
    int32_t first, last;
    LOCK();
    session_t *s = sess_get(h);
    uint32_t st = sess_check(s);
    node_t *n = st == SC_GOOD ? node_lookup(node_id_str, &st) : NULL;
    UaVariant part, full;
    var_init(&part);
    var_init(&full);
    if (n && attribute != A_VALUE) st = space_has_attr(n, attribute) ? SC_BAD_NOT_WRITABLE : SC_BAD_ATTRIBUTE_INVALID;
    else if (n && (!parse_range(index_range, &first, &last) || n->rank < 0 || n->dv.value.n < 0)) st = SC_BAD_INDEX_RANGE_INVALID;
    else if (n && last >= n->dv.value.n) st = SC_BAD_INDEX_RANGE_NO_DATA;
    else if (n && (!space_coerce(n->vtype, 1, variant, &part) || part.n != last - first + 1)) st = SC_BAD_TYPE_MISMATCH;
    if (n && st == SC_GOOD) {
        var_copy(&full, &n->dv.value);
        for (int32_t i = 0; i < part.n; i++) {
            scalar_clear(full.type, &full.a[first + i]);
            scalar_copy(full.type, &full.a[first + i], &part.a[i]);
        }
        st = space_write_value(n, &full, s->user);
    }
    var_clear(&part);
    var_clear(&full);
    UNLOCK();
    if (st != SC_GOOD) log_msg(LOG_WARN, "service", "Write %s [%s]: %s", node_id_str ? node_id_str : "", index_range ? index_range : "", GarlavexUa_StatusName(st));
    return st;
}

/* ---------------- discovery ---------------- */

typedef struct { uint32_t count; EndpointDescriptionNative *eps; } endpoints_t;
typedef struct { uint32_t count; ApplicationDescriptionNative *apps; } servers_t;

#define TRANSPORT_UATCP "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary"

static uint32_t discovery_check(const char *url)
{
    if (!url || strncmp(url, "opc.tcp://", 10)) return SC_BAD_TCP_URL_INVALID;
    for (int i = 0; i < g_srv.n_endpoints; i++)
        if (!strcmp(g_srv.endpoints[i], url)) return g_srv.accepting ? SC_GOOD : SC_BAD_CONNECTION_REJECTED;
    return SC_BAD_CONNECTION_REJECTED;
}

uint32_t GarlavexUa_Discovery_GetEndpoints(const char *endpoint_url, uint32_t timeout_ms, void **out_result)
{
    (void)timeout_ms;
    static const struct { int mode; const char *policy; uint8_t level; } kinds[] = {
        { 1, "http://opcfoundation.org/UA/SecurityPolicy#None", 0 },
        { 2, "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256", 2 },
        { 3, "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256", 3 },
    };
    if (!out_result) return SC_INVALID_ARGUMENT;
    *out_result = NULL;
    LOCK();
    uint32_t st = discovery_check(endpoint_url);
    if (st == SC_GOOD) {
        endpoints_t *r = xcalloc(1, sizeof *r);
        r->count = 3;
        r->eps = xcalloc(3, sizeof(EndpointDescriptionNative));
        for (int i = 0; i < 3; i++) {
            EndpointDescriptionNative *e = &r->eps[i];
            e->endpoint_url = xstrdup(endpoint_url);
            e->security_policy_uri = xstrdup(kinds[i].policy);
            e->security_mode = kinds[i].mode;
            e->server_application_uri = xstrdup(g_srv.app_uri);
            e->server_product_uri = xstrdup(g_srv.product_uri);
            e->server_application_name = xstrdup(g_srv.app_name);
            e->transport_profile_uri = xstrdup(TRANSPORT_UATCP);
            e->security_level = kinds[i].level;
            e->user_token_count = 2;
            e->user_token_policy_ids = xcalloc(2, sizeof(char *));
            e->user_token_policy_ids[0] = xstrdup("anonymous");
            e->user_token_policy_ids[1] = xstrdup("username");
            e->user_token_types = xcalloc(2, sizeof(int));
            e->user_token_types[1] = 1;
        }
        *out_result = r;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_GetEndpointsResult_GetCount(const void *r) { return r ? ((const endpoints_t *)r)->count : 0; }
EndpointDescriptionNative *GarlavexUa_GetEndpointsResult_GetEndpoint(void *r, uint32_t index)
{
    endpoints_t *e = r;
    return e && index < e->count ? &e->eps[index] : NULL;
}
void GarlavexUa_GetEndpointsResult_Delete(void *r)
{
    endpoints_t *e = r;
    if (!e) return;
    for (uint32_t i = 0; i < e->count; i++) {
        EndpointDescriptionNative *d = &e->eps[i];
        free(d->endpoint_url); free(d->security_policy_uri); free(d->server_application_uri);
        free(d->server_product_uri); free(d->server_application_name); free(d->transport_profile_uri);
        for (int k = 0; k < d->user_token_count; k++) free(d->user_token_policy_ids[k]);
        free(d->user_token_policy_ids); free(d->user_token_types);
    }
    free(e->eps);
    free(e);
}

uint32_t GarlavexUa_Discovery_FindServers(const char *endpoint_url, uint32_t timeout_ms, void **out_result)
{
    (void)timeout_ms;
    if (!out_result) return SC_INVALID_ARGUMENT;
    *out_result = NULL;
    LOCK();
    uint32_t st = discovery_check(endpoint_url);
    if (st == SC_GOOD) {
        servers_t *r = xcalloc(1, sizeof *r);
        r->count = 1;
        r->apps = xcalloc(1, sizeof(ApplicationDescriptionNative));
        ApplicationDescriptionNative *a = r->apps;
        a->application_uri = xstrdup(g_srv.app_uri);
        a->product_uri = xstrdup(g_srv.product_uri);
        a->application_name = xstrdup(g_srv.app_name);
        a->discovery_url_count = g_srv.n_endpoints;
        a->discovery_urls = xcalloc((size_t)g_srv.n_endpoints, sizeof(char *));
        for (int i = 0; i < g_srv.n_endpoints; i++) a->discovery_urls[i] = xstrdup(g_srv.endpoints[i]);
        *out_result = r;
    }
    UNLOCK();
    return st;
}

uint32_t GarlavexUa_FindServersResult_GetCount(const void *r) { return r ? ((const servers_t *)r)->count : 0; }
ApplicationDescriptionNative *GarlavexUa_FindServersResult_GetServer(void *r, uint32_t index)
{
    servers_t *s = r;
    return s && index < s->count ? &s->apps[index] : NULL;
}
void GarlavexUa_FindServersResult_Delete(void *r)
{
    servers_t *s = r;
    if (!s) return;
    for (uint32_t i = 0; i < s->count; i++) {
        ApplicationDescriptionNative *a = &s->apps[i];
        free(a->application_uri); free(a->product_uri); free(a->application_name);
        for (int k = 0; k < a->discovery_url_count; k++) free(a->discovery_urls[k]);
        free(a->discovery_urls);
    }
    free(s->apps);
    free(s);
}
