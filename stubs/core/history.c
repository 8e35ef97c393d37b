/*
 * STAND-IN for the native Core: the simulated server's history of historizing variables and
 * events (see ../shared/STANDIN.md).
 */
#include "server.h"

#define NI SC_NOT_IMPLEMENTED
uint32_t GarlavexUa_Session_HistoryReadRaw(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t n, int b, UaDataValue ***o, uint32_t *c) { (void)h; (void)id; (void)s; (void)e; (void)n; (void)b; (void)o; (void)c; return NI; }
uint32_t GarlavexUa_Session_HistoryReadModified(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t n, int b, UaDataValue ***o, uint32_t *c) { (void)h; (void)id; (void)s; (void)e; (void)n; (void)b; (void)o; (void)c; return NI; }
uint32_t GarlavexUa_Session_HistoryReadAtTime(uint32_t h, const char *id, const int64_t *t, uint32_t n, int b, UaDataValue ***o, uint32_t *c) { (void)h; (void)id; (void)t; (void)n; (void)b; (void)o; (void)c; return NI; }
uint32_t GarlavexUa_Session_HistoryReadProcessed(uint32_t h, const char *id, int64_t s, int64_t e, double i, const char *a, UaDataValue ***o, uint32_t *c) { (void)h; (void)id; (void)s; (void)e; (void)i; (void)a; (void)o; (void)c; return NI; }
uint32_t GarlavexUa_Session_HistoryReadEvents(uint32_t h, const char *id, int64_t s, int64_t e, uint32_t n, GarlavexUaEvent ***o, uint32_t *c) { (void)h; (void)id; (void)s; (void)e; (void)n; (void)o; (void)c; return NI; }
void GarlavexUa_EventArray_Delete(GarlavexUaEvent **a, uint32_t c) { (void)a; (void)c; }
uint32_t GarlavexUa_Session_HistoryUpdateData(uint32_t h, const char *id, int t, UaDataValue **v, uint32_t c, uint32_t *r) { (void)h; (void)id; (void)t; (void)v; (void)c; (void)r; return NI; }
uint32_t GarlavexUa_Session_HistoryDeleteRange(uint32_t h, const char *id, int64_t s, int64_t e, int m) { (void)h; (void)id; (void)s; (void)e; (void)m; return NI; }
void hist_append(node_t *n, const UaDataValue *dv) { (void)n; (void)dv; }
