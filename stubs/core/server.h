/*
 * STAND-IN for the native Core: the internal model of the simulated OPC UA server that the
 * stand-in library serves in-process (see ../shared/STANDIN.md). Shared by the .c files here.
 */
#ifndef SERVER_H
#define SERVER_H
#include <pthread.h>
#include <stddef.h>
#include "ua.h"

/* ---- status codes (OPC UA standard numbers; 0x8F... are the Core's own) ---- */
#define SC_GOOD                     0x00000000u
#define SC_BAD_UNEXPECTED           0x80010000u
#define SC_BAD_INTERNAL             0x80020000u
#define SC_BAD_OUT_OF_MEMORY        0x80030000u
#define SC_BAD_COMMUNICATION        0x80050000u
#define SC_BAD_TIMEOUT              0x800A0000u
#define SC_BAD_SERVICE_UNSUPPORTED  0x800B0000u
#define SC_BAD_SERVER_NOT_CONNECTED 0x800D0000u
#define SC_BAD_NOTHING_TO_DO        0x800F0000u
#define SC_BAD_CERTIFICATE_INVALID  0x80120000u
#define SC_BAD_USER_ACCESS_DENIED   0x801F0000u
#define SC_BAD_IDENTITY_REJECTED    0x80210000u
#define SC_BAD_SESSION_ID_INVALID   0x80250000u
#define SC_BAD_SESSION_CLOSED       0x80260000u
#define SC_BAD_SUBSCRIPTION_INVALID 0x80280000u
#define SC_BAD_NODE_ID_INVALID      0x80330000u
#define SC_BAD_NODE_ID_UNKNOWN      0x80340000u
#define SC_BAD_ATTRIBUTE_INVALID    0x80350000u
#define SC_BAD_INDEX_RANGE_INVALID  0x80360000u
#define SC_BAD_INDEX_RANGE_NO_DATA  0x80370000u
#define SC_BAD_NOT_READABLE         0x803A0000u
#define SC_BAD_NOT_WRITABLE         0x803B0000u
#define SC_BAD_OUT_OF_RANGE         0x803C0000u
#define SC_BAD_NOT_SUPPORTED        0x803D0000u
#define SC_BAD_NOT_FOUND            0x803E0000u
#define SC_BAD_MONITORED_ITEM_INVALID 0x80420000u
#define SC_BAD_FILTER_NOT_ALLOWED   0x80450000u
#define SC_BAD_CONTINUATION_INVALID 0x804A0000u
#define SC_BAD_NO_CONTINUATION      0x804B0000u
#define SC_BAD_REFTYPE_INVALID      0x804C0000u
#define SC_BAD_SECURITY_MODE_REJECTED   0x80540000u
#define SC_BAD_SECURITY_POLICY_REJECTED 0x80550000u
#define SC_BAD_NO_MATCH             0x806F0000u
#define SC_BAD_HISTORY_UNSUPPORTED  0x80720000u
#define SC_BAD_TYPE_MISMATCH        0x80740000u
#define SC_BAD_METHOD_INVALID       0x80750000u
#define SC_BAD_ARGUMENTS_MISSING    0x80760000u
#define SC_BAD_TOO_MANY_SUBSCRIPTIONS 0x80770000u
#define SC_BAD_NO_SUBSCRIPTION      0x80790000u
#define SC_BAD_SEQUENCE_UNKNOWN     0x807A0000u
#define SC_BAD_MESSAGE_NOT_AVAILABLE 0x807B0000u
#define SC_BAD_TCP_URL_INVALID      0x80830000u
#define SC_BAD_NO_DATA              0x809B0000u
#define SC_BAD_DATA_LOST            0x809D0000u
#define SC_BAD_ENTRY_EXISTS         0x809F0000u
#define SC_BAD_NO_ENTRY_EXISTS      0x80A00000u
#define SC_BAD_INVALID_ARGUMENT     0x80AB0000u
#define SC_BAD_CONNECTION_REJECTED  0x80AC0000u
#define SC_BAD_DISCONNECT           0x80AD0000u
#define SC_BAD_CONNECTION_CLOSED    0x80AE0000u
#define SC_BAD_INVALID_STATE        0x80AF0000u
#define SC_BAD_TOO_MANY_ARGUMENTS   0x80E50000u
#define SC_BAD_EVENT_ID_UNKNOWN     0x809A0000u
#define SC_BAD_CONDITION_ALREADY_DISABLED 0x80980000u
#define SC_BAD_CONDITION_DISABLED   0x80990000u
#define SC_BAD_CONDITION_ALREADY_ENABLED  0x80CC0000u
#define SC_BAD_CONDITION_BRANCH_ALREADY_ACKED 0x80CF0000u
#define SC_BAD_CONDITION_BRANCH_ALREADY_CONFIRMED 0x80D00000u
#define SC_BAD_CONDITION_ALREADY_SHELVED  0x80D10000u
#define SC_BAD_CONDITION_NOT_SHELVED      0x80D20000u
#define SC_BAD_SHELVING_TIME_OUT_OF_RANGE 0x80D30000u
#define SC_BAD_AGGREGATE_NOT_SUPPORTED    0x80D50000u
#define SC_BAD_BOUND_NOT_FOUND      0x80D70000u
#define SC_BAD_NOT_IMPLEMENTED      0x80400000u
#define SC_GOOD_ENTRY_INSERTED      0x00A20000u
#define SC_GOOD_ENTRY_REPLACED      0x00A30000u
#define SC_GOOD_NO_DATA             0x00A50000u
#define SC_GOOD_MORE_DATA           0x00A60000u
#define SC_INVALID_HANDLE           0x8F000003u
#define SC_INVALID_ARGUMENT         0x8F000004u
#define SC_OUT_OF_MEMORY            0x8F000005u
#define SC_NOT_IMPLEMENTED          0x8F000006u
#define IS_BAD(s) (((s) & 0x80000000u) != 0)

