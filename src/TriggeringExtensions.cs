/*
 * Adds or removes triggering links between the monitored items of a subscription by calling a
 * native SetTriggering export found through reflection, and returns one status per linked item.
 * Both public methods pass everything to one helper. It copies the linked ids into unmanaged
 * buffers, chooses an argument layout from the export's parameter count, and reads the per-item
 * statuses back. When the export is missing, has an unknown signature, or throws, every item gets
 * the same bad status and a diagnostic event is raised. The unmanaged buffers are freed in a
 * finally block on every exit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FenleVo;

/// <summary>
/// Monitored Item Triggering 扩展方法包.
///
/// 用法:
/// <code>
/// sub.AddTriggeringLinks(triggerMonitoredItemId: 1, linkedMonitoredItemIds: new uint[] { 2, 3, 5 });
/// sub.RemoveTriggeringLinks(triggerMonitoredItemId: 1, linkedMonitoredItemIds: new uint[] { 5 });
/// </code>
/// </summary>
public static class TriggeringExtensions
{
    /// <summary>把被触发 MI 加入触发器 MI 的链接集合 (linksToAdd).</summary>
    public static IReadOnlyList<StatusCode> AddTriggeringLinks(
        this OpcUaSubscription sub,
        uint triggerMonitoredItemId,
        IEnumerable<uint> linkedMonitoredItemIds)
    {
        return SetTriggeringInternal(sub, triggerMonitoredItemId, linkedMonitoredItemIds, isAdd: true);
    }

    /// <summary>从触发器 MI 的链接集合中移除 (linksToRemove).</summary>
    public static IReadOnlyList<StatusCode> RemoveTriggeringLinks(
        this OpcUaSubscription sub,
        uint triggerMonitoredItemId,
        IEnumerable<uint> linkedMonitoredItemIds)
    {
        return SetTriggeringInternal(sub, triggerMonitoredItemId, linkedMonitoredItemIds, isAdd: false);
    }

    /// <summary>
    /// The result list holds exactly one entry per linked id, in input order, on every return path.
    /// </summary>
    private static IReadOnlyList<StatusCode> SetTriggeringInternal(
        OpcUaSubscription sub, uint triggerMi, IEnumerable<uint> linked, bool isAdd)
    {
        if (sub == null) throw new ArgumentNullException(nameof(sub));

        // A null sequence becomes an empty array, so n is 0 and an empty result list comes back.
        var arr = ToArray(linked);
        int n = arr.Length;
        var results = new List<StatusCode>(n);

        // DLL 声明了 GarlavexUa_Subscription_SetTriggering; 找不到时(旧版包装器)返回 BadNotSupported
        var m = typeof(DLL).GetMethod("GarlavexUa_Subscription_SetTriggering",
            BindingFlags.Public | BindingFlags.Static);
        // If the export is missing, each id gets BadNotSupported instead of the method throwing.
        if (m == null)
        {
            for (int i = 0; i < n; i++) results.Add(StatusCode.BadNotSupported);
            try
            {
                // Reporting is skipped when the subscription has no session or the session has no
                // events object.
                sub.Session?.Events?.RaiseServerEvent(sub, OpcUaEventCategory.Diagnostic, OpcUaEventSeverity.Warn,
                    $"sub={sub.SubscriptionId}, triggerMi={triggerMi}",
                    "DLL 未声明 GarlavexUa_Subscription_SetTriggering, Triggering 不可用",
                    StatusCode.BadNotSupported);
            }
            catch { /* 诊断上报失败不影响调用方 */ }
            return results;
        }

        nint linkedPtr = nint.Zero, resultsPtr = nint.Zero;
        try
        {
            // With no ids, both pointers stay zero and reach the native call as null pointers, so
            // nothing is allocated or freed.
            if (n > 0)
            {
                // Each uint id takes four bytes. For ids {2, 3, 5}, each buffer is 12 bytes, and
                // the ids sit at offsets 0, 4 and 8.
                linkedPtr = Marshal.AllocHGlobal(4 * n);
                resultsPtr = Marshal.AllocHGlobal(4 * n);
                for (int i = 0; i < n; i++)
                {
                    // unchecked keeps the bit pattern, so an id above int.MaxValue, such as
                    // 4294967295, is written as -1 with the same bits.
                    Marshal.WriteInt32(linkedPtr + i * 4, unchecked((int)arr[i]));
                    // Result slots are zeroed first, so any slot the native side leaves untouched
                    // reads back as 0.
                    Marshal.WriteInt32(resultsPtr + i * 4, 0);
                }
            }

            var ps = m.GetParameters();
            object[]? invokeArgs = null;
            // In the eight-parameter layout only the add pair or the remove pair is filled. The
            // unused list pointer is zero with a count of 0, and the per-item results go to the
            // matching status pointer while the other one is zero.
            if (ps.Length == 8)
            {
                // (sub, trigger, linksToAdd, nLA, linksToRemove, nLR, opStatus, resStatus)
                if (isAdd)
                {
                    invokeArgs = new object[] { sub.Handle, triggerMi, linkedPtr, (uint)n, nint.Zero, 0u, resultsPtr, nint.Zero };
                }
                else
                {
                    invokeArgs = new object[] { sub.Handle, triggerMi, nint.Zero, 0u, linkedPtr, (uint)n, nint.Zero, resultsPtr };
                }
            }
            else if (ps.Length == 6)
            {
                // (sub, trigger, ptr, n, isAdd, results[])
                invokeArgs = new object[] { sub.Handle, triggerMi, linkedPtr, (uint)n, isAdd ? 1 : 0, resultsPtr };
            }
            else
            {
                for (int i = 0; i < n; i++) results.Add(StatusCode.BadNotSupported);
                try
                {
                    sub.Session?.Events?.RaiseServerEvent(sub, OpcUaEventCategory.Diagnostic, OpcUaEventSeverity.Warn,
                        $"sub={sub.SubscriptionId}",
                        $"GarlavexUa_Subscription_SetTriggering 签名不识别 (参数={ps.Length})",
                        StatusCode.BadNotSupported);
                }
                catch { /* 诊断上报失败不影响调用方 */ }
                return results;
            }

            uint op;
            try
            {
                var opObj = m.Invoke(null, invokeArgs!);
                // The boxed return value may be another numeric type, so it is converted to uint
                // when it is not one already.
                op = opObj is uint u ? u : Convert.ToUInt32(opObj);
            }
            catch (TargetInvocationException tie)
            {
                // If the native call throws, every id is marked Bad, and only the inner
                // exception's type name is reported.
                for (int i = 0; i < n; i++) results.Add(StatusCode.Bad);
                try
                {
                    sub.Session?.Events?.RaiseServerEvent(sub, OpcUaEventCategory.Diagnostic, OpcUaEventSeverity.Error,
                        $"sub={sub.SubscriptionId}",
                        "SetTriggering 反射调用异常: " + tie.InnerException?.GetType().Name,
                        StatusCode.Bad);
                }
                catch { /* 诊断上报失败不影响调用方 */ }
                return results;
            }

            // A nonzero overall status is copied to every id, and the per-item buffer is ignored.
            if (op != 0)
            {
                for (int i = 0; i < n; i++) results.Add((StatusCode)op);
                return results;
            }

            // On success, each per-item status is read from its 4-byte slot and reinterpreted from
            // int to the uint status code.
            for (int i = 0; i < n; i++)
                results.Add((StatusCode)unchecked((uint)Marshal.ReadInt32(resultsPtr + i * 4)));
            return results;
        }
        finally
        {
            // Each buffer is freed only if it was allocated, so the n = 0 path frees nothing.
            if (resultsPtr != nint.Zero) Marshal.FreeHGlobal(resultsPtr);
            if (linkedPtr != nint.Zero) Marshal.FreeHGlobal(linkedPtr);
        }
    }

    private static uint[] ToArray(IEnumerable<uint>? src)
    {
        if (src == null) return Array.Empty<uint>();
        // An existing uint[] is used as it is, without copying.
        if (src is uint[] arr) return arr;
        return src.ToArray();
    }
}
