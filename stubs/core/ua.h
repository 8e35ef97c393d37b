/*
 * STAND-IN for the native Core "Garlavex.OpcUa.Core" that src/DLL.cs P/Invokes. The real Core
 * cannot be had here; this header mirrors src/DLL.cs entry point for entry point, and the .c files
 * beside it serve every call from a simulated OPC UA server living in the same process
 * (see ../shared/STANDIN.md). Nothing here is the maker's code.
 */
#ifndef UA_H
#define UA_H
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct UaVariant UaVariant;
typedef struct UaDataValue UaDataValue;
typedef struct UaBrowseResult UaBrowseResult;
typedef struct UaRef UaRef;

typedef struct {
    const char *endpoint_url;
    int security_mode;
    const char *security_policy_uri;
    int user_token_type;
    const char *username;
    const char *password;
    const char *client_cert_path;
    const char *client_key_path;
    const char *server_cert_path;
    uint32_t session_timeout_ms;
    uint32_t connect_timeout_ms;
    uint32_t request_timeout_ms;
    uint32_t keepalive_interval_ms;
    uint32_t auto_reconnect;
    uint32_t reconnect_max_retries;
    uint32_t reconnect_delay_ms;
} SessionConfig;

typedef struct {
    char *application_uri;
    char *product_uri;
    char *application_name;
    int application_type;
    char *gateway_server_uri;
    char *discovery_profile_uri;
    int discovery_url_count;
    char **discovery_urls;
} ApplicationDescriptionNative;

typedef struct {
    char *endpoint_url;
    char *security_policy_uri;
    int security_mode;
    char *server_application_uri;
    char *server_product_uri;
    char *server_application_name;
    int server_application_type;
    uint8_t *server_certificate;
    int server_certificate_len;
    char *transport_profile_uri;
    uint8_t security_level;
    int user_token_count;
    char **user_token_policy_ids;
    int *user_token_types;
} EndpointDescriptionNative;

typedef struct {
    double publishing_interval_ms;
    uint32_t lifetime_count;
    uint32_t max_keep_alive_count;
    uint32_t max_notifications;
    uint8_t priority;
    int publishing_enabled;
} SubscriptionConfig;

typedef struct {
    uint16_t severity;
    const char *message;
    const char *source_name;
    int64_t time;
    const char *event_type;
} GarlavexUaEvent;

typedef struct {
    uint32_t mi_handle;
    uint32_t _pad;
    double sampling_interval_ms;
    uint32_t queue_size;
    int discard_oldest;
} MonitoredItemModifyRequest;

typedef void (*LogCallback)(int level, const char *category, const char *message, void *user_context);
typedef void (*OnSessionStateChange)(uint32_t h, int new_state, uint32_t status, void *user_context);
typedef void (*OnDataChange)(uint32_t sub, uint32_t mi, UaDataValue *data_value, void *user_context);
typedef void (*OnEvent)(uint32_t sub, uint32_t mi, GarlavexUaEvent *ev, void *user_context);

/* Status and version */
EXPORT uint32_t GarlavexUa_Initialize(void);
EXPORT uint32_t GarlavexUa_Shutdown(void);
EXPORT const char *GarlavexUa_GetVersion(void);
EXPORT const char *GarlavexUa_StatusName(uint32_t code);
EXPORT uint32_t GarlavexUa_SetLogCallback(LogCallback callback, void *user_context);
EXPORT uint32_t GarlavexUa_SetLogLevel(int level);

/* Session lifecycle */
EXPORT void GarlavexUa_SessionConfig_Init(SessionConfig *cfg);
EXPORT uint32_t GarlavexUa_Session_Create(const SessionConfig *cfg, uint32_t *out_handle);
EXPORT uint32_t GarlavexUa_Session_Connect(uint32_t h);
EXPORT uint32_t GarlavexUa_Session_Disconnect(uint32_t h);
EXPORT uint32_t GarlavexUa_Session_Close(uint32_t h);
EXPORT int GarlavexUa_Session_GetState(uint32_t h);
EXPORT uint32_t GarlavexUa_Session_SetStateCallback(uint32_t h, OnSessionStateChange cb, void *user_context);