/* ---- builtin types, attributes, node classes ---- */
enum { T_NULL, T_BOOLEAN, T_SBYTE, T_BYTE, T_INT16, T_UINT16, T_INT32, T_UINT32, T_INT64, T_UINT64,
       T_FLOAT, T_DOUBLE, T_STRING, T_DATETIME, T_GUID, T_BYTESTRING, T_XML, T_NODEID, T_EXPNODEID,
       T_STATUSCODE, T_QNAME, T_LTEXT, T_EXTOBJ, T_DATAVALUE, T_VARIANT, T_DIAG };
static inline int type_is_int(int t) { return t >= T_SBYTE && t <= T_UINT64; }
enum { A_NODEID = 1, A_NODECLASS, A_BROWSENAME, A_DISPLAYNAME, A_DESCRIPTION, A_EVENTNOTIFIER = 12,
       A_VALUE, A_DATATYPE, A_VALUERANK, A_ACCESSLEVEL = 17, A_USERACCESSLEVEL, A_HISTORIZING = 20,
       A_EXECUTABLE, A_DATATYPEDEFINITION = 23 };
enum { NC_OBJECT = 1, NC_VARIABLE = 2, NC_METHOD = 4, NC_OBJECTTYPE = 8, NC_VARIABLETYPE = 16,
       NC_REFERENCETYPE = 32, NC_DATATYPE = 64, NC_VIEW = 128 };
/* reference types (namespace 0 numeric ids) */
enum { R_REFERENCES = 31, R_NONHIERARCHICAL = 32, R_HIERARCHICAL = 33, R_HASCHILD = 34,
       R_ORGANIZES = 35, R_HASEVENTSOURCE = 36, R_HASTYPEDEFINITION = 40, R_AGGREGATES = 44,
       R_HASSUBTYPE = 45, R_HASPROPERTY = 46, R_HASCOMPONENT = 47, R_HASNOTIFIER = 48 };
