/*
 * STAND-IN for the native Core: Variant and DataValue, the value containers that cross the
 * P/Invoke boundary (see ../shared/STANDIN.md). Written from the callers in src/ and the OPC UA
 * builtin type numbers.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include "server.h"

static int is_text_type(int t) { return t == T_STRING || t == T_XML || t == T_NODEID || t == T_EXPNODEID || t == T_GUID; }

void scalar_clear(int type, UaScalar *s)
{
    (void)type;
    free(s->s); free(s->s2);
    memset(s, 0, sizeof *s);
}

static char *dup_bytes(const char *p, int32_t len)
{
    if (!p) return NULL;
    char *r = malloc((size_t)len + 1);
    if (!r) return NULL;
    memcpy(r, p, (size_t)len);
    r[len] = 0;
    return r;
}

int scalar_copy(int type, UaScalar *dst, const UaScalar *src)
{
    *dst = *src;
    dst->s = dst->s2 = NULL;
    if (type == T_BYTESTRING) dst->s = dup_bytes(src->s, src->len);
    else if (type == T_EXTOBJ) { dst->s = xstrdup(src->s); dst->s2 = dup_bytes(src->s2, src->len); }
    else { dst->s = xstrdup(src->s); dst->s2 = xstrdup(src->s2); }
    return 1;
}

void var_init(UaVariant *v) { memset(v, 0, sizeof *v); v->n = -1; }

void var_clear(UaVariant *v)
{
    if (!v) return;
    scalar_clear(v->type, &v->v);
    if (v->a) {
        for (int i = 0; i < v->n; i++) scalar_clear(v->type, &v->a[i]);
        free(v->a);
    }
    free(v->text);
    var_init(v);
}

int var_copy(UaVariant *dst, const UaVariant *src)
{
    var_init(dst);
    if (!src) return 1;
    dst->type = src->type;
    dst->n = src->n;
    scalar_copy(src->type, &dst->v, &src->v);
    if (src->n >= 0) {
        dst->a = xcalloc((size_t)(src->n ? src->n : 1), sizeof(UaScalar));
        for (int i = 0; i < src->n; i++) scalar_copy(src->type, &dst->a[i], &src->a[i]);
    }
    return 1;
}

static int scalar_equal(int t, const UaScalar *a, const UaScalar *b)
{
    if (t == T_FLOAT || t == T_DOUBLE) return a->d == b->d;
    if (t == T_BYTESTRING || t == T_EXTOBJ) {
        if (a->len != b->len) return 0;
        const char *pa = t == T_BYTESTRING ? a->s : a->s2, *pb = t == T_BYTESTRING ? b->s : b->s2;
        if (!pa || !pb) return pa == pb;
        if (t == T_EXTOBJ && strcmp(a->s ? a->s : "", b->s ? b->s : "")) return 0;
        return memcmp(pa, pb, (size_t)a->len) == 0;
    }
    if (a->i != b->i) return 0;
    if (strcmp(a->s ? a->s : "", b->s ? b->s : "")) return 0;
    return strcmp(a->s2 ? a->s2 : "", b->s2 ? b->s2 : "") == 0;
}

int var_equal(const UaVariant *a, const UaVariant *b)
{
    if (a->type != b->type || a->n != b->n) return 0;
    if (a->n < 0) return scalar_equal(a->type, &a->v, &b->v);
    for (int i = 0; i < a->n; i++) if (!scalar_equal(a->type, &a->a[i], &b->a[i])) return 0;
    return 1;
}

/* integer scalar → value; *big is set for a UInt64 above INT64_MAX */
static int get_int(const UaVariant *v, int64_t *out, int *big)
{
    *big = 0;
    if (!v || v->n >= 0 || !type_is_int(v->type)) return 0;
    if (v->type == T_UINT64 && (uint64_t)v->v.i > (uint64_t)INT64_MAX) { *big = 1; return 1; }
    *out = v->v.i;
    return 1;
}

int var_to_int64(const UaVariant *v, int64_t *out)
{
    int big;
    return get_int(v, out, &big) && !big;
}

int var_to_double(const UaVariant *v, double *out)
{
    int64_t i; int big;
    if (!v || v->n >= 0) return 0;
    if (v->type == T_FLOAT || v->type == T_DOUBLE) { *out = v->v.d; return 1; }
    if (get_int(v, &i, &big)) { *out = big ? (double)(uint64_t)v->v.i : (double)i; return 1; }
    return 0;
}

void var_set_scalar(UaVariant *v, int type, const UaScalar *s)
{
    var_clear(v);
    v->type = type;
    scalar_copy(type, &v->v, s);
}

