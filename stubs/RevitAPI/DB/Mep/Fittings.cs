// Stand-in for Revit's fitting placement (Creation.Document.NewElbowFitting, NewTeeFitting, NewCrossFitting,
// NewTransitionFitting, NewUnionFitting, NewTakeoffFitting) and the MEP utilities built on it (breaking a run,
// caps, placeholders and their conversion, an air terminal on a duct). A fitting is the part the run type's
// routing preferences name for the size; it sits where the runs meet, each run is cut back to its end, and the
// run's end is joined to it. A run too short for the fitting, or ends that do not meet as the fitting needs, are
// refused as Revit refuses them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Places MEP fittings and carries out the related run utilities on the stub document. Each
    /// fitting call checks its connectors through RunOf and finds the joint's centre from the run
    /// lines. It then makes one Leg per run, holding the run's direction from the centre, the
    /// length available and the length the fitting takes. Build refuses any leg that is too short,
    /// moves each run end to the centre plus its direction times its reach, and places the family
    /// type that the first run's routing preferences name. It then gives that instance one port per
    /// leg and connects them in order. Takeoffs add a second port joined to a new side connector on
    /// the main, caps get one port at the open end, and placeholders are only moved and linked to
    /// each other. ConvertPlaceholders clears the placeholder flag and groups linked ends into
    /// joints; a joint of two, three or four ends gets a union or transition, an elbow, a tee or a
    /// cross.
    /// </summary>
    internal static class MepFittings
    {
        // How far off square a tee's or a tap's branch may be: a quarter degree.
        const double SquareTol = 0.00436;

        sealed class Leg
        {
            public CurveEndConnector End;
            public MEPCurve Run;
            public XYZ Out;        // from the fitting's centre toward the run's other end
            public double Room;    // the run's length from the centre
            public double Reach;   // how much of it the fitting takes
        }

        static MEPCurve RunOf(Connector c, string name)
        {
            if (c == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(name);
            if (!(c.Owner is MEPCurve m) || !(c is CurveEndConnector))
                throw new Autodesk.Revit.Exceptions.ArgumentException(name + " is not an end connector of a pipe or duct.");
            if (m.PlaceholderInternal)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A placeholder takes no fitting: placeholders are joined as they are, and get their fittings when they are converted.");
            if (c.IsConnected)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(name + " is already connected.");
            if (m.CurveInternal is HermiteSpline)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A flex run joins its neighbours directly, not through a fitting.");
            return m;
        }

        static string Noun(MEPCurve m) => m is Autodesk.Revit.DB.Plumbing.Pipe ? "pipe" : m is Autodesk.Revit.DB.Mechanical.Duct ? "duct" : "run";

        internal static double SizeOf(MEPCurve m) => m.CrossSize;

        static FamilySymbol Part(Document doc, MEPCurve m, RoutingPreferenceRuleGroupType group, string what, double? size = null)
        {
            var type = doc.GetElement(m.GetTypeId()) as MEPCurveType;
            var cond = new RoutingConditions(RoutingPreferenceErrorLevel.None);
            cond.AppendCondition(new RoutingCondition(size ?? SizeOf(m)));
            var id = type?.RoutingPreferenceManager.GetMEPPartId(group, cond) ?? ElementId.InvalidElementId;
            if (doc.GetElement(id) is FamilySymbol s) return s;
            throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                $"failed to insert {what}: {Noun(m)} type '{type?.Name}' has no {what} in its routing preferences ({group}) for this size.");
        }

        static Leg LegOf(Connector c, XYZ center)
        {
            var end = (CurveEndConnector)c;
            var run = (MEPCurve)c.Owner;
            XYZ far = run.EndPoint(1 - end.Index);
            XYZ d = far - center;
            return new Leg { End = end, Run = run, Out = d.Normalize(), Room = d.GetLength() };
        }

        // The point where two run lines come closest, and how far apart they pass there; null when they are parallel.
        static (XYZ Point, double Gap)? Meet(Line a, Line b)
        {
            XYZ p1 = a.GetEndPoint(0), d1 = a.Direction, p2 = b.GetEndPoint(0), d2 = b.Direction;
            XYZ w = p1 - p2;
            double B = d1.DotProduct(d2), D = d1.DotProduct(w), E = d2.DotProduct(w);
            double den = 1 - B * B;
            if (den < 1e-10) return null;
            double s = (B * E - D) / den, t = (E - B * D) / den;
            XYZ q1 = p1 + d1 * s, q2 = p2 + d2 * t;
            return ((q1 + q2) / 2, q1.DistanceTo(q2));
        }

        static XYZ OnLine(Line l, XYZ p) => Line.CreateUnbound(l.GetEndPoint(0), l.Direction).Project(p).XYZPoint;

        static bool InLine(Line a, Line b) =>
            Math.Abs(Math.Abs(a.Direction.DotProduct(b.Direction)) - 1) < 1e-4 && OnLine(a, b.GetEndPoint(0)).DistanceTo(b.GetEndPoint(0)) < 0.01;

        static bool SameSize(MEPCurve a, MEPCurve b) =>
            a.ShapeInternal == b.ShapeInternal && (a.ShapeInternal == ConnectorProfileType.Round
                ? Math.Abs(a.DiameterInternal - b.DiameterInternal) < 1e-6
                : Math.Abs(a.WidthInternal - b.WidthInternal) < 1e-6 && Math.Abs(a.HeightInternal - b.HeightInternal) < 1e-6);

        static XYZ AnyNormal(XYZ x)
        {
            XYZ n = x.CrossProduct(XYZ.BasisZ);
            if (n.GetLength() < 1e-6) n = x.CrossProduct(XYZ.BasisX);
            return n.Normalize();
        }

        static ConnectorDef DefFor(int id, MEPCurve run, MEPSystemClassification classification) => new ConnectorDef
        {
            Id = id, Domain = run.DomainInternal, Shape = run.ShapeInternal, Radius = run.DiameterInternal / 2,
            Width = run.WidthInternal, Height = run.HeightInternal, Classification = classification,
        };

        static Transform FrameAt(XYZ origin, XYZ z, XYZ widthAxis)
        {
            XYZ x = widthAxis - z * widthAxis.DotProduct(z);
            x = x.GetLength() < 1e-6 ? AnyNormal(z) : x.Normalize();
            var t = Transform.Identity;
            t.Origin = origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
            return t;
        }

        static FamilyInstance NewInstance(Document doc, FamilySymbol symbol, XYZ at, XYZ x, XYZ normal, Level level)
        {
            if (!symbol.IsActive) symbol.Activate();
            var fi = new FamilyInstance(symbol, at, level);
            XYZ z = normal - x * normal.DotProduct(x);
            z = z.GetLength() < 1e-6 ? AnyNormal(x) : z.Normalize();
            var m = Transform.Identity;
            m.BasisX = x; m.BasisY = z.CrossProduct(x); m.BasisZ = z;
            fi.MepOrientation = m;
            doc.Add(fi);
            return fi;
        }

        // Cuts each run back to the fitting's end, places the fitting and joins each run to it.
        static FamilyInstance Build(Document doc, FamilySymbol symbol, XYZ center, List<Leg> legs, XYZ normal, string what)
        {
            foreach (var l in legs)
                if (l.Room < l.Reach + 0.01)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                        $"failed to insert {what}: {Noun(l.Run)} {l.Run.Id} is too short for it ({Math.Round(l.Room, 4)} ft from the joint, and the {what} takes {Math.Round(l.Reach, 4)} ft of it).");
            foreach (var l in legs) l.End.MoveTo(center + l.Out * l.Reach);
            var fi = NewInstance(doc, symbol, center, legs[0].Out, normal, legs[0].Run.ReferenceLevel);
            var ports = fi.SetMepConnectors(legs.Select((l, i) => (DefFor(i + 1, l.Run, MEPSystemClassification.Fitting),
                FrameAt(center + l.Out * l.Reach, l.Out, l.End.Frame.BasisX))).ToList());
            for (int i = 0; i < legs.Count; i++) legs[i].End.ConnectTo(ports[i]);
            AddSizeParameters(fi);
            return fi;
        }

        // A fitting's size parameters: its nominal diameter sizes every port of a round fitting.
        internal static void AddSizeParameters(FamilyInstance fi)
        {
            var ports = fi.MepConnectorList();
            if (ports.Count == 0 || ports[0].Def.Shape != ConnectorProfileType.Round) return;
            fi.AddParameter(Parameter.BuiltIn(fi, BuiltInParameter.INVALID, "Nominal Diameter", StorageType.Double,
                () => ports[0].R * 2, v => { foreach (var p in fi.MepConnectorList()) p.R = (double)v / 2; }, SpecTypeId.PipeSize));
            fi.AddParameter(Parameter.BuiltIn(fi, BuiltInParameter.INVALID, "Nominal Radius", StorageType.Double,
                () => ports[0].R, v => { foreach (var p in fi.MepConnectorList()) p.R = (double)v; }, SpecTypeId.PipeSize));
        }

        internal static FamilyInstance Elbow(Document doc, Connector c1, Connector c2)
        {
            var m1 = RunOf(c1, "connector1");
            var m2 = RunOf(c2, "connector2");
            if (m1.Id == m2.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors belong to the same run.");
            var meet = Meet(m1.LineInternal, m2.LineInternal)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert elbow: the runs are parallel, so there is no angle to turn.");
            double size = Math.Max(SizeOf(m1), SizeOf(m2));
            if (meet.Gap > size + 0.01)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert elbow: the runs' centerlines pass {Math.Round(meet.Gap, 4)} ft apart and never meet.");
            XYZ center = meet.Point;
            var legs = new List<Leg> { LegOf(c1, center), LegOf(c2, center) };
            double turn = Math.PI - Math.Acos(Math.Max(-1, Math.Min(1, legs[0].Out.DotProduct(legs[1].Out))));
            if (turn < 1e-3 || turn > Math.PI - 1e-3)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert elbow: the runs do not turn at the joint.");
            // The elbow's radius, and so how far each run is cut back, is a fixed multiple of the
            // first run's size here: 1.5 times for a pipe, once for a duct. In Revit, the chosen
            // elbow family's own geometry and parameters set this.
            double radius = (m1 is Autodesk.Revit.DB.Plumbing.Pipe ? 1.5 : 1.0) * SizeOf(m1);
            double reach = Math.Max(radius * Math.Tan(turn / 2), 0.05 * SizeOf(m1));
            foreach (var l in legs) l.Reach = reach;
            var fi = Build(doc, Part(doc, m1, RoutingPreferenceRuleGroupType.Elbows, "elbow"), center, legs, legs[0].Out.CrossProduct(legs[1].Out), "elbow");
            fi.AddParameter(Parameter.BuiltIn(fi, BuiltInParameter.INVALID, "Angle", StorageType.Double, turn, SpecTypeId.Angle, true));
            return fi;
        }

        internal static FamilyInstance Tee(Document doc, Connector c1, Connector c2, Connector c3)
        {
            var m1 = RunOf(c1, "connector1");
            var m2 = RunOf(c2, "connector2");
            var m3 = RunOf(c3, "connector3");
            if (!InLine(m1.LineInternal, m2.LineInternal))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert tee: the two main connectors are not in line.");
            XYZ center = OnLine(m1.LineInternal, c3.Origin);
            var legs = new List<Leg> { LegOf(c1, center), LegOf(c2, center), LegOf(c3, center) };
            if (legs[0].Out.DotProduct(legs[1].Out) > -0.9999)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert tee: both main runs lie on the same side of the branch.");
            RequireSquareBranch(legs[0].Out, legs[2], center, "tee");
            double main = Math.Max(SizeOf(m1), SizeOf(m2)), branch = SizeOf(m3);
            // Tee and cross reaches are fixed fractions of the main and branch sizes here, rather
            // than coming from the placed family's geometry as they do in Revit.
            legs[0].Reach = legs[1].Reach = Math.Max(main, branch) * 0.75;
            legs[2].Reach = main / 2 + branch * 0.5;
            return Build(doc, Part(doc, m1, RoutingPreferenceRuleGroupType.Junctions, "tee"), center, legs, legs[0].Out.CrossProduct(legs[2].Out), "tee");
        }

        internal static FamilyInstance Cross(Document doc, Connector c1, Connector c2, Connector c3, Connector c4)
        {
            var m1 = RunOf(c1, "connector1");
            var m2 = RunOf(c2, "connector2");
            var m3 = RunOf(c3, "connector3");
            var m4 = RunOf(c4, "connector4");
            if (!InLine(m1.LineInternal, m2.LineInternal) || !InLine(m3.LineInternal, m4.LineInternal))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert cross: each pair of connectors must be in line.");
            XYZ center = OnLine(m1.LineInternal, (c3.Origin + c4.Origin) / 2);
            var legs = new List<Leg> { LegOf(c1, center), LegOf(c2, center), LegOf(c3, center), LegOf(c4, center) };
            if (legs[0].Out.DotProduct(legs[1].Out) > -0.9999 || legs[2].Out.DotProduct(legs[3].Out) > -0.9999)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert cross: the runs of a pair lie on the same side.");
            RequireSquareBranch(legs[0].Out, legs[2], center, "cross");
            RequireSquareBranch(legs[0].Out, legs[3], center, "cross");
            double main = Math.Max(SizeOf(m1), SizeOf(m2)), branch = Math.Max(SizeOf(m3), SizeOf(m4));
            legs[0].Reach = legs[1].Reach = Math.Max(main, branch) * 0.75;
            legs[2].Reach = legs[3].Reach = main / 2 + branch * 0.5;
            return Build(doc, Part(doc, m1, RoutingPreferenceRuleGroupType.Crosses, "cross"), center, legs, legs[0].Out.CrossProduct(legs[2].Out), "cross");
        }

        static void RequireSquareBranch(XYZ main, Leg branch, XYZ center, string what)
        {
            double cos = Math.Abs(branch.Out.DotProduct(main));
            if (cos > SquareTol)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    $"failed to insert {what}: the branch meets the main at {Math.Round(Math.Acos(cos) * 180 / Math.PI, 2)} degrees; the {what}'s branch is fixed at 90 degrees.");
            var bl = Line.CreateUnbound(branch.Run.LineInternal.GetEndPoint(0), branch.Run.LineInternal.Direction);
            if (bl.Project(center).Distance > SizeOf(branch.Run) / 2 + 0.01)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert {what}: the branch does not point at the main.");
        }

        static FamilyInstance Straight(Document doc, Connector c1, Connector c2, bool transition)
        {
            string what = transition ? "transition" : "union";
            var m1 = RunOf(c1, "connector1");
            var m2 = RunOf(c2, "connector2");
            if (!InLine(m1.LineInternal, m2.LineInternal))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert {what}: the runs are not in line.");
            bool same = SameSize(m1, m2);
            if (transition && same)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert transition: the connectors are the same size; a transition joins two sizes.");
            if (!transition && !same)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert union: the connectors differ in size; a union joins one size.");
            XYZ center = OnLine(m1.LineInternal, (c1.Origin + c2.Origin) / 2);
            var legs = new List<Leg> { LegOf(c1, center), LegOf(c2, center) };
            if (legs[0].Out.DotProduct(legs[1].Out) > -0.9999)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert {what}: the runs overlap.");
            double reach = transition ? Math.Max(SizeOf(m1), SizeOf(m2)) * 0.5 : 0;
            foreach (var l in legs) l.Reach = reach;
            return Build(doc, Part(doc, m1, transition ? RoutingPreferenceRuleGroupType.Transitions : RoutingPreferenceRuleGroupType.Unions, what),
                center, legs, AnyNormal(legs[0].Out), what);
        }

        internal static FamilyInstance Transition(Document doc, Connector c1, Connector c2) => Straight(doc, c1, c2, true);
        internal static FamilyInstance Union(Document doc, Connector c1, Connector c2) => Straight(doc, c1, c2, false);

        // A tap on the side of the main, joined to the branch's end.
        internal static FamilyInstance Takeoff(Document doc, Connector c, MEPCurve main)
        {
            var branch = RunOf(c, "connector");
            if (main == null || main.PlaceholderInternal || main.DomainInternal != branch.DomainInternal)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not a run the connector's run can tap into.");
            Line ml = main.LineInternal;
            XYZ p = OnLine(ml, c.Origin);
            double along = (p - ml.GetEndPoint(0)).DotProduct(ml.Direction);
            if (along < 0.05 || along > ml.Length - 0.05)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert takeoff: the branch meets the main past its end.");
            var leg = LegOf(c, p);
            RequireSquareBranch(ml.Direction, leg, p, "takeoff");
            XYZ width = main.WidthAxis(), height = ml.Direction.CrossProduct(width);
            double half = main.ShapeInternal == ConnectorProfileType.Round ? main.DiameterInternal / 2
                : Math.Abs(leg.Out.DotProduct(width)) * main.WidthInternal / 2 + Math.Abs(leg.Out.DotProduct(height)) * main.HeightInternal / 2;
            if (main.ShapeInternal != ConnectorProfileType.Round && SizeOf(branch) > (Math.Abs(leg.Out.DotProduct(width)) > 0.5 ? main.HeightInternal : main.WidthInternal) + 0.005)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert takeoff: the tap is larger than the face of the main it is cut into.");
            XYZ surface = p + leg.Out * half;
            leg = LegOf(c, surface);
            leg.Reach = 0.25 * SizeOf(branch) + 1.0 / 12;
            if (leg.Room < leg.Reach + 0.01)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert takeoff: {Noun(branch)} {branch.Id} is too short for it.");
            var symbol = Part(doc, main, RoutingPreferenceRuleGroupType.Junctions, "takeoff");
            leg.End.MoveTo(surface + leg.Out * leg.Reach);
            var fi = NewInstance(doc, symbol, surface, leg.Out, ml.Direction.CrossProduct(leg.Out), main.ReferenceLevel);
            var ports = fi.SetMepConnectors(new[]
            {
                (DefFor(1, branch, MEPSystemClassification.Fitting), FrameAt(surface + leg.Out * leg.Reach, leg.Out, leg.End.Frame.BasisX)),
                (DefFor(2, branch, MEPSystemClassification.Fitting), FrameAt(surface, leg.Out.Negate(), ml.Direction)),
            });
            leg.End.ConnectTo(ports[0]);
            ports[1].ConnectTo(main.AddSideConnector(surface, leg.Out));
            return fi;
        }

        // Breaks a run in two at a point: the run keeps its start, a new run takes the rest and the joins at the end.
        internal static MEPCurve Break(Document doc, MEPCurve m, XYZ at)
        {
            doc.RequireModifiable();
            if (!(m.CurveInternal is Line line)) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a straight run can be broken.");
            var r = line.Project(at);
            if (r.Distance > 0.01) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the run.");
            XYZ p = r.XYZPoint, start = line.GetEndPoint(0), end = line.GetEndPoint(1);
            if (p.DistanceTo(start) < 0.01 || p.DistanceTo(end) < 0.01)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is at an end of the run.");
            var oldEnd = m.Ends()[1];
            var partners = oldEnd.Links.ToList();
            foreach (var q in partners) Connector.Unlink(oldEnd, q);
            var copy = (MEPCurve)m.MemberwiseCloneElement();
            copy.InitCurve(Line.CreateBound(p, end));
            doc.Add(copy);
            m.MoveEndPoint(1, p);
            foreach (var q in partners) Connector.Link(copy.Ends()[1], q);
            foreach (var s in doc.Elements.Values.OfType<MEPSystem>().Where(s => s.MemberIds.Contains(m.Id)).ToList()) s.AddMember(copy);
            return copy;
        }

        // Caps every open end of the element in the domain; false when it has none.
        internal static bool CapOpenEnds(Document doc, Element e, ElementId typeId, Domain domain)
        {
            doc.RequireModifiable();
            var ends = MepConnectors.Of(e).Where(c => c.Domain == domain && c.ConnectorType == ConnectorType.End && !c.IsConnected).ToList();
            if (ends.Count == 0) return false;
            if (e is MEPCurve run && run.PlaceholderInternal)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A placeholder takes no cap.");
            foreach (var end in ends)
            {
                FamilySymbol symbol = typeId != null && typeId != ElementId.InvalidElementId
                    ? doc.GetElement(typeId) as FamilySymbol ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a family type.")
                    : CapFor(doc, e, end);
                Cap(doc, end, symbol);
            }
            return true;
        }

        static FamilySymbol CapFor(Document doc, Element e, Connector end)
        {
            var run = e as MEPCurve ?? MepConnectors.Of(e).SelectMany(c => c.Links).Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No pipe or duct is joined to the element to take a cap from.");
            double size = end.Shape == ConnectorProfileType.Round ? end.Radius * 2 : end.Width;
            return Part(doc, run, RoutingPreferenceRuleGroupType.Caps, "cap", size);
        }

        static FamilyInstance Cap(Document doc, Connector end, FamilySymbol symbol)
        {
            var frame = end.CoordinateSystem;
            XYZ inward = frame.BasisZ.Negate();
            var level = (end.Owner as MEPCurve)?.ReferenceLevel ?? doc.GetElement(end.Owner.LevelId) as Level
                ?? doc.GetElement(Level.GetNearestLevelId(doc, frame.Origin.Z)) as Level;
            var fi = NewInstance(doc, symbol, frame.Origin, inward, AnyNormal(inward), level);
            var def = new ConnectorDef
            {
                Id = 1, Domain = end.Domain, Shape = end.Shape, Classification = MEPSystemClassification.Fitting,
                Radius = end.Shape == ConnectorProfileType.Round ? end.Radius : 0, Width = end.Shape == ConnectorProfileType.Round ? 1 : end.Width,
                Height = end.Shape == ConnectorProfileType.Round ? 1 : end.Height,
            };
            var ports = fi.SetMepConnectors(new[] { (def, FrameAt(frame.Origin, inward, frame.BasisX)) });
            end.ConnectTo(ports[0]);
            AddSizeParameters(fi);
            return fi;
        }

        // An air terminal sitting on a face of a duct, its connector pointing into the duct, is joined to the duct's side.
        internal static bool TerminalOnDuct(Document doc, FamilyInstance terminal, MEPCurve duct)
        {
            doc.RequireModifiable();
            var c = terminal.MepConnectorList().FirstOrDefault(x => x.Domain == Domain.DomainHvac && !x.IsConnected);
            if (c == null || duct.PlaceholderInternal) return false;
            Line l = duct.LineInternal;
            XYZ p = OnLine(l, c.Origin);
            double along = (p - l.GetEndPoint(0)).DotProduct(l.Direction);
            if (along <= 0 || along >= l.Length) return false;
            XYZ v = c.Origin - p;
            if (v.GetLength() < 1e-6) return false;
            XYZ outward = v.Normalize();
            XYZ width = duct.WidthAxis(), height = l.Direction.CrossProduct(width);
            double face = duct.ShapeInternal == ConnectorProfileType.Round ? duct.DiameterInternal / 2
                : Math.Abs(outward.DotProduct(width)) * duct.WidthInternal / 2 + Math.Abs(outward.DotProduct(height)) * duct.HeightInternal / 2;
            if (Math.Abs(v.GetLength() - face) > 0.02) return false;
            if (c.Frame.BasisZ.DotProduct(outward) > -0.99) return false;
            c.ConnectTo(duct.AddSideConnector(c.Origin, outward));
            return true;
        }

        // Placeholders meet at an elbow: their ends move to where their lines cross and are joined.
        internal static bool PlaceholderElbow(Document doc, Connector c1, Connector c2)
        {
            doc.RequireModifiable();
            if (!(c1?.Owner is MEPCurve m1 && m1.PlaceholderInternal) || !(c2?.Owner is MEPCurve m2 && m2.PlaceholderInternal))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Both connectors must be of placeholders.");
            if (m1.SystemTypeIdInternal != m2.SystemTypeIdInternal) return false;
            var meet = Meet(m1.LineInternal, m2.LineInternal);
            if (meet == null || meet.Value.Gap > 0.01) return false;
            c1.Origin = meet.Value.Point;
            c2.Origin = meet.Value.Point;
            if (!c1.IsConnectedTo(c2)) Connector.Link(c1, c2);
            return true;
        }

        // A placeholder branch meets a placeholder main: the main is broken where the branch's end lands, and the three ends are joined.
        internal static bool PlaceholderTee(Document doc, ElementId mainId, ElementId branchId)
        {
            doc.RequireModifiable();
            if (!(doc.GetElement(mainId) is MEPCurve main && main.PlaceholderInternal) || !(doc.GetElement(branchId) is MEPCurve branch && branch.PlaceholderInternal))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Both elements must be placeholders.");
            if (main.SystemTypeIdInternal != branch.SystemTypeIdInternal) return false;
            Line ml = main.LineInternal;
            var end = branch.Ends().Where(x => !x.IsConnected).OrderBy(x => OnLine(ml, x.Origin).DistanceTo(x.Origin)).FirstOrDefault();
            if (end == null) return false;
            XYZ p = OnLine(ml, end.Origin);
            double along = (p - ml.GetEndPoint(0)).DotProduct(ml.Direction);
            if (along < 0.01 || along > ml.Length - 0.01) return false;
            end.Origin = p;
            var half = Break(doc, main, p);
            Connector.Link(main.Ends()[1], half.Ends()[0]);
            Connector.Link(end, main.Ends()[1]);
            Connector.Link(end, half.Ends()[0]);
            return true;
        }

        // Placeholders become real runs; each joint among real runs gets its fitting.
        internal static ICollection<ElementId> ConvertPlaceholders<T>(Document doc, ICollection<ElementId> ids) where T : MEPCurve
        {
            doc.RequireModifiable();
            var runs = ids.Select(id => doc.GetElement(id) as T ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not a placeholder of this kind.")).ToList();
            foreach (var r in runs)
                if (!r.PlaceholderInternal) throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {r.Id} is not a placeholder.");
            foreach (var r in runs)
            {
                var run = r;
                doc.Changed(run, () => run.PlaceholderInternal = true);
                run.PlaceholderInternal = false;
            }
            var result = runs.Select(r => r.Id).ToList();
            var done = new HashSet<(long, int)>();
            foreach (var r in runs)
                foreach (var end in r.Ends())
                {
                    if (!done.Add((r.Id.Value, end.Id))) continue;
                    var joint = new List<Connector> { end };
                    for (int i = 0; i < joint.Count; i++)
                        foreach (var q in joint[i].Links)
                            if (!joint.Any(j => Connector.Same(j, q))) joint.Add(q);
                    foreach (var j in joint) done.Add((j.Owner.Id.Value, j.Id));
                    if (joint.Count < 2 || joint.Any(j => !(j is CurveEndConnector) || ((MEPCurve)j.Owner).PlaceholderInternal)) continue;
                    foreach (var a in joint) foreach (var b in joint) if (a.IsConnectedTo(b)) Connector.Unlink(a, b);
                    FamilyInstance fitting = null;
                    if (joint.Count == 2)
                    {
                        var (a, b) = (joint[0], joint[1]);
                        var ma = (MEPCurve)a.Owner; var mb = (MEPCurve)b.Owner;
                        fitting = InLine(ma.LineInternal, mb.LineInternal) ? (SameSize(ma, mb) ? Union(doc, a, b) : Transition(doc, a, b)) : Elbow(doc, a, b);
                    }
                    else if (joint.Count == 3)
                    {
                        var pair = (from a in joint from b in joint where a != b && InLine(((MEPCurve)a.Owner).LineInternal, ((MEPCurve)b.Owner).LineInternal) select (a, b)).FirstOrDefault();
                        if (pair.a == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert tee: no two of the joint's runs are in line.");
                        fitting = Tee(doc, pair.a, pair.b, joint.First(j => j != pair.a && j != pair.b));
                    }
                    else if (joint.Count == 4)
                    {
                        var a = joint[0];
                        var b = joint.Skip(1).FirstOrDefault(x => InLine(((MEPCurve)a.Owner).LineInternal, ((MEPCurve)x.Owner).LineInternal))
                            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert cross: the joint's runs are not in two lines.");
                        var rest = joint.Where(x => x != a && x != b).ToList();
                        fitting = Cross(doc, a, b, rest[0], rest[1]);
                    }
                    if (fitting != null) result.Add(fitting.Id);
                }
            return result;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) { Doc.RequireModifiable(); return MepFittings.Elbow(Doc, connector1, connector2); }
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) { Doc.RequireModifiable(); return MepFittings.Tee(Doc, connector1, connector2, connector3); }
        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) { Doc.RequireModifiable(); return MepFittings.Cross(Doc, connector1, connector2, connector3, connector4); }
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) { Doc.RequireModifiable(); return MepFittings.Transition(Doc, connector1, connector2); }
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) { Doc.RequireModifiable(); return MepFittings.Union(Doc, connector1, connector2); }
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) { Doc.RequireModifiable(); return MepFittings.Takeoff(Doc, connector, curve); }
    }
}
