/*
 * Turns node identifiers into OpcUaNode views bound to one session. A node can come from a NodeId
 * string used as-is, from fixed well-known identifiers, or from a namespace URI that is looked up
 * in the session's namespace table and formatted into a NodeId string with its index.
 * NamespaceCollection keeps no copy of that table: each of its members calls into the native
 * session with the session handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenleVo;

// Node lookup for a session: by NodeId string, well-known nodes, or namespace URI + identifier.
public sealed class NodeCollection
{
    private readonly GarlavexOpcUa _session;
    internal NodeCollection(GarlavexOpcUa session) { _session = session; }

    /// <summary>
    /// No lookup or validation happens here; the string is wrapped as given and every access builds
    /// a new node object.
    /// </summary>
    public OpcUaNode this[string nodeId] => new OpcUaNode(_session, nodeId);

    // Well-known nodes.
    public OpcUaNode Root    => new OpcUaNode(_session, "i=84");
    public OpcUaNode Objects => new OpcUaNode(_session, "i=85");
    public OpcUaNode Types   => new OpcUaNode(_session, "i=86");
    public OpcUaNode Views   => new OpcUaNode(_session, "i=87");
    public OpcUaNode Server  => new OpcUaNode(_session, "i=2253");

    /// Build a node for a numeric identifier given the namespace URI.
    public OpcUaNode MakeNumeric(string namespaceUri, uint identifier)
    {
        int idx = _session.Namespaces.IndexOf(namespaceUri);
        if (idx < 0) throw new OpcUaException($"Namespace URI '{namespaceUri}' not found", StatusCode.GarlavexInvalidArgument);
        // Namespace index 0 is written without an ns= prefix, so index 2 with identifier 1001
        // gives "ns=2;i=1001" while index 0 gives "i=1001".
        string nid = idx == 0 ? $"i={identifier}" : $"ns={idx};i={identifier}";
        return new OpcUaNode(_session, nid);
    }

    public OpcUaNode MakeString(string namespaceUri, string identifier)
    {
        int idx = _session.Namespaces.IndexOf(namespaceUri);
        if (idx < 0) throw new OpcUaException($"Namespace URI '{namespaceUri}' not found", StatusCode.GarlavexInvalidArgument);
        // Same formatting as MakeNumeric with the s= string form, for example index 3 and "Pump"
        // give "ns=3;s=Pump".
        string nid = idx == 0 ? $"s={identifier}" : $"ns={idx};s={identifier}";
        return new OpcUaNode(_session, nid);
    }
}

// Namespace table accessor for a session.
public sealed class NamespaceCollection : IEnumerable<string>
{
    private readonly GarlavexOpcUa _session;
    internal NamespaceCollection(GarlavexOpcUa session) { _session = session; }

    public int Count => (int)DLL.GarlavexUa_Session_GetNamespaceCount(_session.Handle);

    public string? this[int index]
    {
        get
        {
            var p = DLL.GarlavexUa_Session_GetNamespaceUri(_session.Handle, (uint)index);
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
        }
    }

    /// <summary>
    /// A negative result means the URI is absent, which is how MakeNumeric and MakeString detect an
    /// unknown namespace.
    /// </summary>
    public int IndexOf(string uri) => DLL.GarlavexUa_Session_FindNamespaceIndex(_session.Handle, uri);

    public StatusCode Reload() => (StatusCode)DLL.GarlavexUa_Session_LoadNamespaceArray(_session.Handle);

    public IEnumerator<string> GetEnumerator()
    {
        // The count is read once before the loop, and each URI is then fetched with its own native
        // call.
        int n = Count;
        for (int i = 0; i < n; i++) yield return this[i]!;
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