/* session states as src/types.cs SessionState numbers them */
enum { SS_DISCONNECTED, SS_CONNECTING, SS_CONNECTED, SS_RECONNECTING, SS_CLOSING, SS_FAILED };
/* log levels as src/types.cs OpcUaEventSeverity numbers them (Logging uses it) */
enum { LOG_TRACE, LOG_DEBUG, LOG_INFO, LOG_WARN, LOG_ERROR, LOG_FATAL };

/* ---- values ---- */
typedef struct {
    int64_t i;      /* Boolean, integers (UInt64 as its bits), DateTime, StatusCode, QualifiedName ns */
    double d;       /* Float, Double */
    char *s;        /* String/XmlElement/NodeId/Guid text, ByteString bytes, QualifiedName name,
                       LocalizedText text, ExtensionObject type id */
    char *s2;       /* LocalizedText locale, ExtensionObject body */
    int32_t len;    /* ByteString length, ExtensionObject body length */
} UaScalar;

struct UaVariant {
    int type;       /* builtin type id, T_NULL when empty */
    int32_t n;      /* -1 for a scalar, else the array length */
    UaScalar v;     /* the scalar */
    UaScalar *a;    /* the array items */
    char *text;     /* text handed out by GetString (owned, replaced on each call) */
};

struct UaDataValue {
    UaVariant value;
    uint32_t status;
    int64_t source_ts, server_ts;
};

void var_init(UaVariant *v);
void var_clear(UaVariant *v);
int  var_copy(UaVariant *dst, const UaVariant *src);          /* deep copy, 1 on success */
int  var_equal(const UaVariant *a, const UaVariant *b);
int  var_to_double(const UaVariant *v, double *out);          /* numeric scalar → double */
int  var_to_int64(const UaVariant *v, int64_t *out);          /* integer scalar → int64 */
void var_set_scalar(UaVariant *v, int type, const UaScalar *s); /* deep copies s */
void var_set_string(UaVariant *v, int type, const char *s);   /* String, XmlElement, NodeId text */
void var_set_bytes(UaVariant *v, const void *bytes, int32_t len); /* ByteString */
void var_set_int(UaVariant *v, int type, int64_t i);
void var_set_double(UaVariant *v, int type, double d);
void var_set_ltext(UaVariant *v, const char *locale, const char *text);
void var_set_qname(UaVariant *v, uint16_t ns, const char *name);
void var_set_extobj(UaVariant *v, const char *type_id, const void *body, int32_t len);
/* Bytes of a ByteString value, or of a String whose characters are bytes (ISO-8859-1); malloc'd. */
uint8_t *var_bytes(const UaVariant *v, int32_t *len);
UaDataValue *dv_new(void);
void dv_free(UaDataValue *dv);
int  dv_copy(UaDataValue *dst, const UaDataValue *src);
void scalar_clear(int type, UaScalar *s);
int  scalar_copy(int type, UaScalar *dst, const UaScalar *src);

/* ---- address space ---- */
typedef struct node node_t;
typedef struct { int type; node_t *target; int forward; } ref_t;

struct node {
    char *id;                   /* canonical node id text */
    int nclass;
    uint16_t bns; char *bname;  /* browse name */
    char *dname, *desc;         /* display name, description */
    char *type_def;             /* HasTypeDefinition target id text, or NULL */
    char *data_type;            /* DataType id text (variables) */
    int vtype;                  /* builtin type of the value, T_VARIANT for BaseDataType */
    int rank;                   /* value rank: -1 scalar, 1 array */
    uint8_t access;             /* AccessLevel: 1 read, 2 write, 4 history read */
    char *writer;               /* user that alone may write, or NULL */
    int historizing, executable;
    uint8_t notifier;           /* EventNotifier */
    UaDataValue dv;             /* current value of a variable */
    uint8_t *dtdef; int32_t dtdef_len; /* StructureDefinition body (DataType nodes) */
    char *dtdef_enc;            /* its default encoding id */
    char *fields;               /* the structure's field list as the setup file gives it */
    char *handler;              /* method handler name */
    int n_in, n_out; int *in_types, *out_types; char **in_names, **out_names; /* method signature */
    ref_t *refs; int n_refs, cap_refs;
    void *hist;                 /* history.c's per-node store */
    node_t *next;
};