/* Read / Browse */
EXPORT UaDataValue *GarlavexUa_Session_ReadNode(uint32_t h, const char *node_id_str, int attribute, uint32_t *out_status);
EXPORT uint32_t GarlavexUa_Session_WriteNode(uint32_t h, const char *node_id_str, int attribute, const UaVariant *variant);
EXPORT uint32_t GarlavexUa_Session_BrowseNode(uint32_t h, const char *node_id_str, int filter_node_class, UaBrowseResult **out_result);
EXPORT uint32_t GarlavexUa_Session_ReadNodes(uint32_t h, const char **node_id_strs, const uint32_t *attribute_ids, uint32_t count, UaDataValue **out_values);
EXPORT uint32_t GarlavexUa_Session_BrowseNodes(uint32_t h, const char **node_id_strs, uint32_t count, int filter_node_class, UaBrowseResult **out_results);
EXPORT uint32_t GarlavexUa_Session_BrowseWithFilter(uint32_t h, const char *node_id_str, int filter_node_class, int direction, const char *reference_type_id, int include_subtypes, uint32_t result_mask, UaBrowseResult **out_result);
EXPORT uint32_t GarlavexUa_Session_Publish(uint32_t h, uint32_t timeout_ms);
EXPORT uint32_t GarlavexUa_BrowseResult_GetCount(const UaBrowseResult *r);
EXPORT UaRef *GarlavexUa_BrowseResult_GetReference(UaBrowseResult *r, uint32_t index);
EXPORT void GarlavexUa_BrowseResult_Delete(UaBrowseResult *r);
EXPORT const char *GarlavexUa_Ref_GetBrowseName(const UaRef *rd);
EXPORT const char *GarlavexUa_Ref_GetDisplayName(const UaRef *rd);
EXPORT int GarlavexUa_Ref_GetNodeClass(const UaRef *rd);
EXPORT int GarlavexUa_Ref_GetNodeIdString(const UaRef *rd, char *buf, int buf_size);

