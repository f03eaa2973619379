using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Safety rails for parameter edits that change an element's
    // connectors (a size, a flow class, a host): never let a change silently
    // leave a system disconnected or with orphaned connectors the user has
    // to find later.
    //
    // Revit reacts to such a change by evaluating the family again, and on a
    // re-evaluation it may drop the joins — so joins recorded here
    // want RESTORING (reconnect) or at least TELLING (joints that could not
    // be remade).
    //
    //   Capture(doc, elem)  — BEFORE the change: the physical connectors for
    //                         the element (all instances of a type — that is
    //                         what a type edit changes, capped at the bail-out
    //                         size), with what each is joined to right now.
    //                         Never throws.
    //   Restore(doc, joints, guard) — AFTER the change: reconnect each
    //                         recorded joint whose two connectors still exist
    //                         (by element id + connector id) and now sit
    //                         together; the rest come back as a reported list.
    //                         A join whose connectors are gone or apart is
    //                         NEVER forced.
    internal static class ConnectionGuard
    {
        /// <summary>
        /// For a type edit at most 500 instances are snapshotted. Joints on the instances beyond
        /// that are neither restored nor reported.
        /// </summary>
        private const int MaxElements = 500; // bail-out: do not snapshot a whole-model type pull
        /// <summary>
        /// In feet, Revit's internal length unit: 0.01 ft is about 3 mm.
        /// </summary>
        private const double MeetTolerance = 0.01;

        /// <summary>
        /// A joint is kept as ids, not Connector references, so Restore can look both connectors up
        /// again after Revit rebuilds them.
        /// </summary>
        internal sealed class Joint
        {
            public long OwnerId;
            public int ConnectorId;
            public long PartnerId;
            public int PartnerConnectorId;
            public string PartnerCategory;
        }

        // Physical connectors of the element (or of every instance of its type),
        // each recorded with the connector it is CURRENTLY joined to. A
        // connector that is not connected records no joints.
        public static List<Joint> Capture(Document doc, Element elem)
        {
            var joints = new List<Joint>();
            try
            {
                IEnumerable<Element> owners = new[] { elem };
                // A type edit changes every placed instance of the type, so those instances are
                // the owners.
                if (elem is FamilySymbol sym)
                    owners = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>().Where(fi => fi.Symbol?.Id == sym.Id).Take(MaxElements)
                        .Cast<Element>().ToList();
                else if (elem is ElementType) return joints; // pipe/duct types have no connectors — nothing to guard
                foreach (var owner in owners)
                    foreach (var c in Connectors(owner))
                    {
                        if (!IsPhysical(c) || !c.IsConnected) continue;
                        foreach (Connector r in c.AllRefs)
                        {
                            if (r?.Owner == null || r.Owner.Id == owner.Id) continue; // a ref back into the same element is not a join to keep
                            if (!IsPhysical(r)) continue;
                            // Between two owners in the same capture, for example two instances of
                            // one type, the same joint is seen from both sides and kept once.
                            if (joints.Any(x => x.OwnerId == r.Owner.Id.GetIdValue() && x.ConnectorId == r.Id
                                && x.PartnerId == owner.Id.GetIdValue() && x.PartnerConnectorId == c.Id)) continue; // already recorded from the other side
                            joints.Add(new Joint
                            {
                                OwnerId = owner.Id.GetIdValue(),
                                ConnectorId = c.Id,
                                PartnerId = r.Owner.Id.GetIdValue(),
                                PartnerConnectorId = r.Id,
                                PartnerCategory = r.Owner.Category?.Name,
                            });
                        }
                    }
            }
            catch { /* guard is best-effort — the write must never fail because of it */ }
            return joints;
        }

        // Rejoin joints a change broke, each in its own transaction committed
        // through the write scope. Returns the audit block to merge into the
        // change result: the reconnected joints, and the joints that could not
        // come back with the reason why.
        public static JObject Restore(Document doc, List<Joint> joints, McpWriteScope guard)
        {
            // Null means there is nothing to merge into the change result.
            if (joints == null || joints.Count == 0) return null;
            Document active = doc;
            var reconnectNeeded = new List<(Joint j, Connector owner, Connector partner)>();
            foreach (var j in joints)
            {
                Connector owner = Find(active, j.OwnerId, j.ConnectorId);
                Connector partner = Find(active, j.PartnerId, j.PartnerConnectorId);
                // A joint whose connector is gone is still queued, so it can be reported as
                // disconnected.
                if (owner == null || partner == null)
                {
                    reconnectNeeded.Add((j, owner, partner));
                    continue;
                }
                bool stillLinked = false;
                // A joint still present needs nothing. A failure while reading the refs counts as
                // not linked, and a reconnect is tried.
                try { foreach (Connector r in owner.AllRefs) if (r.Owner?.Id == partner.Owner.Id && r.Id == partner.Id) { stillLinked = true; break; } }
                catch { }
                if (!stillLinked) reconnectNeeded.Add((j, owner, partner));
            }
            // Null when every recorded joint survived the change.
            if (reconnectNeeded.Count == 0) return null;

            var reconnected = new JArray();
            var disconnected = new JArray();
            foreach (var (j, owner, partner) in reconnectNeeded)
            {
                var entry = new JObject
                {
                    ["elementId"] = j.OwnerId, ["connectorId"] = j.ConnectorId,
                    ["partnerId"] = j.PartnerId, ["partnerConnectorId"] = j.PartnerConnectorId,
                    ["partnerCategory"] = j.PartnerCategory,
                };
                string why = null;
                if (owner == null || partner == null)
                    why = "the connector no longer exists";
                else
                {
                    double gap = owner.Origin.DistanceTo(partner.Origin);
                    entry["gapFeet"] = Math.Round(gap, 4);
                    // A gap of 0.02 ft is over the 0.01 ft tolerance, so it is reported as apart
                    // rather than forced together.
                    if (gap > MeetTolerance) why = "the connectors are now " + Math.Round(gap, 3) + " ft apart";
                    else
                    {
                        try
                        {
                            // Each rejoin gets its own transaction, so one refusal does not undo
                            // the joints already remade.
                            using (var tx = new Transaction(active, "Reconnect after parameter change"))
                            {
                                tx.Start();
                                owner.ConnectTo(partner);
                                guard.Commit(tx, "Reconnect after parameter change");
                            }
                            reconnected.Add(entry);
                            continue;
                        }
                        catch (Exception ex) { why = "Revit refused to rejoin them (" + ex.Message + ")"; }
                    }
                }
                entry["reason"] = why;
                disconnected.Add(entry);
            }
            var merge = new JObject();
            if (reconnected.Count > 0) { merge["reconnected"] = Truncate(reconnected); merge["reconnectedCount"] = reconnected.Count; }
            if (disconnected.Count > 0)
            {
                merge["disconnected"] = Truncate(disconnected);
                merge["disconnectedCount"] = disconnected.Count;
                // The "first 50" wording matches the cap in Truncate, while the count stays the
                // full number.
                merge["connectionNote"] = "The parameter change broke " + disconnected.Count + " MEP connection(s) that could not be remade (listed in disconnected" + (disconnected.Count > 50 ? ", the first " + 50 : "") + "). Undo reverts the change; or rejoin them with connect_runs, or check the family's connectors with get_connectors.";
            }
            else merge["connectionNote"] = $"Revit dropped {reconnected.Count} connection(s) when the family's connectors were re-evaluated after this change; they were remade (reconnected).";
            return merge;
        }

        private static Connector Find(Document doc, long ownerId, int connectorId)
        {
            try
            {
                Element e = doc.GetElement(ownerId.MakeElementId());
                if (e == null) return null;
                foreach (Connector c in Connectors(e))
                    if (c.Id == connectorId) return c;
            }
            catch { }
            return null;
        }

        private static IEnumerable<Connector> Connectors(Element e)
        {
            ConnectorManager cm = null;
            try
            {
                if (e is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;
                else if (e is MEPCurve mc) cm = mc.ConnectorManager;
                else if (e is FlexDuct fd) cm = fd.ConnectorManager;
            }
            catch { }
            if (cm == null) yield break;
            foreach (Connector c in cm.Connectors) yield return c;
        }

        // Physical, connectable kinds only: duct, pipe and cable tray/conduit
        // connectors. Reference connectors and other domains are skipped.
        private static bool IsPhysical(Connector c)
        {
            try
            {
                if (c.ConnectorType == ConnectorType.Reference) return false;
                Domain dom = c.Domain;
                return dom == Domain.DomainHvac || dom == Domain.DomainPiping || dom == Domain.DomainCableTrayConduit;
            }
            catch { return false; }
        }

        /// <summary>
        /// Lists are cut to 50 entries. Callers keep the full count beside them.
        /// </summary>
        internal static JArray Truncate(JArray a) => a.Count <= 50 ? a : new JArray(a.Take(50));
    }
}
