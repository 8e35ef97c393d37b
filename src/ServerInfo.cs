/*
 * BuildInfo and ServerStatus are init-only snapshots. The extension methods fill them by reading
 * single node values through the private TryRead* helpers. Each helper disposes its read result
 * and turns a non-good result, a missing value or any exception into a default, so the public
 * readers throw only for a null ua. ReadServerStatus issues eleven separate reads, so its fields
 * come from different moments rather than one atomic read.
 */
using System;

namespace FenleVo
{
    /// <summary>服务器构建信息 (产品说明/版本/构建时间). 翻自 OPC UA Part 5 §6.3.4 BuildInfo.</summary>
    public sealed class BuildInfo
    {
        /// <summary>产品的 Uri 标识</summary>
        public string? ProductUri { get; init; }
        /// <summary>厂家名称</summary>
        public string? ManufacturerName { get; init; }
        /// <summary>产品名称</summary>
        public string? ProductName { get; init; }
        /// <summary>软件版本, 例如 "1.05.07.24"</summary>
        public string? SoftwareVersion { get; init; }
        /// <summary>自定义构建号</summary>
        public string? BuildNumber { get; init; }
        /// <summary>构建时间</summary>
        public DateTime BuildDate { get; init; }

        /// <summary>
        /// Missing text parts print "?", and a BuildDate that was never read prints as 0001-01-01.
        /// </summary>
        public override string ToString()
            => $"{ProductName ?? "?"} {SoftwareVersion ?? "?"} (build {BuildNumber ?? "?"} @ {BuildDate:yyyy-MM-dd})";
    }

    /// <summary>
    /// 服务器状态聚合 — 一次性把 Server.ServerStatus (i=2256) 全部字段读出来.
    /// <br/>
    /// 用法:
    /// <code>
    /// var st = ua.ReadServerStatus();
    /// Console.WriteLine($"{st.State} since {st.StartTime:HH:mm:ss} via {st.Build?.SoftwareVersion}");
    /// </code>
    /// </summary>
    public sealed class ServerStatus
    {
        /// <summary>
        /// Holds default(DateTime) when its read fails, and the same goes for CurrentTime.
        /// </summary>
        public DateTime StartTime { get; init; }
        /// <summary>服务器当前 UTC 时间. 设备端时钟和 .NET 端时钟不一致时 CurrentTime ≠ DateTime.UtcNow</summary>
        public DateTime CurrentTime { get; init; }
        /// <summary>
        /// Unknown when the read fails or the raw value is outside 0..6.
        /// </summary>
        public ServerState State { get; init; }
        public BuildInfo? Build { get; init; }
        /// <summary>
        /// Zero when its read fails; ShutdownReason is null in that case.
        /// </summary>
        public uint SecondsTillShutdown { get; init; }
        public string? ShutdownReason { get; init; }

        /// <summary>
        /// The "Z" suffix is literal text and does not depend on the DateTime Kind of either value.
        /// </summary>
        public override string ToString()
            => $"State={State}, Started={StartTime:yyyy-MM-dd HH:mm:ss}Z, Now={CurrentTime:HH:mm:ss}Z" +
               (Build != null ? $", Build=[{Build}]" : "");
    }