/* Variant */
EXPORT UaVariant *GarlavexUa_Variant_New(void);
EXPORT void GarlavexUa_Variant_Delete(UaVariant *v);
EXPORT int GarlavexUa_Variant_GetType(const UaVariant *v);
EXPORT int GarlavexUa_Variant_SetBoolean(UaVariant *v, int value);
EXPORT int GarlavexUa_Variant_GetBoolean(const UaVariant *v, int *o);
EXPORT int GarlavexUa_Variant_SetByte(UaVariant *v, uint8_t value);
EXPORT int GarlavexUa_Variant_SetInt16(UaVariant *v, int16_t value);
EXPORT int GarlavexUa_Variant_SetInt32(UaVariant *v, int32_t value);
EXPORT int GarlavexUa_Variant_GetInt32(const UaVariant *v, int32_t *o);
EXPORT int GarlavexUa_Variant_SetUInt32(UaVariant *v, uint32_t value);
EXPORT int GarlavexUa_Variant_GetUInt32(const UaVariant *v, uint32_t *o);
EXPORT int GarlavexUa_Variant_SetInt64(UaVariant *v, int64_t value);
EXPORT int GarlavexUa_Variant_GetInt64(const UaVariant *v, int64_t *o);
EXPORT int GarlavexUa_Variant_SetUInt64(UaVariant *v, uint64_t value);
EXPORT int GarlavexUa_Variant_SetDouble(UaVariant *v, double value);
EXPORT int GarlavexUa_Variant_GetDouble(const UaVariant *v, double *o);
EXPORT int GarlavexUa_Variant_SetFloat(UaVariant *v, float value);
EXPORT int GarlavexUa_Variant_SetString(UaVariant *v, const char *utf8);
EXPORT const char *GarlavexUa_Variant_GetString(UaVariant *v);
EXPORT int GarlavexUa_Variant_SetByteString(UaVariant *v, const uint8_t *data, int length);
EXPORT int GarlavexUa_Variant_GetByteString(const UaVariant *v, const uint8_t **out_data, int32_t *out_len);
EXPORT int GarlavexUa_Variant_SetDateTime(UaVariant *v, int64_t value);
EXPORT int64_t GarlavexUa_Variant_GetDateTime(const UaVariant *v);
EXPORT int GarlavexUa_Variant_SetQualifiedName(UaVariant *v, uint16_t namespace_index, const char *name);
EXPORT int GarlavexUa_Variant_GetQualifiedName(const UaVariant *v, uint16_t *out_ns, const char **out_name);
EXPORT int GarlavexUa_Variant_SetLocalizedText(UaVariant *v, const char *locale, const char *text);
EXPORT int GarlavexUa_Variant_GetLocalizedText(const UaVariant *v, const char **out_locale, const char **out_text);
EXPORT int GarlavexUa_Variant_GetArrayLength(const UaVariant *v);
EXPORT int GarlavexUa_Variant_SetBooleanArray(UaVariant *v, const int *values, int length);
EXPORT int GarlavexUa_Variant_SetInt32Array(UaVariant *v, const int32_t *values, int length);
EXPORT int GarlavexUa_Variant_SetUInt32Array(UaVariant *v, const uint32_t *values, int length);
EXPORT int GarlavexUa_Variant_SetInt64Array(UaVariant *v, const int64_t *values, int length);
EXPORT int GarlavexUa_Variant_SetFloatArray(UaVariant *v, const float *values, int length);
EXPORT int GarlavexUa_Variant_SetDoubleArray(UaVariant *v, const double *values, int length);
EXPORT int GarlavexUa_Variant_SetStringArray(UaVariant *v, const char **values, int length);
EXPORT int GarlavexUa_Variant_GetBooleanArray(const UaVariant *v, int *out, int cap);
EXPORT int GarlavexUa_Variant_GetInt32Array(const UaVariant *v, int32_t *out, int cap);
EXPORT int GarlavexUa_Variant_GetUInt32Array(const UaVariant *v, uint32_t *out, int cap);
EXPORT int GarlavexUa_Variant_GetInt64Array(const UaVariant *v, int64_t *out, int cap);
EXPORT int GarlavexUa_Variant_GetFloatArray(const UaVariant *v, float *out, int cap);
EXPORT int GarlavexUa_Variant_GetDoubleArray(const UaVariant *v, double *out, int cap);
EXPORT const char *GarlavexUa_Variant_GetStringArrayItem(const UaVariant *v, int index);
EXPORT int GarlavexUa_Variant_GetExtensionObject(const UaVariant *v, const char **out_type_id, const uint8_t **out_body, int32_t *out_len);

/* DataValue */
EXPORT UaDataValue *GarlavexUa_DataValue_New(void);
EXPORT void GarlavexUa_DataValue_Delete(UaDataValue *dv);
EXPORT uint32_t GarlavexUa_DataValue_GetStatus(const UaDataValue *dv);
EXPORT int64_t GarlavexUa_DataValue_GetServerTimestamp(const UaDataValue *dv);
EXPORT int64_t GarlavexUa_DataValue_GetSourceTimestamp(const UaDataValue *dv);
EXPORT UaVariant *GarlavexUa_DataValue_GetValue(UaDataValue *dv);

/* Subscriptions / monitored items */
EXPORT void GarlavexUa_SubscriptionConfig_Init(SubscriptionConfig *cfg);
EXPORT uint32_t GarlavexUa_Subscription_Create(uint32_t session, const SubscriptionConfig *cfg, uint32_t *out_sub);
EXPORT uint32_t GarlavexUa_Subscription_Delete(uint32_t sub);
EXPORT uint32_t GarlavexUa_Subscription_SetPublishingMode(uint32_t sub, int enabled);
EXPORT uint32_t GarlavexUa_Subscription_Modify(uint32_t sub, double new_publishing_interval_ms, uint32_t new_lifetime_count,
    uint32_t new_max_keep_alive_count, uint32_t new_max_notifications_per_publish, uint8_t new_priority,
    double *revised_publishing_interval_ms, uint32_t *revised_lifetime_count, uint32_t *revised_max_keep_alive_count);
