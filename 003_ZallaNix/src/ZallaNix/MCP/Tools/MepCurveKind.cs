using System;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// The one description of a kind's identity: what an element is called, the connector domain it
/// connects through, how to read one, what makes two of them the same size, whether it can be split.
/// </summary>
internal sealed class MepCurveKind
{
    public string Noun;
    public string Key;
    /// <summary>The report key: <see cref="Key"/> when set, otherwise the noun.</summary>
    public string Id => Key ?? Noun;
    public string Plural => Noun + "s";
    /// <summary>
    /// Id needs at least one character, or Id[0] throws.
    /// </summary>
    public string IdCap => char.ToUpperInvariant(Id[0]) + Id[1..];
    public string ListTool;
    public string ConnectTool;
    /// <summary>
    /// End connectors and partners are looked up in this domain only.
    /// </summary>
    public Domain Domain;   // the connector domain of this kind
    public Func<MEPCurve, MEPCurve, bool> SameSize;
    public Func<Document, MEPCurve, XYZ, MEPCurve> Break;
    public Func<MEPCurve, bool> PrefersTap;
    public Func<MEPCurve, JObject> Json;

    /// <summary>Whether the curve is a placeholder.</summary>
    public Func<MEPCurve, bool> IsPlaceholder;

    /// <summary>Joins two connectors with the kind's placeholder elbow.</summary>
    public Func<Document, Connector, Connector, bool> PlaceholderElbow;
    /// <summary>
    /// Unlike PlaceholderElbow, this one takes element ids rather than connectors.
    /// </summary>
    public Func<Document, ElementId, ElementId, bool> PlaceholderTee;
}
