using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_mep_system: change a system's membership, its source (base) equipment and its name.
    ///
    /// <c>MEPSystem.Add</c> joins the connectors of the listed elements to the system, <c>MEPSystem.Remove</c> takes
    /// direct members back off, and <c>PipingSystem.BaseEquipmentConnector</c> / <c>MechanicalSystem.BaseEquipmentConnector</c>
    /// re-point the source. Renaming goes through <c>MEPSystem.Name</c>.
    ///
    /// Revit's rules are checked before anything is written, so a refusal names the reason and the way out.
    /// Elements that are already members are reported as such and the rest are still added. A system whose only
    /// element would be its base equipment is refused. Removing an element that is not a member, or one that is still
    /// connected to the system's network, is refused (disconnect it first with disconnect_connectors). A removal that
    /// would empty a non-empty system is refused up front.
    /// </summary>
    internal static class EditMepSystemTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpException.InvalidParams, "request is required.");
            long? systemIdRaw = args.Value<long?>("systemId");
            if (systemIdRaw == null) throw new McpException(McpException.InvalidParams, "systemId is required.");
            long systemId = systemIdRaw.Value;
            var add = ArgParse.ReadIdList(args["addElementIds"]);
            var remove = ArgParse.ReadIdList(args["removeElementIds"]);
            long? baseId = args.Value<long?>("baseEquipmentId");
            string name = args.Value<string>("name");
            // A whitespace-only name counts as no change, both here and when deciding whether to
            // rename.
            if (add.Count == 0 && remove.Count == 0 && baseId == null && string.IsNullOrWhiteSpace(name))
                throw new McpException(McpException.InvalidParams,
                    "Nothing to change: pass addElementIds, removeElementIds, baseEquipmentId and/or name.");

            // The checks above run before the request is dispatched, so malformed requests fail
            // without touching Revit.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MEPSystem system = MepSystemShared.RequireSystem(doc, systemId);
                MEPSystemType systemType = (MEPSystemType)doc.GetElement(system.GetTypeId());

                // Resolve and validate everything up front: rejections must happen before any write.
                ConnectorSet addSet = new ConnectorSet();
                var alreadyMembers = new List<long>();
                if (add.Count > 0)
                    MepSystemShared.AddMembers(doc, add.Distinct(), systemType, addSet, system, alreadyMembers);

                Connector baseCon = baseId != null ? MepSystemShared.BaseConnector(doc, baseId.Value, systemType, system) : null;
                if (baseCon != null && MepSystemShared.InSystem(baseCon, system))
                {
                    // A system whose only membership is its base equipment cannot be kept: when nothing is added
                    // and every other member is removed, refuse it here with the way out.
                    List<long> keepers = MepSystemShared.Members(system).Select(e => e.Id.GetIdValue()).Where(m => m != baseId.Value && !remove.Contains(m)).ToList();
                    // This tests addSet, not add. If every id in addElementIds was already a
                    // member, nothing joins, so the system would still be left holding only its
                    // base.
                    if (keepers.Count == 0 && addSet.Size == 0)
                        throw new McpException(-32003,
                            $"{AnnotationShared.Describe(doc, baseId.Value)} is the only member of system {systemId}, and Revit does not keep a system whose only element is its base equipment " +
                            "(it needs at least one fixture / terminal / other equipment it serves). Pass the elements it serves as addElementIds in the same call, with " +
                            "baseEquipmentId; they join as members and the equipment becomes the source.",
                            new JObject { ["kind"] = "BaseWouldEmptySystem", ["elementId"] = baseId.Value });
                }

                // Membership checks on removals, and the connected-element refusal (Revit's rule, surfaced as a reason
                // rather than whatever the API throws).
                HashSet<long> currentMembers = new HashSet<long>(MepSystemShared.Members(system).Select(e => e.Id.GetIdValue()));
                // The base equipment is counted as a member so it can be named in removeElementIds
                // without a NotAMember refusal. If reading BaseEquipment throws, the set holds
                // only Members.
                try { if (system.BaseEquipment != null) currentMembers.Add(system.BaseEquipment.Id.GetIdValue()); } catch { }
                List<long> notMembers = remove.Where(x => !currentMembers.Contains(x)).ToList();
                if (notMembers.Count > 0)
                    throw new McpException(McpException.InvalidParams,
                        $"removeElementIds [{string.Join(",", notMembers)}] are not members of system {systemId}. describe_mep_system lists its members.",
                        new JObject { ["kind"] = "NotAMember", ["elementIds"] = McpJson.Ids(notMembers) });
                foreach (long r in remove)
                {
                    Element element = doc.GetElement(r.MakeElementId());
                    if (element != null && MepSystemShared.ConnectedToNetwork(element, system))
                        throw new McpException(-32003,
                            $"Element {r} ({AnnotationShared.Describe(doc, r)}) is piped into system {systemId}'s network, and Revit keeps a connected element " +
                            $"in its system, so it cannot be removed from it. Disconnect it first (disconnect_connectors with elementIds [{r}]). (To make equipment the system's source, " +
                            $"it does not need removing: pass it as baseEquipmentId, without removeElementIds.)",
                            new JObject { ["kind"] = "MemberConnectedToNetwork", ["elementId"] = r });
                }

                // Emptying a system is refused before the transaction: Revit deletes an empty system.
                if (remove.Count > 0 && add.Count == 0)
                {
                    HashSet<long> memberIds = new HashSet<long>(MepSystemShared.Members(system).Select(e => e.Id.GetIdValue()));
                    // A system that already has no members is not refused here. Otherwise,
                    // removing every current member with nothing added would empty it, for example
                    // members {5, 7} with remove [5, 7, 9].
                    if (memberIds.Count > 0 && memberIds.All(remove.Contains))
                        throw new McpException(-32003,
                            $"That would remove every member of system {systemId}, and Revit does not allow an empty system. To get rid of the system, " +
                            "delete it with delete_elements (its pipes / ducts stay); to move the members elsewhere, create_mep_system with them. To make a member the " +
                            "system's source equipment, pass it as baseEquipmentId instead of removing it.",
                            new JObject { ["kind"] = "WouldEmptySystem" });
                }

                return McpWriteScope.Write(uiapp, doc, "Edit MEP system", () =>
                {
                    JObject before = MepSystemShared.Summary(doc, system);

                    if (remove.Count > 0)
                        system.Remove(remove.Select(x => x.MakeElementId()).ToList());
                    if (addSet.Size > 0)
                        system.Add(addSet);
                    // Promotion runs after removal and addition, so the elements added in this
                    // call are already members when the source moves. It is skipped when the
                    // connector is already the base, which avoids the disconnect/reconnect route.
                    if (baseCon != null && !IsBase(system, baseCon))
                        Promote(doc, system, baseCon, baseId.Value);
                    if (!string.IsNullOrWhiteSpace(name))
                        system.Name = name.Trim();

                    // Regenerate before the after summary so it reflects the edits made in this
                    // transaction.
                    doc.Regenerate();

                    JObject result = new JObject { ["before"] = before, ["after"] = MepSystemShared.Summary(doc, system) };
                    if (alreadyMembers.Count > 0)
                        result["alreadyMembers"] = new JArray(alreadyMembers.Cast<object>().ToArray());
                    return result;
                });
            });
        }

        /// <summary>Make <paramref name="baseCon"/> the system's base equipment. When its connector is not in the
        /// system this is one assignment; when it is, the connector is disconnected from its partners, taken out of
        /// the system, set as the base and reconnected. That route is verified afterwards and never reports a
        /// promotion that did not stick.</summary>
        private static void Promote(Document doc, MEPSystem system, Connector baseCon, long baseId)
        {
            if (!MepSystemShared.InSystem(baseCon, system))
            {
                SetBase(system, baseCon);
                return;
            }

            // The partners are captured before disconnecting, so the same connections can be
            // restored after the base is set.
            System.Collections.Generic.List<Connector> partners = MepCurveShared.Partners(baseCon);
            try
            {
                foreach (Connector p in partners) baseCon.DisconnectFrom(p);
                doc.Regenerate();
                // Take the equipment out of the system if it is still in it, so the base can be set on it.
                if (MepSystemShared.InSystem(baseCon, system)) system.Remove(new List<ElementId> { baseCon.Owner.Id });
                doc.Regenerate();
                SetBase(system, baseCon);
                doc.Regenerate();
                foreach (Connector p in partners)
                    if (!baseCon.IsConnectedTo(p)) baseCon.ConnectTo(p);
                doc.Regenerate();
            }
            catch (Exception ex) when (!(ex is McpException))
            {
                throw new McpException(-32003,
                    $"Revit would not make {AnnotationShared.Describe(doc, baseId)} the base equipment of system {system.Id.GetIdValue()} ('{system.Name}'), where it is already a member" +
                    (partners.Count > 0 ? " piped into the network" : "") + $": {ex.Message} Nothing was changed. describe_mep_system shows its members and base equipment; " +
                    "get_connectors on the equipment shows which of its connectors is in which system.",
                    new JObject { ["kind"] = "BaseEquipmentNotSet", ["elementId"] = baseId, ["systemId"] = system.Id.GetIdValue() });
            }
            // The base is read back after reconnecting, because the reconnect itself can leave a
            // different base in place.
            if (!IsBase(system, baseCon))
                throw new McpException(-32003,
                    $"Revit did not keep {AnnotationShared.Describe(doc, baseId)} as the base equipment of system {system.Id.GetIdValue()} ('{system.Name}'); nothing was changed.",
                    new JObject { ["kind"] = "BaseEquipmentNotSet", ["elementId"] = baseId, ["systemId"] = system.Id.GetIdValue() });
        }

        private static bool IsBase(MEPSystem system, Connector c)
        {
            try
            {
                // A system that is neither piping nor mechanical makes the cast throw, which is
                // reported as not the base. Both the owner id and the connector id must match,
                // since one equipment can have several connectors.
                Connector cur = (system as PipingSystem)?.BaseEquipmentConnector ?? ((MechanicalSystem)system).BaseEquipmentConnector;
                return cur != null && cur.Owner.Id == c.Owner.Id && cur.Id == c.Id;
            }
            catch { return false; }
        }

        /// <summary>Set the base equipment connector of a piping or mechanical system.</summary>
        private static void SetBase(MEPSystem system, Connector c)
        {
            // Any system that is not a PipingSystem is treated as a MechanicalSystem. Other types
            // throw InvalidCastException here.
            if (system is PipingSystem ps) ps.BaseEquipmentConnector = c; else ((MechanicalSystem)system).BaseEquipmentConnector = c;
        }
    }
}
