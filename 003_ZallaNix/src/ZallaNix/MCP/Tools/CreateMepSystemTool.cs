/*
 * Creates a piping or duct MEP system from a system type id, a list of member element ids and an
 * optional base equipment element, then returns the new system's summary. The arguments are read
 * and checked first, and the Revit work is handed to RevitDispatcher.RunAsync. Inside that work,
 * the type, the base connector and the member connectors are resolved before McpWriteScope.Write
 * is entered. The write lambda creates the system, adds the members, sets the base and
 * regenerates, in that order, before MepSystemShared.Summary reads the result.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class CreateMepSystemTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            // Read as a nullable long so that a missing or null systemTypeId is rejected here
            // instead of becoming 0.
            var typeId = args.Value<long?>("systemTypeId");
            if (!typeId.HasValue) throw new McpException(McpErrorCodes.InvalidParams, "systemTypeId is required.");
            var ids = ArgParse.RequireElementIds(args, "elementIds");
            var baseId = args.Value<long?>("baseEquipmentId");
            var name = args.Value<string>("name");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var type = MepSystemShared.RequireSystemType(doc, typeId.Value);

                // Revit refuses a system with only its base equipment in it ("Invalid operation to create a
                // system") - it needs at least one other member, fixture or terminal - so check before you call.
                var members = ids.Where(i => !baseId.HasValue || i != baseId.Value).Distinct().ToList();
                // Worked example: elementIds [5,7,7] with baseEquipmentId 5 leaves members [7].
                // elementIds [5] with the same base leaves nothing and throws with kind NoMembers.
                if (members.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "A system needs at least one member besides its base equipment (a fixture, terminal or other equipment it serves); Revit does not keep one without. Add those to elementIds.",
                        new JObject { ["kind"] = "NoMembers" });
                // Resolved outside the write lambda and captured by it. It stays null when no base
                // id was given, and the base step below is then skipped.
                var baseCon = baseId.HasValue ? MepSystemShared.BaseConnector(doc, baseId.Value, type) : null;
                var set = new ConnectorSet();
                MepSystemShared.AddMembers(doc, members, type, set);

                return McpWriteScope.Write(uiapp, doc, "Create MEP system", () =>
                {
                    // The type's class picks the Create call: a PipingSystemType gives a
                    // PipingSystem, and any other type gives a MechanicalSystem. A blank name uses
                    // the overload without a name; any other name is trimmed first.
                    MEPSystem created = type is PipingSystemType
                        ? (string.IsNullOrWhiteSpace(name) ? PipingSystem.Create(doc, type.Id) : PipingSystem.Create(doc, type.Id, name.Trim()))
                        : (string.IsNullOrWhiteSpace(name) ? MechanicalSystem.Create(doc, type.Id) : MechanicalSystem.Create(doc, type.Id, name.Trim()));

                    // The set is added only if AddMembers put at least one connector into it.
                    if (set.Size > 0) created.Add(set);
                    if (baseCon != null)
                    {
                        // BaseEquipmentConnector is set on the concrete class, so the mechanical
                        // branch casts the system first.
                        if (created is PipingSystem p) p.BaseEquipmentConnector = baseCon;
                        else ((MechanicalSystem)created).BaseEquipmentConnector = baseCon;
                    }
                    // Regenerates before Summary reads the system, so that values derived from the
                    // newly added members are current.
                    doc.Regenerate();
                    return MepSystemShared.Summary(doc, created);
                });
            });
        }
    }
}