    /// <summary>
    /// <see cref="GarlavexOpcUa"/> 的便捷扩展 — 直接读 Server 节点下的状态字段.
    /// 读取失败不抛, 返回 null / 枚举 Unknown / 零值.
    /// 典型 UI 绑定代码:
    /// <code>
    /// ua.StateChanged += (s, e) =>
    /// {
    ///     var st = ua.ReadServerStatus();
    ///     lblState.Text = st.State.ToString();
    ///     if (st.Build?.SoftwareVersion is { } v) lblVersion.Text = $"标准 UA 服务器 {v}";
    /// };
    /// </code>
    /// </summary>
    public static class ServerInfoExtensions
    {
        /// <summary>读取一次 ServerStatus 全部字段. Read 失败任何字段都退到默认值.</summary>
        public static ServerStatus ReadServerStatus(this GarlavexOpcUa ua)
        {
            // This is the only way the method throws.
            if (ua is null) throw new ArgumentNullException(nameof(ua));
            DateTime start = default, current = default;
            var state = ServerState.Unknown;
            uint secs = 0;
            string? reason = null;
            string? product = null, productUri = null, mfg = null, sw = null, build = null;
            DateTime buildDate = default;
            // Each helper already catches its own exceptions. The outer catch therefore only
            // resets state to Unknown and keeps whatever fields were read before it.
            try {
                start   = TryReadDateTime(ua, "i=2257");
                current = TryReadDateTime(ua, "i=2258");
                state   = TryReadState(ua, "i=2259");
                secs    = TryReadUInt32(ua, "i=2992");
                reason  = TryReadLocalizedText(ua, "i=2993");
                product = TryReadLocalizedText(ua, "i=2261");
                productUri = TryReadString(ua, "i=2262");
                mfg     = TryReadLocalizedText(ua, "i=2263");
                sw      = TryReadString(ua, "i=2264");
                build   = TryReadString(ua, "i=2265");
                buildDate = TryReadDateTime(ua, "i=2266");
            } catch { state = ServerState.Unknown; }
            // Build is always created, even when every read failed, so callers using st.Build?
            // still get an object whose fields are null.
            var bi = new BuildInfo { ProductName = product, ProductUri = productUri,
                                     ManufacturerName = mfg, SoftwareVersion = sw,
                                     BuildNumber = build, BuildDate = buildDate };
            return new ServerStatus {
                StartTime = start, CurrentTime = current, State = state,
                Build = bi, SecondsTillShutdown = secs, ShutdownReason = reason,
            };
        }

        /// <summary>
        /// One read of the same node that ReadServerStatus uses for State, with the same Unknown
        /// fallback.
        /// </summary>
        public static ServerState ReadServerState(this GarlavexOpcUa ua)
        {
            if (ua is null) throw new ArgumentNullException(nameof(ua));
            return TryReadState(ua, "i=2259");
        }
        /// <summary>
        /// One read of the same node used for CurrentTime, falling back to default(DateTime).
        /// </summary>
        public static DateTime ReadCurrentTime(this GarlavexOpcUa ua)
        {
            if (ua is null) throw new ArgumentNullException(nameof(ua));
            return TryReadDateTime(ua, "i=2258");
        }

        // ---- 私有工具 (静默读取, 任何异常退到默认值) ----

        private static DateTime TryReadDateTime(GarlavexOpcUa ua, string nodeId)
        {
            // The using disposes the read result on every path. A null result, a non-good result
            // or a null AsDateTime all give default.
            try { using var dv = ua.Read(nodeId, AttributeId.Value);
                  return dv is { IsGood: true } ? dv.Value.AsDateTime ?? default : default; }
            catch { return default; }
        }
        private static uint TryReadUInt32(GarlavexOpcUa ua, string nodeId)
        {
            try { using var dv = ua.Read(nodeId, AttributeId.Value);
                  // A missing or non-good value gives 0, so a failed read cannot be told apart
                  // from a real zero.
                  return dv is { IsGood: true } ? dv.Value.AsUInt32 ?? 0 : 0; }
            catch { return 0; }
        }
        private static ServerState TryReadState(GarlavexOpcUa ua, string nodeId)
        {
            try { using var dv = ua.Read(nodeId, AttributeId.Value);
                  if (dv is not { IsGood: true }) return ServerState.Unknown;
                  var i = dv.Value.AsInt32;
                  // A null AsInt32 fails the pattern as well. Only 0..6 is cast to ServerState, so
                  // an out-of-range number becomes Unknown rather than an undefined enum value.
                  return i is >= 0 and <= 6 ? (ServerState)i : ServerState.Unknown; }
            catch { return ServerState.Unknown; }
        }
        private static string? TryReadString(GarlavexOpcUa ua, string nodeId)
        {
            try { using var dv = ua.Read(nodeId, AttributeId.Value);
                  return dv is { IsGood: true } ? dv.Value.AsString : null; }
            catch { return null; }
        }
        private static string? TryReadLocalizedText(GarlavexOpcUa ua, string nodeId)
        {
            try { using var dv = ua.Read(nodeId, AttributeId.Value);
                  if (dv is not { IsGood: true }) return null;
                  // For a LocalizedText value only its Text is kept and the locale is dropped. Any
                  // other type falls back to AsString.
                  if (dv.Value.DataType == BuiltinType.LocalizedText) {
                      var lt = dv.Value.AsLocalizedText;
                      return lt?.Text;
                  }
                  return dv.Value.AsString; }
            catch { return null; }
        }
    }
}
