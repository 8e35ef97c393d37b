using System;
using System.Collections.Generic;

namespace FenleVo;

// A node view that lazily caches nothing.
public sealed class OpcUaNode
{
    private readonly GarlavexOpcUa _session;
    public string NodeId { get; }

    internal OpcUaNode(GarlavexOpcUa session, string nodeId)
    { _session = session; NodeId = nodeId; }

    /// <summary>Browse name of the node (from the BrowseName attribute).</summary>
    public string? BrowseName
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.BrowseName);
            if (!dv.IsGood) return null;
            var v = dv.Value;
            if (v.DataType == BuiltinType.QualifiedName)
            {
                var qn = v.AsQualifiedName;
                return qn?.ToString();
            }
            return v.AsString;
        }
    }

    /// <summary>Display name of the node (from the DisplayName attribute).</summary>
    public string? DisplayName
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.DisplayName);
            if (!dv.IsGood) return null;
            var v = dv.Value;
            if (v.DataType == BuiltinType.LocalizedText)
            {
                var lt = v.AsLocalizedText;
                return lt?.Text;
            }
            return v.AsString;
        }
    }

    /// <summary>Description of the node, if the server exposes one.</summary>
    public string? Description
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.Description);
            if (!dv.IsGood) return null;
            var v = dv.Value;
            if (v.DataType == BuiltinType.LocalizedText)
            {
                var lt = v.AsLocalizedText;
                return lt?.Text;
            }
            return v.AsString;
        }
    }

    /// <summary>Node class: Object, Variable, Method, etc. (from the NodeClass attribute).</summary>
    public NodeClass NodeClass
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.NodeClass);
            return dv.IsGood ? (NodeClass)(dv.Value.AsInt32 ?? 0) : 0;
        }
    }

    /// <summary>Data type of the node as text (from the DataType attribute).</summary>
    public string? DataTypeNodeId
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.DataType);
            return dv.IsGood ? dv.Value.ToString() : null;
        }
    }

    /// <summary>Whether the AccessLevel attribute includes CurrentRead (bit 0).</summary>
    public bool IsReadable
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.AccessLevel);
            return dv.IsGood && ((dv.Value.AsUInt32 ?? 0) & 1u) != 0;
        }
    }

    /// <summary>Whether the AccessLevel attribute includes CurrentWrite (bit 1).</summary>
    public bool IsWritable
    {
        get
        {
            using var dv = ReadAttribute(AttributeId.AccessLevel);
            return dv.IsGood && ((dv.Value.AsUInt32 ?? 0) & 2u) != 0;
        }
    }

    // ---------- Value access ----------

    public DataValue Value => ReadAttribute(AttributeId.Value);

    public DataValue ReadAttribute(AttributeId attr) => _session.Read(NodeId, attr);
    public StatusCode Write(Variant v) => _session.Write(NodeId, v, AttributeId.Value);
    public StatusCode WriteAttribute(AttributeId attr, Variant v) => _session.Write(NodeId, v, attr);

    // ---------- hierarchy ----------

    public IReadOnlyList<OpcUaReference> Children => _session.Browse(NodeId, NodeClass.Unspecified);

    // Find a direct child by browse name or display name.
    // node["MyVar"] → child node. Returns null if not found.
    public OpcUaNode? this[string browseName]
    {
        get
        {
            foreach (var c in Children)
                if (c.BrowseName == browseName || c.DisplayName == browseName)
                    return new OpcUaNode(_session, c.NodeId);
            return null;
        }
    }

    /// <summary>Resolve a slash-separated child path from this node (BrowseName segments).</summary>
    public OpcUaNode? Resolve(string path) => _session.Resolve(NodeId, path);

    /// <summary>Call this method node on the given parent object.</summary>
    public IReadOnlyList<Variant> Call(string parentObjectNodeId, params Variant[] inputs)
        => _session.Call(parentObjectNodeId, NodeId, inputs);

    public override string ToString() => "Node(" + NodeId + ")";
}

// One reference record returned by Browse.
public sealed class OpcUaReference
{
    public string NodeId { get; internal set; }
    public string BrowseName { get; internal set; }
    public string DisplayName { get; internal set; }
    public NodeClass NodeClass { get; internal set; }

    public OpcUaNode ToNode(GarlavexOpcUa session) => session.Nodes[NodeId];

    public override string ToString() => $"{NodeId} [{NodeClass}] {DisplayName}";
}
