using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared by the tools that edit an open family: which family document a call means, its types and
    /// parameters, and how they are reported.
    /// </summary>
    internal static class FamilyManagerCommon
    {
        /// <summary>
        /// The family document the call acts on, named by <c>familyDocument</c>: an open family document by title,
        /// owner-family name or path; else a family loaded in the project of that name, which is opened from the
        /// project (in the background). Optional when exactly one family document is open.
        /// </summary>
        public static Document Resolve(UIApplication uiapp, JObject args)
        {
            string name = args?.Value<string>("familyDocument")?.Trim();
            var families = new List<Document>();
            // Only valid family documents are counted. Project documents never make the one-open
            // default ambiguous.
            foreach (Document d in uiapp.Application.Documents)
                if (d.IsFamilyDocument && d.IsValidObject) families.Add(d);

            if (string.IsNullOrEmpty(name))
            {
                // With no name, exactly one open family is picked. Zero or several is an error,
                // and its kind tells which.
                if (families.Count == 1) return families[0];
                throw new McpException(McpErrorCodes.InvalidParams,
                    families.Count == 0
                        ? "familyDocument is required: the family to edit (an open family document, or the name of a family loaded in the project, which is then opened from it)."
                        : $"{families.Count} family documents are open; pass familyDocument with one of: {string.Join(", ", families.Select(d => "'" + d.Title + "'"))}.",
                    new JObject { ["kind"] = families.Count == 0 ? "FamilyDocumentRequired" : "FamilyDocumentAmbiguous" });
            }

            string bare = System.IO.Path.GetFileNameWithoutExtension(name);
            // The first match wins, tried in this order: title, full path, owner family name, then
            // the title without its extension. "Door.rfa" gives bare "Door", which also matches a
            // document titled "Door".
            var open = families.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase))
                ?? families.FirstOrDefault(d => !string.IsNullOrEmpty(d.PathName) && string.Equals(d.PathName, name, StringComparison.OrdinalIgnoreCase))
                ?? families.FirstOrDefault(d => string.Equals(d.OwnerFamily?.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? families.FirstOrDefault(d => string.Equals(System.IO.Path.GetFileNameWithoutExtension(d.Title), bare, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;

            // Not open: a family loaded in the project, opened from it.
            Document project = DocumentTarget.Resolve(uiapp, args).Document;
            // The full name is tried first, then the bare name, so "Door.rfa" can still find a
            // loaded family named "Door".
            Family family = LoadFamilyTool.FindFamilyByName(project, name) ?? LoadFamilyTool.FindFamilyByName(project, bare);
            if (family == null)
                throw new McpException(-32002,
                    $"'{name}' is neither an open family document nor a family loaded in '{project.Title}'. Open: {(families.Count == 0 ? "none" : string.Join(", ", families.Select(d => "'" + d.Title + "'")))}; list_family_symbols lists the loaded families.",
                    new JObject { ["kind"] = "FamilyNotFound" });
            // Checked before EditFamily, so a system or in-place family is refused with its own
            // kind rather than a Revit exception.
            if (!family.IsEditable)
                throw new McpException(McpErrorCodes.Refused, $"Family '{family.Name}' cannot be edited (a system or in-place family).",
                    new JObject { ["kind"] = "FamilyNotEditable" });
            Document famDoc;
            try { famDoc = project.EditFamily(family); }
            catch (Exception ex)
            {
                throw new McpException(McpErrorCodes.ErrRevitApi, $"Revit could not open family '{family.Name}' for editing: {ex.Message}",
                    new JObject { ["kind"] = "EditFamilyFailed" });
            }
            // Recorded so that Header reports openedFromProject through
            // FamilyDocOrigin.IsFromProject.
            FamilyDocOrigin.MarkFromProject(famDoc, family.Name);
            return famDoc;
        }

        /// <summary>Refuses a family document that cannot take a write.</summary>
        public static void RequireWritable(Document famDoc)
        {
            // The checks run in this order, so a read-only document is reported as read-only even
            // if a transaction is also open.
            if (famDoc.IsReadOnly)
                throw new McpException(McpErrorCodes.Refused, $"'{famDoc.Title}' is read-only.", new JObject { ["kind"] = "DocumentReadOnly" });
            // IsModifiable is true only while a transaction is open in this document.
            if (famDoc.IsModifiable)
                throw new McpException(McpErrorCodes.Refused, $"'{famDoc.Title}' has a transaction open; finish it first.", new JObject { ["kind"] = "TransactionOpen" });
            if (famDoc.FamilyManager == null)
                throw new McpException(McpErrorCodes.Refused, $"'{famDoc.Title}' is not a family document.", new JObject { ["kind"] = "NotAFamilyDocument" });
        }

        /// <summary>The family's types, in catalog order.</summary>
        public static List<FamilyType> TypeList(Document famDoc) =>
            famDoc.FamilyManager.Types.Cast<FamilyType>().ToList();

        /// <summary>
        /// A null type, or a name that throws, gives "". Comparisons and listings never fail on one
        /// bad type.
        /// </summary>
        public static string NameOf(FamilyType t)
        {
            try { return t?.Name ?? ""; } catch { return ""; }
        }

        /// <summary>The type of that name (exact, else ignoring case), or -32002 listing the types.</summary>
        public static FamilyType RequireType(Document famDoc, string typeName, string argName)
        {
            var types = TypeList(famDoc);
            string want = (typeName ?? "").Trim();
            // An exact match wins over a case-insensitive one. With "Type A" and "type a" both
            // present, "type a" finds its own. Otherwise the first in catalog order wins.
            var hit = types.FirstOrDefault(t => string.Equals(NameOf(t), want, StringComparison.Ordinal))
                ?? types.FirstOrDefault(t => string.Equals(NameOf(t), want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            throw new McpException(-32002,
                $"{argName}: '{typeName}' is not a type of '{famDoc.Title}'. Types: {string.Join(", ", types.Select(t => "'" + NameOf(t) + "'"))}.",
                new JObject { ["kind"] = "FamilyTypeNotFound", ["familyTypes"] = TypesJson(famDoc) });
        }

        /// <summary>What every result starts with: the family document, its family and category, and where it came from.</summary>
        public static JObject Header(Document famDoc)
        {
            var o = new JObject
            {
                ["familyDocument"] = famDoc.Title,
                ["family"] = famDoc.OwnerFamily?.Name ?? System.IO.Path.GetFileNameWithoutExtension(famDoc.Title),
            };
            // If reading the category throws, the key is left out. A null owner family or category
            // gives a null value.
            try { o["category"] = famDoc.OwnerFamily?.FamilyCategory?.Name; } catch { }
            o["openedFromProject"] = FamilyDocOrigin.IsFromProject(famDoc);
            return o;
        }

        /// <summary>The family's types with the current one marked.</summary>
        public static JArray TypesJson(Document famDoc)
        {
            FamilyType current = null;
            // If CurrentType cannot be read, no type is marked current. Types are matched to it by
            // name, not by reference.
            try { current = famDoc.FamilyManager.CurrentType; } catch { }
            return new JArray(TypeList(famDoc).Select(t => (object)new JObject
            {
                ["name"] = NameOf(t),
                ["current"] = current != null && string.Equals(NameOf(t), NameOf(current), StringComparison.Ordinal),
            }).ToArray());
        }

        /// <summary>The family's parameters, sorted by name.</summary>
        public static List<FamilyParameter> ParameterList(Document famDoc) =>
            famDoc.FamilyManager.GetParameters().OrderBy(p => DefName(p), StringComparer.OrdinalIgnoreCase).ToList();

        public static string DefName(FamilyParameter p)
        {
            try { return p?.Definition?.Name; } catch { return null; }
        }

        /// <summary>The parameter's formula, or null when it has none.</summary>
        public static string FormulaOf(FamilyParameter p)
        {
            try { return string.IsNullOrEmpty(p?.Formula) ? null : p.Formula; } catch { return null; }
        }

        /// <summary>builtIn (a Revit parameter), shared (from a shared-parameter file) or family (made in the family).</summary>
        public static string KindOf(FamilyParameter p)
        {
            try
            {
                // Built-in is checked before shared. Anything else, or a read that throws, counts
                // as family.
                if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID) return "builtIn";
                if (p.IsShared) return "shared";
            }
            catch { }
            return "family";
        }

        /// <summary>One parameter's row: name, kind, instance or type, storage, and its value in the target type.</summary>
        public static JObject ParameterJson(Document famDoc, FamilyParameter p, FamilyType target, bool complete)
        {
            var row = new JObject
            {
                ["name"] = DefName(p),
                ["kind"] = KindOf(p),
                ["isInstance"] = p.IsInstance,
                ["storageType"] = p.StorageType.ToString(),
            };
            string formula = FormulaOf(p);
            if (formula != null) row["formula"] = formula;
            if (target != null)
            {
                try
                {
                    // If any read throws, the row is still returned without a value.
                    string display = target.AsValueString(p);
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            double? d = target.AsDouble(p);
                            // A double becomes a unit-aware quantity. When Quantity returns null,
                            // the raw number in Revit's internal units is used, and a missing
                            // value is JSON null.
                            row["value"] = d.HasValue
                                ? (JToken)McpUnits.Quantity(famDoc, p.Definition.GetDataType(), d.Value, display) ?? d.Value
                                : JValue.CreateNull();
                            break;
                        case StorageType.Integer: row["value"] = target.AsInteger(p); break;
                        case StorageType.String: row["value"] = target.AsString(p); break;
                        // An id is reported as its number, or null.
                        case StorageType.ElementId: row["value"] = target.AsElementId(p)?.GetIdValue(); break;
                    }
                }
                catch { }
            }
            // Each extra field is read on its own, so one failing read does not drop the others.
            if (complete)
            {
                try { row["dataType"] = p.Definition.GetDataType()?.TypeId; } catch { }
                try { row["group"] = p.Definition.GetGroupTypeId()?.TypeId; } catch { }
                // Only shared parameters have a GUID to report.
                if (p.IsShared) row["guid"] = p.GUID.ToString();
                row["isReadOnly"] = p.IsReadOnly;
            }
            return row;
        }

        /// <summary>
        /// A parameter group by name (a GroupTypeId name such as Data or IdentityData, spaces and case ignored), else
        /// <paramref name="fallback"/>, else Data. An unknown name is -32602 listing the groups.
        /// </summary>
        public static ForgeTypeId ResolveGroup(string groupName, ForgeTypeId fallback)
        {
            // A blank name means the fallback, or Data when there is none.
            if (string.IsNullOrWhiteSpace(groupName)) return fallback ?? GroupTypeId.Data;
            // The groups are the public static ForgeTypeId properties of GroupTypeId. The accepted
            // names and the listed groups follow the Revit API in use.
            var groups = typeof(GroupTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(ForgeTypeId)).ToList();
            // Spaces are removed only for the property-name match: "Identity Data" gives
            // "IdentityData". The TypeId match below uses the name as given, trimmed.
            string want = groupName.Replace(" ", "").Trim();
            var hit = groups.FirstOrDefault(p => string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return (ForgeTypeId)hit.GetValue(null);
            var byId = groups.Select(p => (ForgeTypeId)p.GetValue(null)).FirstOrDefault(g => string.Equals(g.TypeId, groupName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byId != null) return byId;
            throw new McpException(McpErrorCodes.InvalidParams, $"group '{groupName}' is not a parameter group. Groups: {string.Join(", ", groups.Select(p => p.Name))}.",
                new JObject { ["kind"] = "UnknownGroup" });
        }

        /// <summary>An error's data with what Revit said during the write (warnings, errors, dialogs) attached.</summary>
        public static JObject WithIntercepted(McpWriteScope scope, JObject data)
        {
            // A null data object gets a fresh one. A failure while attaching is swallowed, so the
            // caller's error still goes out.
            data ??= new JObject();
            try { scope?.AttachWarnings(data); } catch { }
            return data;
        }
    }
}
