/*
 * Shared enums and constants describing OPC UA concepts: node identifier kinds, security and
 * session settings, monitoring and history options, node attributes and classes, client event
 * categories and severities, and 32-bit status codes. The file holds only value definitions with
 * no behaviour, so meaning comes from the numeric values, which other code can compare, combine or
 * cast from native integers.
 */
using System;

namespace FenleVo
{
  /// <summary>
  /// A default NodeIdType is Numeric, because that member has the value 0.
  /// </summary>
  public enum NodeIdType {
    Numeric = 0, 
    String  = 1, 
    Guid    = 2, 
    Opaque  = 3, 
  }

  /// <summary>
  /// Invalid takes value 0, so an unset MessageSecurityMode field defaults to Invalid rather than
  /// to None.
  /// </summary>
  public enum MessageSecurityMode {
    Invalid         = 0, 
    None            = 1, 
    Sign            = 2, 
    SignAndEncrypt  = 3, 
  }

  [Flags]
  public enum FileOpenMode : byte {
    Read          = 1, 
    Write         = 2, 
    EraseExisting = 4, 
    Append        = 8, 
  }

  /// <summary>
  /// Anonymous is 0 and therefore the default token type of an uninitialised field.
  /// </summary>
  public enum UserTokenType {
    Anonymous = 0, 
    Username  = 1, 
    Certificate  = 2, 
    Issued  = 3, 
  }

  /// <summary>
  /// Values are sequential rather than flags, so a SessionState holds exactly one state; the
  /// default is Disconnected.
  /// </summary>
  public enum SessionState {
    Disconnected  = 0, 
    Connecting    = 1, 
    Connected     = 2, 
    Reconnecting  = 3, 
    Closing       = 4, 
    Failed        = 5, 
  }

  public enum DataChangeTrigger {
    Status            = 0,    // Data change on status only
    StatusValue       = 1,    // Data change on value OR status
    StatusValueTimestamp = 2, // Data change on status, value or timestamp
  }

  public enum DeadbandType {
    None = 0,           // No deadband filtering.
    Absolute = 1,       // Absolute deadband.
    Percent = 2,        // Percent deadband of the EU range.
  }

  /// <summary>
  /// Disabled is 0, so a MonitoringMode left unset means the item is disabled.
  /// </summary>
  public enum MonitoringMode {
    Disabled    = 0, 
    Sampling    = 1, 
    Reporting   = 2, 
  }

  /// <summary>
  /// No member has value 0, so default(HistoryUpdateType) is an unnamed value that matches none of
  /// these cases.
  /// </summary>
  public enum HistoryUpdateType {
    Insert  = 1,  // Insert new data (fails if data exists at timestamp).
    Replace = 2,  // Replace existing data (fails if no data exists).
    Update  = 3,  // Insert or replace (always succeeds).
    Remove  = 4,  // Remove data in the specified time range.
  }

  /// <summary>
  /// Each constant is the text form of a numeric node id, where the "i=" prefix marks a numeric
  /// identifier with no namespace given, so the value can be parsed as a node id and passed as an
  /// aggregate function.
  /// </summary>
  public static class HistoryAggregate {
    public const string Average                 = "i=2342"; // HistoryServerCapabilitiesType/AggregateFunctions/Average 
    public const string Minimum                 = "i=2346"; // HistoryServerCapabilitiesType/AggregateFunctions/Minimum
    public const string Maximum                 = "i=2347"; // HistoryServerCapabilitiesType/AggregateFunctions/Maximum
    public const string Count                   = "i=2352"; // HistoryServerCapabilitiesType/AggregateFunctions/Count
    public const string Total                   = "i=2344"; // HistoryServerCapabilitiesType/AggregateFunctions/Total
    public const string StandardDeviationSample = "i=11426"; // HistoryServerCapabilitiesType/AggregateFunctions/StandardDeviationSample
    public const string TimeAverage             = "i=11285"; // HistoryServerCapabilitiesType/AggregateFunctions/TimeAverage
    public const string Range                   = "i=2350"; // HistoryServerCapabilitiesType/AggregateFunctions/Range
    public const string Delta                   = "i=2359"; // HistoryServerCapabilitiesType/AggregateFunctions/Delta
  }