EXPORT uint32_t GarlavexUa_Subscription_SetMonitoringMode(uint32_t sub, int mode, const uint32_t *mi_handles, uint32_t count, uint32_t *out_results);
EXPORT uint32_t GarlavexUa_Subscription_ModifyMonitoredItems(uint32_t sub, const MonitoredItemModifyRequest *requests, uint32_t count,
    uint32_t *out_results, double *out_revised_sampling_intervals, uint32_t *out_revised_queue_sizes);
EXPORT uint32_t GarlavexUa_Subscription_Republish(uint32_t sub, uint32_t retransmit_sequence_number);
EXPORT uint32_t GarlavexUa_Session_TransferSubscriptions(uint32_t h, const uint32_t *subscription_ids, uint32_t count, int send_initial_values, uint32_t *out_results);
EXPORT uint32_t GarlavexUa_Subscription_AddNode(uint32_t sub, const char *node_id_str, int attr, double sampling_interval_ms, OnDataChange cb, void *user_context, uint32_t *out_mi);
EXPORT uint32_t GarlavexUa_MonitoredItem_Delete(uint32_t sub, uint32_t mi);
EXPORT uint32_t GarlavexUa_Session_StartAutoPublish(uint32_t h);
EXPORT uint32_t GarlavexUa_Session_StopAutoPublish(uint32_t h);
EXPORT uint32_t GarlavexUa_Subscription_AddEventItem(uint32_t sub, const char *object_node_id_str, OnEvent cb, void *user_context, uint32_t *out_mi);
EXPORT uint32_t GarlavexUa_Subscription_AddNodes(uint32_t sub, const char **node_id_strs, const uint32_t *attribute_ids, uint32_t count, OnDataChange single_cb, uint32_t *out_mi, uint32_t *out_item_status);
EXPORT uint32_t GarlavexUa_Subscription_SetTriggering(uint32_t sub, uint32_t trigger_mi, const uint32_t *links_to_add, uint32_t add_count,
    const uint32_t *links_to_remove, uint32_t remove_count, uint32_t *add_results, uint32_t *remove_results);
EXPORT uint32_t GarlavexUa_MonitoredItem_SetDataChangeFilter(uint32_t sub, uint32_t mi, int trigger, int deadband_type, double deadband_value);

/* Namespaces / paths */
EXPORT uint32_t GarlavexUa_Session_LoadNamespaceArray(uint32_t h);
EXPORT uint32_t GarlavexUa_Session_GetNamespaceCount(uint32_t h);
EXPORT const char *GarlavexUa_Session_GetNamespaceUri(uint32_t h, uint32_t index);
EXPORT int GarlavexUa_Session_FindNamespaceIndex(uint32_t h, const char *uri);
EXPORT int GarlavexUa_Session_ResolveBrowsePath(uint32_t h, const char *start_node_id, const char *path, char *out_buf, int buf_size);