typedef struct {                /* an alarm binding from the setup file */
    node_t *condition, *source, *shelving;
    double limit;
    uint16_t severity;
    char *message;
} alarm_cfg_t;

typedef struct {                /* a file object binding from the setup file */
    node_t *object;
    char *path;
} file_cfg_t;

typedef struct {                /* a user from the setup file */
    char *name, *password;
} user_cfg_t;

typedef struct server {
    char **endpoints; int n_endpoints;
    user_cfg_t *users; int n_users;
    char **ns; int n_ns;        /* namespace array */
    int page_size;
    char *app_uri, *product_uri, *app_name;
    node_t *nodes;              /* all nodes, a list */
    alarm_cfg_t *alarms; int n_alarms;
    file_cfg_t *files; int n_files;
    char *dir;                  /* folder of the setup file */
    /* run state */
    int accepting;              /* 0 while restarting: no session is taken */
    int64_t drop_at, return_at; /* pending restart times (FILETIME), 0 = none */
    uint32_t next_sid;          /* server session ids */
} server_t;

extern server_t g_srv;
extern pthread_mutex_t g_lock;  /* recursive; guards the server and all sessions */
#define LOCK()   pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

node_t *node_find(const char *id_text);           /* canonicalizes; also finds registered aliases */
node_t *node_find_canon(const char *canon);
node_t *node_lookup(const char *id_text, uint32_t *st);  /* node_find for a service: *st gets Good,
                                                            BadNodeIdInvalid or BadNodeIdUnknown */
int     nodeid_canon(const char *in, char *out, size_t cap); /* 1 when the text is a valid node id */
void    node_add_ref(node_t *src, int type, node_t *dst);     /* adds forward + inverse */
int     reftype_is_subtype(int type, int base);               /* type == base or below it */
int     node_is_below(const node_t *n, const node_t *ancestor); /* hierarchical descendant (or same) */
char   *node_qname_text(const node_t *n);                     /* "Name" or "ns:Name", malloc'd */
node_t *node_child(const node_t *parent, const char *bname);  /* forward hierarchical child by browse
                                                                 name ("Name" or "ns:Name") */
void    alias_add(const char *alias_canon, node_t *n);        /* RegisterNodes aliases (lock held) */
int     alias_remove(const char *alias_canon);                /* 1 when it existed */

int      space_has_attr(const node_t *n, int attr);
/* Reads an attribute into out (deep copy); user is the reading session's user or NULL. */
uint32_t space_read(node_t *n, int attr, const char *user, UaDataValue *out);
/* Writes the Value of a variable: access, user and type checks, stamps, history, subscriptions,
   alarms. Called with the lock held. */
uint32_t space_write_value(node_t *n, const UaVariant *v, const char *user);
/* Sets a value from inside the server (no access checks); feeds subscriptions and history. */
void     space_set_value(node_t *n, const UaVariant *v);
/* space_set_value when the value differs; nothing for a NULL node */
void     space_update(node_t *n, const UaVariant *v);
void     space_update_int(node_t *n, int type, int64_t i);
void     space_update_double(node_t *n, double d);
void     space_update_ltext(node_t *n, const char *text);
/* 1 when v may be stored in a variable of builtin type vtype and rank; converts ByteString text. */
int      space_coerce(int vtype, int rank, const UaVariant *v, UaVariant *out);
int      type_from_name(const char *name);          /* "Double" → T_DOUBLE, 0 if unknown */
int      type_from_datatype_id(const char *id);     /* "i=11" → T_DOUBLE, T_VARIANT for i=24 */
int      space_load(const char *path);              /* parses the setup file into g_srv */

