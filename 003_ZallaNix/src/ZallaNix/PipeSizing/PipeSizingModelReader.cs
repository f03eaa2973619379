using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Reads the live Revit model for pipe sizing: from the selected pipe, through the piping
    /// system it is on, out to the source equipment. Reads only.
    /// </summary>
    public static class PipeSizingModelReader
    {
        /// <summary>
        /// Feet, Revit's internal length unit. Open ends whose elevations differ by less than this
        /// tie as lowest: 0.000 and 0.008 ft tie, but 0.000 and 0.010 ft do not.
        /// </summary>
        private const double ElevationTolerance = 0.01; // ft
        /// <summary>
        /// How far, beyond the run's bounding box, the reader looks for fixtures and equipment
        /// nothing joined to it.
        /// </summary>
        private const double UnconnectedReachFt = 5.0;

        /// <summary>
        /// What a connected element is for the walk. Fittings and accessories are passed
        /// through: a trap primer and a backflow preventer are fittings with two connectors, and
        /// either ending the walk would lose the run downstream of them.
        /// </summary>
        private enum Kind
        {
            Pipe,

            /// <summary>A flexible pipe: checked for size, carries nothing, sizes nothing.</summary>
            Flex,

            /// <summary>A fitting or accessory the walk passes through, pipe or flex aside.</summary>
            Transit,
            Equipment
        }

        private static Kind KindOf(Element e)
        {
            // Pipe is tested before MEPCurve because a Pipe is an MEPCurve. Every other MEPCurve
            // is Flex. Anything that is neither a curve nor a fitting or accessory instance counts
            // as Equipment, fixtures included.
            if (e is Pipe)
                return Kind.Pipe;
            if (e is MEPCurve)
                return Kind.Flex;
            if (e is FamilyInstance && ConnectorLoadsProject.IsFittingOrAccessory(e.Category))
                return Kind.Transit;
            return Kind.Equipment;
        }

        /// <summary>
        /// The element's piping connectors, Reference ones aside, in Id order: Id order always,
        /// because Revit does not promise one and everything downstream of a connector's place in
        /// the list has to be reproducible.
        /// </summary>
        private static List<Connector> Ports(Element e)
        {
            List<Connector> all = new List<Connector>();
            ConnectorManager cm = MepCurveShared.Manager(e);
            if (cm == null)
                return all;

            foreach (Connector c in cm.Connectors)
            {
                // A connector whose domain or type cannot be read is left out, and the rest of the
                // read goes on.
                try
                {
                    if (c.Domain == Domain.DomainPiping && c.ConnectorType != ConnectorType.Reference)
                        all.Add(c);
                }
                catch { }
            }
            // Connectors whose Id cannot be read sort last, after every readable one.
            return all.OrderBy(ConnectorId).ToList();
        }

        private static int ConnectorId(Connector c)
        {
            try { return c.Id; } catch { return int.MaxValue; }
        }

        /// <summary>
        /// Every other connector one of this one's references joins with, across elements, in
        /// owner Id and then connector Id order. Reference connectors are skipped (they are not
        /// joins), as are references owned by an MEPSystem or by insulation.
        /// </summary>
        private static List<Connector> Joined(Connector c)
        {
            List<Connector> joined = new List<Connector>();
            // A failure partway through keeps the joins gathered before it.
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    Element owner = r.Owner;
                    // Joins back into the same element, to a system or to insulation are not
                    // onward elements of the run.
                    if (owner == null || owner.Id == c.Owner.Id
                        || owner is MEPSystem || owner is InsulationLiningBase)
                        continue;
                    if (r.ConnectorType == ConnectorType.Reference) // not a join
                        continue;

                    joined.Add(r);
                }
            }
            catch { }
            // The sort fixes the walk's push order, and with it every tree and note order, so each
            // read of the same model gives the same result.
            return joined.OrderBy(r => r.Owner.Id.GetIdValue()).ThenBy(ConnectorId).ToList();
        }

        /// <summary>A connector's system classification.</summary>
        private static string Classification(Connector c) => PipeSizingConnectors.Classification(c);

        private static string SystemOf(Connector c)
        {
            string classification = Classification(c);
            // Null when the classification names no piping system. OtherSystem then treats the
            // connector as unknown, never as different.
            return PipeSizingClassification.NamesSystem(classification) ? classification : null;
        }

        /// <summary>
        /// Whether the onward connector names a piping system other than the one the entry names.
        /// </summary>
        private static bool OtherSystem(Connector entry, Connector onward)
        {
            if (entry == null)
                return false;
            string entrySystem = SystemOf(entry);
            string onwardSystem = SystemOf(onward);
            // Only two known, differing systems count. An unknown side never stops the walk.
            return entrySystem != null && onwardSystem != null && entrySystem != onwardSystem;
        }

        private static bool IsRecirculation(Element e)
        {
            // Only pipes whose classification takes recirculation are read. Flex, fittings and
            // pipes of other classifications are never recirculation.
            if (!(e is Pipe pipe) || !PipeSizingClassification.TakesRecirculation(CurveClassification(e)))
                return false;
            // Only InvalidOperationException is taken as unset. Any other failure of the read
            // propagates.
            try { return PipeInfo.ReadSizing(pipe).Recirculation; }
            catch (InvalidOperationException) { return false; } // unset is vacuously false
        }

        /// <summary>
        /// A pipe or flex of another system than the run's stops the walk. A fitting is the
        /// exception, standing for the two systems it joins, and is noted by the callers instead.
        /// </summary>
        private static bool OtherSystemCurve(Element e, string classification)
        {
            if (classification == null || !(e is MEPCurve))
                return false; // fittings carry two and stay at the join
            string other = CurveClassification(e);
            return other != null && other != classification;
        }

        /// <summary>A connector's flow direction: the assigned one, else its own, else bidirectional.</summary>
        private static FlowDirectionType Direction(Connector c)
        {
            // Each read can throw. A connector that falls back to Bidirectional matches neither In
            // nor Out in the direction tests.
            try { return c.AssignedFlowDirection; }
            catch
            {
                try { return c.Direction; }
                catch { return FlowDirectionType.Bidirectional; }
            }
        }

        private static bool IsDrainageClassification(string classification) =>
            PipeSizingClassification.SizedFromOutlet(classification);

        /// <summary>A pipe's system classification, from its piping system type.</summary>
        private static string CurveClassification(Element e)
        {
            // Any failure reads as no classification, which the callers treat as unknown rather
            // than as another system.
            try
            {
                return (MepCurveShared.SystemTypeOf(e as MEPCurve) as PipingSystemType)
                    ?.SystemClassification.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Compared with the enum member's name as text, as every classification here is.
        /// </summary>
        private static bool IsVentCurve(Element e) =>
            e is MEPCurve && CurveClassification(e) == "Vent";

        /// <summary>
        /// Only fittings and accessories count; a pipe or equipment with one connector never does.
        /// </summary>
        private static bool IsSinglePort(Element e) =>
            KindOf(e) == Kind.Transit && Ports(e).Count == 1;

        /// <summary>Fixtures and equipment with a sanitary connector.</summary>
        private static bool HasDrainageConnector(Element e) =>
            Ports(e).Any(c => Classification(c) == "Sanitary");

        /// <summary>
        /// The name of the parameter a fixture's value was kept under, as the element or its type
        /// shows it; the kept name when neither has it.
        /// </summary>
        private static string PipeSizingParameterName(Element e, string kept)
        {
            // The instance is searched first, so an instance parameter's name wins over the
            // type's.
            Parameter p = ConnectorLoadsParameters.Find(e, kept)
                          ?? ConnectorLoadsParameters.Find((e as FamilyInstance)?.Symbol, kept);
            return p?.Definition.Name ?? kept;
        }

        /// <summary>A connector's Description, the name it reads to humans by, else its classification.</summary>
        private static string Describe(Connector c)
        {
            string description = null;
            try { description = c.Description; } catch { }
            return string.IsNullOrWhiteSpace(description) ? Classification(c) : description;
        }

        /// <summary>
        /// Equipment the walk passes straight through: entered at a connector flowing the walk's
        /// way (Out on a drainage run, which is walked up from its outlet; In on a supply run),
        /// continued out the connectors flowing the other way on the entry's system, or, on a
        /// supply run, from domestic cold water into domestic hot water (a water heater).
        /// </summary>
        private static List<Connector> PassThrough(Element e, Connector entry, bool drainage)
        {
            List<Connector> onward = new List<Connector>();
            // A drainage run is walked up from its outlet, against the flow: the walk enters
            // equipment where water leaves it and goes on where water enters it. A supply run is
            // walked with the flow.
            FlowDirectionType entryDir = drainage ? FlowDirectionType.Out : FlowDirectionType.In;
            FlowDirectionType opposite = drainage ? FlowDirectionType.In : FlowDirectionType.Out;
            // Entered any other way, a Bidirectional connector included, the equipment is not
            // passed through and the caller takes it as a fixture.
            if (Direction(entry) != entryDir)
                return onward;

            string entryClassification = Classification(entry);
            foreach (Connector p in Ports(e))
            {
                // The entry itself is never an onward connector.
                if (p.Id == entry.Id || Direction(p) != opposite)
                    continue;

                // On along the same system, or from the cold supply into the hot one.
                string pClassification = Classification(p);
                // Cold into hot is allowed on supply only; a drainage run never changes system
                // through equipment.
                if (pClassification == entryClassification
                    || (!drainage && entryClassification == "DomesticColdWater"
                                  && pClassification == "DomesticHotWater"))
                    onward.Add(p);
            }
            return onward;
        }

        private static bool IsOpen(Connector c)
        {
            // Only End connectors can be open. An unjoined connector of any other type is not a
            // run end.
            try { return c.ConnectorType == ConnectorType.End && Joined(c).Count == 0; }
            catch { return false; }
        }

        /// <summary>
        /// What is attached to the pipe's system, walked from its start: every element that is
        /// there, the equipment it touches with the connectors joined on it, and its open ends.
        /// </summary>
        private static Network Explore(Pipe start, string classification)
        {
            // Breadth-first over pipes, flex, fittings and accessories. Equipment is never
            // entered: only the connectors the run touches on it are kept, each once.
            Network network = new Network();
            Queue<Element> queue = new Queue<Element>();
            network.Elements.Add(start.Id);
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                Element element = queue.Dequeue();
                foreach (Connector c in Ports(element))
                {
                    List<Connector> joined = Joined(c);
                    if (joined.Count == 0)
                    {
                        // Open ends are kept for pipes and fittings only. An open flex end is in
                        // neither list, so a flex can never become the source or the outlet.
                        if (element is Pipe && IsOpen(c))
                            network.OpenPipeEnds.Add(c);
                        else if (KindOf(element) == Kind.Transit && IsOpen(c))
                            network.OpenFittingEnds.Add(c);
                        continue;
                    }

                    foreach (Connector remote in joined)
                    {
                        Element next = remote.Owner;
                        Kind kind = KindOf(next);
                        if (kind == Kind.Equipment)
                        {
                            if (!network.Contacts.TryGetValue(next.Id, out List<Connector> list))
                                network.Contacts[next.Id] = list = new List<Connector>();
                            if (!list.Any(x => x.Id == remote.Id))
                                list.Add(remote);
                        }
                        else
                        {
                            // On a drainage run classification is null, so neither check applies
                            // and vent pipes are explored too. Elements skipped here stay out of
                            // Elements, so passing one as sourceElementId ends in SourceNotInRun.
                            if (OtherSystemCurve(next, classification) || classification != null && IsRecirculation(next))
                                continue;
                            // Add doubles as the visited check: an element reached twice is queued
                            // once.
                            if (network.Elements.Add(next.Id))
                                queue.Enqueue(next);
                        }
                    }
                }
            }
            return network;
        }

        /// <summary>
        /// Where, in the source or outlet equipment, the walk starts: the connectors flowing In on
        /// a drainage run or Out on a supply run when some do, else every connector the run is
        /// joined on.
        /// </summary>
        private static List<Connector> SourceConnectors(Network network, Element equipment, bool drainage)
        {
            List<Connector> contacts = network.Contacts[equipment.Id];
            FlowDirectionType direction = drainage ? FlowDirectionType.In : FlowDirectionType.Out;
            // When no touched connector flows the wanted way, for example when all are
            // Bidirectional, every touched connector is used.
            List<Connector> inOrOut = contacts.Where(c => Direction(c) == direction).ToList();
            return inOrOut.Count > 0 ? inOrOut : contacts;
        }

        /// <summary>
        /// Equipment feeding the run: a connector on the run's system flowing out and none on it
        /// flowing in.
        /// </summary>
        private static bool IsSourceEquipment(Network network, Element equipment, string classification)
        {
            // Only the connectors on the run's own classification decide; outlets on other systems
            // do not make equipment a source.
            List<Connector> own = network.Contacts[equipment.Id]
                .Where(c => Classification(c) == classification).ToList();
            return own.Any(c => Direction(c) == FlowDirectionType.Out)
                   && !own.Any(c => Direction(c) == FlowDirectionType.In);
        }

        /// <summary>Equipment the run drains into: a drainage connector flowing in and none flowing out.</summary>
        private static bool IsOutletEquipment(Network network, Element equipment)
        {
            List<Connector> own = network.Contacts[equipment.Id]
                .Where(c => IsDrainageClassification(Classification(c))).ToList();
            return own.Any(c => Direction(c) == FlowDirectionType.In)
                   && !own.Any(c => Direction(c) == FlowDirectionType.Out);
        }

        /// <summary>
        /// Where a drainage run goes out, when none is named: the network's single outlet
        /// equipment; else its single lowest open pipe end, vent pipes aside; else an error
        /// naming the choices.
        /// </summary>
        private static void FindOutlet(Document doc, Network network, PipeSizingRead read,
            out Element outletEquipment, out Connector outletOpenEnd)
        {
            outletEquipment = null;
            outletOpenEnd = null;
            // Ordered by Id, so the error lists the same ids in the same order each time.
            List<Element> outlets = network.Contacts.Keys.Select(doc.GetElement).Where(e => IsOutletEquipment(network, e)).OrderBy(e => e.Id.GetIdValue()).ToList();
            if (outlets.Count > 1)
                throw new PipeSizingReadException("SeveralOutlets",
                    $"The run has {outlets.Count} equipment it could drain into (each with a " +
                    $"drainage inlet from the run and no outlet into it) and no base equipment. " +
                    $"Pass sourceElementId: the equipment or the pipe with the open end the run " +
                    $"drains out at.",
                    outlets.Select(e => e.Id.GetIdValue()));
            if (outlets.Count == 1)
            {
                outletEquipment = outlets[0];
                read.SourceRule = "flowDirection";
                return;
            }

            // Vent pipe ends never count as the outlet, and ends whose elevation cannot be read
            // are dropped.
            List<(Connector Connector, double? Elevation)> ends = network.OpenPipeEnds
                .Where(c => !IsVentCurve(c.Owner))
                .Select(c => (Connector: c, Elevation: Elevation(c)))
                .Where(x => x.Elevation.HasValue)
                .OrderBy(x => x.Elevation.Value)
                .ToList();
            if (ends.Count == 0)
                throw new PipeSizingReadException("NoOutlet",
                    "The run has no outlet: no base equipment, no equipment it drains into and no " +
                    "open pipe end. Pass sourceElementId.");

            // Every end within the tolerance of the lowest ties with it. Ends at 3.000, 3.005 and
            // 4.000 ft give two tied ends and the error; ends at 3.000 and 3.020 ft leave the
            // first alone.
            List<(Connector Connector, double? Elevation)> lowest = ends
                .Where(x => x.Elevation.Value - ends[0].Elevation.Value < ElevationTolerance)
                .ToList();
            if (lowest.Count > 1)
                throw new PipeSizingReadException("SeveralOutlets",
                    $"The run has {lowest.Count} open pipe ends at the same lowest elevation and no " +
                    $"base equipment or equipment it drains into. Pass sourceElementId: the pipe " +
                    $"with the open end the run drains out at.",
                    lowest.Select(x => x.Connector.Owner.Id.GetIdValue()));

            // ends[0] is the lowest end, and it is the only one left within tolerance of itself.
            outletOpenEnd = ends[0].Connector;
            read.SourceRule = "lowestOpenEnd";
        }

        private static double? Elevation(Connector c)
        {
            try { return c.Origin.Z; } catch { return null; }
        }

        /// <summary>
        /// Whether c is the upper end of a vertical pipe: an open sanitary end at the top of a
        /// vertical pipe is likelier a vent stub than a run end.
        /// </summary>
        private static bool IsUpperEndOfVertical(Connector c)
        {
            try
            {
                // A pipe without a curve location throws on the cast and reads as not vertical.
                Curve curve = ((LocationCurve)c.Owner.Location).Curve;
                XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                double horizontal = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // The lower end sits at the minimum Z, so only the top end passes. A pipe from 10
                // to 20 ft has its top connector at 20 > 10.01.
                return PipeSizingEngine.IsVertical(PipeSizingEngine.AngleFromHorizontal(horizontal, b.Z - a.Z), null)
                       && c.Origin.Z > Math.Min(a.Z, b.Z) + ElevationTolerance;
            }
            catch { return false; }
        }

        // -----------------------------------------------------------------------------------
        // The model
        // -----------------------------------------------------------------------------------

        public static PipeSizingRead Read(Document doc, Pipe start, long? sourceElementId,
            PipeSizingProjectData data)
        {
            PipeSizingRead read = new PipeSizingRead();

            PipingSystemType startSystemType = MepCurveShared.SystemTypeOf(start) as PipingSystemType;
            // Without a system type there is no classification to follow, so nothing is read.
            if (startSystemType == null)
                throw new PipeSizingReadException("NoSystemType",
                    $"Pipe {start.Id.GetIdValue()} has no piping system type.", new[] { start.Id.GetIdValue() });
            PipingSystemType system = startSystemType;
            string classification = system.SystemClassification.ToString();
            read.Drainage = IsDrainageClassification(classification);
            // A recirculation pipe stops a run: sizing leaves it out.
            if (IsRecirculation(start))
                throw new PipeSizingReadException("RecirculationPipe",
                    $"Pipe {start.Id.GetIdValue()} is marked Recirculation: recirculation pipes are " +
                    $"left out of sizing and sized by hand. Pick a hot water supply pipe, or clear " +
                    $"Recirculation on this one.", new[] { start.Id.GetIdValue() });

            // A drainage run is explored with no classification, so vents and other systems joined
            // to it are explored too. A supply run stops at pipes of other systems and at
            // recirculation pipes.
            Network network = Explore(start, read.Drainage ? null : classification);

            Element source = null;               // an equipment
            Connector outletOpenEnd = null;      // ... or a pipe's open end, the run's end
            if (sourceElementId.HasValue)
            {
                Element candidate = doc.GetElement(DmExtensions.MakeElementId(sourceElementId.Value));
                if (candidate == null)
                    throw new PipeSizingReadException("NotFound", $"sourceElementId {sourceElementId.Value} does not exist.");

                // This check runs before the run-membership test, so a vent pipe gets this message
                // even when it is part of the run.
                if (read.Drainage && IsVentCurve(candidate))
                    throw new PipeSizingReadException("OutletIsVent",
                        $"Pipe {sourceElementId.Value} is on a Vent system: a drain's outlet is " +
                        $"where it drains out, and a vent is sized from its end down to the drain. " +
                        $"Pass the drain pipe or equipment the run drains out at.",
                        new[] { sourceElementId.Value });

                // This branch takes pipes, fittings and accessories of the run. Equipment never
                // enters Elements. A flex has no recorded open end, and since it is not equipment
                // it falls through to SourceNotInRun.
                if (network.Elements.Contains(candidate.Id)
                    && KindOf(candidate) != Kind.Flex)
                {
                    // A fitting or accessory with one open end stands for it, exactly as a pipe's
                    // own open end does; with more than one there is no end the walk can go out at.
                    var fittingOpenEnds = network.OpenPipeEnds.Concat(network.OpenFittingEnds)
                        .Where(c => c.Owner.Id == candidate.Id).ToList();
                    // With no open end, or with two, there is no single place for the walk to
                    // start.
                    if (fittingOpenEnds.Count != 1)
                    {
                        string owner = candidate is Pipe ? "Pipe" : (candidate.Category?.Name ?? "Element");
                        throw new PipeSizingReadException("SourceNotOneOpenEnd", read.Drainage
                            ? $"{owner} {sourceElementId.Value} has {fittingOpenEnds.Count} open " +
                              $"ends; an outlet needs exactly one, where the run drains out."
                            : $"{owner} {sourceElementId.Value} has {fittingOpenEnds.Count} open ends; " +
                              $"a source needs exactly one, where the supply comes in.");
                    }
                    outletOpenEnd = fittingOpenEnds[0];
                }
                else if (network.Contacts.ContainsKey(candidate.Id))
                {
                    source = candidate;
                }
                else
                {
                    throw new PipeSizingReadException("SourceNotInRun",
                        $"Element {sourceElementId.Value} is not connected to the run of pipe " +
                        $"{start.Id.GetIdValue()}: pass a pipe, fitting or accessory of the run " +
                        $"with one open end, or equipment connected to it.");
                }
                read.SourceRule = "sourceElementId";
            }
            else
            {
                Element baseEquipment = null;
                // Reading BaseEquipment can throw; that is taken as no base equipment.
                try { baseEquipment = (start.MEPSystem as PipingSystem)?.BaseEquipment; }
                catch { }

                // Base equipment counts only when the run touches it, and on a drainage run only
                // when the run drains into it. Otherwise the search below decides.
                if (baseEquipment != null && network.Contacts.ContainsKey(baseEquipment.Id)
                    && (!read.Drainage || IsOutletEquipment(network, baseEquipment)))
                {
                    source = baseEquipment;
                    read.SourceRule = "baseEquipment";
                }
                else if (read.Drainage)
                {
                    FindOutlet(doc, network, read, out source, out outletOpenEnd);
                }
                else
                {
                    // Equipment with an outlet into the run, or an open pipe end, supplies it;
                    // there has to be exactly one.
                    List<Element> feeding = network.Contacts.Keys
                        .Select(doc.GetElement)
                        .Where(e => IsSourceEquipment(network, e, classification))
                        .OrderBy(e => e.Id.GetIdValue())
                        .ToList();
                    // Only open pipe ends count here. An open fitting end becomes a source only
                    // when named by sourceElementId.
                    int candidates = feeding.Count + network.OpenPipeEnds.Count;
                    if (candidates != 1)
                        throw new PipeSizingReadException(candidates == 0 ? "NoSource" : "SeveralSources",
                            candidates == 0
                                ? "The run has no source: no base equipment, no open pipe end and " +
                                  "no equipment feeding it. Pass sourceElementId."
                                : $"The run has {candidates} possible sources ({network.OpenPipeEnds.Count} open " +
                                  $"pipe ends and {feeding.Count} equipment with an outlet into it) and no base " +
                                  $"equipment. Pass sourceElementId: the pipe with the open end the supply comes " +
                                  $"in at, or the equipment that feeds the run.",
                                network.OpenPipeEnds.Select(c => c.Owner.Id.GetIdValue())
                                    .Concat(feeding.Select(e => e.Id.GetIdValue()))
                                    .Distinct().OrderBy(x => x));
                    // Exactly one candidate is left, so the other list is empty.
                    if (feeding.Count == 1)
                        source = feeding[0];
                    else
                        outletOpenEnd = network.OpenPipeEnds[0];
                    read.SourceRule = "onlySource";
                }
            }
            // Every branch above sets either source or outletOpenEnd, or throws, so outletOpenEnd
            // is non-null whenever source is null.
            read.Source = source ?? outletOpenEnd.Owner;

            Walker walker = new Walker(doc, data, read);
            // From equipment, the walk starts at its source connectors. From an open end, it
            // starts at the pipe or fitting that owns the end, entered at that end.
            walker.Walk(source, source == null ? new List<Connector> { outletOpenEnd } : SourceConnectors(network, source, read.Drainage), read.Drainage ? null : classification);

            // A sanitary run with no vent tied in, on a system type whose categories expect vents:
            // noted, with the open sanitary ends at the top of vertical pipes.
            bool ventsExpected = read.SystemTypes.Any(t =>
                PipeSizingClassification.ExpectsVents(PipeSizingShared.Classification(t),
                    PipeSizingEngine.CategoriesFor(read.Input, t.UniqueId)[0].Name));
            // Each system type is judged by the name of its first category. VentTieInCount counts
            // vent entries from both the drainage walk and the drained fixtures' vent connectors,
            // repeats included.
            if (walker.SanitaryPipeCount > 0 && walker.VentTieInCount == 0 && ventsExpected)
            {
                read.NoVent = true;
                // The run's own outlet end is never taken for a vent stub.
                foreach (Connector open in network.OpenPipeEnds)
                    if (open != outletOpenEnd && CurveClassification(open.Owner) == "Sanitary" && IsUpperEndOfVertical(open))
                        read.SanitaryOpenAtTop.Add(open.Owner.Id.GetIdValue());
            }
            // The walk from the source can stop before the start pipe, at another system or at a
            // recirculation pipe, so reaching the start is recorded, not assumed.
            read.StartReached = read.Pipes.ContainsKey(start.Id.GetIdValue().ToString());

            // Null when no read pipe has a bounding box. The unconnected-fixture scan then does
            // nothing, and the linked-fixture check stops after its drift notices.
            BoundingBoxXYZ extents = RunExtents(read);
            FindUnconnectedFixtures(doc, read, extents);
            FindLinkedFixtureProblems(doc, data, read, extents);
            return read;
        }

        /// <summary>
        /// Union of the read pipes' bounding boxes: the run's extents, to bound the scan for
        /// fixtures the model never connected (the walk cannot reach those).
        /// </summary>
        private static BoundingBoxXYZ RunExtents(PipeSizingRead read)
        {
            BoundingBoxXYZ extents = null;
            foreach (Pipe pipe in read.Pipes.Values)
            {
                BoundingBoxXYZ b = pipe.get_BoundingBox(null);
                if (b == null)
                    continue;
                // A new box each time, so no pipe's own box is altered.
                extents = extents == null
                    ? new BoundingBoxXYZ { Min = b.Min, Max = b.Max }
                    : new BoundingBoxXYZ
                    {
                        Min = new XYZ(Math.Min(extents.Min.X, b.Min.X), Math.Min(extents.Min.Y, b.Min.Y), Math.Min(extents.Min.Z, b.Min.Z)),
                        Max = new XYZ(Math.Max(extents.Max.X, b.Max.X), Math.Max(extents.Max.Y, b.Max.Y), Math.Max(extents.Max.Z, b.Max.Z))
                    };
            }
            return extents;
        }

        /// <summary>
        /// The linked-fixture findings: stand-in instances on the run whose recorded link data no
        /// longer matches the linked fixture or the link (linkMissing and the drift the check
        /// reports, standInMoved aside, and linkMoved), and linked fixtures near the run with
        /// neither a stand-in anchoring them nor one drawn where a stand-in would go.
        /// </summary>
        private static void FindLinkedFixtureProblems(Document doc, PipeSizingProjectData data,
            PipeSizingRead read, BoundingBoxXYZ extents)
        {
            List<FamilyInstance> standIns = FixtureInfo.LinkedStandIns(doc);
            if (standIns.Count == 0 && (data?.FixtureMappings == null || data.FixtureMappings.Count == 0))
                return;

            var mappings = data?.FixtureMappings ?? new List<FixtureMappingRow>();
            var loaded = LinkedFixtureShared.LoadedLinks(doc);

            // The linked elements the in-model stand-ins already anchor, by link instance and
            // linked element.
            var anchored = new HashSet<(string HostLink, string LinkedUniqueId)>();
            foreach (FamilyInstance si in standIns
                         .OrderBy(s => s.Id.GetIdValue())) // deterministic issue order
            {
                LinkedFixtureData fl;
                try { fl = FixtureInfo.ReadLinkedFixture(si); } catch (InvalidOperationException) { continue; }
                if (fl == null)
                    continue;
                LinkScope standInLink = LinkedFixtureShared.LinkOf(doc, fl, loaded);
                // Null when the link is not loaded, when no linked element is recorded, or when
                // the element is not a family instance.
                FamilyInstance standInLinked = standInLink == null || fl.LinkedUniqueId == null ? null
                    : standInLink.Doc.GetElement(fl.LinkedUniqueId) as FamilyInstance;
                if (standInLinked != null)
                    anchored.Add((standInLink.Instance.UniqueId, standInLinked.UniqueId));

                if (!read.Fixtures.Contains(si.Id.GetIdValue()) || !(si.Location is LocationPoint))
                    continue; // not on the run: no drift notice

                List<string> drift = new List<string>();
                if (standInLink == null)
                    drift.Add("linkMissing");
                else
                {
                    // standInMoved is dropped from the drift notices; the comparison's other
                    // findings are kept.
                    drift.AddRange(LinkedFixtureCheck.Compare(fl,
                            standInLinked != null ? LinkedFixtureShared.Placement(standInLinked) : null,
                            LinkedFixtureShared.Placement(si))
                        .Where(f => f != "standInMoved"));
                    if (LinkedFixtureCheck.LinkMoved(fl.LinkTransform, LinkedFixtureShared.LinkPlacementOf(standInLink)))
                        drift.Add("linkMoved");
                }
                if (drift.Count == 0)
                    continue;

                read.StandInsOutOfDate.Add(new PipeSizingRead.FixtureNote
                {
                    ElementId = si.Id.GetIdValue(),
                    Family = si.Symbol?.FamilyName,
                    Type = si.Symbol?.Name,
                    Name = string.Join(", ", drift)
                });
            }

            if (extents == null)
                return;

            // The same 5 ft pad on every side as the unconnected scan, but here it is tested
            // against each fixture's location point rather than its bounding box.
            XYZ pad = new XYZ(UnconnectedReachFt, UnconnectedReachFt, UnconnectedReachFt);
            XYZ min = extents.Min - pad, max = extents.Max + pad;
            var by = LinkedFixtureShared.DefaultCategories.ToList();
            var placedIds = new HashSet<long>(standIns.Select(s => s.Id.GetIdValue()));
            var standInSpots = LinkedFixtureShared.Fixtures(doc, by)
                .Where(f => !placedIds.Contains(f.Id.GetIdValue()))
                .Select(f => ((LocationPoint)f.Location).Point).ToList();
            // Links and their fixtures are taken in id order, so the notes come out in the same
            // order on each read.
            foreach (KeyValuePair<string, LinkScope> link in loaded.OrderBy(k => k.Value.InstanceIdValue))
            {
                LinkScope scope = link.Value;
                LinkPlacement scopeInHost = LinkedFixtureShared.LinkPlacementOf(scope);
                foreach (FamilyInstance f in LinkedFixtureShared.Fixtures(scope.Doc, by)
                                                                .OrderBy(f => f.Id.GetIdValue()))
                {
                    // Host coordinates, within the run's extents padded by the reach.
                    XYZ point = scope.PointToHost(((LocationPoint)f.Location).Point);
                    if (point.X < min.X || point.X > max.X
                        || point.Y < min.Y || point.Y > max.Y
                        || point.Z < min.Z || point.Z > max.Z)
                        continue;

                    // Anchored by a stand-in, by exact instance.
                    if (anchored.Contains((link.Key, f.UniqueId)))
                        continue;

                    FixturePlacement spot = LinkedFixtureShared.Placement(f);
                    FixtureMappingRow row = LinkedFixtureCheck.MappingFor(mappings, spot.Family, spot.Type);
                    // A mapping marked Ignore keeps that family and type out of the notes.
                    if (row?.Ignore == true)
                        continue;
                    // The test below works in feet: within 4 ft vertically and within 2 ft
                    // horizontally, since the 4.0 bounds the squared distance. Offsets of 1.5 and
                    // 1.2 give 2.25 + 1.44 = 3.69 and count as near; offsets of 1.5 and 1.5 give
                    // 4.5 and do not.
                    XYZ target = LinkedFixtureShared.X(LinkedFixtureCheck.StandInFor(spot, scopeInHost, row).Point);

                    // A fixture already drawn near where its stand-in would go.
                    if (standInSpots.Any(p => Math.Abs(p.Z - target.Z) <= 4.0
                            && (p.X - target.X) * (p.X - target.X) + (p.Y - target.Y) * (p.Y - target.Y) <= 4.0))
                        continue;

                    // The link instance id is written as 0 when its value is null.
                    read.LinkedWithoutStandIn.Add(new PipeSizingRead.LinkedFixtureNote
                    {
                        LinkInstanceId = scope.InstanceIdValue ?? 0,
                        Link = scope.Instance.Name,
                        LinkedElementId = f.Id.GetIdValue(),
                        Family = spot.Family,
                        Type = spot.Type
                    });
                }
            }
        }

        /// <summary>
        /// What stands by the run but the sizing never reached: plumbing fixtures and mechanical
        /// equipment within the run's padded extents with an unconnected connector on a system the
        /// run carries.
        /// </summary>
        private static void FindUnconnectedFixtures(Document doc, PipeSizingRead read, BoundingBoxXYZ extents)
        {
            // The classifications the read pipes carry. A system type whose classification cannot
            // be read adds none.
            HashSet<string> systems = new HashSet<string>(read.SystemTypes
                .Select(t => { try { return t.SystemClassification.ToString(); } catch { return null; } })
                .Where(c => c != null));
            // With no extents there is nothing to look near; with no classification there is no
            // system to match a connector to.
            if (extents == null || systems.Count == 0)
                return;

            XYZ pad = new XYZ(UnconnectedReachFt, UnconnectedReachFt, UnconnectedReachFt);
            // Filtered by bounding box, so a fixture counts when any part of it comes within 5 ft
            // of the run's extents.
            IEnumerable<FamilyInstance> fixtures = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PlumbingFixtures,
                    BuiltInCategory.OST_MechanicalEquipment
                }))
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(extents.Min - pad, extents.Max + pad)))
                .Cast<FamilyInstance>();

            HashSet<long> passedThrough = new HashSet<long>(read.PassedThrough);
            foreach (FamilyInstance f in fixtures.OrderBy(f => f.Id.GetIdValue()))
            {
                long id = f.Id.GetIdValue();
                // Fixtures the walk loaded, equipment it passed through and the run's own source
                // are not unconnected.
                if (read.Fixtures.Contains(id) || passedThrough.Contains(id)
                    || f.Id == read.Source?.Id) // the run's own source
                    continue;
                foreach (Connector c in Ports(f))
                {
                    bool connected;
                    // A connector whose connection state cannot be read is skipped.
                    try { connected = c.IsConnected; } catch { continue; }
                    if (connected || !systems.Contains(Classification(c)))
                        continue;

                    // One note per unconnected connector, so a fixture with two such connectors on
                    // the run's systems is noted twice.
                    read.UnconnectedFixtures.Add(new PipeSizingRead.FixtureNote
                    {
                        ElementId = id,
                        Family = f.Symbol?.FamilyName,
                        Type = f.Symbol?.Name,
                        Connector = Describe(c)
                    });
                }
            }
        }

        /// <summary>
        /// What <see cref="Explore"/> found: the run's elements, the equipment it touches with the
        /// connectors touched, and its open pipe and fitting ends.
        /// </summary>
        private class Network
        {
            /// <summary>
            /// Pipes, flex, fittings and accessories reached, the start included; never equipment.
            /// </summary>
            public HashSet<ElementId> Elements = new HashSet<ElementId>();
            public Dictionary<ElementId, List<Connector>> Contacts = new Dictionary<ElementId, List<Connector>>();
            public List<Connector> OpenPipeEnds = new List<Connector>();
            public List<Connector> OpenFittingEnds = new List<Connector>();
        }

        // -----------------------------------------------------------------------------------
        // The walk
        // -----------------------------------------------------------------------------------

        private class Walker
        {
            private readonly Document doc;
            private readonly PipeSizingProjectData data;
            private readonly PipeSizingRead read;
            private readonly PipeSizingInput input;

            /// <summary>
            /// Elements entered by the main walk, plus the source and equipment passed through.
            /// Fixtures are never added, so each of their connectors is reached on its own.
            /// </summary>
            private readonly HashSet<ElementId> visited = new HashSet<ElementId>();
            /// <summary>
            /// (element id, connector id) pairs already loaded: a connector reached by two routes
            /// is loaded once and noted as a loop.
            /// </summary>
            private readonly HashSet<(long Element, int Connector)> reachedConnectors = new HashSet<(long, int)>();
            /// <summary>
            /// Fixture readings by element, so a fixture's connectors are resolved once, however
            /// many of them are reached.
            /// </summary>
            private readonly Dictionary<ElementId, FixtureEntry> fixtures = new Dictionary<ElementId, FixtureEntry>();
            private readonly ConnectorLoadsReader loads = new ConnectorLoadsReader();

            private readonly HashSet<string> systemTypeKeys = new HashSet<string>();
            private readonly HashSet<string> segmentKeys = new HashSet<string>();
            private readonly Dictionary<string, PipeSizingRead.FixtureNote> noTotal =
                new Dictionary<string, PipeSizingRead.FixtureNote>();

            private readonly List<VentEntry> ventEntries = new List<VentEntry>();
            private readonly List<Element> drainedFixtures = new List<Element>();
            private readonly Dictionary<ElementId, PipeSection> drainSections = new Dictionary<ElementId, PipeSection>();
            /// <summary>
            /// Maps each fitting or accessory to its group key: the first fitting of the chain it
            /// stands in, counted from the last pipe.
            /// </summary>
            private readonly Dictionary<ElementId, ElementId> groupOf = new Dictionary<ElementId, ElementId>();
            /// <summary>
            /// By group key: the pipe above the chain and the pipes reached beyond it. These are
            /// used when a vent ties into one of the chain's fittings.
            /// </summary>
            private readonly Dictionary<ElementId, (PipeSection Parent, List<PipeSection> Children)> groups
                = new Dictionary<ElementId, (PipeSection, List<PipeSection>)>();

            /// <summary>
            /// The upstream neighbour each element was first reached from: the path behind the
            /// walk, for the ring check that runs after it.
            /// </summary>
            private readonly Dictionary<ElementId, ElementId> treeParent = new Dictionary<ElementId, ElementId>();

            /// <summary>
            /// Edges the walk refused to follow because the neighbour was already reached: each is
            /// one cycle, ring or clamp alike. Kept whole, so two clamps joining two rings are not
            /// mistaken for one ring.
            /// </summary>
            private readonly List<(ElementId From, ElementId To)> closings = new List<(ElementId, ElementId)>();
            /// <summary>
            /// Each edge is keyed with the smaller id first, so a closing met from either end is
            /// kept once.
            /// </summary>
            private readonly HashSet<(long, long)> closingKeys = new HashSet<(long, long)>();

            /// <summary>
            /// Equipment reached again through a supply run, by the element that reached it: the
            /// run is refused, naming the equipment rather than a loop.
            /// </summary>
            private readonly List<(ElementId Equipment, ElementId From)> returns
                = new List<(ElementId, ElementId)>();

            /// <summary>How many sanitary pipes the walk sized, for the no-vent rule.</summary>
            public int SanitaryPipeCount { get; private set; }

            /// <summary>Vent entries the walk found on the drainage run.</summary>
            public int VentTieInCount => ventEntries.Count;

            public Walker(Document doc, PipeSizingProjectData data, PipeSizingRead read)
            {
                this.doc = doc;
                this.data = data;
                this.read = read;
                input = read.Input;
            }

            public void Walk(Element sourceEquipment, List<Connector> from, string classification)
            {
                // Runs before the walk, because fixture loads are evaluated against input, which
                // this fills.
                AddTablesAndCategories();

                Stack<Step> stack = new Stack<Step>();
                if (sourceEquipment != null)
                {
                    // The source is marked visited with no parent, so it is the tree's root and a
                    // walk back into it lands in the second-arrival branch below.
                    visited.Add(sourceEquipment.Id);
                    treeParent[sourceEquipment.Id] = null;
                    Push(stack, from, null, null, sourceEquipment.Id, classification);
                }
                else
                {
                    // From an open end, the owner is entered like any other element, with that end
                    // as its entry, so the walk never goes back out of it.
                    stack.Push(new Step { Element = from[0].Owner, Entry = from[0], Parent = null, Classification = classification });
                }

                while (stack.Count > 0)
                {
                    Step step = stack.Pop();
                    Element element = step.Element;
                    Kind kind = KindOf(element);

                    // Fixtures are never visited, so they take this branch every time. Only the
                    // source and equipment passed through reach the second-arrival branch further
                    // down.
                    if (kind == Kind.Equipment && !visited.Contains(element.Id))
                    {
                        List<Connector> through = PassThrough(element, step.Entry, read.Drainage);
                        if (through.Count > 0)
                        {
                            visited.Add(element.Id);
                            treeParent[element.Id] = step.From;
                            read.PassedThrough.Add(element.Id.GetIdValue());
                            // The pipe above the equipment stays the parent: fixtures beyond it
                            // load onto that pipe until the next pipe. On supply, each onward
                            // connector's own system becomes the run's, as cold turns to hot
                            // through a water heater.
                            foreach (Connector t in through)
                                Push(stack, new List<Connector> { t }, step.Parent, null, element.Id,
                                    step.Classification != null ? (SystemOf(t) ?? step.Classification) : null);
                            continue;
                        }

                        AddFixture(element, step.Entry, step.Parent, reachedConnectors, notes: true);
                        // Each drained fixture is kept once, for the vent connectors read after
                        // the walk.
                        if (read.Drainage && !drainedFixtures.Any(f => f.Id == element.Id))
                            drainedFixtures.Add(element);
                        continue;
                    }

                    // The drainage walk does not enter a vent. It keeps the vent as an entry and
                    // walks it afterwards, once every drainage element is known.
                    if (read.Drainage && (kind == Kind.Pipe || kind == Kind.Flex) && IsVentCurve(element))
                    {
                        ventEntries.Add(new VentEntry { Element = element, Parent = step.Parent });
                        continue;
                    }

                    // Reached only on a supply run, because on drainage the classification is
                    // null.
                    if (OtherSystemCurve(element, step.Classification))
                    {
                        NoteOtherSystem(element);
                        continue;
                    }

                    // Each recirculation pipe is noted once and not entered, so nothing beyond it
                    // is sized.
                    if (step.Classification != null && IsRecirculation(element))
                    {
                        long id = element.Id.GetIdValue();
                        if (!read.RecirculationPipeIds.Contains(id))
                            read.RecirculationPipeIds.Add(id);
                        continue;
                    }

                    // Equipment reached a second time: a loop on a drainage run, a return on a
                    // supply run.
                    if (kind == Kind.Equipment)
                    {
                        if (read.Drainage)
                        {
                            if (!read.LoopElementIds.Contains(element.Id.GetIdValue()))
                                read.LoopElementIds.Add(element.Id.GetIdValue());
                        }
                        else
                            returns.Add((element.Id, step.From));
                        continue;
                    }
                    // An element reached a second time closes a loop.
                    if (!visited.Add(element.Id))
                    {
                        // On drainage, any second arrival is a loop.
                        if (read.Drainage)
                        {
                            if (!read.LoopElementIds.Contains(element.Id.GetIdValue()))
                                read.LoopElementIds.Add(element.Id.GetIdValue());
                            continue;
                        }
                        // On supply, a second arrival is a ring edge kept for FindRings. Without a
                        // From element the edge cannot be placed and is dropped.
                        if (step.From != null)
                        {
                            long a = step.From.GetIdValue(), b = element.Id.GetIdValue();
                            if (closingKeys.Add((Math.Min(a, b), Math.Max(a, b))))
                                closings.Add((step.From, element.Id));
                        }
                        continue;
                    }
                    // Set only on the first arrival, so the tree is the path the walk first took.
                    treeParent[element.Id] = step.From;

                    PipeSection parent = step.Parent;
                    ElementId via = step.Via;

                    if (kind == Kind.Pipe)
                    {
                        // A pipe becomes the parent of whatever lies beyond it, and it ends the
                        // fitting chain.
                        parent = AddPipe((Pipe)element, step.Parent, input.Starts);
                        drainSections[element.Id] = parent;
                        if (CurveClassification(element) == "Sanitary")
                            SanitaryPipeCount++;

                        // The first pipe after a chain of fittings becomes a child of the chain's
                        // group.
                        if (step.Via != null && groups.TryGetValue(step.Via, out var group))
                            group.Children.Add(parent);
                        via = null;
                    }
                    else if (kind == Kind.Flex)
                    {
                        // No recorded geometry: downstream connects to the parent.
                        read.FlexPipes.Add(element.Id.GetIdValue());
                    }
                    else // fitting or accessory
                    {
                        // Consecutive fittings share the first one's id as their group key. The
                        // group keeps the pipe above that first fitting.
                        via = step.Via ?? element.Id;
                        groupOf[element.Id] = via;
                        if (!groups.ContainsKey(via))
                            groups[via] = (step.Parent, new List<PipeSection>());
                    }

                    // Every port except the one entered at, since the entry is the join the walk
                    // came in by.
                    List<Connector> onward = Ports(element).Where(c => step.Entry == null || c.Id != step.Entry.Id).ToList();
                    // Supply only: a fitting joining two systems is followed on the entry's system
                    // alone.
                    if (step.Classification != null && kind == Kind.Transit && onward.Any(c => OtherSystem(step.Entry, c)))
                    {
                        // A fitting joining another system: noted, and the walk stays on the
                        // run's own system.
                        NoteOtherSystem(element);
                        onward = onward.Where(c => !OtherSystem(step.Entry, c)).ToList();
                    }
                    // Open ends beyond the entry are noted under the element that has them.
                    foreach (Connector o in onward)
                        if (Joined(o).Count == 0 && IsOpen(o))
                            read.OpenEnds.Add(element.Id.GetIdValue());

                    Push(stack, onward, parent, via, element.Id, step.Classification);
                }

                // Fixtures without a total, noted only where they carry both cold and hot loading.
                HashSet<string> both = input.Starts.Count == 0 ? new HashSet<string>() : BothSides();
                // With no pipe sized there are no loads to search. A missing total is noted only
                // for fixtures with both cold and hot loading on this run.
                read.FixturesWithoutTotal.AddRange(noTotal.Where(kv => both.Contains(kv.Key)).Select(kv => kv.Value));

                if (read.Drainage)
                {
                    // Runs after the drainage walk, so visited holds every drainage element and a
                    // fixture vent connector joined to one of them is not taken as a vent entry.
                    AddFixtureVentEntries();
                    if (ventEntries.Count > 0)
                        WalkVents();
                }
                else
                {
                    // Runs before FindRings, because a return to equipment refuses the whole run,
                    // rings or not.
                    RefuseRecirculation();
                    if (closings.Count > 0)
                        FindRings();
                }
            }

            /// <summary>A run that reached another system stops there; the element is noted.</summary>
            private void NoteOtherSystem(Element e)
            {
                long id = e.Id.GetIdValue();
                if (!read.OtherSystemElementIds.Contains(id))
                    read.OtherSystemElementIds.Add(id);
            }

            /// <summary>
            /// Recirculation is not sized: a supply run that comes back to equipment is the return
            /// of a recirculation loop, and the remedy is to mark it.
            /// </summary>
            private void RefuseRecirculation()
            {
                if (returns.Count == 0)
                    return;

                // The first return names the equipment. The id list holds every returned-to
                // equipment and every element that came back to one, each once.
                Element equipment = doc.GetElement(returns[0].Equipment);
                string description = equipment is FamilyInstance fi
                    ? fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name
                    : equipment?.Name;
                List<long> ids = new List<long>();
                foreach (var r in returns)
                {
                    if (!ids.Contains(r.Equipment.GetIdValue())) ids.Add(r.Equipment.GetIdValue());
                    if (r.From != null && !ids.Contains(r.From.GetIdValue())) ids.Add(r.From.GetIdValue());
                }
                string through = equipment != null && read.Source != null && equipment.Id.Equals(read.Source.Id)
                    ? "its source" : "equipment it passed through";
                throw new PipeSizingReadException("Recirculation",
                    $"The run comes back to {through}, {description} ({returns[0].Equipment.GetIdValue()}), " +
                    $"by a second route: a recirculation loop, such as a hot water return. " +
                    $"Recirculation isn't sized, so nothing was. Mark the return pipes Recirculation " +
                    $"(Pipe Sizing Properties) and size again: they are left out, for sizing by hand.",
                    ids);
            }

            /// <summary>Depth of an element in the walk's tree, memoised.</summary>
            private int Depth(ElementId id, Dictionary<ElementId, int> depths)
            {
                // Climbs to a known depth or to the root, then numbers the climbed ids downwards
                // from there. The source, which has no parent, is 0; a pipe reached from it is 1;
                // a fitting beyond that is 2. An id with no recorded parent counts as a root.
                List<ElementId> climbed = new List<ElementId>();
                int depth = -1;
                ElementId at = id;
                while (at != null)
                {
                    if (depths.TryGetValue(at, out int known))
                    {
                        depth = known;
                        break;
                    }
                    climbed.Add(at);
                    // A missing parent leaves at null and ends the climb.
                    treeParent.TryGetValue(at, out at);
                }
                for (int i = climbed.Count - 1; i >= 0; i--)
                    depths[climbed[i]] = ++depth;
                return depths[id];
            }

            /// <summary>
            /// Groups the cycle edges into rings (a ring's edges share elements) and keeps
            /// whichever element sits nearest the source of each as its entry. A clamp, whose
            /// closing edge joins elements within an already-found ring, merges with that ring
            /// rather than counting as a new one.
            /// </summary>
            private void FindRings()
            {
                Dictionary<ElementId, int> depths = new Dictionary<ElementId, int>();
                List<HashSet<ElementId>> cycles = new List<HashSet<ElementId>>();
                Dictionary<ElementId, int> owner = new Dictionary<ElementId, int>();
                List<int> unionParent = new List<int>();
                foreach (var (from, to) in closings)
                {
                    // Climb the deeper branch's tree path to the other one: the elements lifted,
                    // plus the fork where they meet.
                    HashSet<ElementId> found = new HashSet<ElementId>();
                    List<ElementId> members = new List<ElementId>();
                    ElementId a = from, b = to;
                    // Lifts the deeper side until both sides meet at their fork. With a at depth
                    // 4, b at depth 2 and the fork at depth 1, a is lifted three times and b once:
                    // the four lifted elements and the fork make the cycle.
                    while (a != null && b != null && !a.Equals(b))
                    {
                        if (Depth(a, depths) >= Depth(b, depths))
                        {
                            found.Add(a);
                            members.Add(a);
                            treeParent.TryGetValue(a, out a);
                        }
                        else
                        {
                            found.Add(b);
                            members.Add(b);
                            treeParent.TryGetValue(b, out b);
                        }
                    }
                    // The two paths ran out at different roots without meeting, so there is no
                    // cycle to record.
                    if (a == null || b == null)
                        continue; // no shared path: nothing to lift
                    // The fork is in the cycle but not among members, so an element shared only as
                    // the fork of either cycle never merges the two.
                    found.Add(a);

                    // Every ring this cycle touches (via an element it lifted) merges with it.
                    int index = cycles.Count;
                    cycles.Add(found);
                    unionParent.Add(index);
                    foreach (ElementId m in members)
                    {
                        // An element that an earlier cycle already lifted merges that cycle with
                        // this one.
                        if (!owner.TryGetValue(m, out int other))
                            owner[m] = index;
                        else
                            unionParent[Find(index)] = Find(other);
                    }
                }

                // Union-find root, halving the path as it climbs.
                int Find(int i)
                {
                    while (unionParent[i] != i) i = unionParent[i] = unionParent[unionParent[i]];
                    return i;
                }

                // Members of rings that merged, entry nearest the source first: a deterministic
                // order for the engine.
                foreach (IGrouping<int, int> group in Enumerable.Range(0, cycles.Count).GroupBy(Find).OrderBy(g => g.Key))
                {
                    // Groups are visited in ascending root order, so rings come out in the same
                    // order for the same model.
                    HashSet<ElementId> union = new HashSet<ElementId>(group.SelectMany(i => cycles[i]));
                    // The shallowest element, ties broken by the lower id, is the ring's entry. It
                    // is left out of order, so a pipe standing as entry is not among the ring's
                    // sections.
                    ElementId entry = union.OrderBy(n => Depth(n, depths)).ThenBy(n => n.GetIdValue()).First();
                    List<ElementId> order = union.Where(n => !n.Equals(entry)).OrderBy(n => Depth(n, depths))
                        .ThenBy(n => n.GetIdValue()).ToList();

                    // The ring's pipes, in that order.
                    PipeRing ring = new PipeRing();
                    foreach (ElementId n in order)
                        if (drainSections.TryGetValue(n, out PipeSection section))
                            ring.Sections.Add(section);

                    // A ring made only of fittings has nothing to size.
                    if (ring.Sections.Count == 0)
                        continue; // no pipe on it
                    input.Rings.Add(ring);
                    read.Rings.Add(order.Select(n => n.GetIdValue()).ToList());
                }
            }

            /// <summary>
            /// Vent entries from the drained fixtures' own vent connectors: the fittings and
            /// accessories joined there, and the pipes and flex joined there that are on a Vent
            /// system, when the drainage walk has not reached them.
            /// </summary>
            private void AddFixtureVentEntries()
            {
                foreach (Element fixture in drainedFixtures)
                    foreach (Connector c in Ports(fixture))
                    {
                        if (Classification(c) != "Vent")
                            continue;
                        foreach (Connector remote in Joined(c))
                        {
                            Element e = remote.Owner;
                            Kind kind = KindOf(e);
                            // Elements the drainage walk reached are drain, not vent, and
                            // equipment is never a vent entry.
                            if (visited.Contains(e.Id) || kind == Kind.Equipment)
                                continue;
                            if ((kind == Kind.Pipe || kind == Kind.Flex) && !IsVentCurve(e))
                                continue;
                            // A vent pipe the main walk set aside was never visited, so it can be
                            // listed here a second time; WalkVents skips the repeat.
                            ventEntries.Add(new VentEntry { Element = e });
                        }
                    }
            }

            /// <summary>
            /// Pushes a step for every connector joined to the given ones, so that they pop in the
            /// given order.
            /// </summary>
            private void Push(Stack<Step> stack, List<Connector> connectors, PipeSection parent, ElementId via,
                ElementId from = null, string classification = null)
            {
                List<Step> steps = new List<Step>();
                foreach (Connector c in connectors)
                    foreach (Connector remote in Joined(c))
                        steps.Add(new Step
                        {
                            Element = remote.Owner, Entry = remote, Parent = parent, Via = via,
                            From = from, Classification = classification
                        });
                // Pushed in reverse so the steps pop in the order built. For joins A, B and C, A
                // is walked first, with its whole branch, before B.
                for (int i = steps.Count - 1; i >= 0; i--)
                    stack.Push(steps[i]);
            }

            /// <summary>
            /// The vent walk: each vent found, explored to its ends, then sized from each end down
            /// to the drain pipes it meets.
            /// </summary>
            private void WalkVents()
            {
                // A snapshot of the drainage walk's elements; vent trees stop at these as tie-ins.
                HashSet<ElementId> drain = new HashSet<ElementId>(visited);
                // Shared across entries, so a vent reached from several entries is explored once.
                HashSet<ElementId> seen = new HashSet<ElementId>();
                foreach (VentEntry entry in ventEntries)
                {
                    if (seen.Contains(entry.Element.Id))
                        continue;
                    List<Element> vent = ExploreVents(entry.Element, drain, seen, out var ends);
                    // A vent with no way out has nothing to size from.
                    if (ends.Count == 0)
                    {
                        read.VentsWithoutEnd.AddRange(vent.Where(e => e is MEPCurve)
                            .Select(e => e.Id.GetIdValue()));
                        continue; // nothing vents through here: noted, not sized
                    }
                    bool first = true;
                    foreach (VentEnd end in ends)
                    {
                        // Only the first end's tree writes notes; the vent's other trees add loads
                        // but no notes.
                        WalkVentTree(end, drain, notes: first);
                        first = false;
                    }
                }
            }

            /// <summary>
            /// The vent the start belongs to and its ends: walked until each way leaves through an
            /// open connector, into a pipe or flex not on a Vent system, into a single-connector
            /// fitting, or into equipment without a sanitary connector. The drainage run's own
            /// elements are not entered.
            /// </summary>
            private List<Element> ExploreVents(Element start, HashSet<ElementId> drain, HashSet<ElementId> seen, out List<VentEnd> ends)
            {
                ends = new List<VentEnd>();
                List<Element> elements = new List<Element>();
                Queue<Element> queue = new Queue<Element>();
                seen.Add(start.Id);
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    Element element = queue.Dequeue();
                    elements.Add(element);
                    foreach (Connector c in Ports(element))
                    {
                        List<Connector> joined = Joined(c);
                        if (joined.Count == 0)
                        {
                            // An open end of the vent is where sizing starts.
                            if (IsOpen(c))
                                ends.Add(new VentEnd { Connector = c });
                            continue;
                        }
                        foreach (Connector remote in joined)
                        {
                            Element e = remote.Owner;
                            // Drainage elements are where the vent ties in, not part of the vent.
                            if (drain.Contains(e.Id))
                                continue;

                            Kind kind = KindOf(e);
                            if (kind == Kind.Equipment)
                            {
                                // Equipment with a sanitary connector is a fixture for the tree to
                                // load, not an end. Other equipment ends the vent beyond it and
                                // counts once.
                                if (!HasDrainageConnector(e) && seen.Add(e.Id))
                                    ends.Add(new VentEnd { Connector = remote, Beyond = true });
                                continue;
                            }
                            if ((kind == Kind.Pipe || kind == Kind.Flex) && !IsVentCurve(e))
                            {
                                // The end is the vent's own connector, on the vent side of the
                                // join.
                                ends.Add(new VentEnd { Connector = c });
                                continue;
                            }
                            if (IsSinglePort(e))
                            {
                                // A single-connector fitting closes the vent; the end lies beyond
                                // it.
                                if (seen.Add(e.Id))
                                    ends.Add(new VentEnd { Connector = remote, Beyond = true });
                                continue;
                            }
                            if (seen.Add(e.Id))
                                queue.Enqueue(e);
                        }
                    }
                }
                return elements;
            }

            private struct VentEnd
            {
                public Connector Connector;
                public bool Beyond; // the end is a connector on the element past the vent
            }

            /// <summary>
            /// Sizes one vent tree: from the end, through the vent's pipes, fittings and flex, to
            /// each drain pipe or fitting it ties into, and to the fixtures with a sanitary
            /// connector it reaches.
            /// </summary>
            private void WalkVentTree(VentEnd end, HashSet<ElementId> drain, bool notes)
            {
                Element entryElement = end.Connector.Owner;
                // Rooted at the element that owns the end connector.
                VentTree tree = new VentTree { RootId = entryElement.Id.GetIdValue().ToString() };
                HashSet<ElementId> seen = new HashSet<ElementId>();
                // Connectors reached by this tree alone.
                HashSet<(long, int)> reached = new HashSet<(long, int)>();
                Stack<Step> stack = new Stack<Step>();

                if (end.Beyond)
                {
                    // When the end lies beyond the vent, the element holding it is not sized; only
                    // what it joins is.
                    seen.Add(entryElement.Id);
                    Push(stack, new List<Connector> { end.Connector }, null, null);
                }
                else
                {
                    // The end connector is the entry, so the walk never leaves through it.
                    stack.Push(new Step { Element = entryElement, Entry = end.Connector, Parent = null });
                }

                while (stack.Count > 0)
                {
                    Step step = stack.Pop();
                    Element element = step.Element;
                    Kind kind = KindOf(element);

                    // Drainage elements are tie-ins: recorded on the pipe above and never entered.
                    if (drain.Contains(element.Id))
                    {
                        TieIn(step.Parent, element);
                        continue;
                    }
                    if (kind == Kind.Equipment)
                    {
                        if (HasDrainageConnector(element))
                            AddFixture(element, step.Entry, step.Parent, reached, notes);
                        continue; // nothing past equipment
                    }
                    if ((kind == Kind.Pipe || kind == Kind.Flex) && !IsVentCurve(element))
                        continue; // not on a Vent system; left out
                    // Seen is kept per tree: a second arrival within one tree is a loop, while
                    // another tree of the same vent walks the same elements again.
                    if (!seen.Add(element.Id))
                    {
                        if (!read.LoopElementIds.Contains(element.Id.GetIdValue()))
                            read.LoopElementIds.Add(element.Id.GetIdValue());
                        continue;
                    }

                    PipeSection parent = step.Parent;
                    if (kind == Kind.Pipe)
                    {
                        parent = AddPipe((Pipe)element, step.Parent, tree.Starts);
                    }
                    else if (kind == Kind.Flex && !read.FlexPipes.Contains(element.Id.GetIdValue()))
                    {
                        // A flex may already be listed by the drainage walk or by another tree.
                        read.FlexPipes.Add(element.Id.GetIdValue());
                    }

                    Push(stack, Ports(element).Where(c => step.Entry == null || c.Id != step.Entry.Id).ToList(), parent, null);
                }

                // A tree that sized no pipe is dropped, and its end is not reported.
                if (tree.Starts.Count > 0)
                {
                    input.VentTrees.Add(tree);
                    read.VentEnds.Add(entryElement.Id.GetIdValue());
                }
            }

            /// <summary>Records a drain pipe or fitting a vent tree joined.</summary>
            private void TieIn(PipeSection vent, Element element)
            {
                // A tie-in right at the tree's root, before any vent pipe, has no section to
                // record it on.
                if (vent == null)
                    return;

                // A drain pipe is joined directly; a fitting is joined through its chain's group.
                if (drainSections.TryGetValue(element.Id, out PipeSection ownSection))
                    vent.DrainJunctions.Add(ownSection);
                else if (groupOf.TryGetValue(element.Id, out ElementId via) && groups.TryGetValue(via, out var g))
                {
                    FittingTieIn tieIn = new FittingTieIn { Parent = g.Parent };
                    // The children are copied now, and the list is complete because the drainage
                    // walk has already ended.
                    tieIn.Children.AddRange(g.Children);
                    vent.FittingTieIns.Add(tieIn);
                }
            }

            // -------------------------------------------------------------------------------

            private PipeSection AddPipe(Pipe pipe, PipeSection parent, List<PipeSection> starts)
            {
                PipingSystemType pte = MepCurveShared.SystemTypeOf(pipe) as PipingSystemType;
                PipeSegment segment = null;
                try { segment = pipe.PipeSegment; } catch { }

                PipeSection pipeSection = new PipeSection
                {
                    Id = pipe.Id.GetIdValue().ToString(),
                    SystemTypeKey = pte?.UniqueId,
                    SegmentKey = segment?.UniqueId,
                    CurrentNominalFt = pipe.Diameter
                };

                // A location that is not a curve leaves length, angle and elevation unset instead
                // of failing.
                try
                {
                    Curve c = ((LocationCurve)pipe.Location).Curve;
                    XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                    pipeSection.LengthFt = c.Length;
                    // The horizontal run comes from the plan offset. The rise is the Z difference,
                    // signed by end order.
                    double horizontal = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    pipeSection.AngleDeg = PipeSizingEngine.AngleFromHorizontal(horizontal, b.Z - a.Z);
                    pipeSection.MaxElevationFt = Math.Max(a.Z, b.Z);
                }
                catch { }

                // Unreadable sizing data on one pipe stops the whole read, naming that pipe.
                try
                {
                    PipeInfo.ReadSizing(pipe).ApplyTo(pipeSection);
                }
                catch (InvalidOperationException e)
                {
                    throw new PipeSizingReadException("SizingDataUnreadable", $"Pipe {pipeSection.Id}: {e.Message}",
                        new[] { pipe.Id.GetIdValue() });
                }

                // Each system type and segment is recorded once, at its first pipe.
                if (pte != null && systemTypeKeys.Add(pte.UniqueId))
                {
                    read.SystemTypes.Add(pte);
                    try { input.Classifications[pte.UniqueId] = pte.SystemClassification.ToString(); } catch { }
                    input.SystemTypeNames[pte.UniqueId] = pte.Name;
                }
                // The segment's own size list
                if (segment != null && segmentKeys.Add(segment.UniqueId))
                    input.SegmentSizesFt[segment.UniqueId] = segment.GetSizes().Select(s => s.NominalDiameter).ToList();

                read.Pipes[pipeSection.Id] = pipe;
                // With no parent, a pipe straight off the source or the open end is a start.
                if (parent == null)
                    starts.Add(pipeSection);
                else
                    parent.Downstream.Add(pipeSection);
                return pipeSection;
            }

            /// <summary>Fixture or equipment reached through the connector: its load goes onto the parent pipe.</summary>
            private void AddFixture(Element e, Connector entry, PipeSection parent, HashSet<(long, int)> reached, bool notes)
            {
                // A connector reached from two places is one fixture, once, and a loop.
                if (!reached.Add((e.Id.GetIdValue(), entry.Id)))
                {
                    if (!read.LoopElementIds.Contains(e.Id.GetIdValue()))
                        read.LoopElementIds.Add(e.Id.GetIdValue());
                    return;
                }
                // Tested after the reached check, so a connector with no pipe above is still
                // marked and a second arrival is still a loop. Such a fixture is not added to
                // Fixtures.
                if (parent == null)
                    return; // nothing upstream to carry the load
                read.Fixtures.Add(e.Id.GetIdValue());

                if (!fixtures.TryGetValue(e.Id, out FixtureEntry fixtureEntry))
                    fixtures[e.Id] = fixtureEntry = ReadFixture(e);

                // Resolve was given this fixture's Ports, and a connector's index in Ports is used
                // as its index among the resolved connectors. A connector not in Ports is read
                // from its classification alone.
                int index = fixtureEntry.Ports.FindIndex(c => c.Id == entry.Id);
                ResolvedConnector rc = index >= 0 ? fixtureEntry.Resolved.Connectors[index] : null;
                ConnectorReading reading = rc == null
                    ? new ConnectorReading { System = ConnectorLoads.SystemOf(Classification(entry)) }
                    : ConnectorLoads.Connector(rc);

                List<LoadCategory> categories = PipeSizingEngine.CategoriesFor(input, parent.SystemTypeKey);
                ConnectorLoad cl = ConnectorLoads.Evaluate(categories, fixtureEntry.Reading, reading);
                // A fixture that is not set up carries no values, whatever was evaluated.
                cl.Load.NoValues = fixtureEntry.Resolved.NotSetUp;

                parent.Fixtures.Add(cl.Load);

                // The highest fixture connector on the pipe, and, for connectors that set a
                // minimum size, the largest connector diameter.
                try
                {
                    double z = entry.Origin.Z;
                    // The first connector sets the value; later ones can only raise it.
                    parent.FixtureElevationFt = Math.Max(parent.FixtureElevationFt ?? z, z);
                }
                catch { }
                if (rc?.Record?.MinimumSize == true)
                {
                    try
                    {
                        // The radius doubled: the connector's diameter, in feet.
                        double diameter = entry.Radius * 2.0;
                        parent.ConnectorNominalFt = Math.Max(parent.ConnectorNominalFt ?? diameter, diameter);
                    }
                    catch { }
                }

                // Vent trees after the first still load the fixture but note nothing.
                if (!notes)
                    return;

                PipeSizingRead.FixtureNote note = new PipeSizingRead.FixtureNote
                {
                    ElementId = e.Id.GetIdValue(),
                    Family = fixtureEntry.Reading.Family,
                    Type = fixtureEntry.Reading.Type,
                    Connector = Describe(entry)
                };
                if (fixtureEntry.Resolved.NotSetUp)
                {
                    // Not set up is noted once per fixture; the notes below are written once per
                    // connector.
                    if (!read.FixturesNotSetUp.Any(n => n.ElementId == note.ElementId))
                        read.FixturesNotSetUp.Add(note);
                }
                else if (rc?.WithoutValues == true)
                {
                    read.ConnectorsWithoutValues.Add(note);
                }
                else if (cl.NoLoad)
                {
                    read.FixturesWithoutLoad.Add(note);
                }
                // Kept by fixture id with its first connector's note, then filtered to
                // cold-and-hot fixtures after the walk.
                if (cl.NoTotal && !noTotal.ContainsKey(fixtureEntry.Reading.FixtureId))
                    noTotal[fixtureEntry.Reading.FixtureId] = note;
                // Fixture-level parameters are filed under the connector name Total, and each
                // element, name and connector combination is noted once.
                foreach (UnreadParameter p in fixtureEntry.Resolved.UnreadParameters)
                    if (!read.UnreadParameters.Any(n => n.ElementId == note.ElementId && n.Name == p.Name && n.Connector == (p.Connector ?? "Total")))
                        read.UnreadParameters.Add(new PipeSizingRead.FixtureNote
                        {
                            ElementId = note.ElementId, Family = note.Family, Type = note.Type,
                            Connector = p.Connector ?? "Total", Name = p.Name,
                            Parameter = PipeSizingParameterName(e, p.Parameter)
                        });

                // AddPipe added the parent's system type, so it is found unless the pipe had none.
                string systemType = read.SystemTypes
                    .FirstOrDefault(s => s.UniqueId == parent.SystemTypeKey)?.Name;
                string classification = null;
                if (parent.SystemTypeKey != null)
                    input.Classifications.TryGetValue(parent.SystemTypeKey, out classification);

                // A connector on another system than the pipe it is joined to, named where it sits.
                string connectorClassification = Classification(entry);
                if (PipeSizingClassification.ConnectorOnOtherSystem(connectorClassification, classification))
                    read.ConnectorsOnOtherSystem.Add(new PipeSizingRead.FixtureNote
                    {
                        ElementId = note.ElementId, Family = note.Family, Type = note.Type, Connector = note.Connector,
                        Name = PipeSizingClassification.Describe(connectorClassification),
                        SystemType = systemType
                    });

                // Values in categories the system type does not know, kept out of the totals.
                foreach (string category in cl.Unmatched)
                    read.UnmatchedValues.Add(new PipeSizingRead.FixtureNote
                    {
                        ElementId = note.ElementId, Family = note.Family, Type = note.Type,
                        Connector = note.Connector, Name = category, SystemType = systemType
                    });
            }

            /// <summary>The connector readings of a fixture, read once per fixture.</summary>
            private FixtureEntry ReadFixture(Element e)
            {
                FixtureEntry entry = new FixtureEntry { Ports = Ports(e) };
                try
                {
                    entry.Resolved = loads.Resolve(e, entry.Ports);
                }
                catch (InvalidOperationException ex)
                {
                    // An unreadable fixture stops the whole read, naming that fixture.
                    throw new PipeSizingReadException("ConnectorLoadsUnreadable", $"Fixture {e.Id.GetIdValue()}: {ex.Message}",
                        new[] { e.Id.GetIdValue() });
                }
                FamilyInstance fi = e as FamilyInstance;
                entry.Reading = ConnectorLoads.Fixture(e.Id.GetIdValue().ToString(), fi?.Symbol?.FamilyName, fi?.Symbol?.Name, entry.Resolved);
                return entry;
            }

            /// <summary>Fixture ids carrying cold loading somewhere on the run and hot loading somewhere on it.</summary>
            private HashSet<string> BothSides()
            {
                HashSet<string> cold = new HashSet<string>(), hot = new HashSet<string>();
                // Walks every section downstream of the starts.
                Stack<PipeSection> stack = new Stack<PipeSection>(input.Starts);
                while (stack.Count > 0)
                {
                    PipeSection s = stack.Pop();
                    foreach (FixtureLoad f in s.Fixtures)
                    {
                        if (f.Side == FixtureSide.Cold) cold.Add(f.FixtureId);
                        if (f.Side == FixtureSide.Hot) hot.Add(f.FixtureId);
                    }
                    foreach (PipeSection child in s.Downstream) stack.Push(child);
                }
                // Narrows the cold set to the ids also found in hot.
                cold.IntersectWith(hot);
                return cold;
            }

            /// <summary>The project data's sizing tables, system categories and demand curves, keyed onto the model's types.</summary>
            private void AddTablesAndCategories()
            {
                // With the feature off, no table uses the water demand calculator.
                bool fixtureUnitsOnly = !FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator);
                foreach (SizingTableData tableData in data.Tables)
                {
                    SizingTable table = tableData.ToSizingTable();
                    if (fixtureUnitsOnly)
                        table.WaterDemandCalculator = false;
                    // Keyed by the model's unique ids where the types are found.
                    table.SystemTypeKey = PipeSizingShared.Find<PipingSystemType>(doc, tableData.SystemType, out _)?.UniqueId ?? table.SystemTypeKey;
                    // Both keys fall back to the ones recorded in the table when the model has no
                    // such type.
                    table.SegmentKey = PipeSizingShared.Find<PipeSegment>(doc, tableData.Segment, out _)?.UniqueId ?? table.SegmentKey;
                    input.Tables.Add(table);
                }

                // The system types' categories, by the model's unique id where the type is found,
                // else by the one recorded.
                foreach (SystemCategoriesData categoriesData in data.Categories)
                {
                    // A type neither found nor recorded is skipped. A later entry for the same key
                    // replaces an earlier one.
                    string key = PipeSizingShared.Find<PipingSystemType>(doc, categoriesData.SystemType, out _)?.UniqueId ?? categoriesData.SystemType?.UniqueId;
                    if (key != null)
                        input.Categories[key] = categoriesData.Categories;
                }

                input.DemandCurves.AddRange(data.DemandCurves);
            }

            private struct Step
            {
                public Element Element;
                public Connector Entry;
                public PipeSection Parent;
                /// <summary>
                /// The group key of the fitting chain the step is in; null after a pipe.
                /// </summary>
                public ElementId Via;
                public ElementId From; // the element this step was reached from: a walk back into it is a loop
                public string Classification; // the run's piping system; null on a drainage run
            }

            private class FixtureEntry
            {
                public FixtureReading Reading;
                public ResolvedFixture Resolved;
                public List<Connector> Ports;
            }

            private class VentEntry
            {
                public Element Element;
                public PipeSection Parent;
            }
        }
    }
}