  /// <summary>
  /// Members 1 to 25 follow the OPC UA built-in type ids, and Null is 0 for a value with no type,
  /// so a raw type id can be cast directly to this enum.
  /// </summary>
  public enum BuiltinType {
    Null            = 0, 
    Boolean         = 1, 
    SByte           = 2, 
    Byte            = 3, 
    Int16           = 4, 
    UInt16          = 5, 
    Int32           = 6, 
    UInt32          = 7, 
    Int64           = 8, 
    UInt64          = 9, 
    Float           = 10, 
    Double          = 11, 
    String          = 12, 
    DateTime        = 13, 
    Guid            = 14, 
    ByteString      = 15, 
    XmlElement      = 16, 
    NodeId          = 17, 
    ExpandedNodeId  = 18, 
    StatusCode      = 19, 
    QualifiedName   = 20, 
    LocalizedText   = 21, 
    ExtensionObject = 22, 
    DataValue       = 23, 
    Variant         = 24, 
    DiagnosticInfo  = 25, 
  }

  /// <summary>
  /// Members are numbered 1 to 27 with no 0 entry, so a default AttributeId names no attribute.
  /// </summary>
  public enum AttributeId {
    NodeId                  = 1, 
    NodeClass               = 2, 
    BrowseName              = 3, 
    DisplayName             = 4, 
    Description             = 5, 
    WriteMask               = 6, 
    UserWriteMask           = 7, 
    IsAbstract              = 8, 
    Symmetric               = 9, 
    InverseName             = 10, 
    ContainsNoLoops         = 11, 
    EventNotifier           = 12, 
    Value                   = 13, 
    DataType                = 14, 
    ValueRank               = 15, 
    ArrayDimensions         = 16, 
    AccessLevel             = 17, 
    UserAccessLevel         = 18, 
    MinimumSamplingInterval = 19, 
    Historizing             = 20, 
    Executable              = 21, 
    UserExecutable          = 22, 
    DataTypeDefinition      = 23, 
    RolePermissions         = 24, 
    UserRolePermissions     = 25, 
    AccessRestrictions      = 26, 
    AccessLevelEx           = 27, 
  }

  [Flags]
  public enum NodeClass {
    Unspecified   = 0, 
    Object        = 1, 
    Variable      = 2, 
    Method        = 4, 
    ObjectType    = 8, 
    VariableType  = 16, 
    ReferenceType = 32, 
    DataType      = 64, 
    View          = 128, 
  }

  /// <summary>
  /// Running is 0, so an uninitialised ServerState reads as Running rather than Unknown.
  /// </summary>
  public enum ServerState {
    Running            = 0, 
    Failed             = 1, 
    NoConfiguration    = 2, 
    Suspended          = 3, 
    Shutdown           = 4, 
    Test               = 5, 
    CommunicationFault = 6, 
    Unknown            = 7, 
  }

  /// <summary>
  /// Values 26 to 29 are unused, and the members from 30 up form a separate group, so code
  /// switching on this enum must not assume the values are contiguous.
  /// </summary>
  public enum OpcUaEventCategory {
    Unknown             = 0,
    Connected           = 1, 
    Disconnected        = 2, 
    Reconnecting        = 3, 
    Reconnected         = 4, 
    KeepAlive           = 5, 
    StateChanged        = 6, 
    SubscriptionCreated = 7,
    SubscriptionLost    = 8,
    SubscriptionRestored= 9,
    MonitoredItemAdded  = 10,
    MonitoredItemRemoved= 11,
    SubscriptionCleared = 12,
    DataChange          = 13,
    ServerEvent         = 14,
    Alarm               = 15,
    Read                = 16,
    Write               = 17,
    Browse              = 18, 
    Call                = 19,
    HistoryRead         = 20,
    CommunicationError  = 21,
    SecurityError       = 22,
    ProtocolError       = 23,
    Info                = 24,
    Diagnostic          = 25,