/* ---- sessions ---- */
typedef struct session {
    uint32_t handle;
    char *url, *policy, *user, *password, *cert, *key;
    int mode, token_type;
    SessionConfig cfg;
    int state;                  /* client-side SessionState */
    int lost;                   /* the server dropped its session; a Connect resumes reconnecting */
    uint32_t sid;               /* server session id, 0 = none */
    OnSessionStateChange cb; void *cb_ctx;
    pthread_t watch; int watch_on, watch_stop;
    pthread_cond_t wake;
    void *subs;                 /* subs.c's per-session data (auto publish) */
    char **ns; int n_ns;        /* namespace array as loaded */
    struct session *next;
} session_t;

session_t *sess_get(uint32_t h);                 /* lock held */
uint32_t   sess_check(session_t *s);             /* Good, BadServerNotConnected, BadSessionIdInvalid */
int        sid_alive(uint32_t sid);              /* is this server session id live */
int64_t    now_filetime(void);
void       sleep_ms(int ms);
void       log_msg(int level, const char *category, const char *fmt, ...); /* call WITHOUT the lock */
/* the server restart (RequestServerStateChange): state, estimated return, seconds, reason, restart */
uint32_t   srv_state_change(int state, int64_t estimated_return, uint32_t seconds, const char *reason, int restart);

/* ---- events ---- */
typedef struct {
    GarlavexUaEvent pub;        /* strings owned by the record; records are never freed */
    node_t *source;
    uint8_t event_id[16];
    node_t *condition;          /* the condition that raised it, or NULL */
} ev_t;
/* Records and delivers an event (lock held). Returns the record. */
ev_t *ev_emit(node_t *source, uint16_t severity, const char *message, const char *event_type, node_t *condition);
extern ev_t **g_events; extern int g_n_events;   /* the event log, oldest first */

/* ---- method calls ---- */
typedef uint32_t (*method_fn)(session_t *s, node_t *object, node_t *method,
                              UaVariant **in, uint32_t n_in, UaVariant **out, uint32_t *n_out);
/* methods.c: the handler of a method node's "handler" name, or NULL */
method_fn methods_find(const char *name);

/* ---- hooks: subs.c ---- */
void subs_value_changed(node_t *n);              /* lock held: a value changed */
void subs_event(const ev_t *e);                  /* lock held: an event happened */
/* lock held: queue an event to one subscription (mi 0 = all its event items) */
uint32_t subs_event_to(uint32_t sub_id, uint32_t mi, const ev_t *e);
void subs_session_dropped(uint32_t sid);         /* lock held: server dropped the session */
void subs_session_ended(uint32_t sid);           /* lock held: session closed by its client */
void subs_session_closing(session_t *s);         /* WITHOUT the lock: stop auto publish */
void subs_tick(int64_t now);                     /* WITHOUT the lock, from the server thread */

/* ---- hooks: methods.c (alarms) and history.c ---- */
void alarm_on_value(node_t *n);                  /* lock held: a variable's value changed */
void alarm_tick(int64_t now);                    /* WITHOUT the lock, from the server thread */
void hist_append(node_t *n, const UaDataValue *dv); /* lock held: a historizing variable changed */

/* binary encoding (OPC UA binary) */
typedef struct { uint8_t *p; size_t n, cap; } buf_t;
void buf_put(buf_t *b, const void *data, size_t n);
void buf_u8(buf_t *b, uint8_t v);
void buf_u16(buf_t *b, uint16_t v);
void buf_u32(buf_t *b, uint32_t v);
void buf_u64(buf_t *b, uint64_t v);
void buf_str(buf_t *b, const char *s);            /* Int32 length + UTF-8, NULL → -1 */
void buf_nodeid(buf_t *b, const char *canon);
void buf_ltext(buf_t *b, const char *locale, const char *text);

/* small helpers */
char *xstrdup(const char *s);
void *xcalloc(size_t n, size_t size);
char *xprintf(const char *fmt, ...);
#endif
