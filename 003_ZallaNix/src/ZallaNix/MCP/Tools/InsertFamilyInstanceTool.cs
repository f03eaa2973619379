/*
 * Places one family instance from a JSON request and describes the result. InsertOneCore first
 * checks the request without touching the document: it rejects unsupported arguments, then
 * resolves the symbol, level, location, height and optional host. Inside one transaction it
 * activates the symbol, creates the instance, rotates it about its own point, sets the phase and
 * writes parameters through Assign; it then regenerates and commits through the write scope. An
 * exception before the commit rolls everything back and is rethrown. Warnings go into a list the
 * caller owns, and Describe and DescribeReferencePlane build the JSON the tools return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// One family instance placement, as insert_family_instances_batch runs it per request: a type (symbolId) at a
    /// point on a level, optionally hosted on a wall or another element of this document, turned about its own
    /// position, with initial parameter values written and read back; and how a reference plane is described.
    /// (WorkPlaneThrough, for placements on a work plane, is in the MEP part's piece of this class.)
    /// </summary>
    internal static partial class InsertFamilyInstanceTool
    {
        /// <summary>Request arguments this placement does not take (faces, links and work planes are not placed on here).</summary>
        private static readonly string[] NotHere = { "hostFaceId", "hostLinkInstanceId", "hostFaceHint", "workPlaneNormal", "faceToward", "viewId" };

        /// <summary>
        /// Places one instance from a request object, in its own transaction committed through the write scope, and
        /// describes it in <paramref name="json"/>. Throws McpException (nothing placed) when the request is wrong or
        /// a parameter value does not convert.
        /// </summary>
        public static FamilyInstance InsertOneCore(Document doc, JObject req, McpWriteScope scope, List<string> warnings,
            out JObject json, bool batch = false)
        {
            // A request entry that is null or not an object arrives here as null and is refused as
            // BadRequest.
            if (req == null)
                throw new McpException(McpErrorCodes.InvalidParams, "each request must be an object {symbolId, location, levelId, …}.", new JObject { ["kind"] = "BadRequest" });
            // A key that is present with a JSON null value passes: "viewId": null is accepted,
            // while "viewId": 5 is refused.
            foreach (string key in NotHere)
                if (req[key] != null && req[key].Type != JTokenType.Null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"{key} is not supported by this placement: host on an element of this document with hostElementId, or place unhosted.",
                        new JObject { ["kind"] = "UnsupportedPlacement", ["argument"] = key });

            long symbolId = req.Value<long?>("symbolId")
                ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required (list_family_symbols gives the ids).", new JObject { ["kind"] = "SymbolRequired" });
            // An id that exists but is not a FamilySymbol, such as a level's id, fails as
            // NotAFamilySymbol.
            if (!(doc.GetElement(symbolId.MakeElementId()) is FamilySymbol symbol))
                throw new McpException(McpErrorCodes.InvalidParams, $"symbolId {symbolId} is not a family type (list_family_symbols).", new JObject { ["kind"] = "NotAFamilySymbol" });

            Level level = null;
            long? levelId = req.Value<long?>("levelId");
            // A level is optional only in a family document. In a project, a missing levelId is
            // refused.
            if (levelId.HasValue)
                level = doc.GetElement(levelId.Value.MakeElementId()) as Level
                    ?? throw new McpException(McpErrorCodes.InvalidParams, $"levelId {levelId.Value} is not a level (list_levels).", new JObject { ["kind"] = "NotALevel" });
            else if (!doc.IsFamilyDocument)
                throw new McpException(McpErrorCodes.InvalidParams, "levelId is required in a project (list_levels).", new JObject { ["kind"] = "LevelRequired" });

            // With no level (only possible in a family document), heights are measured from 0.
            double baseZ = level?.Elevation ?? 0;
            // A location given without Z takes the level's elevation.
            XYZ location = ArgParse.ReadPoint(req["location"], "location", required: true, defaultZ: baseZ, checkRange: true);
            double? height = HeightAboveLevel(req);
            // The height replaces any Z in location. For example, with a level at 10, location z 3
            // and a height of 4, the Z becomes 14.
            if (height.HasValue) location = new XYZ(location.X, location.Y, baseZ + height.Value);

            Element host = null;
            long? hostId = req.Value<long?>("hostElementId");
            if (hostId.HasValue)
                host = doc.GetElement(hostId.Value.MakeElementId())
                    ?? throw new McpException(McpErrorCodes.InvalidParams, $"hostElementId {hostId.Value} is not an element of '{doc.Title}'.", new JObject { ["kind"] = "HostNotFound" });
            // Only OneLevelBasedHosted families require a host. A symbol with no Family skips this
            // check.
            if (host == null && symbol.Family?.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                throw new McpException(McpErrorCodes.InvalidParams, $"'{symbol.FamilyName}: {symbol.Name}' is hosted (a door, a window…): pass hostElementId (the wall).",
                    new JObject { ["kind"] = "HostRequired" });

            double? rotation = ArgParse.ReadAngleRadians(req, "rotationZDegrees", "rotationZRadians");
            long? phaseId = req.Value<long?>("phaseId");
            // A "parameters" value that is not an array becomes null, and no parameters are
            // written.
            var assignments = req["parameters"] as JArray;

            FamilyInstance fi;
            var applied = new JArray();
            using (var t = new Transaction(doc, "Insert family instance (MCP)"))
            {
                t.Start();
                try
                {
                    // The symbol is activated and the document regenerated before creation,
                    // because Revit does not place instances of an inactive symbol.
                    if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                    // Chooses the overload: a host gives a hosted instance (the level may be null
                    // in a family document), else a level gives a level-based one, else a free
                    // point placement.
                    fi = host != null
                        ? doc.Create.NewFamilyInstance(location, symbol, host, level, StructuralType.NonStructural)
                        : level != null
                            ? doc.Create.NewFamilyInstance(location, symbol, level, StructuralType.NonStructural)
                            : doc.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
                    // Angles within 1e-12 of zero are not applied.
                    if (rotation.HasValue && Math.Abs(rotation.Value) > 1e-12)
                    {
                        // Rotates about where the instance actually stands, which hosting may have
                        // moved from the requested point. It falls back to the request when the
                        // instance is not point-based.
                        XYZ at = (fi.Location as LocationPoint)?.Point ?? location;
                        ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateUnbound(at, XYZ.BasisZ), rotation.Value);
                    }
                    // When the instance has no PHASE_CREATED parameter, the phase is skipped
                    // without a warning.
                    if (phaseId.HasValue)
                        fi.get_Parameter(BuiltInParameter.PHASE_CREATED)?.Set(phaseId.Value.MakeElementId());
                    // A value that does not convert throws out of this loop into the catch. That
                    // rolls back the instance and every value already written.
                    if (assignments != null)
                        foreach (var a in assignments) applied.Add(Assign(doc, fi, a as JObject, warnings));
                    // Regenerates so the description reads the final location, rotation and host.
                    doc.Regenerate();
                    scope.Commit(t, "Insert family instance (MCP)");
                }
                catch
                {
                    // Rolls back only a transaction that is still open, and rethrows the original
                    // exception unchanged.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }
            }

            // Checked only when requireHostElementId is true and a host id was given. The kind
            // tells "no host" apart from "a different host".
            if (req.Value<bool?>("requireHostElementId") == true && hostId.HasValue && fi.Host?.Id.GetIdValue() != hostId.Value)
                throw new McpException(McpErrorCodes.Refused, $"The instance is not hosted on element {hostId.Value}" + (fi.Host == null ? " (it has no host)." : $" but on {fi.Host.Id.GetIdValue()}."),
                    new JObject { ["kind"] = fi.Host == null ? "HostElementNotApplied" : "HostElementMismatch" });

            json = Describe(doc, fi);
            if (applied.Count > 0) json["appliedParameters"] = applied;
            // In batch mode, warnings stay in the shared list for the caller, instead of in each
            // instance's JSON.
            if (!batch && warnings.Count > 0) json["warnings"] = new JArray(warnings.Cast<object>().ToArray());
            return fi;
        }

        /// <summary>heightAboveLevelFeet / heightAboveLevelMeters / heightAboveLevel (document unit or with its unit); one of them.</summary>
        private static double? HeightAboveLevel(JObject req)
        {
            // Copies only the three height keys into a fresh object, so the length reader sees
            // them and nothing else from the request.
            var o = new JObject();
            if (req["heightAboveLevel"] != null) o["heightAboveLevel"] = req["heightAboveLevel"];
            if (req["heightAboveLevelFeet"] != null) o["heightAboveLevelFeet"] = req["heightAboveLevelFeet"];
            if (req["heightAboveLevelMeters"] != null) o["heightAboveLevelMeters"] = req["heightAboveLevelMeters"];
            return ArgParse.ReadNamedLength(o, "heightAboveLevel");
        }

        /// <summary>
        /// One initial parameter value: written as set_parameter writes it, then read back. An unknown or read-only
        /// parameter, or a type parameter, is skipped with a warning; a value that does not convert fails the placement.
        /// </summary>
        private static JObject Assign(Document doc, FamilyInstance fi, JObject a, List<string> warnings)
        {
            string name = a?.Value<string>("name");
            // A non-object entry gives a null name and fails like an entry that has no name or no
            // value.
            if (string.IsNullOrWhiteSpace(name) || a["value"] == null)
                throw new McpException(McpErrorCodes.InvalidParams, "each parameters entry is {name, value}.", new JObject { ["kind"] = "BadParameterAssignment" });
            string value = SetParameterTool.ValueText(a["value"]);
            var row = new JObject { ["name"] = name, ["requested"] = a["value"] };
            Parameter p = ArgParse.ResolveParameterOnElement(fi, name);
            // Before skipping, looks on the type so the warning can point to set_parameter on the
            // type's id.
            if (p == null)
            {
                bool onType = ArgParse.ResolveParameterOnElement(fi.Symbol, name) != null;
                warnings.Add(onType
                    ? $"'{name}' is a TYPE parameter of '{fi.Symbol.FamilyName}: {fi.Symbol.Name}': not set here. Place a type with that value, or set_parameter on the type (id {fi.Symbol.Id.GetIdValue()})."
                    : $"'{name}' is not a parameter of this instance: skipped.");
                // Skipped rows are still returned, so appliedParameters lists every requested
                // entry.
                row["skipped"] = true;
                return row;
            }
            if (p.IsReadOnly)
            {
                warnings.Add($"'{p.Definition.Name}' is read-only: skipped.");
                row["skipped"] = true;
                return row;
            }
            JToken readBack;
            // A conversion error is rewrapped with the parameter's name. It then leaves the
            // transaction, so nothing is placed.
            try { readBack = SetParameterTool.SetTyped(p, value); }
            catch (McpException ex)
            {
                throw new McpException(McpErrorCodes.InvalidParams, $"parameters '{name}': {ex.Message} Nothing was placed.", new JObject { ["kind"] = "ParameterValueInvalid", ["parameter"] = name });
            }
            // Replaced by the resolved definition's name, which may differ from the text that was
            // requested.
            row["name"] = p.Definition.Name;
            row["applied"] = readBack;
            row["storageType"] = p.StorageType.ToString();
            SetParameterTool.AddUnitApplied(row, doc, p, value);
            return row;
        }

        /// <summary>What a placement reports: the instance's type, level, host and where it stands.</summary>
        private static JObject Describe(Document doc, FamilyInstance fi)
        {
            var o = new JObject
            {
                ["symbolId"] = fi.Symbol?.Id.GetIdValue(),
                ["family"] = fi.Symbol?.FamilyName,
                ["type"] = fi.Symbol?.Name,
                ["category"] = fi.Category?.Name,
                ["levelId"] = fi.LevelId != ElementId.InvalidElementId ? (JToken)fi.LevelId.GetIdValue() : JValue.CreateNull(),
            };
            // Location and rotation appear only for point-based instances; the rotation is in
            // degrees, rounded to six decimals.
            if (fi.Location is LocationPoint lp)
            {
                o["location"] = McpGeom.Point(lp.Point);
                o["rotationDegrees"] = Math.Round(ArgParse.Degrees(lp.Rotation), 6);
            }
            if (fi.Host != null)
            {
                o["hostId"] = fi.Host.Id.GetIdValue();
                o["hostCategory"] = fi.Host.Category?.Name;
            }
            return o;
        }

        /// <summary>A reference plane as the tools report it: id, name, its two ends, its line's direction and its normal.</summary>
        public static JObject DescribeReferencePlane(ReferencePlane plane, bool withEnds)
        {
            var o = new JObject
            {
                ["id"] = plane.Id.GetIdValue(),
                ["name"] = plane.Name,
                ["normal"] = McpGeom.Direction(plane.Normal),
            };
            // The normal is always given; the ends and the line direction only when asked for.
            if (withEnds)
            {
                o["bubbleEnd"] = McpGeom.Point(plane.BubbleEnd);
                o["freeEnd"] = McpGeom.Point(plane.FreeEnd);
                o["direction"] = McpGeom.Direction(plane.Direction);
            }
            return o;
        }
    }
}