void var_set_int(UaVariant *v, int type, int64_t i) { UaScalar s = {0}; s.i = i; var_set_scalar(v, type, &s); }
void var_set_double(UaVariant *v, int type, double d) { UaScalar s = {0}; s.d = d; var_set_scalar(v, type, &s); }
void var_set_string(UaVariant *v, int type, const char *str) { UaScalar s = {0}; s.s = (char *)str; var_set_scalar(v, type, &s); }
void var_set_bytes(UaVariant *v, const void *b, int32_t len) { UaScalar s = {0}; s.s = (char *)b; s.len = len; var_set_scalar(v, T_BYTESTRING, &s); }
void var_set_ltext(UaVariant *v, const char *locale, const char *text) { UaScalar s = {0}; s.s = (char *)text; s.s2 = (char *)locale; var_set_scalar(v, T_LTEXT, &s); }
void var_set_qname(UaVariant *v, uint16_t ns, const char *name) { UaScalar s = {0}; s.i = ns; s.s = (char *)name; var_set_scalar(v, T_QNAME, &s); }
void var_set_extobj(UaVariant *v, const char *type_id, const void *body, int32_t len)
{
    UaScalar s = {0}; s.s = (char *)type_id; s.s2 = (char *)body; s.len = len;
    var_set_scalar(v, T_EXTOBJ, &s);
}

/* UTF-8 text whose code points are all below 256 → those bytes; other text → its raw bytes */
uint8_t *var_bytes(const UaVariant *v, int32_t *len)
{
    *len = 0;
    if (!v || v->n >= 0) return NULL;
    if (v->type == T_BYTESTRING) {
        uint8_t *r = malloc((size_t)v->v.len + 1);
        if (v->v.len) memcpy(r, v->v.s, (size_t)v->v.len);
        *len = v->v.len;
        return r;
    }
    if (v->type != T_STRING) return NULL;
    const unsigned char *p = (const unsigned char *)(v->v.s ? v->v.s : "");
    size_t n = strlen((const char *)p);
    uint8_t *r = malloc(n + 1);
    int32_t k = 0;
    for (size_t i = 0; i < n; ) {
        unsigned c = p[i];
        if (c < 0x80) { r[k++] = (uint8_t)c; i++; }
        else if ((c & 0xE0) == 0xC0 && i + 1 < n && c <= 0xC3) { r[k++] = (uint8_t)(((c & 0x1F) << 6) | (p[i + 1] & 0x3F)); i += 2; }
        else { memcpy(r, p, n); k = (int32_t)n; break; }
    }
    *len = k;
    return r;
}

/* ---------------- exported Variant API ---------------- */

UaVariant *GarlavexUa_Variant_New(void) { UaVariant *v = xcalloc(1, sizeof *v); var_init(v); return v; }
void GarlavexUa_Variant_Delete(UaVariant *v) { if (v) { var_clear(v); free(v); } }
int GarlavexUa_Variant_GetType(const UaVariant *v) { return v ? v->type : 0; }

int GarlavexUa_Variant_SetBoolean(UaVariant *v, int value) { if (!v) return 0; var_set_int(v, T_BOOLEAN, value != 0); return 1; }
int GarlavexUa_Variant_SetByte(UaVariant *v, uint8_t value) { if (!v) return 0; var_set_int(v, T_BYTE, value); return 1; }
int GarlavexUa_Variant_SetInt16(UaVariant *v, int16_t value) { if (!v) return 0; var_set_int(v, T_INT16, value); return 1; }
int GarlavexUa_Variant_SetInt32(UaVariant *v, int32_t value) { if (!v) return 0; var_set_int(v, T_INT32, value); return 1; }
int GarlavexUa_Variant_SetUInt32(UaVariant *v, uint32_t value) { if (!v) return 0; var_set_int(v, T_UINT32, value); return 1; }
int GarlavexUa_Variant_SetInt64(UaVariant *v, int64_t value) { if (!v) return 0; var_set_int(v, T_INT64, value); return 1; }
int GarlavexUa_Variant_SetUInt64(UaVariant *v, uint64_t value) { if (!v) return 0; var_set_int(v, T_UINT64, (int64_t)value); return 1; }
int GarlavexUa_Variant_SetDouble(UaVariant *v, double value) { if (!v) return 0; var_set_double(v, T_DOUBLE, value); return 1; }
int GarlavexUa_Variant_SetFloat(UaVariant *v, float value) { if (!v) return 0; var_set_double(v, T_FLOAT, value); return 1; }
int GarlavexUa_Variant_SetString(UaVariant *v, const char *utf8) { if (!v) return 0; var_set_string(v, T_STRING, utf8); return 1; }
int GarlavexUa_Variant_SetByteString(UaVariant *v, const uint8_t *data, int length) { if (!v) return 0; var_set_bytes(v, data, length); return 1; }
int GarlavexUa_Variant_SetDateTime(UaVariant *v, int64_t value) { if (!v) return 0; var_set_int(v, T_DATETIME, value); return 1; }

