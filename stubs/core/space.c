/*
 * STAND-IN for the native Core: the simulated server's address space. Loads the setup file
 * (standin-setup.txt), keeps the nodes, reads attributes and writes values with the checks an
 * OPC UA server makes (see ../shared/STANDIN.md). Written from the OPC UA standard's numbers.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <time.h>
#include "server.h"

/* ---------------- node ids ---------------- */

int nodeid_canon(const char *in, char *out, size_t cap)
{
    if (!in) return 0;
    while (isspace((unsigned char)*in)) in++;
    unsigned long ns = 0;
    const char *p = in;
    if (!strncasecmp(p, "ns=", 3)) {
        char *end;
        if (!isdigit((unsigned char)p[3])) return 0;
        ns = strtoul(p + 3, &end, 10);
        if (*end != ';' || ns > 65535) return 0;
        p = end + 1;
    } else if (!strncasecmp(p, "nsu=", 4)) {
        const char *semi = strchr(p, ';');
        if (!semi) return 0;
        int found = -1;
        for (int i = 0; i < g_srv.n_ns; i++)
            if (strlen(g_srv.ns[i]) == (size_t)(semi - p - 4) && !strncmp(g_srv.ns[i], p + 4, (size_t)(semi - p - 4))) found = i;
        if (found < 0) return 0;
        ns = (unsigned long)found;
        p = semi + 1;
    }
    char kind = (char)tolower((unsigned char)p[0]);
    if (!kind || p[1] != '=') return 0;
    const char *id = p + 2;
    char prefix[16] = "";
    if (ns) snprintf(prefix, sizeof prefix, "ns=%lu;", ns);
    int n;
    if (kind == 'i') {
        char *end;
        if (!isdigit((unsigned char)*id)) return 0;
        unsigned long long v = strtoull(id, &end, 10);
        if (*end || v > 0xFFFFFFFFull) return 0;
        n = snprintf(out, cap, "%si=%llu", prefix, v);
    } else if (kind == 's') {
        n = snprintf(out, cap, "%ss=%s", prefix, id);
    } else if (kind == 'g') {
        char g[40]; size_t L = strlen(id);
        if (L == 38 && id[0] == '{' && id[37] == '}') { memcpy(g, id + 1, 36); g[36] = 0; }
        else if (L == 36) { memcpy(g, id, 37); }
        else return 0;
        for (int i = 0; i < 36; i++) {
            int dash = i == 8 || i == 13 || i == 18 || i == 23;
            if (dash ? g[i] != '-' : !isxdigit((unsigned char)g[i])) return 0;
            g[i] = (char)tolower((unsigned char)g[i]);
        }
        n = snprintf(out, cap, "%sg=%s", prefix, g);
    } else if (kind == 'b') {
        for (const char *q = id; *q; q++)
            if (!isalnum((unsigned char)*q) && *q != '+' && *q != '/' && *q != '=') return 0;
        n = snprintf(out, cap, "%sb=%s", prefix, id);
    } else return 0;
    return n > 0 && (size_t)n < cap;
}

/* ---------------- node table ---------------- */

#define NBUCKETS 1024
static node_t *s_buckets[NBUCKETS];
typedef struct alias { char *id; node_t *node; struct alias *next; } alias_t;
static alias_t *s_aliases;

static unsigned hash_text(const char *s)
{
    unsigned h = 2166136261u;
    while (*s) { h ^= (unsigned char)*s++; h *= 16777619u; }
    return h % NBUCKETS;
}

node_t *node_find_canon(const char *canon)
{
    for (node_t *n = s_buckets[hash_text(canon)]; n; n = n->next)
        if (!strcmp(n->id, canon)) return n;
    for (alias_t *a = s_aliases; a; a = a->next)
        if (!strcmp(a->id, canon)) return a->node;
    return NULL;
}

node_t *node_find(const char *id_text)
{
    char canon[512];
    if (!nodeid_canon(id_text, canon, sizeof canon)) return NULL;
    return node_find_canon(canon);
}

node_t *node_lookup(const char *id_text, uint32_t *st)
{
    char canon[512];
    if (!nodeid_canon(id_text, canon, sizeof canon)) { *st = SC_BAD_NODE_ID_INVALID; return NULL; }
    node_t *n = node_find_canon(canon);
    *st = n ? SC_GOOD : SC_BAD_NODE_ID_UNKNOWN;
    return n;
}

void alias_add(const char *alias_canon, node_t *n)
{
    alias_t *a = xcalloc(1, sizeof *a);
    a->id = xstrdup(alias_canon);
    a->node = n;
    a->next = s_aliases;
    s_aliases = a;
}

int alias_remove(const char *alias_canon)
{
    for (alias_t **pp = &s_aliases; *pp; pp = &(*pp)->next)
        if (!strcmp((*pp)->id, alias_canon)) {
            alias_t *a = *pp;
            *pp = a->next;
            free(a->id); free(a);
            return 1;
        }
    return 0;
}