/* History */
EXPORT uint32_t GarlavexUa_Session_HistoryReadRaw(uint32_t h, const char *node_id_str, int64_t start_time, int64_t end_time, uint32_t num_values_per_node, int return_bounds, UaDataValue ***out_values_array, uint32_t *out_count);
EXPORT uint32_t GarlavexUa_Session_HistoryReadModified(uint32_t h, const char *node_id_str, int64_t start_time, int64_t end_time, uint32_t num_values_per_node, int return_bounds, UaDataValue ***out_values_array, uint32_t *out_count);
EXPORT uint32_t GarlavexUa_Session_HistoryReadAtTime(uint32_t h, const char *node_id_str, const int64_t *req_times, uint32_t time_count, int use_simple_bounds, UaDataValue ***out_values_array, uint32_t *out_count);
EXPORT uint32_t GarlavexUa_Session_HistoryReadProcessed(uint32_t h, const char *node_id_str, int64_t start_time, int64_t end_time, double processing_interval_ms, const char *aggregate_type_node_id, UaDataValue ***out_values_array, uint32_t *out_count);
EXPORT uint32_t GarlavexUa_Session_HistoryReadEvents(uint32_t h, const char *node_id_str, int64_t start_time, int64_t end_time, uint32_t num_values_per_node, GarlavexUaEvent ***out_events_array, uint32_t *out_count);
EXPORT void GarlavexUa_EventArray_Delete(GarlavexUaEvent **arr, uint32_t count);
EXPORT uint32_t GarlavexUa_Session_HistoryUpdateData(uint32_t h, const char *node_id_str, int update_type, UaDataValue **values, uint32_t count, uint32_t *out_results);
EXPORT uint32_t GarlavexUa_Session_HistoryDeleteRange(uint32_t h, const char *node_id_str, int64_t start_time, int64_t end_time, int is_delete_modified);

/* NodeId parsing, method call */
EXPORT int GarlavexUa_NodeId_ParseString(const char *text, void *out_nodeid);
EXPORT void GarlavexUa_NodeId_ClearExport(void *nodeid);
EXPORT uint32_t GarlavexUa_Session_Call(uint32_t h, const void *object_id, const void *method_id, UaVariant **input_args, uint32_t input_count, UaVariant **out_args, uint32_t *out_count, uint32_t *out_status);

/* Deallocation */
EXPORT void GarlavexUa_Free(void *ptr);
EXPORT void GarlavexUa_DataValueArray_Delete(UaDataValue **arr, uint32_t count);
EXPORT void GarlavexUa_VariantArray_Delete(UaVariant **arr, uint32_t count);

/* Discovery */
EXPORT uint32_t GarlavexUa_Discovery_GetEndpoints(const char *endpoint_url, uint32_t timeout_ms, void **out_result);
EXPORT uint32_t GarlavexUa_GetEndpointsResult_GetCount(const void *r);
EXPORT EndpointDescriptionNative *GarlavexUa_GetEndpointsResult_GetEndpoint(void *r, uint32_t index);
EXPORT void GarlavexUa_GetEndpointsResult_Delete(void *r);
EXPORT uint32_t GarlavexUa_Discovery_FindServers(const char *endpoint_url, uint32_t timeout_ms, void **out_result);
EXPORT uint32_t GarlavexUa_FindServersResult_GetCount(const void *r);
EXPORT ApplicationDescriptionNative *GarlavexUa_FindServersResult_GetServer(void *r, uint32_t index);
EXPORT void GarlavexUa_FindServersResult_Delete(void *r);

/* Session extensions */
EXPORT uint32_t GarlavexUa_Session_Cancel(uint32_t h, uint32_t request_handle, uint32_t *out_cancelled_count);
EXPORT uint32_t GarlavexUa_Session_BrowseNext(uint32_t h, int release, const uint8_t *cp, int cp_len, UaBrowseResult **out_result);
EXPORT const uint8_t *GarlavexUa_BrowseResult_GetContinuationPoint(const UaBrowseResult *r, int *out_len);
EXPORT uint32_t GarlavexUa_Session_TranslateBrowsePaths(uint32_t h, const char **starting_node_ids, const char **browse_paths, uint32_t count, char ***out_node_ids, uint32_t *out_status_per_path);
EXPORT uint32_t GarlavexUa_Session_RegisterNodes(uint32_t h, const char **node_ids_to_register, uint32_t count, char ***out_registered_node_ids);
EXPORT uint32_t GarlavexUa_Session_UnregisterNodes(uint32_t h, const char **registered_node_ids, uint32_t count);
EXPORT uint32_t GarlavexUa_Session_ReadAttributeWithRange(uint32_t h, const char *node_id_str, int attribute, const char *index_range, UaDataValue **out_value);
EXPORT uint32_t GarlavexUa_Session_WriteAttributeWithRange(uint32_t h, const char *node_id_str, int attribute, const char *index_range, const UaVariant *variant);

#endif
