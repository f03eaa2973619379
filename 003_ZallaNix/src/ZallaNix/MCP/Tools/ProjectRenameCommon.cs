using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Shared by the tools that rename in a project.
/// </summary>
internal static class ProjectRenameCommon
{
    /// Characters Revit refuses in a name ("{ } [ ] | ; &lt; &gt; ? ` ~ : \").
    private static readonly char[] Forbidden = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

    /// The document the caller targets, which must be a project that can be edited. Inside a family the caller is
    /// pointed to the family-side tool instead.
    public static Document ResolveProject(UIApplication uiapp, JObject args, string familySideTool)
    {
        var doc = DocumentTarget.Resolve(uiapp, args).Document;
        if (doc.IsFamilyDocument)
            throw new McpException(McpErrorCodes.Refused,
                $"'{doc.Title}' is a family document. This tool renames in a PROJECT; inside an open family use " +
                $"{familySideTool}.",
                new JObject { ["kind"] = "NotAProjectDocument" });
        if (doc.IsReadOnly)
            throw new McpException(McpErrorCodes.Refused,
                $"'{doc.Title}' is read-only, so nothing in it can be renamed.",
                new JObject { ["kind"] = "DocumentReadOnly" });
        return doc;
    }

    /// A title that Revit can actually hold. Checked BEFORE dispatching so a bad name is refused with the reason in it,
    /// rather than surfacing as whatever message Revit happened to throw.
    public static string ValidateNewName(JObject args)
    {
        var newName = args.Value<string>("newName");
        if (string.IsNullOrWhiteSpace(newName))
            throw new McpException(McpErrorCodes.InvalidParams, "newName is required.");
        // Trimmed before the character check and before it is returned, so " Door " and "Door" are
        // the same name; whitespace-only input is already refused above.
        newName = newName!.Trim();

        // Only the first offending character is reported; for "A:B|C" the message names ':'.
        var bad = newName.IndexOfAny(Forbidden);
        if (bad >= 0)
            throw new McpException(McpErrorCodes.InvalidParams,
                $"'{newName}' contains '{newName[bad]}', which Revit does not allow in a name. " +
                $"Forbidden: {new string(Forbidden)}",
                new JObject { ["kind"] = "NameInvalid" });

        return newName;
    }

    /// Every type's id and name, sorted by name: listing them saves the agent a round trip asking which types exist.
    public static JArray TypesJson(Family family)
    {
        var doc = family.Document;
        var types = new System.Collections.Generic.List<FamilySymbol>();
        // If enumeration fails partway, the types collected so far are still listed rather than
        // failing the whole listing.
        try
        {
            foreach (var id in family.GetFamilySymbolIds())
                if (doc.GetElement(id) is FamilySymbol fs) types.Add(fs);
        }
        catch { }

        var arr = new JArray();
        // Case-insensitive ordering, so "type B" sorts between "Type A" and "Type C".
        foreach (var fs in types.OrderBy(SafeName, StringComparer.OrdinalIgnoreCase))
            arr.Add(new JObject { ["id"] = fs.Id.GetIdValue(), ["name"] = SafeName(fs) });
        return arr;
    }

    /// How many instances a family type has, or -1 when that is unknown.
    public static int InstanceCount(Document doc, FamilySymbol? symbol)
    {
        // -1 rather than 0 for a system family type, so callers can omit the count instead of
        // reporting none.
        if (symbol == null) return -1;
        try
        {
            return new FilteredElementCollector(doc)
                .WherePasses(new FamilyInstanceFilter(doc, symbol.Id))
                .GetElementCount();
        }
        catch { return -1; }
    }

    /// `Name` can throw for an element Revit has invalidated; that reads as "" rather than throwing.
    public static string SafeName(Element? e)
    {
        try { return e?.Name ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Null, not "", when there is no category or reading it throws, so callers can leave the field
    /// out.
    /// </summary>
    public static string? CategoryName(Element? e)
    {
        try { return e?.Category?.Name; }
        catch { return null; }
    }
}
