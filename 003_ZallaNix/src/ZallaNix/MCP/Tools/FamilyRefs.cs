/*
 * Converts text reference tokens into Revit References and back again. Resolve tries the forms in
 * a fixed order: a "stable:" prefix, then a numeric id with an optional suffix matched by IdForm,
 * then a reference-plane name. FromElement handles the id form by the element's class.
 * InstanceReferences lists a nested instance's named references, both for lookup and for error
 * messages. Describe builds the same token shapes from a Reference, using Same to compare stable
 * representations, and falls back to a stable token. Every rejection in this file is an
 * McpException with code -32602 and kind BadReference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>Resolves the tokens describe_family_graphics emits back into References, so callers use exactly what the tool reported.</summary>
internal static class FamilyRefs
{
    /// <summary>
    /// Turns a reference token into a Reference. Token forms (what describe_family_graphics emits):
    ///   "123"            a reference plane or a line
    ///   "123:start" / "123:end"   an end of a line
    ///   "123:{name}"     a nested instance's reference, by its reference name or its reference type
    ///   "{name}"         a reference plane, by name
    ///   "stable:{…}"     a stable reference representation
    /// </summary>
    public static Reference Resolve(Document doc, string token, string argName)
    {
        // Null, empty and whitespace-only tokens are refused here, before any document lookup.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new McpException(-32602,
                $"{argName} is empty; pass a reference token (see describe_family_graphics).",
                new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
        }
        // Trimming matters because IdForm is anchored at both ends, so " 123 " would otherwise
        // fall through to the plane-name lookup.
        token = token.Trim();

        // The prefix check is ordinal and case-sensitive, so "Stable:…" is tried as an id or plane
        // name instead. Substring(7) removes exactly the seven characters of "stable:".
        if (token.StartsWith("stable:", StringComparison.Ordinal))
        {
            try
            {
                var r = Reference.ParseFromStableRepresentation(doc, token.Substring(7));
                if (r != null) return r;
            }
            catch { /* wrong doc or malformed */ }
            // Both a null parse result and a thrown parse end here.
            throw new McpException(-32602,
                $"{argName} '{token}' is not a valid stable reference in '{doc.Title}'.",
                new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
        }

        // For "123:end", group 1 is "123" and group 2 is "end". For "123", group 2 does not match,
        // so sub is null. "123:" does not match at all, because ".+" needs at least one character,
        // so it goes on to the plane-name lookup.
        var m = IdForm.Match(token);
        if (m.Success)
        {
            var id = long.Parse(m.Groups[1].Value);
            // The suffix is trimmed, so "123: end" resolves the same as "123:end".
            var sub = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
            var e = doc.GetElement(id.MakeElementId());
            if (e == null)
            {
                throw new McpException(-32602,
                    $"{argName} '{token}': no element {id} in '{doc.Title}'.",
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
            }
            return FromElement(e, sub, token, argName);
        }

        // By reference-plane name.
        var planes = new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
            .Cast<ReferencePlane>()
            .Where(p => string.Equals(p.Name, token, StringComparison.OrdinalIgnoreCase)).ToList();
        // Names are compared case-insensitively. A single match wins, and several matches are
        // refused rather than picking one.
        if (planes.Count == 1) return planes[0].GetReference();
        if (planes.Count > 1)
        {
            throw new McpException(-32602,
                $"{argName} '{token}' names {planes.Count} reference planes ({string.Join(", ", planes.Select(p => p.Id.GetIdValue()))}); pass the id instead.",
                new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
        }

        throw new McpException(-32602,
            $"{argName} '{token}' is not an element id and no reference plane has that name. "
            + "Tokens: \"123\" (plane or line), \"123:start\" / \"123:end\" (line end), \"123:<reference name>\" (nested instance), a plane name, or \"stable:…\". describe_family_graphics lists them.",
            new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
    }

    /// <summary>A reference of a nested instance, with its name and the reference type it was found under.</summary>
    public struct NamedRef
    {
        /// <summary>
        /// Name falls back to the reference type's name when Revit gives the reference no name of
        /// its own.
        /// </summary>
        public string Name;
        public string Type;
        public Reference Ref;
    }

    private static Reference FromElement(Element e, string sub, string token, string argName)
    {
        long id = e.Id.GetIdValue();
        // Only reference planes, curve elements and family instances are handled. Any other
        // element class drops out of the switch to the final error.
        switch (e)
        {
            case ReferencePlane rp:
                if (sub != null)
                    throw new McpException(-32602,
                        $"{argName} '{token}': {id} is a reference plane, which has only the one reference — pass \"{id}\".",
                        new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
                return rp.GetReference();

            case CurveElement ce:
                var curve = ce.GeometryCurve;
                // With no suffix, the whole curve's reference is returned. End points 0 and 1 are
                // the curve's start and end.
                if (sub == null) return curve.Reference;
                if (sub.Equals("start", StringComparison.OrdinalIgnoreCase)) return curve.GetEndPointReference(0);
                if (sub.Equals("end", StringComparison.OrdinalIgnoreCase)) return curve.GetEndPointReference(1);
                throw new McpException(-32602,
                    $"{argName} '{token}': a line takes \"{id}\", \"{id}:start\" or \"{id}:end\".",
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });

            case FamilyInstance fi:
                // A nested instance: by reference name, else by a listed reference's name or reference type.
                var named = InstanceReferences(fi);
                if (sub != null)
                {
                    Reference byName = null;
                    // Revit's own name lookup is tried first. The listed references are then
                    // matched by name or by reference type, so "123:Left" can find an unnamed
                    // reference listed under that type.
                    try { byName = fi.GetReferenceByName(sub); } catch { /* not a reference name */ }
                    if (byName != null) return byName;
                    var hit = named.FirstOrDefault(n =>
                        string.Equals(n.Name, sub, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n.Type, sub, StringComparison.OrdinalIgnoreCase));
                    // NamedRef is a struct, so FirstOrDefault returns a default value whose Ref is
                    // null when nothing matches. That is why Ref is tested here instead of hit.
                    if (hit.Ref != null) return hit.Ref;
                }
                // With no suffix, a family instance always ends here, and the message lists the
                // tokens it does accept.
                throw new McpException(-32602,
                    $"{argName} '{token}': nested instance {id} ({FamilyAndType(fi)}) "
                    + (sub == null ? "needs a reference name after the id" : $"has no reference '{sub}'")
                    + (named.Count == 0
                        ? ". It exposes NO references: in the nested family, set Is Reference on the reference planes to dimension or lock to."
                        : ". It has: " + string.Join(", ", named.Select(n => $"\"{id}:{n.Name}\"")) + "."),
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
        }

        throw new McpException(-32602,
            $"{argName} '{token}': element {id} is a {e.GetType().Name}; only reference planes, lines and nested instances are named by id "
            + "(use a \"stable:…\" token from describe_family_graphics for anything else).",
            new Newtonsoft.Json.Linq.JObject { ["kind"] = "BadReference" });
    }

    /// <summary>Every named reference of a nested instance, across every reference type.</summary>
    public static List<NamedRef> InstanceReferences(FamilyInstance fi)
    {
        var list = new List<NamedRef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every value of the enum is visited except WeakReference, and a type that throws is
        // skipped.
        foreach (FamilyInstanceReferenceType t in Enum.GetValues(typeof(FamilyInstanceReferenceType)))
        {
            if (t == FamilyInstanceReferenceType.WeakReference) continue; // weak references are left out
            System.Collections.Generic.IList<Reference> refs = null;
            try { refs = fi.GetReferences(t); } catch { /* Reference type may be unavailable */ }
            if (refs == null) continue;
            foreach (var r in refs)
            {
                string nm = null;
                try { nm = fi.GetReferenceName(r); } catch { /* unnamed points exist */ }
                // An unnamed reference takes its reference type's name, for example "Top".
                if (string.IsNullOrEmpty(nm)) nm = t.ToString();
                // Duplicates are judged by name alone, and the first type to yield a name keeps
                // it. Two unnamed references under one type therefore leave only the first in the
                // list.
                if (!seen.Add(nm)) continue; // same reference surfaces under several types
                list.Add(new NamedRef { Name = nm, Type = t.ToString(), Ref = r });
            }
        }
        return list;
    }

    /// <summary>How describe_family_graphics spells a Reference — the same tokens Resolve accepts, so a reported reference is immediately reusable.</summary>
    public static JObject Describe(Document doc, Reference r)
    {
        string stable = null;
        // stable stays null when the reference cannot be converted. For a line, that then stops
        // Same from matching anything.
        try { stable = r.ConvertToStableRepresentation(doc); } catch { /* not stable-able */ }

        var e = doc.GetElement(r.ElementId);
        // An id of 0 stands for a reference whose element is not in this document.
        long id = e != null ? e.Id.GetIdValue() : 0;

        string token = null, kind = null;
        switch (e)
        {
            case ReferencePlane rp:
                token = id.ToString(); kind = "plane '" + rp.Name + "'"; break;
            case CurveElement ce:
                var c = ce.GeometryCurve;
                // Stable strings are compared so a line's own reference can be told from its
                // end-point references. When none of them match, the token is left for the stable
                // fallback.
                if (Same(doc, c.Reference, stable)) { token = id.ToString(); kind = "line"; }
                else if (Same(doc, c.GetEndPointReference(0), stable)) { token = id + ":start"; kind = "line start"; }
                else if (Same(doc, c.GetEndPointReference(1), stable)) { token = id + ":end"; kind = "line end"; }
                else kind = "line (other)";
                break;
            case FamilyInstance fi:
                string refName = null;
                try { refName = fi.GetReferenceName(r); } catch { /* unnamed reference */ }
                // A nested-instance reference with no name gets no id token here, and falls back
                // to its stable form.
                if (!string.IsNullOrEmpty(refName)) token = $"{id}:{refName}";
                kind = FamilyAndType(fi) + (string.IsNullOrEmpty(refName) ? "" : " '" + refName + "'");
                break;
            default:
                // A face, edge or connector is only denotable as a stable token; say what it is.
                kind = e != null ? e.GetType().Name + (e.Category != null ? " (" + e.Category.Name + ")" : "") : "unknown";
                break;
        }
        // token stays null when there is neither an id form nor a stable representation.
        if (token == null) token = stable != null ? "stable:" + stable : null;

        return new JObject { ["ref"] = token, ["elementId"] = id, ["is"] = kind };
    }

    private static bool Same(Document doc, Reference a, string stable)
    {
        if (a == null || stable == null) return false;
        // Any conversion failure counts as not the same.
        try { return a.ConvertToStableRepresentation(doc) == stable; } catch { return false; }
    }

    public static string FamilyAndType(FamilyInstance fi)
    {
        // A null Symbol or Family concatenates as empty text, giving ": ". Only a thrown exception
        // yields "instance".
        try { return fi.Symbol?.Family?.Name + ": " + fi.Symbol?.Name; } catch { return "instance"; }
    }

    /// <summary>
    /// The pattern is one or more digits, then optionally a colon followed by any non-empty suffix.
    /// </summary>
    private static readonly Regex IdForm = new Regex(@"^(\d+)(?::(.+))?$", RegexOptions.CultureInvariant);
}
