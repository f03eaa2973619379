using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
  internal static partial class MepCurveShared
  {
    public const double MmPerFoot = 304.8;
    public const double InchesPerFoot = 12.0;

    // Below this two nominally coincident points are joined, not bridged.
    public const double PointTolFt = 0.01;

    // One foot: the length within which a supplied point means "the connector".
    public const double EndSnapFt = 1.0;

    private const double MaxReslopeDegrees = 15.0;

    private const int MaxResultingGroups = 20;

    // --- points -------------------------------------------------------------

    public static List<XYZ> ReadPoints(JToken tok, string name)
    {
      var pts = new List<XYZ>();
      // An absent or JSON-null token yields an empty list, not an error.
      if (tok == null || tok.Type == JTokenType.Null) return pts;

      var arr = tok as JArray;
      if (arr == null) throw new McpException(-32602, name + " must be an array of {x,y,z} points (in the document's length unit).");
      for (int i = 0; i < arr.Count; i++)
      {
        var o = arr[i] as JObject;
        if (o == null) throw new McpException(-32602, string.Format("{0}[{1}] must be an {{x,y,z}} object.", name, i));
        // Each point is labelled like "points[2]", so an error names the bad entry.
        pts.Add(ArgParse.ReadPoint(o, string.Format("{0}[{1}]", name, i), true));
      }
      return pts;
    }

    // The ways a length is supplied, in precedence order: `<name>Inches` (number, inches),
    // `<name>Mm` (number, millimetres), or a bare `<name>` — a number in the document's size unit,
    // or text carrying its own unit (see ReadSize). Setting more than one is refused; absent
    // entirely is null.
    public static double? ReadLengthFeet(JObject args, string name, double maxInches, Autodesk.Revit.DB.ForgeTypeId sizeSpec = null)
    {
      double? inches = args.Value<double?>(name + "Inches");
      double? mm = args.Value<double?>(name + "Mm");
      JToken bare = args[name];
      bool hasBare = bare != null && bare.Type != JTokenType.Null;

      // Two forms are refused even when they agree, so this counts presence, not values.
      if ((inches.HasValue ? 1 : 0) + (mm.HasValue ? 1 : 0) + (hasBare ? 1 : 0) > 1)
        throw new McpException(-32602, "Pass one of " + name + "Inches, " + name + "Mm or " + name + " (in the document's size unit), not several — they can disagree.");

      if (inches.HasValue)
      {
        if (inches.Value <= 0) throw new McpException(-32602, name + "Inches must be positive.");
        if (inches.Value > maxInches)
          throw new McpException(-32602, string.Format("{0}Inches {1} is too large — was a millimetre value put in the inches field? Use {0}Mm.", name, inches.Value));
        // For example, 6 in gives 0.5 ft.
        return inches.Value / InchesPerFoot;
      }
      if (mm.HasValue)
      {
        if (mm.Value <= 0) throw new McpException(-32602, name + "Mm must be positive.");
        // For example, 150 mm gives 150 / 304.8, about 0.492 ft.
        return mm.Value / MmPerFoot;
      }
      if (hasBare)
      {
        double ft = ReadSize(bare, name, sizeSpec);
        if (ft <= 0) throw new McpException(-32602, name + " must be positive.");
        // The bound is checked in inches whatever unit the bare value was read in. A bare value of
        // 3 ft is 36 in and is refused when maxInches is smaller.
        if (ft * InchesPerFoot > maxInches)
          throw new McpException(-32602, string.Format("{0} {1} is too large ({2} in). It is read in {3}; "
            + "pass {0}Inches or {0}Mm to give the unit explicitly.", name, bare, Math.Round(ft * InchesPerFoot, 1).ToString(System.Globalization.CultureInfo.InvariantCulture), SizeSymbol(sizeSpec)));
        return ft;
      }
      return null;
    }

    // A size in the profile's input unit for that quantity: a plain number (or text that is
    // nothing but a number) is in that unit; text with a symbol goes through the length
    // vocabulary (McpUnits.TryParseLengthText).
    public static double ReadSize(JToken tok, string name, Autodesk.Revit.DB.ForgeTypeId sizeSpec)
    {
      McpUnits.ReportUnit sty = SizeUnit(sizeSpec);
      double d;
      if (tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer)
        d = tok.Value<double>();
      else if (!McpUnits.TryParseBareNumber(tok.ToString().Trim(), out d))
      {
        double parsedFt;
        // A size read accepts the same length-with-symbol strings every other length read
        // here does — either unit family ("150 mm", "6 in").
        if (McpUnits.TryParseLengthText(tok.ToString(), out parsedFt))
          return parsedFt; // already internal feet
        throw new McpException(-32602, string.Format(
          "{0}: '{1}' is not a size. Pass a number in {2} (the document's size unit, "
          + "'.' as the decimal point), or a value with its unit: \"150 mm\", \"6 in\", \"3/4 in\".",
          name, tok, SizeSymbol(sizeSpec)),
          new JObject { ["kind"] = "InvalidLength" });
      }
      // When the input profile names no unit for this spec, a plain number is read as inches, so 6
      // becomes 0.5 ft; SizeValue and SizeSymbol fall back to inches the same way.
      return sty != null ? sty.ToInternal(d) : d / InchesPerFoot;
    }

    // The size spec a system type reads and writes in.
    public static ForgeTypeId SizeSpec(MepCurveKind k) =>
      k?.Key == "cableTray"
        ? Autodesk.Revit.DB.SpecTypeId.CableTraySize
        : SizeSpec(k?.Domain ?? Domain.DomainPiping);

    /// <summary>
    /// Anything that is neither HVAC nor tray/conduit, piping included, reads as a pipe size. The
    /// cable tray's own spec is chosen by the kind overload before this one is reached.
    /// </summary>
    public static ForgeTypeId SizeSpec(Domain d) =>
      d == Domain.DomainHvac ? Autodesk.Revit.DB.SpecTypeId.DuctSize
      : d == Domain.DomainCableTrayConduit ? Autodesk.Revit.DB.SpecTypeId.ConduitSize
      : Autodesk.Revit.DB.SpecTypeId.PipeSize;

    // The unit a spec's values are spoken in under the active input profile; null when the
    // profile names none. A null spec is the pipe size.
    public static McpUnits.ReportUnit SizeUnit(Autodesk.Revit.DB.ForgeTypeId sizeSpec)
    {
      var p = McpUnits.ForInput();
      McpUnits.ReportUnit u;
      return p.BySpec.TryGetValue(McpTypeIds.Bare(sizeSpec ?? Autodesk.Revit.DB.SpecTypeId.PipeSize), out u) ? u : null;
    }

    // The document's display value for a size stored in `ft` feet.
    public static double SizeValue(Autodesk.Revit.DB.ForgeTypeId sizeSpec, double ft) =>
      SizeUnit(sizeSpec)?.ToReport(ft) ?? Math.Round(ft * InchesPerFoot, 4);
    /// <summary>
    /// Falls back to "in" to match the inches fallback in SizeValue and ReadSize, so a reported
    /// size read back keeps its value.
    /// </summary>
    public static string SizeSymbol(Autodesk.Revit.DB.ForgeTypeId sizeSpec) =>
      SizeUnit(sizeSpec)?.Symbol ?? "in";
    public static string SizeText(Autodesk.Revit.DB.ForgeTypeId sizeSpec, double ft) =>
      FormattableString.Invariant($"{SizeValue(sizeSpec, ft)} {SizeSymbol(sizeSpec)}");
    // A size list in the profile's units, the symbol stated once.
    public static JObject SizeList(Autodesk.Revit.DB.ForgeTypeId sizeSpec, IEnumerable<double> ft) =>
      new JObject
      {
        ["unit"] = SizeSymbol(sizeSpec),
        ["values"] = new JArray(ft.Select(x => (object)SizeValue(sizeSpec, x)).ToArray())
      };
    public static string LenText(double ft) => McpUnits.LenText(ft);
    /// <summary>
    /// A null spec is reported as a pipe size.
    /// </summary>
    public static void AddLength(JObject o, string name, double ft, Autodesk.Revit.DB.ForgeTypeId sizeSpec = null)
    { o[name] = McpUnits.Size(sizeSpec ?? Autodesk.Revit.DB.SpecTypeId.PipeSize, ft); }

    // The level a new run takes: the caller's, else the one of the element it starts from, else the
    // highest level at or below the run — the floor it sits on — and failing that the lowest level.
    public static Level ResolveLevel(Document doc, long? id, Element near, double z)
    {
      // An explicit levelId must be a Level. A wrong id is refused, not passed over to the
      // fallbacks.
      if (id.HasValue)
      {
        Level lv = doc.GetElement(id.Value.MakeElementId()) as Level;
        if (lv == null)
          throw new McpException(-32002, "levelId " + id.Value + " is not a Level (got " + AnnotationShared.Describe(doc, id.Value) + ").",
            new JObject { ["kind"] = "NotALevel" });
        return lv;
      }
      Level host = near != null ? ArgParse.ResolveLevel(doc, near) : null;
      if (host != null) return host;

      var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
        .OrderBy(l => l.ProjectElevation).ToList();
      if (levels.Count == 0)
        throw new McpException(-32003, "The document has no levels.", new JObject { ["kind"] = "NoLevel" });
      // Levels are sorted by ascending elevation, so this takes the highest one at or below z. The
      // 1e-6 lets a run exactly at a level's elevation count as on it. With levels at 0, 10 and
      // 20, z = 15 gives the level at 10, and z = -3 falls back to the one at 0.
      return levels.LastOrDefault(l => l.ProjectElevation <= z + 1e-6) ?? levels[0];
    }

    // --- elements, connectors ------------------------------------------------

    public static T RequireCurve<T>(Document doc, long id, string role, MepCurveKind kind) where T : MEPCurve
    {
      // The cast to T means an element of another curve type fails the same way as a missing one.
      var found = doc.GetElement(id.MakeElementId()) as T;
      if (found == null)
        throw new McpException(-32002, string.Format("{0} {1} is not a {2} (got {3}).",
          role, id, kind.Noun, AnnotationShared.Describe(doc, id)),
          new JObject { ["kind"] = "Not" + kind.IdCap, ["elementId"] = id });
      return found;
    }

    public static Element RequireElement(Document doc, long id, string role)
    {
      var el = doc.GetElement(id.MakeElementId());
      if (el == null) throw new McpException(-32002, string.Format("{0} {1} does not exist.", role, id),
        new JObject { ["kind"] = "NotFound" });
      return el;
    }

    // A fitting's (or any MEPCurve's) own manager; null for an element with none.
    public static ConnectorManager Manager(Element e)
    {
      // A family instance's MEP model is tried first, then the element as an MEPCurve.
      ConnectorManager mgr = (e as FamilyInstance)?.MEPModel?.ConnectorManager;
      if (mgr == null) mgr = (e as MEPCurve)?.ConnectorManager;
      return mgr;
    }

    // Every end connector of `domain` on a curve or fitting, in manager order.
    public static List<Connector> EndConnectors(Element e, Domain domain)
    {
      var list = new List<Connector>();
      ConnectorManager mgr = Manager(e);
      if (mgr == null) return list;

      foreach (Connector c in mgr.Connectors)
      {
        // Only End connectors of the domain count, so other connector types are left out. A
        // connector that throws is skipped and the rest are still listed.
        try { if (c.Domain == domain && c.ConnectorType == ConnectorType.End) list.Add(c); }
        // Non-MEP connector sets (some imported families) can refuse the type query.
        catch { }
      }
      return list;
    }

    // The system classification a connector names; null when it names none (undefined, fitting
    // or global) and for tray and conduit connectors, which carry no classification.
    public static string ConnectorClassification(Connector c)
    {
      try
      {
        if (c.Domain == Autodesk.Revit.DB.Domain.DomainPiping)
        {
          var t = c.PipeSystemType;
          // Piping values are cast to MEPSystemClassification and named that way, so Accepts can
          // compare them with a system type's classification by name.
          return t == PipeSystemType.UndefinedSystemType || t == PipeSystemType.Fitting
            || t == PipeSystemType.Global ? null : ((MEPSystemClassification)t).ToString();
        }
        if (c.Domain == Autodesk.Revit.DB.Domain.DomainHvac)
        {
          var t = c.DuctSystemType;
          return t == Autodesk.Revit.DB.Mechanical.DuctSystemType.UndefinedSystemType
            || t == Autodesk.Revit.DB.Mechanical.DuctSystemType.Fitting
            || t == Autodesk.Revit.DB.Mechanical.DuctSystemType.Global ? null : t.ToString();
        }
      }
      catch { }
      return null;
    }

    // Whether a connector can host `t`'s system; one that names no classification accepts any.
    public static bool Accepts(Connector c, MEPSystemType t)
    {
      // With no system type to match, every connector qualifies.
      if (t == null) return true;
      string word = ConnectorClassification(c);
      return word == null || string.Equals(word, t.SystemClassification.ToString(),
        StringComparison.OrdinalIgnoreCase);
    }

    // The MEPSystemType a placed curve already carries — the parameter the run inherits from.
    public static MEPSystemType SystemTypeOf(MEPCurve m)
    {
      // The duct parameter is read before the piping one, and the first that resolves to an
      // MEPSystemType wins. Tray and conduit curves give null.
      foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM })
      {
        try
        {
          ElementId id = m.get_Parameter(bip)?.AsElementId();
          MEPSystemType t;
          if (id != null && id != ElementId.InvalidElementId
            && (t = m.Document.GetElement(id) as MEPSystemType) != null) return t;
        }
        catch { }
      }
      return null;
    }

    // The note left when no open connector matched the run's system and the nearest was used.
    private static string ClassificationMismatch(Element e, string role, MEPSystemType prefer, Connector used) =>
      string.Format("{0} {1} ({2}) has no open connector of the run's ", role, e.Id.GetIdValue(), AnnotationShared.Describe(e.Document, e.Id.GetIdValue()))
      + string.Format("system ({0}, system type '{1}'), so the nearest open one was used, {2}. ", prefer.SystemClassification, prefer.Name, ConnectorLabel(used))
      + "Check that is the port you meant (get_connectors lists them; " + ConnectorArg(role) + " picks one).";

    public static string ConnectorLabel(Connector c)
    {
      string description = null;
      try { description = c.Description; }
      catch { }
      return string.Format("connector {0} ({1}{2})", c.Id, ConnectorClassification(c) ?? "no classification",
        string.IsNullOrEmpty(description) ? "" : ", '" + description + "'");
    }

    // The argument that picks a connector of the element named by `role`.
    private static string ConnectorArg(string role) =>
      role.EndsWith("ElementId", StringComparison.Ordinal) ? role.Substring(0, role.Length - "ElementId".Length) + "ConnectorId"
      : role.EndsWith("Id", StringComparison.Ordinal) ? role.Substring(0, role.Length - 2) + "ConnectorId"
      : "the connector id";

    // The note naming the other open connectors an equipment element offered; null for curves,
    // fittings and elements with a single candidate.
    private static string Alternatives(Element e, string role, Connector used, List<Connector> pool)
    {
      // Only equipment-like elements get this note. Curves and mechanical fittings have fixed
      // ports, and one candidate leaves no choice.
      if (e is MEPCurve || (e as FamilyInstance)?.MEPModel is Autodesk.Revit.DB.Mechanical.MechanicalFitting || pool.Count < 2)
        return null;
      var others = pool.Where(x => x.Id != used.Id).Select(ConnectorLabel);
      return string.Format("{0} {1} ({2}) has {3} open connectors the run's system could use; ",
          role, e.Id.GetIdValue(), AnnotationShared.Describe(e.Document, e.Id.GetIdValue()), pool.Count)
        + "the nearest, " + ConnectorLabel(used) + ", was used. The others: " + string.Join("; ", others)
        + ". If that is the wrong port, pass " + ConnectorArg(role) + ".";
    }

    // The open connector of `e` nearest `near` (the first when no point is given), noting in
    // `notes` when the choice may not be the one meant.
    public static Connector OpenConnector(Element e, MepCurveKind kind, XYZ near, string role, MEPSystemType prefer = null, JArray notes = null, Connector except = null)
    {
      bool mismatch;
      List<Connector> pool = OpenConnectors(e, kind, role, prefer, out mismatch, except);
      // The connector nearest the point wins. OrderBy is stable, so ties keep pool order.
      Connector pick = near == null ? pool[0] : pool.OrderBy(x => x.Origin.DistanceTo(near)).First();
      // A system mismatch note replaces the alternatives note, so at most one note is added per
      // pick.
      if (mismatch) notes?.Add(ClassificationMismatch(e, role, prefer, pick));
      else
      {
        string others = Alternatives(e, role, pick, pool);
        if (others != null) notes?.Add(others);
      }
      return pick;
    }

    // The connector the caller named by id, which must be a free end connector of the run's domain.
    public static Connector ConnectorById(Element e, MepCurveKind kind, int id, string role, MEPSystemType prefer = null, JArray notes = null)
    {
      long elementId = e.Id.GetIdValue();
      Connector found = null;
      ConnectorManager mgr = Manager(e);
      if (mgr != null)
      {
        foreach (Connector c in mgr.Connectors)
        {
          try
          {
            // A connector whose Id cannot be read is skipped, not treated as a failure of the
            // whole search.
            if (c.Id == id) { found = c; break; }
          }
          catch { }
        }
      }
      string where = string.Format("{0} {1}: element {2} ({3})", role, id, elementId, AnnotationShared.Describe(e.Document, elementId));
      if (found == null)
        throw new McpException(-32002, string.Format("{0} has no connector {1}.{2}", where, id, ConnectorChoices(e, kind)),
          new JObject { ["kind"] = "NotAConnector", ["elementId"] = elementId, ["connectorId"] = id });
      // The checks run in order: it exists, it is an End connector of the run's domain, and it is
      // free. Each failure lists the element's choices.
      if (found.Domain != kind.Domain || found.ConnectorType != ConnectorType.End)
        throw new McpException(-32602, string.Format("{0}: connector {1} is not a {2} end connector (it is {3}, {4}).{5}",
          where, id, kind.Noun, found.Domain.ToString().Replace("Domain", ""), found.ConnectorType, ConnectorChoices(e, kind)),
          new JObject { ["kind"] = "WrongConnector", ["elementId"] = elementId, ["connectorId"] = id });
      if (found.IsConnected)
        throw new McpException(-32003, where + ": " + ConnectorLabel(found) + " is already connected (to ["
          + string.Join(",", Partners(found).Select(p => p.Owner.Id.GetIdValue())) + "])." + ConnectorChoices(e, kind),
          new JObject { ["kind"] = "ConnectorInUse", ["elementId"] = elementId, ["connectorId"] = id });
      // A connector named explicitly is honoured even when its system differs; the difference is
      // only noted.
      if (prefer != null && !Accepts(found, prefer))
        notes?.Add(string.Format("{0} {1} is {2}, not of the run's system ({3}, '{4}'); it was used as asked.",
          role, id, ConnectorLabel(found), prefer.SystemClassification, prefer.Name));
      return found;
    }

    // A connector id only means something together with the element it belongs to.
    public static int? ReadConnectorId(JObject args, string name, long? elementId, string elementArg)
    {
      int? id = args.Value<int?>(name);
      // An element without a connector id is allowed, but a connector id without its element is
      // not.
      if (id.HasValue && !elementId.HasValue)
        throw new McpException(-32602, name + " names a connector of " + elementArg + "; pass " + elementArg + " too.");
      return id;
    }

    // The connectors a run starts and ends on: the ones named by id, else the open ones nearest
    // the run's first and last points (or the other end). The end takes the start's system when
    // none is given.
    public static (Connector, Connector) RunEndConnectors(Element startEl, int? startConnectorId, Element endEl, int? endConnectorId,
      MepCurveKind k, List<XYZ> points, MEPSystemType given, Func<Connector, MEPSystemType> systemOf, JArray notes)
    {
      bool sameElement = startEl != null && endEl != null && startEl.Id == endEl.Id;
      // This is refused only when both ids are given. Without ids, the except argument keeps the
      // two picks apart.
      if (sameElement && startConnectorId.HasValue && startConnectorId == endConnectorId)
        throw new McpException(-32602, string.Format("startConnectorId and endConnectorId both name connector {0} of element {1}; a run cannot start and end on one connector.",
          startConnectorId, startEl.Id.GetIdValue()),
          new JObject { ["kind"] = "SameConnector", ["elementId"] = startEl.Id.GetIdValue(), ["connectorId"] = startConnectorId });

      // The end is resolved by id before the start, so a start on the same element can skip that
      // connector and can use its origin as a hint.
      Connector endById = endEl != null && endConnectorId.HasValue
        ? ConnectorById(endEl, k, endConnectorId.Value, "endConnectorId", given, notes) : null;

      Connector start = null;
      if (startEl != null)
      {
        start = startConnectorId.HasValue
          ? ConnectorById(startEl, k, startConnectorId.Value, "startConnectorId", given, notes)
          : OpenConnector(startEl, k, points.FirstOrDefault() ?? endById?.Origin ?? PairedStartHint(startEl, endEl, k, given),
              "startElementId", given, notes, sameElement ? endById : null);
      }

      Connector end = endById;
      if (endEl != null && end == null)
      {
        MEPSystemType system = given;
        if (system == null && start != null)
        {
          // A failed system lookup on the start is ignored, and the end is then picked without a
          // preferred system.
          try { system = systemOf(start); }
          catch (McpException) { }
        }
        // The end's hint is the last point, else the start connector's origin.
        end = OpenConnector(endEl, k, points.LastOrDefault() ?? start?.Origin, "endElementId", system, notes, sameElement ? start : null);
      }
      return (start, end);
    }

    // Where to start a run between two elements when no point is given: the start element's open
    // connector closest to any open connector of the end element (never itself on one element).
    public static XYZ PairedStartHint(Element startEl, Element endEl, MepCurveKind kind, MEPSystemType prefer)
    {
      if (startEl == null || endEl == null) return null;
      bool mismatch;
      List<Connector> starts = OpenConnectors(startEl, kind, "startElementId", prefer, out mismatch, null);
      // Only the connector lists matter here, so the mismatch flag is overwritten and not read.
      List<Connector> ends = OpenConnectors(endEl, kind, "endElementId", prefer, out mismatch, null);
      bool same = startEl.Id == endEl.Id;
      // Each start connector is scored by its distance to the nearest end connector. On one
      // element it never pairs with itself. With no end candidates every score is MaxValue, so the
      // first start wins.
      return starts.OrderBy(s => ends
          .Where(e => !same || e.Id != s.Id)
          .Select(e => s.Origin.DistanceTo(e.Origin))
          .DefaultIfEmpty(double.MaxValue)
          .Min())
        .First().Origin;
    }
  }
}
