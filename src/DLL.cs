/*
 * Declares P/Invoke bindings that expose a native OPC UA client library's session, read, write,
 * browse, subscription, history, discovery and variant functions to managed code. Each import uses
 * the cdecl convention. Strings cross either through LPUTF8Str marshaling or as raw IntPtr fields
 * and returns. The library hands out two kinds of reference: uint handles for sessions,
 * subscriptions and monitored items, and opaque IntPtr values for results, variants and data
 * values, which are read through accessor imports and released through the Delete and Free imports
 * declared here. The structs copy native layouts field for field, so their field order and types
 * must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace FenleVo;

/// <summary>
/// Garlavex.OpcUa C API を適正化した DLL ラッパーです。
/// </summary>
internal static class DLL
{
    /// <summary>
    /// The name carries no extension or prefix. The .NET runtime probes platform-specific forms,
    /// such as a .dll file on Windows or a lib-prefixed .so on Linux, so this one constant serves
    /// each platform.
    /// </summary>
    private const string Lib = "Garlavex.OpcUa.Core";
    /// <summary>
    /// Shared by every DllImport below. The callback delegates spell out CallingConvention.Cdecl
    /// directly and must stay in step with it. On 32-bit x86 the conventions differ in who pops the
    /// arguments, so a mismatch unbalances the stack.
    /// </summary>
    private const CallingConvention Cc = CallingConvention.Cdecl;

    // ========== Structures ==========

    [StructLayout(LayoutKind.Sequential)]
    public struct SessionConfig
    {
        /// <summary>
        /// String fields are raw pointers rather than marshaled strings. The caller must put
        /// NUL-terminated text in unmanaged memory, for example with Marshal.StringToCoTaskMemUTF8
        /// to match the LPUTF8Str parameters elsewhere. It must keep that memory alive at least
        /// through the call that receives this struct, and free it afterwards.
        /// </summary>
        public IntPtr endpoint_url;
        /// <summary>
        /// security_mode and user_token_type take raw int codes. No managed enum constrains them,
        /// so any value passes through unchecked.
        /// </summary>
        public int security_mode;
        public IntPtr security_policy_uri;
        public int user_token_type;
        public IntPtr username;
        public IntPtr password;
        public IntPtr client_cert_path;
        public IntPtr client_key_path;
        public IntPtr server_cert_path;
        /// <summary>
        /// The timing fields are unsigned 32-bit, so a millisecond value tops out at 4,294,967,295,
        /// about 49.7 days.
        /// </summary>
        public uint session_timeout_ms;
        public uint connect_timeout_ms;
        public uint request_timeout_ms;
        public uint keepalive_interval_ms;
        /// <summary>
        /// auto_reconnect is a four-byte uint rather than a bool. This keeps the fields after it at
        /// the offsets the native struct uses.
        /// </summary>
        public uint auto_reconnect;
        public uint reconnect_max_retries;
        public uint reconnect_delay_ms;
    }

    /// <summary>
    /// Read with Marshal.PtrToStructure. On 64-bit, the sequential layout puts application_type at
    /// offset 24 and pads to 32 for gateway_server_uri. discovery_url_count sits at 48 and is
    /// padded so discovery_urls lands at 56, for 64 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ApplicationDescriptionNative
    {
        public IntPtr application_uri;
        public IntPtr product_uri;
        public IntPtr application_name;
        public int application_type;
        public IntPtr gateway_server_uri;
        public IntPtr discovery_profile_uri;
        /// <summary>
        /// This is the entry count for the block at discovery_urls. A zero count means there is
        /// nothing to read there.
        /// </summary>
        public int discovery_url_count;
        public IntPtr discovery_urls;
    }

    /// <summary>
    /// On 64-bit the layout gives these offsets: endpoint_url 0, security_mode 16,
    /// server_application_type 48, server_certificate 56, transport_profile_uri 72, security_level
    /// 80, user_token_count 84 and user_token_types 96, for 104 bytes in total. Reordering or
    /// retyping any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EndpointDescriptionNative
    {
        public IntPtr endpoint_url;
        public IntPtr security_policy_uri;
        public int security_mode;
        public IntPtr server_application_uri;
        public IntPtr server_product_uri;
        public IntPtr server_application_name;
        public int server_application_type;
        /// <summary>
        /// Points to server_certificate_len bytes. Copy them into a byte array of that length with
        /// Marshal.Copy.
        /// </summary>
        public IntPtr server_certificate;
        public int server_certificate_len;
        public IntPtr transport_profile_uri;
        public byte security_level;
        /// <summary>
        /// These fill the three bytes after security_level so the int that follows starts on a
        /// four-byte boundary at offset 84. They are private and carry no data.
        /// </summary>
        private byte _p1, _p2, _p3;
        public int user_token_count;
        public IntPtr user_token_policy_ids;
        public IntPtr user_token_types;
    }

    /// <summary>
    /// SubscriptionConfig_Init takes this struct by ref, so it can write into the caller's copy.
    /// Call it before assigning fields, or it may overwrite them. The offsets are: interval 0,
    /// lifetime 8, keep-alive 12, notifications 16, priority 20, publishing_enabled 24. The
    /// double's eight-byte alignment rounds the size up to 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SubscriptionConfig
    {
        public double publishing_interval_ms;
        public uint lifetime_count;
        public uint max_keep_alive_count;
        public uint max_notifications;
        public byte priority;
        /// <summary>
        /// These fill bytes 21 to 23 after the one-byte priority, so publishing_enabled stays at
        /// offset 24.
        /// </summary>
        private byte _p1, _p2, _p3;
        public int publishing_enabled;
    }

    /// <summary>
    /// On 64-bit, severity takes two bytes and is followed by six bytes of implicit padding. That
    /// puts message at 8, source_name at 16, time at 24 and event_type at 32, for 40 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GarlavexUaEvent
    {
        public ushort severity;
        public IntPtr message;
        public IntPtr source_name;
        public long time;
        public IntPtr event_type;
    }

    /// <summary>
    /// Each entry is 24 bytes: handle 0, pad 4, sampling interval 8, queue size 16, discard_oldest
    /// 20. Entries written with Marshal.StructureToPtr at steps of Marshal.SizeOf form the kind of
    /// block the requests and count parameters of ModifyMonitoredItems describe.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitoredItemModifyRequest
    {
        public uint mi_handle;
        /// <summary>
        /// This makes the four bytes before the double explicit, so sampling_interval_ms sits at
        /// offset 8.
        /// </summary>
        private uint _pad;
        public double sampling_interval_ms;
        public uint queue_size;
        /// <summary>
        /// An int flag, not a bool, so it keeps a fixed four-byte size in the native layout.
        /// </summary>
        public int discard_oldest;
    }

    // ========== Callback delegates ==========

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(int level, [MarshalAs(UnmanagedType.LPUTF8Str)] string category, [MarshalAs(UnmanagedType.LPUTF8Str)] string message, IntPtr user_context);
    /// <summary>
    /// A delegate passed to native code becomes a function pointer the garbage collector does not
    /// track. The caller must keep a managed reference to it for as long as the library may invoke
    /// it; otherwise the call lands in collected memory. This holds for every callback type here.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnSessionStateChange(uint h, int new_state, uint status, IntPtr user_context);
    /// <summary>
    /// sub and mi are uint handles, so one handler can serve many items. data_value is an opaque
    /// pointer of the kind the DataValue_* accessors take.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnDataChange(uint sub, uint mi, IntPtr data_value, IntPtr user_context);
    /// <summary>
    /// Uses the same sub and mi pairing as OnDataChange. Subscription_AddEventItem is the import
    /// that takes this delegate type.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnEvent(uint sub, uint mi, IntPtr ev_ptr, IntPtr user_context);

    // ========== Status and version ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Initialize();

    /// <summary>
    /// Like Initialize, this takes no handle and returns a uint in the same form as the other
    /// status-returning imports. Nothing in this class enforces calling Initialize first or pairing
    /// the two.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Shutdown();

    /// <summary>
    /// Declared as IntPtr so the marshaller does not try to free the returned text with
    /// CoTaskMemFree, as it would for a string return type. Convert it with
    /// Marshal.PtrToStringUTF8.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_GetVersion();

    /// <summary>
    /// Maps a uint result code to a text pointer returned the same way as GetVersion. It is handy
    /// for logging the uint results of the Session_* and Subscription_* calls.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_StatusName(uint code);

    /// <summary>
    /// category and message are marshaled from UTF-8 into new managed strings on each call, so the
    /// handler can keep them. user_context is an opaque IntPtr; a GCHandle passed through
    /// GCHandle.ToIntPtr is one way to carry a managed object in it.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_SetLogCallback(LogCallback callback, IntPtr user_context);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_SetLogLevel(int level);

    // ========== Session lifecycle ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_SessionConfig_Init(ref SessionConfig cfg);

    /// <summary>
    /// cfg goes by ref, and out_handle receives the uint that every Session_* import takes as h.
    /// SessionConfig_Init also takes the struct by ref, so calling it before assigning fields keeps
    /// it from overwriting them.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Create(ref SessionConfig cfg, out uint out_handle);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Connect(uint h);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Disconnect(uint h);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Close(uint h);

    /// <summary>
    /// Returns an int state directly rather than a uint status. It uses the same int type as
    /// new_state in OnSessionStateChange.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Session_GetState(uint h);

    /// <summary>
    /// Registers per session handle. The delegate passed here must stay referenced while the
    /// session exists.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_SetStateCallback(uint h, OnSessionStateChange cb, IntPtr user_context);

    // ========== Read / Browse ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Session_ReadNode(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int attribute, out uint out_status);

    /// <summary>
    /// variant is a native variant pointer, such as one from Variant_New, filled by a Variant_Set*
    /// call before the write.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_WriteNode(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int attribute, IntPtr variant);

    /// <summary>
    /// out_result is an opaque result read through BrowseResult_GetCount and
    /// BrowseResult_GetReference, and released with BrowseResult_Delete. filter_node_class is a raw
    /// int code.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_BrowseNode(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int filter_node_class, out IntPtr out_result);

    /// <summary>
    /// Batch form. node_id_strs, attribute_ids and out_values are caller-built unmanaged arrays
    /// with count entries each. count is a uint, so an int length must be converted.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_ReadNodes(uint h, IntPtr node_id_strs, IntPtr attribute_ids, uint count, IntPtr out_values);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_BrowseNodes(uint h, IntPtr node_id_strs, uint count, int filter_node_class, IntPtr out_results);

    /// <summary>
    /// include_subtypes is an int flag and result_mask a uint bitmask. A null reference_type_id
    /// string arrives at the native side as a null pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_BrowseWithFilter(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int filter_node_class, int direction, [MarshalAs(UnmanagedType.LPUTF8Str)] string reference_type_id, int include_subtypes, uint result_mask, out IntPtr out_result);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Publish(uint h, uint timeout_ms);

    /// <summary>
    /// Valid indexes for GetReference run from 0 to this count minus one. Each reference pointer is
    /// read through the Ref_* accessors.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_BrowseResult_GetCount(IntPtr r);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_BrowseResult_GetReference(IntPtr r, uint index);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_BrowseResult_Delete(IntPtr r);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Ref_GetBrowseName(IntPtr rd);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Ref_GetDisplayName(IntPtr rd);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Ref_GetNodeClass(IntPtr rd);

    /// <summary>
    /// Writes into a caller-provided buffer of buf_size bytes, for example one from
    /// Marshal.AllocHGlobal, which the caller also frees. buf_size must not exceed the buffer's
    /// real size. The int return is the call's only result.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Ref_GetNodeIdString(IntPtr rd, IntPtr buf, int buf_size);

    // ========== Variant ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Variant_New();

    /// <summary>
    /// Variant_New and Variant_Delete bracket a variant's life. The Set and Get functions return
    /// int, unlike the uint results of the session calls.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_Variant_Delete(IntPtr v);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetType(IntPtr v);

    /// <summary>
    /// Booleans cross the boundary as int, as does GetBoolean's out value. This avoids a C# bool,
    /// whose marshaled size depends on the marshaling in use.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetBoolean(IntPtr v, int value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetBoolean(IntPtr v, out int o);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetByte(IntPtr v, byte value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetInt16(IntPtr v, short value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetInt32(IntPtr v, int value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetInt32(IntPtr v, out int o);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetUInt32(IntPtr v, uint value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetUInt32(IntPtr v, out uint o);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetInt64(IntPtr v, long value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetInt64(IntPtr v, out long o);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetUInt64(IntPtr v, ulong value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetDouble(IntPtr v, double value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetDouble(IntPtr v, out double o);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetFloat(IntPtr v, float value);

    /// <summary>
    /// The marshaller converts the string into a temporary NUL-terminated UTF-8 buffer that lives
    /// only for this call.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetString(IntPtr v, [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8);

    /// <summary>
    /// Returned as a raw pointer for the same reason as GetVersion. Read it with
    /// Marshal.PtrToStringUTF8.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Variant_GetString(IntPtr v);

    /// <summary>
    /// [In] moves bytes only toward native code. length should not exceed data.Length, because the
    /// marshaller pins or copies just data.Length bytes.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetByteString(IntPtr v, [In] byte[] data, int length);

    /// <summary>
    /// Yields a pointer and a byte count. Copy with Marshal.Copy(out_data, buffer, 0, out_len) into
    /// a new byte[out_len].
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetByteString(IntPtr v, out IntPtr out_data, out int out_len);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetDateTime(IntPtr v, long value);

    /// <summary>
    /// Returns the long directly rather than through an out parameter beside an int result. This is
    /// the same shape as the DataValue timestamp getters.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern long GarlavexUa_Variant_GetDateTime(IntPtr v);

    // ========== DataValue ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_DataValue_New();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_DataValue_Delete(IntPtr dv);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_DataValue_GetStatus(IntPtr dv);

    /// <summary>
    /// Timestamps come back as raw long values, in the same form Variant_GetDateTime uses.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern long GarlavexUa_DataValue_GetServerTimestamp(IntPtr dv);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern long GarlavexUa_DataValue_GetSourceTimestamp(IntPtr dv);

    /// <summary>
    /// The returned pointer is the kind the Variant_Get* functions read.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_DataValue_GetValue(IntPtr dv);

    // ========== Subscriptions / monitored Items ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_SubscriptionConfig_Init(ref SubscriptionConfig cfg);

    /// <summary>
    /// session is the handle from Session_Create. out_sub receives the uint passed as sub to the
    /// Subscription_* and MonitoredItem_* imports.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_Create(uint session, ref SubscriptionConfig cfg, out uint out_sub);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_Delete(uint sub);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_SetPublishingMode(uint sub, int enabled);

    /// <summary>
    /// The revised_* outputs report the interval, lifetime and keep-alive values that apply after
    /// the change. Max notifications and priority have no revised counterpart.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_Modify(uint sub,
        double new_publishing_interval_ms, uint new_lifetime_count,
        uint new_max_keep_alive_count, uint new_max_notifications_per_publish,
        byte new_priority, out double revised_publishing_interval_ms,
        out uint revised_lifetime_count, out uint revised_max_keep_alive_count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_SetMonitoringMode(uint sub, int mode, IntPtr mi_handles, uint count, IntPtr out_results);

    /// <summary>
    /// requests points to count entries laid out at 24-byte steps. Each of the three out_ buffers
    /// is caller-allocated with room for count entries.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_ModifyMonitoredItems(uint sub, IntPtr requests, uint count, IntPtr out_results, IntPtr out_revised_sampling_intervals, IntPtr out_revised_queue_sizes);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_Republish(uint sub, uint retransmit_sequence_number);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_TransferSubscriptions(uint h, IntPtr subscription_ids, uint count, int send_initial_values, IntPtr out_results);

    /// <summary>
    /// Keep cb referenced while the item exists, because the library calls it for this item's
    /// changes. out_mi is the handle later given to MonitoredItem_Delete.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_AddNode(uint sub, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int attr, double sampling_interval_ms, OnDataChange cb, IntPtr user_context, out uint out_mi);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_MonitoredItem_Delete(uint sub, uint mi);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_SetTriggering(uint sub, uint trigger_mi, IntPtr links_to_add, uint add_count, IntPtr links_to_remove, uint remove_count, IntPtr add_results, IntPtr remove_results);

    /// <summary>
    /// trigger and deadband_type are raw int codes, and deadband_value is interpreted according to
    /// deadband_type.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_MonitoredItem_SetDataChangeFilter(uint sub, uint mi, int trigger, int deadband_type, double deadband_value);

    /// <summary>
    /// Start and Stop take only the session handle. Session_Publish, by contrast, takes an explicit
    /// timeout_ms per call.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_StartAutoPublish(uint h);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_StopAutoPublish(uint h);

    // ========== Namespace / NodeId utilities ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_LoadNamespaceArray(uint h);

    /// <summary>
    /// Indexes given to GetNamespaceUri run from 0 below this count.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_GetNamespaceCount(uint h);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Session_GetNamespaceUri(uint h, uint index);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Session_FindNamespaceIndex(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);

    /// <summary>
    /// Follows the same caller-buffer pattern as Ref_GetNodeIdString: out_buf holds buf_size bytes,
    /// and the caller allocates and frees it.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Session_ResolveBrowsePath(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string start_node_id, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr out_buf, int buf_size);

    // ========== History ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryReadRaw(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, long start_time, long end_time, uint num_values_per_node, int return_bounds, out IntPtr out_values_array, out uint out_count);

    /// <summary>
    /// Same shape as HistoryReadRaw: out_values_array and out_count describe a native array.
    /// DataValueArray_Delete takes exactly that pointer-and-count pair.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryReadModified(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, long start_time, long end_time, uint num_values_per_node, int return_bounds, out IntPtr out_values_array, out uint out_count);

    /// <summary>
    /// req_times is a caller-built array of time_count entries, and use_simple_bounds is an int
    /// flag.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryReadAtTime(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, IntPtr req_times, uint time_count, int use_simple_bounds, out IntPtr out_values_array, out uint out_count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryReadProcessed(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, long start_time, long end_time, double processing_interval_ms, [MarshalAs(UnmanagedType.LPUTF8Str)] string aggregate_type_node_id, out IntPtr out_values_array, out uint out_count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryReadEvents(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, long start_time, long end_time, uint num_values_per_node, out IntPtr out_events_array, out uint out_count);

    /// <summary>
    /// Takes the same pointer-and-count pair that HistoryReadEvents returns through
    /// out_events_array and out_count.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_EventArray_Delete(IntPtr arr, uint count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryUpdateData(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int update_type, IntPtr values, uint count, IntPtr out_results);

    /// <summary>
    /// is_delete_modified is an int flag that selects between two kinds of delete over the
    /// start_time to end_time range.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_HistoryDeleteRange(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, long start_time, long end_time, int is_delete_modified);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_AddEventItem(uint sub, [MarshalAs(UnmanagedType.LPUTF8Str)] string object_node_id_str, OnEvent cb, IntPtr user_context, out uint out_mi);

    /// <summary>
    /// single_cb is one delegate shared by all count items. out_mi and out_item_status are caller
    /// arrays with count entries each.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Subscription_AddNodes(uint sub, IntPtr node_id_strs, IntPtr attribute_ids, uint count, OnDataChange single_cb, IntPtr out_mi, IntPtr out_item_status);

    // ========== NodeId parsing ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_NodeId_ParseString([MarshalAs(UnmanagedType.LPUTF8Str)] string text, IntPtr out_nodeid);

    /// <summary>
    /// Takes the same caller memory that ParseString filled. Because the caller allocated that
    /// memory, the caller still frees it after clearing.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_NodeId_ClearExport(IntPtr nodeid);

    // ========== Method call ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Call(uint h, IntPtr object_id, IntPtr method_id, IntPtr input_args, uint input_count, IntPtr out_args, out uint out_count, out uint out_status);

    // ========== Deallocation ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_Free(IntPtr ptr);

    /// <summary>
    /// Both array deleters need the element count along with the pointer. Pass the count exactly as
    /// it was reported.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_DataValueArray_Delete(IntPtr arr, uint count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_VariantArray_Delete(IntPtr arr, uint count);

    // ========== Discovery ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Discovery_GetEndpoints([MarshalAs(UnmanagedType.LPUTF8Str)] string endpoint_url, uint timeout_ms, out IntPtr out_result);

    /// <summary>
    /// A result from Discovery_GetEndpoints is read by count and index, then released with
    /// GetEndpointsResult_Delete. Discovery takes a URL, not a session handle.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_GetEndpointsResult_GetCount(IntPtr r);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_GetEndpointsResult_GetEndpoint(IntPtr r, uint index);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_GetEndpointsResult_Delete(IntPtr r);

    /// <summary>
    /// Follows the same count, index and delete pattern, through the FindServersResult_* imports.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Discovery_FindServers([MarshalAs(UnmanagedType.LPUTF8Str)] string endpoint_url, uint timeout_ms, out IntPtr out_result);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_FindServersResult_GetCount(IntPtr r);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_FindServersResult_GetServer(IntPtr r, uint index);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void GarlavexUa_FindServersResult_Delete(IntPtr r);

    // ========== Session extensions ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_Cancel(uint h, uint request_handle, out uint out_cancelled_count);

    /// <summary>
    /// Takes the pointer and length that BrowseResult_GetContinuationPoint reports, letting a
    /// browse continue in pages. release is an int flag.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_BrowseNext(uint h, int release, IntPtr cp, int cp_len, out IntPtr out_result);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_BrowseResult_GetContinuationPoint(IntPtr r, out int out_len);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_TranslateBrowsePaths(uint h, IntPtr starting_node_ids, IntPtr browse_paths, uint count, out IntPtr out_node_ids, IntPtr out_status_per_path);

    /// <summary>
    /// The registered node ids come back through an out pointer. UnregisterNodes takes such a
    /// pointer with its count.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_RegisterNodes(uint h, IntPtr node_ids_to_register, uint count, out IntPtr out_registered_node_ids);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_UnregisterNodes(uint h, IntPtr registered_node_ids, uint count);

    /// <summary>
    /// index_range is marshaled as a UTF-8 string. A null string arrives as a null pointer.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_ReadAttributeWithRange(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int attribute, [MarshalAs(UnmanagedType.LPUTF8Str)] string index_range, out IntPtr out_value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern uint GarlavexUa_Session_WriteAttributeWithRange(uint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string node_id_str, int attribute, [MarshalAs(UnmanagedType.LPUTF8Str)] string index_range, IntPtr variant);

    // ========== Variant extended types ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetQualifiedName(IntPtr v, ushort namespace_index, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// out_name is a raw text pointer, read with Marshal.PtrToStringUTF8 like the other string
    /// returns.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetQualifiedName(IntPtr v, out ushort out_ns, out IntPtr out_name);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetLocalizedText(IntPtr v, [MarshalAs(UnmanagedType.LPUTF8Str)] string locale, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetLocalizedText(IntPtr v, out IntPtr out_locale, out IntPtr out_text);

    /// <summary>
    /// Reports a type-id pointer and a body pointer with out_len bytes. Copy the body with
    /// Marshal.Copy.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetExtensionObject(IntPtr v, out IntPtr out_type_id, out IntPtr out_body, out int out_len);

    // ========== Variant arrays ==========

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetArrayLength(IntPtr v);

    /// <summary>
    /// Boolean arrays cross as int[], one four-byte element per value, matching the scalar Boolean
    /// calls.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetBooleanArray(IntPtr v, [In] int[] values, int length);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetInt32Array(IntPtr v, [In] int[] values, int length);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetUInt32Array(IntPtr v, [In] uint[] values, int length);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetInt64Array(IntPtr v, [In] long[] values, int length);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetFloatArray(IntPtr v, [In] float[] values, int length);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetDoubleArray(IntPtr v, [In] double[] values, int length);

    /// <summary>
    /// Takes a caller-built unmanaged array of length pointers, each to NUL-terminated UTF-8 text.
    /// The caller frees those allocations.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_SetStringArray(IntPtr v, IntPtr values_utf8_ptr_array, int length);

    /// <summary>
    /// [Out] copies native writes back into the managed array. out_capacity must not exceed the
    /// array's length. GetArrayLength gives the size to allocate: a length of 5 means new int[5]
    /// with a capacity of 5.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetBooleanArray(IntPtr v, [Out] int[] out_values, int out_capacity);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetInt32Array(IntPtr v, [Out] int[] out_values, int out_capacity);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetUInt32Array(IntPtr v, [Out] uint[] out_values, int out_capacity);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetInt64Array(IntPtr v, [Out] long[] out_values, int out_capacity);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetFloatArray(IntPtr v, [Out] float[] out_values, int out_capacity);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int GarlavexUa_Variant_GetDoubleArray(IntPtr v, [Out] double[] out_values, int out_capacity);

    /// <summary>
    /// Fetches one string element at a time. Valid indexes run from 0 to GetArrayLength minus one.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern IntPtr GarlavexUa_Variant_GetStringArrayItem(IntPtr v, int index);
}