int GarlavexUa_Variant_GetBoolean(const UaVariant *v, int *o)
{
    if (!v || v->n >= 0 || v->type != T_BOOLEAN) return 0;
    *o = v->v.i != 0;
    return 1;
}

int GarlavexUa_Variant_GetInt32(const UaVariant *v, int32_t *o)
{
    int64_t i; int big;
    if (!get_int(v, &i, &big) || big || i < INT32_MIN || i > INT32_MAX) return 0;
    *o = (int32_t)i;
    return 1;
}

int GarlavexUa_Variant_GetUInt32(const UaVariant *v, uint32_t *o)
{
    int64_t i; int big;
    if (!get_int(v, &i, &big) || big || i < 0 || i > UINT32_MAX) return 0;
    *o = (uint32_t)i;
    return 1;
}

int GarlavexUa_Variant_GetInt64(const UaVariant *v, int64_t *o) { return var_to_int64(v, o); }
int GarlavexUa_Variant_GetDouble(const UaVariant *v, double *o) { return var_to_double(v, o); }

const char *GarlavexUa_Variant_GetString(UaVariant *v)
{
    if (!v || v->n >= 0) return NULL;
    if (is_text_type(v->type)) return v->v.s ? v->v.s : "";
    if (v->type != T_BYTESTRING) return NULL;
    free(v->text);
    v->text = malloc((size_t)v->v.len * 2 + 1);
    char *p = v->text;
    for (int32_t i = 0; i < v->v.len; i++) {
        unsigned char c = (unsigned char)v->v.s[i];
        if (c < 0x80) *p++ = (char)c;
        else { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return v->text;
}

int64_t GarlavexUa_Variant_GetDateTime(const UaVariant *v)
{
    return v && v->n < 0 && v->type == T_DATETIME ? v->v.i : 0;
}

int GarlavexUa_Variant_SetQualifiedName(UaVariant *v, uint16_t ns, const char *name) { if (!v) return 0; var_set_qname(v, ns, name); return 1; }
int GarlavexUa_Variant_GetQualifiedName(const UaVariant *v, uint16_t *out_ns, const char **out_name)
{
    if (!v || v->n >= 0 || v->type != T_QNAME) return 0;
    *out_ns = (uint16_t)v->v.i;
    *out_name = v->v.s;
    return 1;
}

int GarlavexUa_Variant_SetLocalizedText(UaVariant *v, const char *locale, const char *text) { if (!v) return 0; var_set_ltext(v, locale, text); return 1; }
int GarlavexUa_Variant_GetLocalizedText(const UaVariant *v, const char **out_locale, const char **out_text)
{
    if (!v || v->n >= 0 || v->type != T_LTEXT) return 0;
    *out_locale = v->v.s2;
    *out_text = v->v.s;
    return 1;
}

int GarlavexUa_Variant_GetExtensionObject(const UaVariant *v, const char **out_type_id, const uint8_t **out_body, int32_t *out_len)
{
    if (!v || v->n >= 0 || v->type != T_EXTOBJ) return 0;
    *out_type_id = v->v.s;
    *out_body = (const uint8_t *)v->v.s2;
    *out_len = v->v.len;
    return 1;
}

int GarlavexUa_Variant_GetByteString(const UaVariant *v, const uint8_t **out_data, int32_t *out_len)
{
    if (!v || v->n >= 0 || v->type != T_BYTESTRING) return 0;
    *out_data = (const uint8_t *)v->v.s;
    *out_len = v->v.len;
    return 1;
}

int GarlavexUa_Variant_GetArrayLength(const UaVariant *v) { return v && v->type != T_NULL ? v->n : -1; }

static UaScalar *new_array(UaVariant *v, int type, int length)
{
    var_clear(v);
    if (length < 0) length = 0;
    v->type = type;
    v->n = length;
    v->a = xcalloc((size_t)(length ? length : 1), sizeof(UaScalar));
    return v->a;
}

#define SET_ARRAY(fn, ctype, ty, field, conv)                                    \
    int fn(UaVariant *v, const ctype *values, int length)                         \
    {                                                                             \
        if (!v) return 0;                                                         \
        UaScalar *a = new_array(v, ty, values ? length : 0);                      \
        for (int i = 0; i < v->n; i++) a[i].field = conv(values[i]);              \
        return 1;                                                                 \
    }
#define AS_IS(x) (x)
#define AS_BOOL(x) ((x) != 0)
SET_ARRAY(GarlavexUa_Variant_SetBooleanArray, int, T_BOOLEAN, i, AS_BOOL)
SET_ARRAY(GarlavexUa_Variant_SetInt32Array, int32_t, T_INT32, i, AS_IS)
SET_ARRAY(GarlavexUa_Variant_SetUInt32Array, uint32_t, T_UINT32, i, AS_IS)
SET_ARRAY(GarlavexUa_Variant_SetInt64Array, int64_t, T_INT64, i, AS_IS)
SET_ARRAY(GarlavexUa_Variant_SetFloatArray, float, T_FLOAT, d, AS_IS)
SET_ARRAY(GarlavexUa_Variant_SetDoubleArray, double, T_DOUBLE, d, AS_IS)

int GarlavexUa_Variant_SetStringArray(UaVariant *v, const char **values, int length)
{
    if (!v) return 0;
    UaScalar *a = new_array(v, T_STRING, values ? length : 0);
    for (int i = 0; i < v->n; i++) a[i].s = xstrdup(values[i]);
    return 1;
}

#define GET_ARRAY(fn, ctype, ty, field)                                           \
    int fn(const UaVariant *v, ctype *out, int cap)                               \
    {                                                                             \
        if (!v || v->n < 0 || v->type != ty || !out) return -1;                   \
        int n = v->n < cap ? v->n : cap;                                          \
        for (int i = 0; i < n; i++) out[i] = (ctype)v->a[i].field;                \
        return n;                                                                 \
    }
GET_ARRAY(GarlavexUa_Variant_GetBooleanArray, int, T_BOOLEAN, i)
GET_ARRAY(GarlavexUa_Variant_GetInt32Array, int32_t, T_INT32, i)
GET_ARRAY(GarlavexUa_Variant_GetUInt32Array, uint32_t, T_UINT32, i)
GET_ARRAY(GarlavexUa_Variant_GetInt64Array, int64_t, T_INT64, i)
GET_ARRAY(GarlavexUa_Variant_GetFloatArray, float, T_FLOAT, d)
GET_ARRAY(GarlavexUa_Variant_GetDoubleArray, double, T_DOUBLE, d)

const char *GarlavexUa_Variant_GetStringArrayItem(const UaVariant *v, int index)
{
    if (!v || v->n < 0 || index < 0 || index >= v->n) return NULL;
    if (is_text_type(v->type) || v->type == T_LTEXT || v->type == T_QNAME) return v->a[index].s;
    return NULL;
}

/* ---------------- DataValue ---------------- */

UaDataValue *dv_new(void) { UaDataValue *dv = xcalloc(1, sizeof *dv); var_init(&dv->value); return dv; }
void dv_free(UaDataValue *dv) { if (dv) { var_clear(&dv->value); free(dv); } }
int dv_copy(UaDataValue *dst, const UaDataValue *src)
{
    var_copy(&dst->value, &src->value);
    dst->status = src->status;
    dst->source_ts = src->source_ts;
    dst->server_ts = src->server_ts;
    return 1;
}

UaDataValue *GarlavexUa_DataValue_New(void) { return dv_new(); }
void GarlavexUa_DataValue_Delete(UaDataValue *dv) { dv_free(dv); }
uint32_t GarlavexUa_DataValue_GetStatus(const UaDataValue *dv) { return dv ? dv->status : SC_INVALID_HANDLE; }
int64_t GarlavexUa_DataValue_GetServerTimestamp(const UaDataValue *dv) { return dv ? dv->server_ts : 0; }
int64_t GarlavexUa_DataValue_GetSourceTimestamp(const UaDataValue *dv) { return dv ? dv->source_ts : 0; }
UaVariant *GarlavexUa_DataValue_GetValue(UaDataValue *dv) { return dv ? &dv->value : NULL; }

void GarlavexUa_DataValueArray_Delete(UaDataValue **arr, uint32_t count)
{
    if (!arr) return;
    for (uint32_t i = 0; i < count; i++) dv_free(arr[i]);
    free(arr);
}

void GarlavexUa_VariantArray_Delete(UaVariant **arr, uint32_t count)
{
    if (!arr) return;
    for (uint32_t i = 0; i < count; i++) GarlavexUa_Variant_Delete(arr[i]);
    free(arr);
}

void GarlavexUa_Free(void *ptr) { free(ptr); }
