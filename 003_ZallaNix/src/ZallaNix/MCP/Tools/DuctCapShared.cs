using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The rules behind "cap this end of a duct": the duct type's routing preferences say
    /// which cap family to use, and a cap from a family of another shape is not usable.
    /// </summary>
    internal static class DuctCapShared
    {
        /// <summary>
        /// The duct type an element's system (the joined duct) uses; owner's own if it is a duct.
        /// Also for an element with duct connectors that is not a duct itself (a fan, a flex duct).
        /// </summary>
        public static DuctType TypeFor(Element owner)
        {
            // A duct answers with its own type. The first joined duct found wins, so with several
            // joined ducts the connector order decides.
            if (owner is Duct duct) return duct.DuctType;

            foreach (Connector c in MepConnectivity.Connectors(owner, Domain.DomainHvac))
                foreach (Connector other in MepConnectivity.Joined(c))
                    if (other.Owner is Duct d) return d.DuctType;

            // Null when no HVAC connector is joined to a duct; CapSymbolFor turns that into an
            // error.
            return null;
        }

        /// <summary>The duct type's routing preferences name the cap family type.</summary>
        /// <returns>Its symbol</returns>
        /// <exception cref="InvalidOperationException">The duct type has no cap rule</exception>
        public static FamilySymbol CapSymbolFor(Document doc, Element owner, Connector end, FamilySymbol capType)
        {
            // A cap type given by the caller is used as is, without checking the routing
            // preferences.
            if (capType != null) return capType;

            DuctType ductType = TypeFor(owner) ??
                throw new InvalidOperationException("no duct is joined to it to take a cap from; pass capTypeId (list_family_symbols category OST_DuctFitting).");
            RoutingPreferenceManager rpm = ductType.RoutingPreferenceManager;

            int n = 0;
            // A throw here counts as zero rules, so the message below is the one that reaches the
            // caller.
            try { n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Caps); }
            catch { /* a duct type without caps: the check below names it */ }

            if (n == 0)
                throw new InvalidOperationException(
                    $"duct type '{ductType.Name}' (id {ductType.Id.GetIdValue()}) has no cap rule in its routing preferences. " +
                    "Add one with edit_mep_settings op routing_preferences (group caps, partId a duct cap family type: " +
                    "list_family_symbols category OST_DuctFitting) or pass capTypeId, then call this again.");

            ElementId fitting = ElementId.InvalidElementId;
            try
            {
                RoutingConditions cond = new RoutingConditions(RoutingPreferenceErrorLevel.None);
                cond.AppendCondition(new RoutingCondition(
                    end.Shape == ConnectorProfileType.Round ? end.Radius * 2.0 : end.Width));
                fitting = rpm.GetMEPPartId(RoutingPreferenceRuleGroupType.Caps, cond);
            }
            catch { }

            // When no rule matches the size, or the lookup threw, the first cap rule is used.
            if (fitting == null || fitting == ElementId.InvalidElementId)
                fitting = rpm.GetRule(RoutingPreferenceRuleGroupType.Caps, 0).MEPPartId;

            return doc.GetElement(fitting) as FamilySymbol ??
                throw new InvalidOperationException(
                    $"duct type '{ductType.Name}''s cap rule names element {fitting.GetIdValue()}, which is not a family type.");
        }

        /// <summary>
        /// Place the cap on the open end, its connector lined up with the end's. The family
        /// sets the cap's size by type, so the duct must be that size (note says when it is not).
        /// </summary>
        /// <returns>The placed cap, already connected</returns>
        /// <exception cref="InvalidOperationException">The symbol is not a one-connector duct end</exception>
        public static FamilyInstance Place(Document doc, Element owner, Connector end, FamilySymbol symbol, out string note)
        {
            note = null;
            // An inactive symbol is activated and regenerated before placing the instance.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }

            Level level = MepCurveShared.ResolveLevel(doc, null, owner, end.Origin.Z);
            FamilyInstance cap = doc.Create.NewFamilyInstance(end.Origin, symbol, level, StructuralType.NonStructural);
            // Regenerate so the new cap's connector reads its placed geometry.
            doc.Regenerate();

            Connector con = Endpoint();
            if (con.Shape != end.Shape)
                throw new InvalidOperationException(
                    $"'{symbol.FamilyName}: {symbol.Name}' has a {con.Shape} connector but the end is {end.Shape}; " +
                    "use a cap of the duct's shape.");

            // Round connectors take the radius and the rest take width and height. A throw leaves
            // the size the family gave.
            try { if (con.Shape == ConnectorProfileType.Round) con.Radius = end.Radius; else { con.Width = end.Width; con.Height = end.Height; } }
            catch { /* the family set the size at creation (by type) */ }
            doc.Regenerate();
            // Connector objects are read again after each regenerate, so later steps see the
            // current position.
            con = Endpoint();

            // Line the cap's outward axis up against the end's, then its width axis with the end's.
            XYZ outward = end.CoordinateSystem.BasisZ.Negate();
            XYZ capAxis = con.CoordinateSystem.BasisZ;
            // Clamped because rounding can push the dot product just past ±1, which would make
            // Math.Acos return NaN.
            double dot = Math.Max(-1.0, Math.Min(1.0, capAxis.DotProduct(outward)));
            if (dot < 0.999999999)
            {
                // When the axes are opposite, their cross product is about zero. The end's BasisX
                // is perpendicular to its BasisZ, so it serves as the half-turn axis.
                XYZ axis = dot < -0.999999999 ? end.CoordinateSystem.BasisX : capAxis.CrossProduct(outward).Normalize();
                ElementTransformUtils.RotateElement(doc, cap.Id, Line.CreateBound(con.Origin, con.Origin + axis), Math.Acos(dot));
                doc.Regenerate();
                con = Endpoint();
            }

            if (end.Shape != ConnectorProfileType.Round)
            {
                XYZ wantX = end.CoordinateSystem.BasisX;
                XYZ haveX = con.CoordinateSystem.BasisX;
                // Signed angle from the cap's width axis to the end's, measured about the outward
                // axis. For example, 170° is folded below to −10°.
                double angle = Math.Atan2(haveX.CrossProduct(wantX).DotProduct(outward), haveX.DotProduct(wantX));

                // compare the tangents, the width axis is a vector that may point either way
                if (angle > Math.PI / 2) angle -= Math.PI; else if (angle < -Math.PI / 2) angle += Math.PI;

                if (Math.Abs(angle) > 1e-6)
                {
                    ElementTransformUtils.RotateElement(doc, cap.Id, Line.CreateBound(con.Origin, con.Origin + outward), angle);
                    doc.Regenerate();
                    con = Endpoint();
                }
            }

            // The cap was inserted by its family origin, which need not be its connector.
            // Rotations about con.Origin leave that offset, so the last step moves the connector
            // onto the end.
            if (con.Origin.DistanceTo(end.Origin) > 1e-9)
            {
                ElementTransformUtils.MoveElement(doc, cap.Id, end.Origin - con.Origin);
                doc.Regenerate();
                con = Endpoint();
            }

            // Connect only when they are not already joined.
            if (!con.IsConnectedTo(end)) con.ConnectTo(end);
            doc.Regenerate();

            bool sizeKept;
            try
            {
                // True when the size differs by more than 1e-6, meaning the cap kept its type's
                // size rather than the end's. A throw while reading the size counts as matching.
                sizeKept = con.Shape == ConnectorProfileType.Round
                    ? Math.Abs(con.Radius - end.Radius) > 1e-6
                    : Math.Abs(con.Width - end.Width) > 1e-6 || Math.Abs(con.Height - end.Height) > 1e-6;
            }
            catch { sizeKept = false; }
            if (sizeKept)
                note = "The cap's connector kept its own size (the family sets it by type); it is connected as-is. " +
                       "Use a cap type of the duct's size.";

            return cap;

            Connector Endpoint()
            {
                var ends = MepCurveShared.EndConnectors(cap, Domain.DomainHvac);
                // Throws unless there is exactly one HVAC end connector. This runs after every
                // transform.
                return ends.Count == 1 ? ends[0] :
                    throw new InvalidOperationException(
                        $"'{symbol.FamilyName}: {symbol.Name}' has {ends.Count} duct connectors; a cap has exactly 1 " +
                        "(list_family_symbols category OST_DuctFitting).");
            }
        }
    }
}
