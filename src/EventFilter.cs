namespace FenleVo
{
    // ═══════════════════════════════════════════════════════════════
    //  OPC UA Event Subscription + 自定义 EventFilter (SelectClauses)
    //  SDK 侧 SimpleAttributeOperand / EventFilter 模拟类型 + SubscribeFiltered
    //  + 反射探测 DLL 可能的 SetEventFilter/SetSelectClauses 接口。
    //  Filter 元数据缓存在 <see cref="OpcUaEventSubscription"/> 实例中。
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// SimpleAttributeOperand (OPC UA Part 4 §7.4) 的 SDK 侧模拟。
    /// 真实 UA Table 写法:
    ///   (TypeDefinition, BrowsePath[], AttributeId, IndexRange)
    /// </summary>
    public sealed class SimpleAttributeOperand
    {
        /// <summary>TypeDefinition NodeId 字符串 (如 "ns=0;i=2041")。未设置时序列化为 i=2041 (BaseEventType)。</summary>
        public string TypeDefinitionId { get; init; }

        /// <summary>浏览路径 (短名或全限定名皆可), 如
        /// new[] { "EffectiveDisplayName", "Text" }。</summary>
        public string[] BrowsePath { get; init; }

        /// <summary>目标属性 Id (UA Table 的 AttributeId)。默认 Value。</summary>
        public AttributeId AttributeId { get; init; } = AttributeId.Value;

        /// <summary>IndexRange (UA Table 的 IndexRange), 空表示整个属性/值。</summary>
        public string IndexRange { get; init; }
    }

    /// <summary>
    /// 事件过滤器, 对应 UA Event 字段的 SelectClauses + WhereClause。
    ///   1) SelectClauses (SimpleAttributeOperand 列表)
    ///   2) WhereClause (可空, 目前仅存储)
    /// </summary>
    public sealed class EventFilter
    {
        public SimpleAttributeOperand[] SelectClauses { get; init; }
        public string WhereClause { get; init; }
    }

    /// <summary>DataChange 过滤器 (Deadband + Trigger)。</summary>
    public sealed class DataChangeFilter
    {
        public DeadbandType DeadbandType { get; init; }
        public double DeadbandValue { get; init; }
        public DataChangeTrigger Trigger { get; init; } = DataChangeTrigger.StatusValue;
    }
}
