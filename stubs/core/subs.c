/*
 * STAND-IN for the native Core: subscriptions, monitored items, publishing and event delivery of
 * the simulated server (see ../shared/STANDIN.md).
 */
#include <string.h>
#include "server.h"

#define NI SC_NOT_IMPLEMENTED
void GarlavexUa_SubscriptionConfig_Init(SubscriptionConfig *c) { if (c) memset(c, 0, sizeof *c); }
uint32_t GarlavexUa_Subscription_Create(uint32_t s, const SubscriptionConfig *c, uint32_t *o) { (void)s; (void)c; (void)o; return NI; }
uint32_t GarlavexUa_Subscription_Delete(uint32_t s) { (void)s; return NI; }
uint32_t GarlavexUa_Subscription_SetPublishingMode(uint32_t s, int e) { (void)s; (void)e; return NI; }
uint32_t GarlavexUa_Subscription_Modify(uint32_t s, double i, uint32_t l, uint32_t k, uint32_t m, uint8_t p, double *ri, uint32_t *rl, uint32_t *rk) { (void)s; (void)i; (void)l; (void)k; (void)m; (void)p; (void)ri; (void)rl; (void)rk; return NI; }
uint32_t GarlavexUa_Subscription_SetMonitoringMode(uint32_t s, int m, const uint32_t *h, uint32_t c, uint32_t *r) { (void)s; (void)m; (void)h; (void)c; (void)r; return NI; }
uint32_t GarlavexUa_Subscription_ModifyMonitoredItems(uint32_t s, const MonitoredItemModifyRequest *q, uint32_t c, uint32_t *r, double *i, uint32_t *qs) { (void)s; (void)q; (void)c; (void)r; (void)i; (void)qs; return NI; }
uint32_t GarlavexUa_Subscription_Republish(uint32_t s, uint32_t n) { (void)s; (void)n; return NI; }
uint32_t GarlavexUa_Session_TransferSubscriptions(uint32_t h, const uint32_t *ids, uint32_t c, int i, uint32_t *r) { (void)h; (void)ids; (void)c; (void)i; (void)r; return NI; }
uint32_t GarlavexUa_Subscription_AddNode(uint32_t s, const char *id, int a, double i, OnDataChange cb, void *ctx, uint32_t *o) { (void)s; (void)id; (void)a; (void)i; (void)cb; (void)ctx; (void)o; return NI; }
uint32_t GarlavexUa_MonitoredItem_Delete(uint32_t s, uint32_t m) { (void)s; (void)m; return NI; }
uint32_t GarlavexUa_Session_StartAutoPublish(uint32_t h) { (void)h; return NI; }
uint32_t GarlavexUa_Session_StopAutoPublish(uint32_t h) { (void)h; return NI; }
uint32_t GarlavexUa_Subscription_AddEventItem(uint32_t s, const char *id, OnEvent cb, void *ctx, uint32_t *o) { (void)s; (void)id; (void)cb; (void)ctx; (void)o; return NI; }
uint32_t GarlavexUa_Subscription_AddNodes(uint32_t s, const char **ids, const uint32_t *a, uint32_t c, OnDataChange cb, uint32_t *o, uint32_t *st) { (void)s; (void)ids; (void)a; (void)c; (void)cb; (void)o; (void)st; return NI; }
uint32_t GarlavexUa_Subscription_SetTriggering(uint32_t s, uint32_t t, const uint32_t *a, uint32_t na, const uint32_t *r, uint32_t nr, uint32_t *ar, uint32_t *rr) { (void)s; (void)t; (void)a; (void)na; (void)r; (void)nr; (void)ar; (void)rr; return NI; }
uint32_t GarlavexUa_MonitoredItem_SetDataChangeFilter(uint32_t s, uint32_t m, int t, int d, double v) { (void)s; (void)m; (void)t; (void)d; (void)v; return NI; }
uint32_t GarlavexUa_Session_Publish(uint32_t h, uint32_t t) { (void)h; (void)t; return NI; }
uint32_t GarlavexUa_Session_Cancel(uint32_t h, uint32_t r, uint32_t *c) { (void)h; (void)r; (void)c; return NI; }
void subs_value_changed(node_t *n) { (void)n; }
void subs_event(const ev_t *e) { (void)e; }
uint32_t subs_event_to(uint32_t sub_id, uint32_t mi, const ev_t *e) { (void)sub_id; (void)mi; (void)e; return NI; }
void subs_session_dropped(uint32_t sid) { (void)sid; }
void subs_session_ended(uint32_t sid) { (void)sid; }
void subs_session_closing(session_t *s) { (void)s; }
void subs_tick(int64_t now) { (void)now; }
