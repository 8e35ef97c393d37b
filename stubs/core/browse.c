/*
 * STAND-IN for the native Core: browsing, browse paths, node registration, index ranges and
 * discovery of the simulated server (see ../shared/STANDIN.md).
 */
#include "server.h"

#define NI SC_NOT_IMPLEMENTED
uint32_t GarlavexUa_Session_BrowseNode(uint32_t h, const char *id, int f, UaBrowseResult **r) { (void)h; (void)id; (void)f; (void)r; return NI; }
uint32_t GarlavexUa_Session_BrowseNodes(uint32_t h, const char **ids, uint32_t c, int f, UaBrowseResult **r) { (void)h; (void)ids; (void)c; (void)f; (void)r; return NI; }
uint32_t GarlavexUa_Session_BrowseWithFilter(uint32_t h, const char *id, int f, int d, const char *rt, int sub, uint32_t m, UaBrowseResult **r) { (void)h; (void)id; (void)f; (void)d; (void)rt; (void)sub; (void)m; (void)r; return NI; }
uint32_t GarlavexUa_BrowseResult_GetCount(const UaBrowseResult *r) { (void)r; return 0; }
UaRef *GarlavexUa_BrowseResult_GetReference(UaBrowseResult *r, uint32_t i) { (void)r; (void)i; return 0; }
void GarlavexUa_BrowseResult_Delete(UaBrowseResult *r) { (void)r; }
const char *GarlavexUa_Ref_GetBrowseName(const UaRef *r) { (void)r; return 0; }
const char *GarlavexUa_Ref_GetDisplayName(const UaRef *r) { (void)r; return 0; }
int GarlavexUa_Ref_GetNodeClass(const UaRef *r) { (void)r; return 0; }
int GarlavexUa_Ref_GetNodeIdString(const UaRef *r, char *b, int n) { (void)r; (void)b; (void)n; return 0; }
uint32_t GarlavexUa_Session_BrowseNext(uint32_t h, int rel, const uint8_t *cp, int len, UaBrowseResult **r) { (void)h; (void)rel; (void)cp; (void)len; (void)r; return NI; }
const uint8_t *GarlavexUa_BrowseResult_GetContinuationPoint(const UaBrowseResult *r, int *len) { (void)r; if (len) *len = 0; return 0; }
int GarlavexUa_Session_ResolveBrowsePath(uint32_t h, const char *s, const char *p, char *b, int n) { (void)h; (void)s; (void)p; (void)b; (void)n; return 0; }
uint32_t GarlavexUa_Session_TranslateBrowsePaths(uint32_t h, const char **s, const char **p, uint32_t c, char ***o, uint32_t *st) { (void)h; (void)s; (void)p; (void)c; (void)o; (void)st; return NI; }
uint32_t GarlavexUa_Session_RegisterNodes(uint32_t h, const char **ids, uint32_t c, char ***o) { (void)h; (void)ids; (void)c; (void)o; return NI; }
uint32_t GarlavexUa_Session_UnregisterNodes(uint32_t h, const char **ids, uint32_t c) { (void)h; (void)ids; (void)c; return NI; }
uint32_t GarlavexUa_Session_ReadAttributeWithRange(uint32_t h, const char *id, int a, const char *r, UaDataValue **o) { (void)h; (void)id; (void)a; (void)r; (void)o; return NI; }
uint32_t GarlavexUa_Session_WriteAttributeWithRange(uint32_t h, const char *id, int a, const char *r, const UaVariant *v) { (void)h; (void)id; (void)a; (void)r; (void)v; return NI; }
uint32_t GarlavexUa_Discovery_GetEndpoints(const char *u, uint32_t t, void **o) { (void)u; (void)t; (void)o; return NI; }
uint32_t GarlavexUa_GetEndpointsResult_GetCount(const void *r) { (void)r; return 0; }
EndpointDescriptionNative *GarlavexUa_GetEndpointsResult_GetEndpoint(void *r, uint32_t i) { (void)r; (void)i; return 0; }
void GarlavexUa_GetEndpointsResult_Delete(void *r) { (void)r; }
uint32_t GarlavexUa_Discovery_FindServers(const char *u, uint32_t t, void **o) { (void)u; (void)t; (void)o; return NI; }
uint32_t GarlavexUa_FindServersResult_GetCount(const void *r) { (void)r; return 0; }
ApplicationDescriptionNative *GarlavexUa_FindServersResult_GetServer(void *r, uint32_t i) { (void)r; (void)i; return 0; }
void GarlavexUa_FindServersResult_Delete(void *r) { (void)r; }