    NodeRemoved       = 30,
    NodeAccessDenied  = 31, 
    NodeTypeChanged   = 32, 
    SessionLost       = 33,
    ServerStateChanged= 34,
  }

  /// <summary>
  /// Levels rise with severity from Trace 0 to Fatal 5, so a threshold can be applied with a simple
  /// comparison such as severity &gt;= Warn.
  /// </summary>
  public enum OpcUaEventSeverity {
    Trace = 0, 
    Debug = 1, 
    Info  = 2, 
    Warn  = 3, 
    Error = 4, 
    Fatal = 5, 
  }

  /// <summary>
  /// The enum is based on uint because the Bad codes set bit 31 and exceed the range of int.
  /// Severity is read from the top two bits: masking with 0xC0000000 gives 0x80000000 for
  /// BadTimeout (0x800A0000), 0x40000000 for Uncertain and 0 for Good. A cast from any uint is
  /// allowed, but codes not listed here have no name.
  /// </summary>
  public enum StatusCode : uint {
    // ===== Good codes (high bits = 0x00) =====
    Good = 0x00000000,

    // ===== Uncertain codes (high bits = 0x01) =====
    Uncertain = 0x40000000,

    // ===== Bad codes (high bits = 0x02) =====
    Bad = 0x80000000,

    // ===== Common OPC UA status codes =====
    
    // Communication
    BadCommunicationError = 0x80050000,
    BadEncodingError = 0x80060000,
    BadDecodingError = 0x80070000,
    BadTimeout = 0x800A0000,
    BadServiceUnsupported = 0x800B0000,
    BadServerNotConnected = 0x800D0000,
    BadServerHalted = 0x800E0000,
    BadNothingToDo = 0x800F0000,
    BadTooManyOperations = 0x80100000,
    
    // Certificate/Security
    BadCertificateInvalid = 0x80120000,
    BadSecurityChecksFailed = 0x80130000,
    
    // User/Identity
    BadUserAccessDenied = 0x801F0000,
    BadIdentityTokenInvalid = 0x80200000,
    BadIdentityTokenRejected = 0x80210000,
    
    // Session
    BadSessionIdInvalid = 0x80250000,
    BadSessionClosed = 0x80260000,
    BadSessionNotActivated = 0x80270000,
    BadSubscriptionIdInvalid = 0x80280000,
    
    // Connection
    BadConnectionClosed = 0x80AE0000,
    BadConnectionRejected = 0x80AC0000,
    
    // TCP
    BadTcpServerTooBusy = 0x807D0000,
    BadTcpMessageTypeInvalid = 0x807E0000,
    BadTcpMessageTooLarge = 0x80800000,
    BadTcpEndpointUrlInvalid = 0x80830000,
    
    // Node/Data
    BadNodeIdUnknown = 0x80340000,
    BadNodeIdInvalid = 0x80330000,
    BadAttributeIdInvalid = 0x80350000,
    BadNotReadable = 0x803A0000,
    BadNotWritable = 0x803B0000,
    BadTypeMismatch = 0x80740000,
    BadMonitoredItemIdInvalid = 0x80420000,
    
    // Garlavex-specific codes
    GarlavexInvalidHandle = 0x8f000003,
    GarlavexInvalidArgument = 0x8f000004,
    GarlavexOutOfMemory = 0x8f000005,
    GarlavexNotImplemented = 0x8f000006,
    
    // More standard codes
    BadSecurityModeRejected = 0x80540000,
    BadSecurityPolicyRejected = 0x80550000,
    BadNotSupported = 0x803D0000,
    BadHistoryOperationUnsupported = 0x80720000,
  }

  /// <summary>
  /// Values are sequential rather than flags, and a default StructureKind is a plain Structure.
  /// </summary>
  public enum StructureKind {
    Structure = 0,
    StructureWithSubtypedValues = 1,
    StructureWithOptionalFields = 2,
    Union = 3,
    UnionWithSubtypedValues = 4,
  }
}