static node_t *node_new(const char *canon, int nclass)
{
    node_t *n = xcalloc(1, sizeof *n);
    n->id = xstrdup(canon);
    n->nclass = nclass;
    n->rank = -1;
    var_init(&n->dv.value);
    unsigned h = hash_text(canon);
    n->next = s_buckets[h];
    s_buckets[h] = n;
    return n;
}

static void add_ref1(node_t *src, int type, node_t *dst, int forward)
{
    if (src->n_refs == src->cap_refs) {
        src->cap_refs = src->cap_refs ? src->cap_refs * 2 : 4;
        src->refs = realloc(src->refs, (size_t)src->cap_refs * sizeof(ref_t));
    }
    src->refs[src->n_refs++] = (ref_t){ type, dst, forward };
}

void node_add_ref(node_t *src, int type, node_t *dst)
{
    add_ref1(src, type, dst, 1);
    add_ref1(dst, type, src, 0);
}

static const struct { int type, parent; const char *name; } s_reftypes[] = {
    { R_REFERENCES, 0, "References" }, { R_NONHIERARCHICAL, R_REFERENCES, "NonHierarchicalReferences" },
    { R_HIERARCHICAL, R_REFERENCES, "HierarchicalReferences" }, { R_HASCHILD, R_HIERARCHICAL, "HasChild" },
    { R_ORGANIZES, R_HIERARCHICAL, "Organizes" }, { R_HASEVENTSOURCE, R_HIERARCHICAL, "HasEventSource" },
    { R_HASTYPEDEFINITION, R_NONHIERARCHICAL, "HasTypeDefinition" }, { R_AGGREGATES, R_HASCHILD, "Aggregates" },
    { R_HASSUBTYPE, R_HASCHILD, "HasSubtype" }, { R_HASPROPERTY, R_AGGREGATES, "HasProperty" },
    { R_HASCOMPONENT, R_AGGREGATES, "HasComponent" }, { R_HASNOTIFIER, R_HASEVENTSOURCE, "HasNotifier" },
};
#define N_REFTYPES (int)(sizeof s_reftypes / sizeof s_reftypes[0])

int reftype_is_subtype(int type, int base)
{
    for (int guard = 0; type && guard < 16; guard++) {
        if (type == base) return 1;
        int parent = 0;
        for (int i = 0; i < N_REFTYPES; i++) if (s_reftypes[i].type == type) parent = s_reftypes[i].parent;
        type = parent;
    }
    return 0;
}

static int reftype_from_name(const char *name)
{
    for (int i = 0; i < N_REFTYPES; i++) if (!strcmp(s_reftypes[i].name, name)) return s_reftypes[i].type;
    return 0;
}

int node_is_below(const node_t *n, const node_t *ancestor)
{
    const node_t *queue[256]; int head = 0, tail = 0;
    queue[tail++] = n;
    while (head < tail) {
        const node_t *c = queue[head++];
        if (c == ancestor) return 1;
        for (int i = 0; i < c->n_refs && tail < 256; i++)
            if (!c->refs[i].forward && reftype_is_subtype(c->refs[i].type, R_HIERARCHICAL)) queue[tail++] = c->refs[i].target;
    }
    return 0;
}

char *node_qname_text(const node_t *n)
{
    return n->bns ? xprintf("%u:%s", n->bns, n->bname) : xstrdup(n->bname);
}

node_t *node_child(const node_t *parent, const char *bname)
{
    for (int i = 0; i < parent->n_refs; i++) {
        const ref_t *r = &parent->refs[i];
        if (!r->forward || !reftype_is_subtype(r->type, R_HIERARCHICAL)) continue;
        char *q = node_qname_text(r->target);
        int hit = !strcmp(q, bname) || (!strchr(bname, ':') && !strcmp(r->target->bname, bname));
        free(q);
        if (hit) return r->target;
    }
    return NULL;
}

/* ---------------- types ---------------- */

static const char *s_type_names[] = { "Null", "Boolean", "SByte", "Byte", "Int16", "UInt16", "Int32",
    "UInt32", "Int64", "UInt64", "Float", "Double", "String", "DateTime", "Guid", "ByteString",
    "XmlElement", "NodeId", "ExpandedNodeId", "StatusCode", "QualifiedName", "LocalizedText",
    "ExtensionObject", "DataValue", "Variant", "DiagnosticInfo" };

int type_from_name(const char *name)
{
    for (int i = 1; i <= T_DIAG; i++) if (!strcmp(s_type_names[i], name)) return i;
    if (!strcmp(name, "BaseDataType")) return T_VARIANT;
    return 0;
}

int type_from_datatype_id(const char *id)
{
    unsigned v;
    if (sscanf(id, "i=%u", &v) == 1) {
        if (v >= 1 && v <= 22) return (int)v;
        if (v == 24) return T_VARIANT;
        if (v == 26 || v == 50) return T_DOUBLE;               /* Number, Decimal */
        if (v == 27) return T_INT64;                           /* Integer */
        if (v == 28) return T_UINT64;                          /* UInteger */
        if (v == 29 || v == 852) return T_INT32;               /* Enumeration, ServerState */
        if (v == 290) return T_DOUBLE;                         /* Duration */
        if (v == 294) return T_DATETIME;                       /* UtcTime */
        if (v == 288) return T_UINT32;                         /* IntegerId */
    }
    return T_EXTOBJ;                                           /* structures */
}

