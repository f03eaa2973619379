using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Helpers every supported MEP curve kind shares: points, sizes and their units, the level a run
    /// is drawn on, and the connectors a run is drawn between.
    /// </summary>
    internal static partial class MepCurveShared
    {
        /// <summary>
        /// One foot is exactly 304.8 mm.
        /// </summary>
        public const double MmPerFoot = 304.8;
        public const double InchesPerFoot = 12.0;

        /// <summary>
        /// 0.01 ft is about 3 mm.
        /// </summary>
        public const double PointTolFt = 0.01;

        /// <summary>
        /// 1 ft is 304.8 mm.
        /// </summary>
        public const double EndSnapFt = 1.0;

        private const double MaxReslopeDegrees = 15.0;

        private const int MaxResultingGroups = 20;

        /// <summary>A flat JSON array of points {x,y,z}; an empty list when absent or null.</summary>
        public static List<XYZ> ReadPoints(JToken tok, string name)
        {
            var pts = new List<XYZ>();
            // An absent or null value is not an error; any other non-array is refused.
            if (tok == null || tok.Type == JTokenType.Null) return pts;
            var arr = tok as JArray;
            if (arr == null) throw new McpException(McpException.InvalidParams, name + " must be an array of {x,y,z} points (in the document's length unit).");
            for (int i = 0; i < arr.Count; i++)
            {
                var o = arr[i] as JObject;
                // The element's index goes into the name, so an error can point at the exact
                // point.
                if (o == null) throw new McpException(McpException.InvalidParams, name + "[" + i + "] must be an {x,y,z} object.");
                pts.Add(ArgParse.ReadPoint(o, name + "[" + i + "]", true, 0.0, false));
            }
            return pts;
        }

        /// <summary>A size on a linear size parameter, converted to the internal unit, feet. Accepted:
        /// <c>&lt;name&gt;Inches</c>, <c>&lt;name&gt;Mm</c>, or <c>&lt;name&gt;</c> as a number in the
        /// document's size unit or a value with its unit ("150 mm", "6 in"). Passing more than one of
        /// those for the same size is refused. An inch value, or a plain value, above
        /// <paramref name="maxInches"/> is refused as a likely unit mistake. Null when none is given.</summary>
        public static double? ReadLengthFeet(JObject args, string name, double maxInches, ForgeTypeId sizeSpec = null)
        {
            double? inches = (double?)args[name + "Inches"];
            double? mm = (double?)args[name + "Mm"];
            var generic = args[name];
            bool hasGeneric = generic != null && generic.Type != JTokenType.Null;
            // More than one form is refused even when the values agree.
            int given = (inches.HasValue ? 1 : 0) + (mm.HasValue ? 1 : 0) + (hasGeneric ? 1 : 0);
            if (given > 1)
                throw new McpException(McpException.InvalidParams,
                    "Pass one of " + name + "Inches, " + name + "Mm or " + name +
                    " (in the document's size unit), not several — they can disagree.");
            if (inches.HasValue)
            {
                if (inches.Value <= 0) throw new McpException(McpException.InvalidParams, name + "Inches must be positive.");
                // Only the inch and plain forms are checked against maxInches. The millimetre form
                // has only the positive check.
                if (inches.Value > maxInches)
                    throw new McpException(McpException.InvalidParams,
                        name + "Inches " + inches.Value + " is too large — was a millimetre value put in the inches field? Use " + name + "Mm.");
                // 6 in / 12 = 0.5 ft.
                return inches.Value / InchesPerFoot;
            }
            if (mm.HasValue)
            {
                if (mm.Value <= 0) throw new McpException(McpException.InvalidParams, name + "Mm must be positive.");
                // 150 mm / 304.8 = 0.4921 ft.
                return mm.Value / MmPerFoot;
            }
            if (hasGeneric)
            {
                double v = ReadSize(generic, name, sizeSpec);
                if (v <= 0) throw new McpException(McpException.InvalidParams, name + " must be positive.");
                // v is in feet whatever unit it was read in, so the inch limit applies uniformly.
                // For example, "150" in a document whose size unit is mm is 0.4921 ft, which is
                // 5.9 in.
                if (v * InchesPerFoot > maxInches)
                    throw new McpException(McpException.InvalidParams,
                        name + " " + generic + " is too large (" + Math.Round(v * InchesPerFoot, 1).ToString(CultureInfo.InvariantCulture) + " in). It is read in " + SizeSymbol(sizeSpec) + "; " +
                        "pass " + name + "Inches or " + name + "Mm to give the unit explicitly.");
                return v;
            }
            return null;
        }

        /// <summary>A size as it is given on a tool: a number in the document's size unit ('.' as the
        /// decimal point), or a value with its unit, "150 mm" / "6 in". Either way it comes back in
        /// the internal unit, feet. Read from the value itself, not its JSON type: a size sent as the
        /// string "150" is read as the number 150.</summary>
        public static double ReadSize(JToken tok, string name, ForgeTypeId sizeSpec)
        {
            var unit = SizeUnit(sizeSpec);
            double n;
            // JSON numbers are taken as they are. A string is first tried as a bare number
            // ("150"), and only then as text with a unit.
            if (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
                n = tok.Value<double>();
            else if (!McpUnits.TryParseBareNumber(tok.ToString().Trim(), out n))
            {
                double ft;
                // Text with a unit comes back already in feet, so the document's size unit does
                // not apply to it.
                if (McpUnits.TryParseLengthText(tok.ToString(), out ft)) return ft;
                throw new McpException(McpException.InvalidParams,
                    name + ": '" + tok + "' is not a size. Pass a number in " + SizeSymbol(sizeSpec) +
                    " (the document's size unit, '.' as the decimal point), or a value with its unit: \"150 mm\", \"6 in\", \"3/4 in\".",
                    new JObject { ["kind"] = "InvalidLength" });
            }
            // With no resolvable unit, a bare number is taken as inches: 6 becomes 0.5 ft.
            return unit != null ? unit.ToInternal(n) : n / InchesPerFoot;
        }

        /// <summary>The size spec of a kind: cable tray's own, else the one of its domain.</summary>
        public static ForgeTypeId SizeSpec(MepCurveKind k) =>
            k?.Key == "cableTray" ? SpecTypeId.CableTraySize : SizeSpec(k?.Domain ?? Domain.DomainPiping);

        public static ForgeTypeId SizeSpec(Domain d)
        {
            switch (d)
            {
                case Domain.DomainHvac: return SpecTypeId.DuctSize;
                case Domain.DomainCableTrayConduit: return SpecTypeId.ConduitSize;      // conduit diameter
            }
            // Piping, and any other domain, uses the pipe size spec.
            return SpecTypeId.PipeSize;
        }

        /// <summary>The document's input unit for a size spec (pipe size when none is given), or null
        /// when none resolves.</summary>
        public static McpUnits.ReportUnit SizeUnit(ForgeTypeId sizeSpec)
        {
            var profile = McpUnits.ForInput();
            McpUnits.ReportUnit u;
            // A null spec reads the pipe size unit.
            return profile.BySpec.TryGetValue(McpTypeIds.Bare(sizeSpec ?? SpecTypeId.PipeSize), out u) ? u : null;
        }

        /// <summary>A size in feet as its symbol shows it on the tools, in the symbol's display
        /// accuracy, so a requested "150 mm" reads back as 150 rather than 149.99999999999997.</summary>
        public static double SizeValue(ForgeTypeId sizeSpec, double ft)
        {
            var u = SizeUnit(sizeSpec);
            // With no unit resolved, the value is shown in inches rounded to 4 places: 0.5 ft
            // shows as 6.
            return u != null ? u.ToReport(ft) : Math.Round(ft * InchesPerFoot, 4);
        }

        /// <summary>The symbol of the size unit; "in" where none resolved.</summary>
        public static string SizeSymbol(ForgeTypeId sizeSpec) => SizeUnit(sizeSpec)?.Symbol ?? "in";

        /// <summary>A size in feet as it is shown on the tools, in the document's size unit:
        /// "4 in", "150 mm".</summary>
        public static string SizeText(ForgeTypeId sizeSpec, double ft) =>
            SizeValue(sizeSpec, ft).ToString(CultureInfo.InvariantCulture) + " " + SizeSymbol(sizeSpec);

        public static JObject SizeList(ForgeTypeId sizeSpec, IEnumerable<double> ft)
        {
            var u = SizeUnit(sizeSpec);
            return new JObject
            {
                ["unit"] = u?.Symbol ?? "in",
                ["values"] = new JArray(ft.Select(x => (object)SizeValue(sizeSpec, x)).ToArray())
            };
        }

        /// <summary>A length as text in the document's display unit.</summary>
        public static string LenText(double ft) => ZallaNix.MCP.Tools.McpUnits.LenText(ft);

        /// <summary>Adds a length to <paramref name="o"/> as the structured size object of the given
        /// size spec (pipe size when none is given).</summary>
        public static void AddLength(JObject o, string name, double ft, ForgeTypeId sizeSpec = null)
        {
            o[name] = McpUnits.Size(sizeSpec ?? SpecTypeId.PipeSize, ft);
        }

        /// <summary>The level a run is drawn on: the one named, else the one the near element is on,
        /// else the level the start point is at or, failing that, the lowest level.</summary>
        public static Level ResolveLevel(Document doc, long? id, Element near, double z)
        {
            if (id.HasValue)
            {
                var lv = doc.GetElement(id.Value.MakeElementId()) as Level;
                if (lv == null) throw new McpException(-32002,
                    "levelId " + id.Value + " is not a Level (got " + AnnotationShared.Describe(doc, id.Value) + ").",
                    new JObject { ["kind"] = "NotALevel" });
                return lv;
            }
            var nearLevel = near != null ? ArgParse.ResolveLevel(doc, near) : null;
            if (nearLevel != null) return nearLevel;

            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            if (levels.Count == 0) throw new McpException(-32003, "The document has no levels.",
                new JObject { ["kind"] = "NoLevel" });
            // This is the highest level at or below z, with 1e-6 ft of slack so a point exactly at
            // a level's elevation gets that level despite rounding. For levels at 0 and 10 ft: z =
            // 9.99 picks 0, z = 10 picks 10, and z = -3 falls back to the lowest level, 0.
            return levels.LastOrDefault(l => l.ProjectElevation <= z + 1e-6) ?? levels[0];
        }

        /// <summary>The element at a given id as one of this kind's run — cast, or a clean "not
        /// that kind" error naming what it actually is.</summary>
        public static T RequireCurve<T>(Document doc, long id, string role, MepCurveKind kind) where T : MEPCurve
        {
            var el = doc.GetElement(id.MakeElementId()) as T;
            if (el == null) throw new McpException(-32002,
                role + " " + id + " is not a " + kind.Noun + " (got " + AnnotationShared.Describe(doc, id) + ").",
                new JObject { ["kind"] = "Not" + kind.IdCap, ["elementId"] = id });
            return el;
        }

        /// <summary>The element at a given id as any element at all — a fitting, a sibling run, the
        /// host a run wants to start or end at — or a clean "no such element".</summary>
        public static Element RequireElement(Document doc, long id, string role)
        {
            var el = doc.GetElement(id.MakeElementId());
            if (el == null) throw new McpException(-32002,
                role + " " + id + " does not exist.", new JObject { ["kind"] = "NotFound" });
            return el;
        }

        /// <summary>An element's ConnectorManager — a running element's or a fitting's.</summary>
        public static ConnectorManager Manager(Element e)
        {
            // A family instance without an MEPModel, or any other element, yields null.
            // EndConnectors then returns an empty list.
            return (e as FamilyInstance)?.MEPModel?.ConnectorManager
                   ?? (e as MEPCurve)?.ConnectorManager;
        }

        /// <summary>The end connectors of an element in a domain, connected or not. A connector that
        /// cannot be read is skipped.</summary>
        public static List<Connector> EndConnectors(Element e, Domain domain)
        {
            var list = new List<Connector>();
            var cm = Manager(e);
            if (cm == null) return list;
            // A connector whose Domain or ConnectorType throws is skipped, so one bad connector
            // does not fail the listing.
            foreach (Connector c in cm.Connectors)
                try { if (c.Domain == domain && c.ConnectorType == ConnectorType.End) list.Add(c); }
                catch { }
            return list;
        }

        /// <summary>The system classification of a pipe or duct connector. Null for other domains,
        /// for an undefined, fitting or global system type, and when it cannot be read.</summary>
        public static string ConnectorClassification(Connector c)
        {
            try
            {
                if (c.Domain == Domain.DomainPiping)
                {
                    var pst = c.PipeSystemType;
                    // The piping value is cast to MEPSystemClassification so that its name can be
                    // compared with SystemClassification.ToString() in Accepts. Global, Fitting
                    // and undefined types name no real system, so they count as unclassified.
                    return pst == PipeSystemType.Global || pst == PipeSystemType.Fitting || pst == PipeSystemType.UndefinedSystemType
                        ? null
                        : ((MEPSystemClassification)pst).ToString();
                }
                if (c.Domain == Domain.DomainHvac)
                {
                    var dst = c.DuctSystemType;
                    return dst == DuctSystemType.Global || dst == DuctSystemType.Fitting || dst == DuctSystemType.UndefinedSystemType
                        ? null
                        : dst.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>Does connector c belong to the same system classification as t? Only pipes and
        /// ducts have one; conduit does not and accepts anything (pass t=null in that case).</summary>
        public static bool Accepts(Connector c, MEPSystemType t)
        {
            if (t == null) return true;
            var cls = ConnectorClassification(c);
            // An unclassified connector accepts any system. The names are compared without regard
            // to case.
            return cls == null || string.Equals(cls, t.SystemClassification.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The MEP system type a running element belongs to, read from its piping or its
        /// duct system type parameter; null when neither names one.</summary>
        public static MEPSystemType SystemTypeOf(MEPCurve m)
        {
            // The piping parameter is tried before the duct one. A read that throws moves on to
            // the next parameter.
            foreach (var bip in new[] { BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
            {
                try
                {
                    var pid = m.get_Parameter(bip)?.AsElementId();
                    if (pid != null && pid != ElementId.InvalidElementId
                        && m.Document.GetElement(pid) is MEPSystemType mst)
                        return mst;
                }
                catch { }
            }
            return null;
        }

        /// <summary>The note added when the element has no open connector of the run's system and the
        /// nearest open one was used instead; it names that connector and the argument that picks
        /// another.</summary>
        private static string ClassificationMismatch(Element e, string role, MEPSystemType prefer, Connector used) =>
            role + " " + e.Id.GetIdValue() + " (" + AnnotationShared.Describe(e.Document, e.Id.GetIdValue()) + ") has no open connector of the run's " +
            "system (" + prefer.SystemClassification + ", system type '" + ((Element)prefer).Name + "'), so the nearest open one was used, " + ConnectorLabel(used) + ". " +
            "Check that is the port you meant (get_connectors lists them; " + ConnectorArg(role) + " picks one).";

        public static string ConnectorLabel(Connector c)
        {
            string desc = null;
            try { desc = c.Description; } catch { }
            return "connector " + c.Id + " (" + (ConnectorClassification(c) ?? "no classification") +
                   (string.IsNullOrEmpty(desc) ? "" : ", '" + desc + "'") + ")";
        }

        /// <summary>
        /// The connector argument name is derived from the role. "startElementId" gives
        /// "startConnectorId", "targetId" gives "targetConnectorId", and any other role gives a
        /// generic phrase.
        /// </summary>
        private static string ConnectorArg(string role) => role.EndsWith("ElementId", StringComparison.Ordinal)
            ? role.Substring(0, role.Length - "ElementId".Length) + "ConnectorId"
            : role.EndsWith("Id", StringComparison.Ordinal) ? role.Substring(0, role.Length - 2) + "ConnectorId" : "the connector id";

        private static string Alternatives(Element e, string role, Connector used, List<Connector> pool)
        {
            // No alternatives note is added for a run, a mechanical fitting, or an element with
            // fewer than two candidate connectors. Only other family instances with several usable
            // ports get one.
            if (e is MEPCurve || e is FamilyInstance fi && fi.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting || pool.Count < 2) return null;
            // The pool includes the chosen connector, so it is left out of the list by Id. The
            // count in the message still includes it.
            var named = string.Join("; ", pool.Where(x => x.Id != used.Id).Select(ConnectorLabel));
            return role + " " + e.Id.GetIdValue() + " (" + AnnotationShared.Describe(e.Document, e.Id.GetIdValue()) + ") has " + pool.Count + " open connectors the run's system could use; " +
                   "the nearest, " + ConnectorLabel(used) + ", was used. The others: " + named + ". If that is the wrong port, pass " + ConnectorArg(role) + ".";
        }

        /// <summary>The open connector of e nearest a point (the first one when no point is given),
        /// with a note when it is not of the preferred system or when the element offers others.</summary>
        /// <param name="except">A connector the result must not be, such as the one the other end of
        /// a run on the same element already took.</param>
        public static Connector OpenConnector(Element e, MepCurveKind kind, XYZ near, string role, MEPSystemType prefer = null, JArray notes = null, Connector except = null)
        {
            var conns = OpenConnectors(e, kind, role, prefer, out bool mismatch, except);
            // Without a point, the first connector in OpenConnectors' order is used. OrderBy is
            // stable, so a tie in distance keeps that order as well.
            var chosen = near == null ? conns[0] : conns.OrderBy(x => x.Origin.DistanceTo(near)).First();
            // The mismatch note takes the place of the alternatives note; at most one of the two
            // is added.
            if (mismatch) notes?.Add(ClassificationMismatch(e, role, prefer, chosen));
            else { var alt = Alternatives(e, role, chosen, conns); if (alt != null) notes?.Add(alt); }
            return chosen;
        }

        /// <summary>The connector of e with the given Connector.Id. It must be an unconnected end
        /// connector of the kind's domain; one not of the preferred system is used and noted.</summary>
        public static Connector ConnectorById(Element e, MepCurveKind kind, int id, string role, MEPSystemType prefer = null, JArray notes = null)
        {
            long eid = e.Id.GetIdValue();
            Connector found = null;
            var cm = Manager(e);
            if (cm != null)
                foreach (Connector c in cm.Connectors)
                { try { if (c.Id == id) { found = c; break; } } catch { } }
            string where = role + " " + id + ": element " + eid + " (" + AnnotationShared.Describe(e.Document, eid) + ")";
            if (found == null) throw new McpException(-32002,
                where + " has no connector " + id + "." + Fix(e, kind),
                new JObject { ["kind"] = "NotAConnector", ["elementId"] = eid, ["connectorId"] = id });
            // The checks run in order: existence, then domain and end type, then whether it is
            // connected, each with its own error kind. The system check that follows only adds a
            // note.
            if (found.Domain != kind.Domain || found.ConnectorType != ConnectorType.End)
                throw new McpException(McpException.InvalidParams,
                    where + ": connector " + id + " is not a " + kind.Noun + " end connector (it is " + found.Domain.ToString().Replace("Domain", "") + ", " + found.ConnectorType + ")." + Fix(e, kind),
                    new JObject { ["kind"] = "WrongConnector", ["elementId"] = eid, ["connectorId"] = id });
            if (found.IsConnected)
                throw new McpException(-32003,
                    where + ": " + ConnectorLabel(found) + " is already connected (to [" +
                    string.Join(",", Partners(found).Select(p => p.Owner.Id.GetIdValue())) + "])." + Fix(e, kind),
                    new JObject { ["kind"] = "ConnectorInUse", ["elementId"] = eid, ["connectorId"] = id });
            // A connector named explicitly is used even when it is of another system; the caller
            // chose it.
            if (prefer != null && !Accepts(found, prefer))
                notes?.Add(role + " " + id + " is " + ConnectorLabel(found) + ", not of the run's system (" + prefer.SystemClassification + ", '" + ((Element)prefer).Name + "'); it was used as asked.");
            return found;
        }

        public static int? ReadConnectorId(JObject args, string name, long? elementId, string elementArg)
        {
            // A connector id without its element is refused. An element without a connector id is
            // allowed and gets the nearest open connector.
            int? v = (int?)args[name];
            if (v.HasValue && !elementId.HasValue)
                throw new McpException(McpException.InvalidParams,
                    name + " names a connector of " + elementArg + "; pass " + elementArg + " too.");
            return v;
        }

        /// <summary>The two connectors a new run is drawn between — one on the element it starts at,
        /// one on the element it ends at. An end given by connector id is taken as given; otherwise
        /// the open connector nearest the run's first or last point is used. Naming the same
        /// connector of one element for both ends is refused, and on one element the two ends never
        /// share a connector.</summary>
        public static (Connector start, Connector end) RunEndConnectors(
            Element startEl, int? startConnectorId, Element endEl, int? endConnectorId,
            MepCurveKind k, List<XYZ> points, MEPSystemType given,
            Func<Connector, MEPSystemType> systemOf, JArray notes)
        {
            bool same = startEl != null && endEl != null && startEl.Id == endEl.Id;
            // Refused only when both ids are given and equal. With just one given, null != value
            // and the other end is picked as an open connector. With neither given, the ends are
            // kept apart through except.
            if (same
                && (startConnectorId != null || endConnectorId != null) && startConnectorId == endConnectorId)
                throw new McpException(McpException.InvalidParams,
                    "startConnectorId and endConnectorId both name connector " + startConnectorId + " of element " + startEl.Id.GetIdValue() +
                    "; a run cannot start and end on one connector.",
                    new JObject { ["kind"] = "SameConnector", ["elementId"] = startEl.Id.GetIdValue(), ["connectorId"] = startConnectorId });
            // The end given by id is resolved before the start, so its origin can steer the
            // start's choice and, on one element, the start can be kept off it.
            Connector endById = endEl != null && endConnectorId != null
                ? ConnectorById(endEl, k, endConnectorId.Value, "endConnectorId", given, notes) : null;
            Connector start = null;
            if (startEl != null)
                start = startConnectorId == null
                    ? OpenConnector(startEl, k, points.FirstOrDefault() ?? endById?.Origin ?? PairedStartHint(startEl, endEl, k, given), "startElementId", given, notes,
                        except: same ? endById : null)
                    : ConnectorById(startEl, k, startConnectorId.Value, "startConnectorId", given, notes);
            var end = endById;
            if (endEl != null && end == null)
            {
                // The end prefers the requested system, else the start connector's system. An
                // McpException from systemOf leaves no preference. Any other exception propagates.
                MEPSystemType prefer = given;
                if (prefer == null && start != null)
                {
                    try { prefer = systemOf(start); }
                    catch (McpException) { }
                }
                // The end is placed nearest the last point, else the chosen start connector. On
                // one element it never reuses the start connector.
                end = OpenConnector(endEl, k, points.LastOrDefault() ?? start?.Origin, "endElementId", prefer, notes,
                    except: same ? start : null);
            }
            return (start, end);
        }

        /// <summary>For a run between two elements with no points: the origin of the start element's
        /// open connector nearest any open connector of the end element (another connector than
        /// itself when both are the same element). Null when either element is missing.</summary>
        public static XYZ PairedStartHint(Element startEl, Element endEl, MepCurveKind kind, MEPSystemType prefer)
        {
            if (startEl == null || endEl == null) return null;
            var starts = OpenConnectors(startEl, kind, "startElementId", prefer, out bool _);
            var ends = OpenConnectors(endEl, kind, "endElementId", prefer, out bool _);
            bool same = startEl.Id == endEl.Id;
            // Each start connector is ranked by its distance to the closest end connector,
            // skipping itself when both elements are the same. DefaultIfEmpty(double.MaxValue)
            // sorts a start with no partner last, where Min would otherwise throw on an empty
            // sequence.
            return starts.OrderBy(s => ends.Where(e => !same || e.Id != s.Id)
                .Select(e => s.Origin.DistanceTo(e.Origin)).DefaultIfEmpty(double.MaxValue).Min())
                .First().Origin;
        }

        /// <summary>The pair of open ends — one of src's, one of target's — nearest each other.
        /// A target connector not of src's system is used and noted. Fails when src has no open
        /// end.</summary>
        public static (Connector src, Connector target) NearestOpenPair(MEPCurve src, Element target, MepCurveKind k, JArray notes)
        {
            // A connector whose IsConnected throws is treated as not open.
            var frees = EndConnectors(src, k.Domain).Where(c =>
                { try { return !c.IsConnected; } catch { return false; } }).ToList();
            if (frees.Count == 0) throw new McpException(-32003,
                k.Noun + " " + src.Id.GetIdValue() + " has no open end.",
                new JObject { ["kind"] = "NoOpenConnector" });

            // The target prefers src's own system, which may be null and then imposes none.
            var prefer = SystemTypeOf(src);
            var conns = OpenConnectors(target, k, "targetId", prefer, out bool mismatch);
            Connector bestS = null, bestT = null;
            double best = double.MaxValue;
            // Every pair is compared. The strict < keeps the first pair found when distances tie.
            foreach (var s in frees)
                foreach (var t in conns)
                {
                    double d = s.Origin.DistanceTo(t.Origin);
                    if (d < best) { best = d; bestS = s; bestT = t; }
                }
            // The same note rule as OpenConnector applies, naming the target's connector.
            if (mismatch) notes?.Add(ClassificationMismatch(target, "targetId", prefer, bestT));
            else { var alt = Alternatives(target, "targetId", bestT, conns); if (alt != null) notes?.Add(alt); }
            return (bestS, bestT);
        }
    }
}
