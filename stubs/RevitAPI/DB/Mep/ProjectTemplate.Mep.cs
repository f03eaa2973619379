// Stand-in for the MEP content of Revit's default MEP template: fluids, piping and duct system types, pipe segments
// with their sizes and materials, insulation and lining types, duct sizes, pipe, duct and flex types with their routing
// preferences, and the MEP families loaded in it (pipe and duct fittings, a plumbing fixture, an air terminal, a pipe
// and a duct accessory).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    internal static partial class ProjectTemplate
    {
        static partial void FillMep(Document doc, bool metric)
        {
            const double In = 1.0 / 12, Mm = 1 / 304.8;

            // Fluids: water's viscosity (Pa·s → internal) and density (kg/m³ → internal) at a few temperatures.
            var water = FluidType.Template(doc, "Water", new[]
            {
                new FluidTemperature(277.15, 0.001568 * 0.3048, 999.97 * 0.0283168466),
                new FluidTemperature(288.7055, 0.001124 * 0.3048, 999.0 * 0.0283168466),
                new FluidTemperature(333.15, 0.000467 * 0.3048, 983.2 * 0.0283168466),
                new FluidTemperature(355.3722, 0.000339 * 0.3048, 970.2 * 0.0283168466),
            });
            // The fluids hold only the few temperature rows given here, while the Water fluid in
            // Revit's own templates lists many more temperatures.
            FluidType.Template(doc, "Propylene Glycol", new[]
            {
                new FluidTemperature(277.15, 0.0050 * 0.3048, 1040 * 0.0283168466),
                new FluidTemperature(288.7055, 0.0035 * 0.3048, 1035 * 0.0283168466),
            });

            // Piping system types.
            var pipingTypes = new[]
            {
                ("Domestic Cold Water", MEPSystemClassification.DomesticColdWater, "DCW", 288.7055),
                ("Domestic Hot Water", MEPSystemClassification.DomesticHotWater, "DHW", 333.15),
                ("Sanitary", MEPSystemClassification.Sanitary, "SAN", 288.7055),
                ("Vent", MEPSystemClassification.Vent, "V", 288.7055),
                ("Hydronic Supply", MEPSystemClassification.SupplyHydronic, "HWS", 355.3722),
                ("Hydronic Return", MEPSystemClassification.ReturnHydronic, "HWR", 333.15),
                ("Fire Protection Wet", MEPSystemClassification.FireProtectWet, "FPW", 288.7055),
                ("Other", MEPSystemClassification.OtherPipe, "OTH", 288.7055),
            };
            foreach (var (name, cls, abbr, k) in pipingTypes)
                PipingSystemType.Template(doc, name, cls, abbr).InitFluid(water.Id, k);

            // Duct system types.
            MechanicalSystemType.Template(doc, "Supply Air", MEPSystemClassification.SupplyAir, "SA");
            MechanicalSystemType.Template(doc, "Return Air", MEPSystemClassification.ReturnAir, "RA");
            MechanicalSystemType.Template(doc, "Exhaust Air", MEPSystemClassification.ExhaustAir, "EA");

            // Pipe segments: nominal size, then outside and inside diameters, in inches (DN in mm for metric).
            var steel = new (double Nominal, double Dn, double Od, double Id)[]
            {
                (0.5, 15, 0.840, 0.622), (0.75, 20, 1.050, 0.824), (1, 25, 1.315, 1.049), (1.25, 32, 1.660, 1.380),
                (1.5, 40, 1.900, 1.610), (2, 50, 2.375, 2.067), (2.5, 65, 2.875, 2.469), (3, 80, 3.500, 3.068),
                (4, 100, 4.500, 4.026), (6, 150, 6.625, 6.065), (8, 200, 8.625, 7.981), (10, 250, 10.750, 10.020), (12, 300, 12.750, 11.938),
            };
            var copper = new (double Nominal, double Dn, double Od, double Id)[]
            {
                (0.5, 15, 0.625, 0.545), (0.75, 20, 0.875, 0.785), (1, 25, 1.125, 1.025), (1.25, 32, 1.375, 1.265),
                (1.5, 40, 1.625, 1.505), (2, 50, 2.125, 1.985), (3, 80, 3.125, 2.945), (4, 100, 4.125, 3.905),
            };
            IEnumerable<MEPSize> Sizes((double Nominal, double Dn, double Od, double Id)[] rows) =>
                rows.Select(r => new MEPSize(metric ? r.Dn * Mm : r.Nominal * In, r.Id * In, r.Od * In, true, true));
            var sch40 = PipeScheduleType.Template(doc, "Schedule 40");
            var typeL = PipeScheduleType.Template(doc, "L");
            // The steel and copper segments hold only the sizes in the two tables above, while the
            // matching segments in Revit's own templates list more, such as steel sizes below half
            // an inch.
            var steelSeg = PipeSegment.Template(doc, "Carbon Steel - Schedule 40", sch40.Id, Sizes(steel));
            var copperSeg = PipeSegment.Template(doc, "Copper - L", typeL.Id, Sizes(copper));
            steelSeg.MaterialIdInternal = Material.Template(doc, "Carbon Steel").Id;
            copperSeg.MaterialIdInternal = Material.Template(doc, "Copper").Id;

            // Insulation and lining types.
            PipeInsulationType.Template(doc, "Fiberglass");
            DuctInsulationType.Template(doc, "Fiberglass");
            DuctLiningType.Template(doc, "Fiberglass");

            // Duct sizes by shape, in inches (mm for metric).
            IEnumerable<MEPSize> DuctSizes(double[] inches, double[] mm) =>
                (metric ? mm.Select(v => v * Mm) : inches.Select(v => v * In)).Select(v => new MEPSize(v, v, v, true, true));
            DuctSizeSettings.Template(doc, new Dictionary<DuctShape, IEnumerable<MEPSize>>
            {
                [DuctShape.Round] = DuctSizes(new double[] { 4, 5, 6, 8, 10, 12, 14, 16, 18, 20, 24 }, new double[] { 100, 125, 160, 200, 250, 315, 400, 500, 630 }),
                [DuctShape.Rectangular] = DuctSizes(new double[] { 4, 6, 8, 10, 12, 14, 16, 18, 20, 24, 30, 36 }, new double[] { 100, 150, 200, 250, 300, 400, 500, 600, 800, 1000 }),
                [DuctShape.Oval] = DuctSizes(new double[] { 6, 8, 10, 12, 14, 16, 18, 20, 24 }, new double[] { 150, 200, 250, 300, 400, 500 }),
            });

            // MEP families.
            var elbow = Part(doc, "Elbow - Generic", BuiltInCategory.OST_PipeFitting, PartType.Elbow);
            var tee = Part(doc, "Tee - Generic", BuiltInCategory.OST_PipeFitting, PartType.Tee);
            var cross = Part(doc, "Cross - Generic", BuiltInCategory.OST_PipeFitting, PartType.Cross);
            var transition = Part(doc, "Transition - Generic", BuiltInCategory.OST_PipeFitting, PartType.Transition);
            var coupling = Part(doc, "Coupling - Generic", BuiltInCategory.OST_PipeFitting, PartType.Union);
            var cap = Part(doc, "Cap - Generic", BuiltInCategory.OST_PipeFitting, PartType.Cap,
                new ConnectorDef { Id = 1, Domain = Domain.DomainPiping, Direction = XYZ.BasisX, Radius = 0.5 * In });

            var rElbow = Part(doc, "Rectangular Elbow - Radius", BuiltInCategory.OST_DuctFitting, PartType.Elbow);
            var rTee = Part(doc, "Rectangular Tee", BuiltInCategory.OST_DuctFitting, PartType.Tee);
            var rCross = Part(doc, "Rectangular Cross", BuiltInCategory.OST_DuctFitting, PartType.Cross);
            var rTransition = Part(doc, "Rectangular Transition - Angle", BuiltInCategory.OST_DuctFitting, PartType.Transition);
            var rUnion = Part(doc, "Rectangular Union", BuiltInCategory.OST_DuctFitting, PartType.Union);
            var rCap = Part(doc, "Rectangular Endcap", BuiltInCategory.OST_DuctFitting, PartType.Cap,
                new ConnectorDef { Id = 1, Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular, Direction = XYZ.BasisX, Width = 1, Height = 1 });
            var oElbow = Part(doc, "Round Elbow", BuiltInCategory.OST_DuctFitting, PartType.Elbow);
            var oTakeoff = Part(doc, "Round Takeoff", BuiltInCategory.OST_DuctFitting, PartType.TapPerpendicular);
            var oCross = Part(doc, "Round Cross", BuiltInCategory.OST_DuctFitting, PartType.Cross);
            var oTransition = Part(doc, "Round Transition", BuiltInCategory.OST_DuctFitting, PartType.Transition);
            var oUnion = Part(doc, "Round Union", BuiltInCategory.OST_DuctFitting, PartType.Union);
            var oCap = Part(doc, "Round Endcap", BuiltInCategory.OST_DuctFitting, PartType.Cap,
                new ConnectorDef { Id = 1, Domain = Domain.DomainHvac, Direction = XYZ.BasisX, Radius = 0.5 });

            double valve = metric ? 25 * Mm : 1 * In;
            Part(doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory, PartType.ValveBreaksInto,
                new ConnectorDef { Id = 1, Domain = Domain.DomainPiping, Origin = new XYZ(-0.25, 0, 0), Direction = XYZ.BasisX.Negate(), Radius = valve / 2 },
                new ConnectorDef { Id = 2, Domain = Domain.DomainPiping, Origin = new XYZ(0.25, 0, 0), Direction = XYZ.BasisX, Radius = valve / 2 });
            Part(doc, "Check Valve", BuiltInCategory.OST_PipeAccessory, PartType.ValveBreaksInto,
                new ConnectorDef { Id = 1, Domain = Domain.DomainPiping, Origin = new XYZ(-0.25, 0, 0), Direction = XYZ.BasisX.Negate(), Radius = valve / 2, Flow = FlowDirectionType.In },
                new ConnectorDef { Id = 2, Domain = Domain.DomainPiping, Origin = new XYZ(0.25, 0, 0), Direction = XYZ.BasisX, Radius = valve / 2, Flow = FlowDirectionType.Out });
            double damper = metric ? 300 * Mm : 1;
            Part(doc, "Fire Damper - Rectangular", BuiltInCategory.OST_DuctAccessory, PartType.Damper,
                new ConnectorDef { Id = 1, Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular, Origin = new XYZ(-0.5, 0, 0), Direction = XYZ.BasisX.Negate(), Width = damper, Height = damper },
                new ConnectorDef { Id = 2, Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular, Origin = new XYZ(0.5, 0, 0), Direction = XYZ.BasisX, Width = damper, Height = damper });

            // A lavatory: cold and hot water in, waste out, at its back.
            double half = metric ? 15 * Mm : 0.5 * In, waste = metric ? 32 * Mm : 1.25 * In;
            Part(doc, "Lavatory - Wall Hung", BuiltInCategory.OST_PlumbingFixtures, PartType.Normal,
                new ConnectorDef { Id = 1, Domain = Domain.DomainPiping, Origin = new XYZ(-0.25, 0.75, 1.75), Direction = XYZ.BasisY, Radius = half / 2, Classification = MEPSystemClassification.DomesticColdWater, Flow = FlowDirectionType.In, Description = "Cold Water" },
                new ConnectorDef { Id = 2, Domain = Domain.DomainPiping, Origin = new XYZ(0.25, 0.75, 1.75), Direction = XYZ.BasisY, Radius = half / 2, Classification = MEPSystemClassification.DomesticHotWater, Flow = FlowDirectionType.In, Description = "Hot Water" },
                new ConnectorDef { Id = 3, Domain = Domain.DomainPiping, Origin = new XYZ(0, 0.75, 1.5), Direction = XYZ.BasisY, Radius = waste / 2, Classification = MEPSystemClassification.Sanitary, Flow = FlowDirectionType.Out, Description = "Sanitary" });

            // A supply diffuser, level-based: it lies flat, its round neck pointing up.
            double neck = metric ? 300 * Mm : 1;
            Part(doc, "Supply Diffuser", BuiltInCategory.OST_DuctTerminal, PartType.Normal,
                new ConnectorDef { Id = 1, Domain = Domain.DomainHvac, Origin = new XYZ(0, 0, 0.5), Direction = XYZ.BasisZ, Radius = neck / 2, Classification = MEPSystemClassification.SupplyAir, Flow = FlowDirectionType.In, Description = "Supply" });

            // Pipe types and their routing preferences.
            var standard = PipeType.Template(doc, "Standard");
            standard.DefaultDiameter = metric ? 25 * Mm : In;
            Route(standard, steelSeg, elbow, tee, cross, transition, coupling, cap);
            var copperType = PipeType.Template(doc, "Copper");
            copperType.DefaultDiameter = metric ? 25 * Mm : In;
            Route(copperType, copperSeg, elbow, tee, cross, transition, coupling, cap);
            doc.InitDefaultElementTypeId(ElementTypeGroup.PipeType, standard.Id);

            // Duct types.
            var rect = DuctType.Template(doc, "Rectangular Duct", "Radius Elbows / Tees", ConnectorProfileType.Rectangular);
            rect.DefaultWidth = rect.DefaultHeight = metric ? 300 * Mm : 1;
            Route(rect, null, rElbow, rTee, rCross, rTransition, rUnion, rCap);
            var round = DuctType.Template(doc, "Round Duct", "Taps", ConnectorProfileType.Round);
            round.DefaultDiameter = metric ? 300 * Mm : 1;
            Route(round, null, oElbow, oTakeoff, oCross, oTransition, oUnion, oCap);
            round.RoutingPreferenceManager.PreferredJunctionTypeInternal = PreferredJunctionType.Tap;
            doc.InitDefaultElementTypeId(ElementTypeGroup.DuctType, rect.Id);

            var flexPipe = FlexPipeType.Template(doc, "Flex - Round");
            flexPipe.DefaultDiameter = metric ? 25 * Mm : In;
            doc.InitDefaultElementTypeId(ElementTypeGroup.FlexPipeType, flexPipe.Id);
            var flexRound = FlexDuctType.Template(doc, "Flex - Round", ConnectorProfileType.Round);
            flexRound.DefaultDiameter = metric ? 200 * Mm : 8 * In;
            FlexDuctType.Template(doc, "Flex - Rectangular", ConnectorProfileType.Rectangular).DefaultDiameter = metric ? 200 * Mm : 8 * In;
            doc.InitDefaultElementTypeId(ElementTypeGroup.FlexDuctType, flexRound.Id);
        }

        // A loaded MEP family with one type, its part type and the connectors it defines.
        static FamilySymbol Part(Document doc, string name, BuiltInCategory category, PartType partType, params ConnectorDef[] connectors)
        {
            // Each family made here carries only a category, a part type, connector definitions
            // and one type named Standard, with no geometry, unlike the fitting, fixture and
            // accessory families loaded in Revit's templates, which have their own modelled
            // geometry.
            var family = Family.Template(doc, name, category, FamilyPlacementType.OneLevelBased);
            family.PartTypeInternal = partType;
            family.ConnectorDefs.AddRange(connectors);
            family.AddParameter(Parameter.BuiltIn(family, BuiltInParameter.FAMILY_CONTENT_PART_TYPE, "Part Type", StorageType.Integer, (int)partType, null, true));
            return FamilySymbol.Template(doc, family, "Standard");
        }

        // A curve type's routing preferences: its segment (pipes) and one fitting per group, for every size.
        static void Route(MEPCurveType type, Segment segment, FamilySymbol elbow, FamilySymbol junction, FamilySymbol cross,
            FamilySymbol transition, FamilySymbol union, FamilySymbol cap)
        {
            var rpm = type.RoutingPreferenceManager;
            void Rule(RoutingPreferenceRuleGroupType group, Element part, RoutingCriterionBase criterion)
            {
                var rule = new RoutingPreferenceRule(part.Id, "");
                rule.AddCriterion(criterion);
                rpm.InitRule(group, rule);
            }
            if (segment != null)
            {
                var sizes = segment.GetSizes();
                Rule(RoutingPreferenceRuleGroupType.Segments, segment, new PrimarySizeCriterion(sizes.Min(s => s.NominalDiameter), sizes.Max(s => s.NominalDiameter)));
            }
            Rule(RoutingPreferenceRuleGroupType.Elbows, elbow, PrimarySizeCriterion.All());
            Rule(RoutingPreferenceRuleGroupType.Junctions, junction, PrimarySizeCriterion.All());
            Rule(RoutingPreferenceRuleGroupType.Crosses, cross, PrimarySizeCriterion.All());
            Rule(RoutingPreferenceRuleGroupType.Transitions, transition, PrimarySizeCriterion.All());
            Rule(RoutingPreferenceRuleGroupType.Unions, union, PrimarySizeCriterion.All());
            Rule(RoutingPreferenceRuleGroupType.Caps, cap, PrimarySizeCriterion.All());
        }
    }

    public partial class RoutingPreferenceManager
    {
        // Template content, added before the document opens.
        internal void InitRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Group(groupType).Add(rule);
        internal PreferredJunctionType PreferredJunctionTypeInternal { set => _junction = value; }
    }
}