/* builtin name or DataType id → DataType id text */
static char *datatype_text(const char *spec)
{
    int t = type_from_name(spec);
    if (t == T_VARIANT) return xstrdup("i=24");
    if (t) return xprintf("i=%d", t);
    char canon[256];
    return nodeid_canon(spec, canon, sizeof canon) ? xstrdup(canon) : NULL;
}

/* ---------------- binary encoding ---------------- */

void buf_put(buf_t *b, const void *data, size_t n)
{
    if (b->n + n > b->cap) {
        b->cap = (b->n + n) * 2 + 32;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, data, n);
    b->n += n;
}
void buf_u8(buf_t *b, uint8_t v) { buf_put(b, &v, 1); }
void buf_u16(buf_t *b, uint16_t v) { buf_put(b, &v, 2); }
void buf_u32(buf_t *b, uint32_t v) { buf_put(b, &v, 4); }
void buf_u64(buf_t *b, uint64_t v) { buf_put(b, &v, 8); }
void buf_str(buf_t *b, const char *s)
{
    if (!s) { buf_u32(b, 0xFFFFFFFFu); return; }
    buf_u32(b, (uint32_t)strlen(s));
    buf_put(b, s, strlen(s));
}
void buf_ltext(buf_t *b, const char *locale, const char *text)
{
    buf_u8(b, (uint8_t)((locale ? 1 : 0) | (text ? 2 : 0)));
    if (locale) buf_str(b, locale);
    if (text) buf_str(b, text);
}
void buf_nodeid(buf_t *b, const char *canon)
{
    unsigned ns = 0, id;
    const char *p = canon;
    if (!strncmp(p, "ns=", 3)) { ns = (unsigned)atoi(p + 3); p = strchr(p, ';') + 1; }
    if (p[0] == 'i' && sscanf(p, "i=%u", &id) == 1) {
        if (ns == 0 && id <= 255) { buf_u8(b, 0); buf_u8(b, (uint8_t)id); }
        else if (ns <= 255 && id <= 65535) { buf_u8(b, 1); buf_u8(b, (uint8_t)ns); buf_u16(b, (uint16_t)id); }
        else { buf_u8(b, 2); buf_u16(b, (uint16_t)ns); buf_u32(b, id); }
    } else { buf_u8(b, 3); buf_u16(b, (uint16_t)ns); buf_str(b, p + 2); }
}

/* ---------------- setup values ---------------- */

