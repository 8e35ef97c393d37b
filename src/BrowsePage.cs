/*
 * Holds the data types that browse, translate and discovery calls hand back, plus an exception
 * carrying an OPC UA status code. A discovery helper queries a server's endpoints or known servers
 * without a session. Each discovery call initializes the native stack if needed, calls it and
 * throws on a non-Good status. It then copies every native record, with its strings, certificate
 * and arrays, into managed objects before deleting the native result in a finally block, so
 * nothing returned points into native memory.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;

namespace FenleVo;

/// <summary>
/// OPC UA 异常类型 — 组合 StatusCode + 人类可读名 + 上下文 msg。
/// 消息中含 0xXXXXXXXX 形式的 status code 数值。
/// </summary>
public sealed class OpcUaException : Exception
{
    public StatusCode StatusCode { get; }
    /// <summary>
    /// The message appends the code as "0x" plus eight upper-case hex digits and then its name from
    /// VersionInfo.StatusName, while the raw code stays available in StatusCode.
    /// </summary>
    public OpcUaException(string message, StatusCode code)
        : base($"{message}: 0x{(uint)code:X8} {VersionInfo.StatusName(code)}")
    {
        StatusCode = code;
    }
}

/// <summary>
/// One page of <see cref="GarlavexOpcUa.BrowseWithPaging"/> / <see cref="GarlavexOpcUa.BrowseNext"/> results.
/// When <see cref="ContinuationPoint"/> is non-null, call <see cref="GarlavexOpcUa.BrowseNext"/> to fetch
/// the next page; release it with the release flag when done.
/// </summary>
public sealed class BrowsePage
{
    /// <summary>
    /// BrowseAll follows ContinuationPoint only when it holds at least one byte, so an empty array
    /// ends paging just as null does.
    /// </summary>
    public IReadOnlyList<OpcUaReference> References { get; init; }
    /// <summary>Null when the server returned no further pages.</summary>
    public byte[]? ContinuationPoint { get; init; }
}

/// <summary>Result of <see cref="GarlavexOpcUa.TranslateBrowsePathsToNodeIds"/> (single-element form).</summary>
public sealed class TranslateResult
{
    /// <summary>Resolved NodeId string, or null when Status is a Bad code.</summary>
    public string? NodeId { get; init; }

    /// <summary>Per-element status code returned by the stack.</summary>
    public StatusCode Status { get; init; }

    public override string ToString() => NodeId is null ? $"<failed: {Status}>" : $"{NodeId} [{Status}]";
}

/// <summary>GetEndpoints 的 user token policy 单项。</summary>
public sealed class UserTokenPolicy
{
    public string? PolicyId { get; init; }
    public UserTokenType TokenType { get; init; }
    public override string ToString() => $"{TokenType}:{PolicyId}";
}

/// <summary>GetEndpoints 单条 endpoint。</summary>
public sealed class EndpointDescription
{
    public string? EndpointUrl { get; init; }
    public string? SecurityPolicyUri { get; init; }
    public MessageSecurityMode SecurityMode { get; init; }
    public string? ServerApplicationUri { get; init; }
    public string? ServerProductUri { get; init; }
    public string? ServerApplicationName { get; init; }
    public int ServerApplicationType { get; init; }
    /// <summary>服务器证书字节。null 为无。</summary>
    public byte[]? ServerCertificate { get; init; }
    public string? TransportProfileUri { get; init; }
    public byte SecurityLevel { get; init; }
    public IReadOnlyList<UserTokenPolicy> UserTokens { get; init; }
    public override string ToString() => $"{EndpointUrl}  [{SecurityMode}]  {SecurityPolicyUri}";
}

/// <summary>FindServers 单条 server。</summary>
public sealed class ApplicationDescription
{
    public string? ApplicationUri { get; init; }
    public string? ProductUri { get; init; }
    public string? ApplicationName { get; init; }
    public int ApplicationType { get; init; }
    public string? GatewayServerUri { get; init; }
    public string? DiscoveryProfileUri { get; init; }
    public IReadOnlyList<string> DiscoveryUrls { get; init; }
    public override string ToString() => $"{ApplicationName} ({ApplicationUri})";
}

/// <summary>
/// 工具:对指定 OPC UA Discovery 服务端发起 GetEndpoints / FindServers,
/// 不需创建 Session。典型用法:
/// <code>
/// var endpoints = OpcUaDiscovery.GetEndpoints("opc.tcp://192.168.1.100:4840");
/// foreach (var ep in endpoints) Console.WriteLine(ep);
/// </code>
///
/// 不暴露 native handle:返回值均为 .NET managed 数据(已拷回 .NET heap)。
/// </summary>
public static class OpcUaDiscovery
{
    /// <summary>
    /// Counts initialization requests. The native stack is initialized only while it is zero, and
    /// nothing in this class lowers it, so initialization runs once per process.
    /// </summary>
    private static int s_initRef = 0;
    private static readonly object s_initLock = new();

    /// <summary>列出对端 endpoint 上所有安全 endpoint(policy / mode / cert / token)。</summary>
    public static IReadOnlyList<EndpointDescription> GetEndpoints(string endpointUrl, uint timeoutMs = 10_000)
    {
        // An empty string is rejected with the same ArgumentNullException as null, before any
        // native initialization.
        if (string.IsNullOrEmpty(endpointUrl)) throw new ArgumentNullException(nameof(endpointUrl));
        EnsureInitialized();

        // The timeout goes to the native call in milliseconds, and a non-Good status throws before
        // any result pointer is read.
        var status = (StatusCode)DLL.GarlavexUa_Discovery_GetEndpoints(endpointUrl, timeoutMs, out var resPtr);
        if (status != StatusCode.Good)
            throw new OpcUaException($"GetEndpoints '{endpointUrl}' failed", status);

        // A Good status with no result pointer yields an empty list rather than an error.
        if (resPtr == IntPtr.Zero) return Array.Empty<EndpointDescription>();

        try
        {
            uint n = DLL.GarlavexUa_GetEndpointsResult_GetCount(resPtr);
            var list = new List<EndpointDescription>((int)n);
            for (uint i = 0; i < n; i++)
            {
                // Zero entry pointers are skipped, so the list may be shorter than the reported
                // count.
                var p = DLL.GarlavexUa_GetEndpointsResult_GetEndpoint(resPtr, i);
                if (p == IntPtr.Zero) continue;
                // PtrToStructure copies the struct, and MarshalEndpoint copies everything it
                // points at; this must finish before the finally block deletes the native result.
                var nat = Marshal.PtrToStructure<DLL.EndpointDescriptionNative>(p);
                list.Add(MarshalEndpoint(in nat));
            }
            return list;
        }
        finally
        {
            // Deleting in finally frees the native result on every path once a pointer was
            // returned, including when marshaling throws.
            DLL.GarlavexUa_GetEndpointsResult_Delete(resPtr);
        }
    }

    /// <summary>对 discovery server / 本端 OPC UA server 做 FindServers。</summary>
    public static IReadOnlyList<ApplicationDescription> FindServers(string endpointUrl, uint timeoutMs = 10_000)
    {
        if (string.IsNullOrEmpty(endpointUrl)) throw new ArgumentNullException(nameof(endpointUrl));
        EnsureInitialized();

        // Follows the same flow as GetEndpoints: throw on a non-Good status, return empty on a
        // zero pointer, skip zero entries, and delete the native result in finally.
        var status = (StatusCode)DLL.GarlavexUa_Discovery_FindServers(endpointUrl, timeoutMs, out var resPtr);
        if (status != StatusCode.Good)
            throw new OpcUaException($"FindServers '{endpointUrl}' failed", status);

        if (resPtr == IntPtr.Zero) return Array.Empty<ApplicationDescription>();

        try
        {
            uint n = DLL.GarlavexUa_FindServersResult_GetCount(resPtr);
            var list = new List<ApplicationDescription>((int)n);
            for (uint i = 0; i < n; i++)
            {
                var p = DLL.GarlavexUa_FindServersResult_GetServer(resPtr, i);
                if (p == IntPtr.Zero) continue;
                var nat = Marshal.PtrToStructure<DLL.ApplicationDescriptionNative>(p);
                list.Add(MarshalApplication(in nat));
            }
            return list;
        }
        finally
        {
            DLL.GarlavexUa_FindServersResult_Delete(resPtr);
        }
    }

    private static EndpointDescription MarshalEndpoint(in DLL.EndpointDescriptionNative n)
    {
        // Token ids and types come from two parallel native arrays indexed by i. Pointers step by
        // IntPtr.Size and types by 4 bytes, so in a 64-bit process token 2 reads offset 16 of the
        // id array and offset 8 of the type array.
        int tokenCount = n.user_token_count;
        // A zero or negative count, or a missing id or type array, gives an empty token list; a
        // zero id pointer gives a null PolicyId while its type is still read.
        var tokens = new List<UserTokenPolicy>(tokenCount > 0 ? tokenCount : 0);
        if (tokenCount > 0 && n.user_token_policy_ids != IntPtr.Zero && n.user_token_types != IntPtr.Zero)
        {
            for (int i = 0; i < tokenCount; i++)
            {
                IntPtr idPtr = Marshal.ReadIntPtr(n.user_token_policy_ids, i * IntPtr.Size);
                int type = Marshal.ReadInt32(n.user_token_types, i * 4);
                tokens.Add(new UserTokenPolicy
                {
                    PolicyId = idPtr != IntPtr.Zero ? Marshal.PtrToStringUTF8(idPtr) : null,
                    TokenType = (UserTokenType)type,
                });
            }
        }

        byte[]? cert = null;
        // The certificate is copied only when the pointer is set and the length is positive;
        // otherwise ServerCertificate stays null.
        if (n.server_certificate != IntPtr.Zero && n.server_certificate_len > 0)
        {
            cert = new byte[n.server_certificate_len];
            Marshal.Copy(n.server_certificate, cert, 0, n.server_certificate_len);
        }

        return new EndpointDescription
        {
            EndpointUrl = SafeUtf8(n.endpoint_url),
            SecurityPolicyUri = SafeUtf8(n.security_policy_uri),
            SecurityMode = (MessageSecurityMode)n.security_mode,
            ServerApplicationUri = SafeUtf8(n.server_application_uri),
            ServerProductUri = SafeUtf8(n.server_product_uri),
            ServerApplicationName = SafeUtf8(n.server_application_name),
            ServerApplicationType = n.server_application_type,
            ServerCertificate = cert,
            TransportProfileUri = SafeUtf8(n.transport_profile_uri),
            SecurityLevel = n.security_level,
            UserTokens = tokens,
        };
    }

    private static ApplicationDescription MarshalApplication(in DLL.ApplicationDescriptionNative n)
    {
        int urlCount = n.discovery_url_count;
        // Discovery URLs keep their native order, with a null entry wherever the native pointer
        // was zero. They are read only when the count is positive and the array pointer is set.
        var urls = new List<string?>(urlCount > 0 ? urlCount : 0);
        if (urlCount > 0 && n.discovery_urls != IntPtr.Zero)
        {
            for (int i = 0; i < urlCount; i++)
            {
                IntPtr p = Marshal.ReadIntPtr(n.discovery_urls, i * IntPtr.Size);
                urls.Add(p != IntPtr.Zero ? Marshal.PtrToStringUTF8(p) : null);
            }
        }
        return new ApplicationDescription
        {
            ApplicationUri = SafeUtf8(n.application_uri),
            ProductUri = SafeUtf8(n.product_uri),
            ApplicationName = SafeUtf8(n.application_name),
            ApplicationType = n.application_type,
            GatewayServerUri = SafeUtf8(n.gateway_server_uri),
            DiscoveryProfileUri = SafeUtf8(n.discovery_profile_uri),
            DiscoveryUrls = urls,
        };
    }

    /// <summary>
    /// Maps a zero pointer to null and otherwise copies the UTF-8 text into a managed string.
    /// </summary>
    private static string? SafeUtf8(IntPtr p) => p != IntPtr.Zero ? Marshal.PtrToStringUTF8(p) : null;

    private static void EnsureInitialized()
    {
        // The lock makes the check and the increment one step, so concurrent first calls cannot
        // both initialize the native stack.
        lock (s_initLock)
        {
            if (s_initRef == 0) DLL.GarlavexUa_Initialize();
            s_initRef++;
        }
    }
}