static int64_t parse_time(const char *s)
{
    if (!strcmp(s, "now")) return now_filetime();
    struct tm tm = {0};
    if (sscanf(s, "%d-%d-%dT%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) < 3) return 0;
    tm.tm_year -= 1900; tm.tm_mon -= 1;
    return ((int64_t)timegm(&tm) + 11644473600LL) * 10000000LL;
}

static int parse_scalar(int type, const char *text, UaScalar *s)
{
    memset(s, 0, sizeof *s);
    switch (type) {
    case T_BOOLEAN: s->i = !strcmp(text, "true") || !strcmp(text, "1"); return 1;
    case T_SBYTE: case T_BYTE: case T_INT16: case T_UINT16: case T_INT32: case T_UINT32: case T_INT64:
    case T_STATUSCODE: s->i = strtoll(text, NULL, 0); return 1;
    case T_UINT64: s->i = (int64_t)strtoull(text, NULL, 0); return 1;
    case T_FLOAT: case T_DOUBLE: s->d = strtod(text, NULL); return 1;
    case T_DATETIME: s->i = parse_time(text); return 1;
    case T_BYTESTRING: s->s = xstrdup(text); s->len = (int32_t)strlen(text); return 1;
    case T_LTEXT: s->s = xstrdup(text); return 1;
    case T_QNAME: {
        const char *c = strchr(text, ':');
        if (c && isdigit((unsigned char)text[0])) { s->i = atoi(text); s->s = xstrdup(c + 1); }
        else s->s = xstrdup(text);
        return 1;
    }
    case T_STRING: case T_XML: case T_GUID: s->s = xstrdup(text); return 1;
    case T_NODEID: case T_EXPNODEID: { char c[256]; if (!nodeid_canon(text, c, sizeof c)) return 0; s->s = xstrdup(c); return 1; }
    }
    return 0;
}

/* encodes one builtin field value of a structure body */
static int encode_field(buf_t *b, int type, const char *text)
{
    UaScalar s;
    if (!parse_scalar(type, text, &s)) return 0;
    switch (type) {
    case T_BOOLEAN: case T_SBYTE: case T_BYTE: buf_u8(b, (uint8_t)s.i); break;
    case T_INT16: case T_UINT16: buf_u16(b, (uint16_t)s.i); break;
    case T_INT32: case T_UINT32: case T_STATUSCODE: buf_u32(b, (uint32_t)s.i); break;
    case T_INT64: case T_UINT64: case T_DATETIME: buf_u64(b, (uint64_t)s.i); break;
    case T_FLOAT: { float f = (float)s.d; buf_put(b, &f, 4); break; }
    case T_DOUBLE: buf_put(b, &s.d, 8); break;
    case T_STRING: case T_XML: buf_str(b, s.s); break;
    case T_BYTESTRING: buf_u32(b, (uint32_t)s.len); buf_put(b, s.s, (size_t)s.len); break;
    case T_LTEXT: buf_ltext(b, NULL, s.s); break;
    case T_NODEID: buf_nodeid(b, s.s); break;
    default: scalar_clear(type, &s); return 0;
    }
    scalar_clear(type, &s);
    return 1;
}

/* field list "Name:Type[:optional],..." → (names, types, optional flags); a Type that is no builtin
   name is a structure DataType's id, kept as text */
typedef struct { char name[64]; int type; int optional; char dtype[64]; } field_t;
static int parse_fields(const char *spec, field_t *f, int max)
{
    int n = 0;
    char *copy = xstrdup(spec), *save = NULL;
    for (char *tok = strtok_r(copy, ",", &save); tok && n < max; tok = strtok_r(NULL, ",", &save)) {
        char *c1 = strchr(tok, ':');
        if (!c1) continue;
        *c1 = 0;
        char *c2 = strchr(c1 + 1, ':');
        if (c2) *c2 = 0;
        snprintf(f[n].name, sizeof f[n].name, "%s", tok);
        f[n].type = type_from_name(c1 + 1);
        snprintf(f[n].dtype, sizeof f[n].dtype, "%s", f[n].type ? "" : c1 + 1);
        f[n].optional = c2 && !strcmp(c2 + 1, "optional");
        n++;
    }
    free(copy);
    return n;
}

/* the StructureDefinition of a DataType node, standard binary encoding */
static void build_dtdef(node_t *dt, const char *base)
{
    field_t f[32];
    int n = parse_fields(dt->fields, f, 32), kind = 0;
    for (int i = 0; i < n; i++) if (f[i].optional) kind = 2;
    buf_t b = {0};
    buf_nodeid(&b, dt->dtdef_enc ? dt->dtdef_enc : "i=0");
    buf_nodeid(&b, base);
    buf_u32(&b, (uint32_t)kind);
    buf_u32(&b, (uint32_t)n);
    for (int i = 0; i < n; i++) {
        char id[64];
        if (f[i].type) snprintf(id, sizeof id, "i=%d", f[i].type);
        else snprintf(id, sizeof id, "%s", f[i].dtype);
        buf_str(&b, f[i].name);
        buf_ltext(&b, NULL, NULL);
        buf_nodeid(&b, id);
        buf_u32(&b, (uint32_t)-1);       /* ValueRank: scalar */
        buf_u32(&b, 0xFFFFFFFFu);        /* ArrayDimensions: null */
        buf_u32(&b, 0);                  /* MaxStringLength */
        buf_u8(&b, (uint8_t)f[i].optional);
    }
    dt->dtdef = b.p;
    dt->dtdef_len = (int32_t)b.n;
}

/* "Name=value,Name=value" of a structure-typed variable → its binary body */
static int encode_struct(const node_t *dt, const char *text, UaVariant *out)
{
    field_t f[32];
    int n = parse_fields(dt->fields, f, 32);
    const char *vals[32] = {0};
    char *copy = xstrdup(text), *save = NULL;
    for (char *tok = strtok_r(copy, ",", &save); tok; tok = strtok_r(NULL, ",", &save)) {
        char *eq = strchr(tok, '=');
        if (!eq) continue;
        *eq = 0;
        for (int i = 0; i < n; i++) if (!strcmp(f[i].name, tok)) vals[i] = eq + 1;
    }
    buf_t b = {0};
    uint32_t mask = 0; int opt = 0, has_opt = 0;
    for (int i = 0; i < n; i++) if (f[i].optional) { has_opt = 1; if (vals[i]) mask |= 1u << opt; opt++; }
    if (has_opt) buf_u32(&b, mask);
    int ok = 1;
    for (int i = 0; i < n && ok; i++) {
        if (!vals[i]) { if (!f[i].optional) ok = 0; continue; }
        ok = encode_field(&b, f[i].type, vals[i]);
    }
    if (ok) var_set_extobj(out, dt->id, b.p, (int32_t)b.n);
    free(b.p); free(copy);
    return ok;
}

/* Argument structures (i=296) for a method's InputArguments/OutputArguments */
static void method_args_node(node_t *m, const char *which, int count, char **names, int *types)
{
    char id[600];
    if (strstr(m->id, "s=")) snprintf(id, sizeof id, "%s.%s", m->id, which);
    else snprintf(id, sizeof id, "ns=1;s=%s/%s", m->id, which);
    node_t *a = node_new(id, NC_VARIABLE);
    a->bname = xstrdup(which);
    a->dname = xstrdup(which);
    a->data_type = xstrdup("i=296");
    a->vtype = T_EXTOBJ;
    a->rank = 1;
    a->access = 1;
    a->type_def = xstrdup("i=68");
    UaVariant *v = &a->dv.value;
    v->type = T_EXTOBJ;
    v->n = count;
    v->a = xcalloc((size_t)(count ? count : 1), sizeof(UaScalar));
    for (int i = 0; i < count; i++) {
        char dt[16];
        buf_t b = {0};
        snprintf(dt, sizeof dt, "i=%d", types[i] == T_VARIANT ? 24 : types[i]);
        buf_str(&b, names[i]);
        buf_nodeid(&b, dt);
        buf_u32(&b, (uint32_t)-1);
        buf_u32(&b, 0xFFFFFFFFu);
        buf_ltext(&b, NULL, NULL);
        v->a[i].s = xstrdup("i=296");
        v->a[i].s2 = (char *)b.p;
        v->a[i].len = (int32_t)b.n;
    }
    a->dv.source_ts = a->dv.server_ts = now_filetime();
    node_add_ref(m, R_HASPROPERTY, a);
}

static int parse_signature(const char *spec, char ***names, int **types)
{
    int n = 0;
    *names = NULL; *types = NULL;
    if (!spec || !*spec) return 0;
    char *copy = xstrdup(spec), *save = NULL;
    for (char *tok = strtok_r(copy, ",", &save); tok; tok = strtok_r(NULL, ",", &save)) {
        char *c = strchr(tok, ':');
        *names = realloc(*names, sizeof(char *) * (size_t)(n + 1));
        *types = realloc(*types, sizeof(int) * (size_t)(n + 1));
        (*names)[n] = xstrdup(c ? (*c = 0, tok) : tok);
        (*types)[n] = c ? type_from_name(c + 1) : T_VARIANT;
        n++;
    }
    free(copy);
    return n;
}

/* ---------------- setup file ---------------- */

#define MAXTOK 64
static int tokenize(char *line, char **tok)
{
    int n = 0;
    char *p = line;
    while (*p && n < MAXTOK) {
        while (isspace((unsigned char)*p)) p++;
        if (!*p || *p == '#') break;
        tok[n++] = p;
        char *w = p;
        int quoted = 0;
        while (*p && (quoted || !isspace((unsigned char)*p))) {
            if (*p == '"') { quoted = !quoted; p++; continue; }
            *w++ = *p++;
        }
        if (*p) p++;
        *w = 0;
    }
    return n;
}

static const char *opt(char **tok, int n, const char *key)
{
    size_t k = strlen(key);
    for (int i = 0; i < n; i++)
        if (!strncmp(tok[i], key, k) && tok[i][k] == '=') return tok[i] + k + 1;
    return NULL;
}

static int class_from_name(const char *s)
{
    static const char *names[] = { "Object", "Variable", "Method", "ObjectType", "VariableType", "ReferenceType", "DataType", "View" };
    for (int i = 0; i < 8; i++) if (!strcmp(names[i], s)) return 1 << i;
    return 0;
}

typedef struct { node_t *child; char *parent; int reftype; } pending_t;

static int set_initial_value(node_t *n, const char *text)
{
    UaVariant *v = &n->dv.value;
    if (n->vtype == T_EXTOBJ || n->vtype == T_VARIANT) {
        if (!text) return 1;
        node_t *dt = node_find(n->data_type);
        return dt && dt->fields && encode_struct(dt, text, v);
    }
    if (n->rank < 0) {
        UaScalar s;
        if (!parse_scalar(n->vtype, text ? text : (n->vtype == T_DATETIME ? "0" : ""), &s)) return 0;
        var_set_scalar(v, n->vtype, &s);
        scalar_clear(n->vtype, &s);
        return 1;
    }
    int count = 0;
    UaScalar items[256];
    if (text && *text) {
        char *copy = xstrdup(text), *save = NULL;
        for (char *t = strtok_r(copy, ",", &save); t && count < 256; t = strtok_r(NULL, ",", &save))
            parse_scalar(n->vtype, t, &items[count++]);
        free(copy);
    }
    var_clear(v);
    v->type = n->vtype;
    v->n = count;
    v->a = xcalloc((size_t)(count ? count : 1), sizeof(UaScalar));
    memcpy(v->a, items, sizeof(UaScalar) * (size_t)count);
    return 1;
}

int space_load(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    const char *slash = strrchr(path, '/');
    g_srv.dir = slash ? xprintf("%.*s", (int)(slash - path), path) : xstrdup(".");
    g_srv.page_size = 100;
    pending_t *pend = NULL; int n_pend = 0;
    char **alarm_lines = NULL; int n_alarm_lines = 0;
    char line[4096];
    int lineno = 0, ok = 1;
    while (fgets(line, sizeof line, f)) {
        lineno++;
        char raw[4096];
        snprintf(raw, sizeof raw, "%s", line);
        char *tok[MAXTOK];
        int n = tokenize(line, tok);
        if (!n) continue;
        if (!strcmp(tok[0], "endpoint") && n > 1) {
            g_srv.endpoints = realloc(g_srv.endpoints, sizeof(char *) * (size_t)(g_srv.n_endpoints + 1));
            g_srv.endpoints[g_srv.n_endpoints++] = xstrdup(tok[1]);
        } else if (!strcmp(tok[0], "user") && n > 2) {
            g_srv.users = realloc(g_srv.users, sizeof(user_cfg_t) * (size_t)(g_srv.n_users + 1));
            g_srv.users[g_srv.n_users++] = (user_cfg_t){ xstrdup(tok[1]), xstrdup(tok[2]) };
        } else if (!strcmp(tok[0], "pagesize") && n > 1) {
            g_srv.page_size = atoi(tok[1]);
        } else if (!strcmp(tok[0], "namespace") && n > 1) {
            g_srv.ns = realloc(g_srv.ns, sizeof(char *) * (size_t)(g_srv.n_ns + 1));
            g_srv.ns[g_srv.n_ns++] = xstrdup(tok[1]);
        } else if (!strcmp(tok[0], "application") && n > 3) {
            g_srv.app_uri = xstrdup(tok[1]);
            g_srv.app_name = xstrdup(tok[2]);
            g_srv.product_uri = xstrdup(tok[3]);
        } else if ((!strcmp(tok[0], "alarm") || !strcmp(tok[0], "file")) && n > 1) {
            alarm_lines = realloc(alarm_lines, sizeof(char *) * (size_t)(n_alarm_lines + 1));
            alarm_lines[n_alarm_lines++] = xstrdup(raw);
        } else if (class_from_name(tok[0]) && n >= 5) {
            char canon[512];
            if (!nodeid_canon(tok[1], canon, sizeof canon) || node_find_canon(canon)) {
                fprintf(stderr, "stand-in setup %s:%d: bad or duplicate node id %s\n", path, lineno, tok[1]);
                ok = 0; continue;
            }
            node_t *nd = node_new(canon, class_from_name(tok[0]));
            const char *bn = tok[4], *c = strchr(bn, ':');
            if (c && isdigit((unsigned char)bn[0])) { nd->bns = (uint16_t)atoi(bn); bn = c + 1; }
            nd->bname = xstrdup(bn);
            const char *o;
            nd->dname = xstrdup((o = opt(tok, n, "display")) ? o : bn);
            if ((o = opt(tok, n, "desc"))) nd->desc = xstrdup(o);
            if ((o = opt(tok, n, "typedef"))) nd->type_def = xstrdup(o);
            if ((o = opt(tok, n, "notifier"))) nd->notifier = (uint8_t)atoi(o);
            if (strcmp(tok[2], "-")) {
                pend = realloc(pend, sizeof(pending_t) * (size_t)(n_pend + 1));
                pend[n_pend++] = (pending_t){ nd, xstrdup(tok[2]), reftype_from_name(tok[3]) };
            }
            if (nd->nclass == NC_VARIABLE) {
                const char *type = opt(tok, n, "type");
                nd->data_type = datatype_text(type ? type : "BaseDataType");
                nd->vtype = type_from_datatype_id(nd->data_type ? nd->data_type : "i=24");
                if ((o = opt(tok, n, "rank"))) nd->rank = atoi(o);
                o = opt(tok, n, "access");
                nd->access = !o ? 1 : (uint8_t)((strchr(o, 'r') ? 1 : 0) | (strchr(o, 'w') ? 2 : 0));
                if ((o = opt(tok, n, "writer"))) nd->writer = xstrdup(o);
                if ((o = opt(tok, n, "history")) && atoi(o)) { nd->historizing = 1; nd->access |= 4; }
                if (!nd->type_def) nd->type_def = xstrdup(!strcmp(tok[3], "HasProperty") ? "i=68" : "i=63");
                if (!set_initial_value(nd, opt(tok, n, "value"))) {
                    fprintf(stderr, "stand-in setup %s:%d: bad value\n", path, lineno);
                    ok = 0;
                }
                nd->dv.source_ts = nd->dv.server_ts = now_filetime();
            } else if (nd->nclass == NC_METHOD) {
                nd->executable = 1;
                if ((o = opt(tok, n, "handler"))) nd->handler = xstrdup(o);
                nd->n_in = parse_signature(opt(tok, n, "in"), &nd->in_names, &nd->in_types);
                nd->n_out = parse_signature(opt(tok, n, "out"), &nd->out_names, &nd->out_types);
                if (nd->n_in) method_args_node(nd, "InputArguments", nd->n_in, nd->in_names, nd->in_types);
                if (nd->n_out) method_args_node(nd, "OutputArguments", nd->n_out, nd->out_names, nd->out_types);
            } else if (nd->nclass == NC_DATATYPE && (o = opt(tok, n, "fields"))) {
                nd->fields = xstrdup(o);
                if ((o = opt(tok, n, "encoding"))) nd->dtdef_enc = xstrdup(o);
                build_dtdef(nd, (o = opt(tok, n, "base")) ? o : "i=22");
            } else if (nd->nclass == NC_OBJECT && !nd->type_def) {
                nd->type_def = xstrdup("i=58");
            }
        } else {
            fprintf(stderr, "stand-in setup %s:%d: not understood\n", path, lineno);
            ok = 0;
        }
    }
    fclose(f);
    for (int i = 0; i < n_pend; i++) {
        node_t *parent = node_find(pend[i].parent);
        if (!parent || !pend[i].reftype) {
            fprintf(stderr, "stand-in setup: %s: unknown parent %s or reference\n", pend[i].child->id, pend[i].parent);
            ok = 0;
        } else node_add_ref(parent, pend[i].reftype, pend[i].child);
        free(pend[i].parent);
    }
    free(pend);
    for (int b = 0; b < NBUCKETS; b++)              /* HasTypeDefinition to the types that exist */
        for (node_t *nd = s_buckets[b]; nd; nd = nd->next) {
            node_t *type = nd->type_def ? node_find(nd->type_def) : NULL;
            if (type) node_add_ref(nd, R_HASTYPEDEFINITION, type);
        }
    for (int i = 0; i < n_alarm_lines; i++) {
        char *tok[MAXTOK];
        int n = tokenize(alarm_lines[i], tok);
        node_t *obj = node_find(tok[1]);
        const char *o;
        if (!obj) { fprintf(stderr, "stand-in setup: %s: unknown node %s\n", tok[0], tok[1]); ok = 0; }
        else if (!strcmp(tok[0], "file")) {
            g_srv.files = realloc(g_srv.files, sizeof(file_cfg_t) * (size_t)(g_srv.n_files + 1));
            o = opt(tok, n, "path");
            g_srv.files[g_srv.n_files++] = (file_cfg_t){ obj, o && o[0] == '/' ? xstrdup(o) : xprintf("%s/%s", g_srv.dir, o ? o : "file.bin") };
        } else {
            alarm_cfg_t a = { obj, node_find(opt(tok, n, "source")), node_find(opt(tok, n, "shelving")), 0, 500, NULL };
            if ((o = opt(tok, n, "limit"))) a.limit = strtod(o, NULL);
            if ((o = opt(tok, n, "severity"))) a.severity = (uint16_t)atoi(o);
            a.message = xstrdup((o = opt(tok, n, "message")) ? o : "Alarm");
            if (!a.source) { fprintf(stderr, "stand-in setup: alarm %s without source\n", tok[1]); ok = 0; }
            g_srv.alarms = realloc(g_srv.alarms, sizeof(alarm_cfg_t) * (size_t)(g_srv.n_alarms + 1));
            g_srv.alarms[g_srv.n_alarms++] = a;
        }
        free(alarm_lines[i]);
    }
    free(alarm_lines);
    /* the NamespaceArray node mirrors the namespace lines */
    node_t *nsa = node_find("i=2255");
    if (nsa) GarlavexUa_Variant_SetStringArray(&nsa->dv.value, (const char **)g_srv.ns, g_srv.n_ns);
    return ok && g_srv.n_ns > 0 && g_srv.n_endpoints > 0;
}

/* ---------------- attribute read ---------------- */

int space_has_attr(const node_t *n, int attr)
{
    switch (attr) {
    case A_NODEID: case A_NODECLASS: case A_BROWSENAME: case A_DISPLAYNAME: case A_DESCRIPTION: return 1;
    case A_EVENTNOTIFIER: return n->nclass == NC_OBJECT || n->nclass == NC_VIEW;
    case A_VALUE: case A_DATATYPE: case A_VALUERANK: case A_ACCESSLEVEL: case A_USERACCESSLEVEL:
    case A_HISTORIZING: return n->nclass == NC_VARIABLE;
    case A_EXECUTABLE: return n->nclass == NC_METHOD;
    case A_DATATYPEDEFINITION: return n->nclass == NC_DATATYPE && n->dtdef;
    }
    return 0;
}

static uint8_t user_access(const node_t *n, const char *user)
{
    uint8_t a = n->access;
    if (n->writer && (!user || strcmp(user, n->writer))) a &= (uint8_t)~2;
    return a;
}

uint32_t space_read(node_t *n, int attr, const char *user, UaDataValue *out)
{
    var_clear(&out->value);
    out->status = SC_GOOD;
    out->source_ts = 0;
    out->server_ts = now_filetime();
    if (!space_has_attr(n, attr)) return out->status = SC_BAD_ATTRIBUTE_INVALID;
    UaVariant *v = &out->value;
    switch (attr) {
    case A_NODEID: var_set_string(v, T_NODEID, n->id); break;
    case A_NODECLASS: var_set_int(v, T_INT32, n->nclass); break;
    case A_BROWSENAME: var_set_qname(v, n->bns, n->bname); break;
    case A_DISPLAYNAME: var_set_ltext(v, NULL, n->dname); break;
    case A_DESCRIPTION: var_set_ltext(v, NULL, n->desc ? n->desc : ""); break;
    case A_EVENTNOTIFIER: var_set_int(v, T_BYTE, n->notifier); break;
    case A_DATATYPE: var_set_string(v, T_NODEID, n->data_type ? n->data_type : "i=24"); break;
    case A_VALUERANK: var_set_int(v, T_INT32, n->rank); break;
    case A_ACCESSLEVEL: var_set_int(v, T_BYTE, n->access); break;
    case A_USERACCESSLEVEL: var_set_int(v, T_BYTE, user_access(n, user)); break;
    case A_HISTORIZING: var_set_int(v, T_BOOLEAN, n->historizing); break;
    case A_EXECUTABLE: var_set_int(v, T_BOOLEAN, 1); break;
    case A_DATATYPEDEFINITION: var_set_extobj(v, "i=99", n->dtdef, n->dtdef_len); break;
    case A_VALUE:
        if (!(user_access(n, user) & 1)) return out->status = SC_BAD_NOT_READABLE;
        if (!strcmp(n->id, "i=2258")) {            /* Server_ServerStatus_CurrentTime is live */
            var_set_int(v, T_DATETIME, out->server_ts);
            out->source_ts = out->server_ts;
            break;
        }
        var_copy(v, &n->dv.value);
        out->status = n->dv.status;
        out->source_ts = n->dv.source_ts;
        break;
    }
    return SC_GOOD;
}

/* ---------------- value write ---------------- */

static int int_fits(int type, int64_t v, int big)
{
    if (big) return type == T_UINT64;
    switch (type) {
    case T_SBYTE: return v >= -128 && v <= 127;
    case T_BYTE: return v >= 0 && v <= 255;
    case T_INT16: return v >= -32768 && v <= 32767;
    case T_UINT16: return v >= 0 && v <= 65535;
    case T_INT32: return v >= INT32_MIN && v <= INT32_MAX;
    case T_UINT32: return v >= 0 && v <= (int64_t)UINT32_MAX;
    case T_INT64: return 1;
    case T_UINT64: return v >= 0;
    }
    return 0;
}

int space_coerce(int vtype, int rank, const UaVariant *v, UaVariant *out)
{
    var_init(out);
    if (!v) return 0;
    if (vtype == T_VARIANT) return var_copy(out, v);
    if ((rank < 0) != (v->n < 0) || v->type == T_NULL) return 0;
    if (v->type == vtype) return var_copy(out, v);
    if (type_is_int(vtype) && type_is_int(v->type)) {
        int n = v->n < 0 ? 1 : v->n;
        for (int i = 0; i < n; i++) {
            const UaScalar *s = v->n < 0 ? &v->v : &v->a[i];
            int big = v->type == T_UINT64 && s->i < 0;
            if (!int_fits(vtype, s->i, big)) return 0;
        }
        var_copy(out, v);
        out->type = vtype;
        return 1;
    }
    if (vtype == T_DOUBLE && v->type == T_FLOAT) { var_copy(out, v); out->type = T_DOUBLE; return 1; }
    if (vtype == T_BYTESTRING && v->type == T_STRING && v->n < 0) {
        int32_t len;
        uint8_t *b = var_bytes(v, &len);
        var_set_bytes(out, b, len);
        free(b);
        return 1;
    }
    return 0;
}

void space_set_value(node_t *n, const UaVariant *v)
{
    var_clear(&n->dv.value);
    var_copy(&n->dv.value, v);
    n->dv.status = SC_GOOD;
    n->dv.source_ts = n->dv.server_ts = now_filetime();
    if (n->historizing) hist_append(n, &n->dv);
    subs_value_changed(n);
    alarm_on_value(n);
}

void space_update(node_t *n, const UaVariant *v)
{
    if (n && !var_equal(&n->dv.value, v)) space_set_value(n, v);
}

void space_update_int(node_t *n, int type, int64_t i)
{
    UaVariant v; var_init(&v);
    var_set_int(&v, type, i);
    space_update(n, &v);
    var_clear(&v);
}

void space_update_double(node_t *n, double d)
{
    UaVariant v; var_init(&v);
    var_set_double(&v, T_DOUBLE, d);
    space_update(n, &v);
    var_clear(&v);
}

void space_update_ltext(node_t *n, const char *text)
{
    UaVariant v; var_init(&v);
    var_set_ltext(&v, NULL, text);
    space_update(n, &v);
    var_clear(&v);
}

uint32_t space_write_value(node_t *n, const UaVariant *v, const char *user)
{
    if (n->nclass != NC_VARIABLE) return SC_BAD_ATTRIBUTE_INVALID;
    if (!(n->access & 2)) return SC_BAD_NOT_WRITABLE;
    if (!(user_access(n, user) & 2)) return SC_BAD_USER_ACCESS_DENIED;
    UaVariant conv;
    if (!space_coerce(n->vtype, n->rank, v, &conv)) return SC_BAD_TYPE_MISMATCH;
    space_set_value(n, &conv);
    var_clear(&conv);
    return SC_GOOD;
}
