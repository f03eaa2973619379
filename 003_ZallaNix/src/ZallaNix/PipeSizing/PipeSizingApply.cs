using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    ///  What applying a pipe-sizing run changes: the new diameter of every
    ///  pipe whose size comes out different, what could not be changed,
    ///  and what the model shows afterwards.
    /// </summary>
    public partial class PipeSizingApply
    {
        /// <summary>New diameter, by pipe id — only the pipes a resize comes out different for.</summary>
        public readonly Dictionary<ElementId, double> SizeFor = new Dictionary<ElementId, double>();

        /// <summary>JSON array, one row per re-made fitting.</summary>
        public Newtonsoft.Json.Linq.JArray RefittedFittings = new Newtonsoft.Json.Linq.JArray();

        /// <summary>
        /// Filled by Check: pipes read before that are gone afterwards.
        /// </summary>
        public readonly List<MergedPipe> MergedPipes = new List<MergedPipe>();

        /// <summary>Pipes whose diameter differs from <see cref="SizeFor"/> by
        ///  more than half a thousandth of a foot after the write — i.e. the
        ///  change was lost.</summary>
        public readonly List<SizeNotTaken> SizesNotTaken = new List<SizeNotTaken>();

        /// <summary>Pipes that changed segment.</summary>
        public readonly List<SegmentChange> SegmentChanges = new List<SegmentChange>();

        public class MergedPipe { public long PipeId; public long? MergedInto; public bool HadSizingSettings; }
        public class SizeNotTaken { public long PipeId; public double WantedFt; public double NowFt; }
        public class SegmentChange { public long PipeId; public string SegmentBefore; public string SegmentNow; }

        public readonly List<NotChanged> NotModifiable = new List<NotChanged>();
        private readonly HashSet<ElementId> resultsSkipped = new HashSet<ElementId>();

        public class NotChanged
        {
            public PipeSizingBorrow.Locked Element;
            public bool ResultsNotSaved;
            public List<KeptPipe> Kept = new List<KeptPipe>();
        }

        /// <summary>Revit's own failure messages from the last save, with the
        ///  elements they name; any error rolls the transaction back.</summary>
        private class CollectErrors : IFailuresPreprocessor
        {
            public readonly List<ElementId> ElementIds = new List<ElementId>();
            public readonly List<string> Texts = new List<string>();
            private readonly Dictionary<ElementId, string> textFor = new Dictionary<ElementId, string>();
            public string TextFor(ElementId id) => textFor.TryGetValue(id, out string t) ? t : null;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool found = false;
                foreach (FailureMessageAccessor message in accessor.GetFailureMessages())
                {
                    // Warnings neither count as a failure nor get recorded.
                    if (message.GetSeverity() == FailureSeverity.Warning) continue;
                    found = true;
                    string text = null;
                    // A message whose text can't be read still forces the rollback and still
                    // records its elements.
                    try { text = message.GetDescriptionText(); } catch { }
                    if (text != null) Texts.Add(text);
                    foreach (ElementId id in message.GetFailingElementIds())
                    {
                        ElementIds.Add(id);
                        // When several messages name the same element, the last text wins.
                        if (text != null) textFor[id] = text;
                    }
                }
                return found ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        public class KeptPipe
        {
            public long PipeId;
            public double KeptFt;
            public double WantedFt;
            public double LengthFt;
            /// <summary>
            /// Half a thousandth of a foot of tolerance: kept 0.0833 against wanted 0.1667 is
            /// undersized, while 0.1665 against 0.1667 is not.
            /// </summary>
            public bool Undersized => KeptFt < WantedFt - 0.0005;
        }

        public readonly List<FittingNotRemade> FittingsNotRemade = new List<FittingNotRemade>();

        public class FittingNotRemade
        {
            public long FittingId;
            public string Kind;
            public string Reason;
            public List<long> PipeIds;
            public List<KeptPipe> Kept = new List<KeptPipe>();
        }

        public readonly List<PipeRefused> PipesRefused = new List<PipeRefused>();

        public class PipeRefused
        {
            public long PipeId;
            public List<long> PipeIds = new List<long>();
            public double LengthFt;
            public string Reason;
            public List<KeptPipe> Kept = new List<KeptPipe>();
        }

        private readonly List<(ElementId id, XYZ point, string segment, bool hadSettings)> before
            = new List<(ElementId, XYZ, string, bool)>();

        /// <summary>Borrows what the resize and the saved results touch, and
        ///  takes out of the resize whatever could not be borrowed.</summary>
        public void Borrow(Document doc, PipeSizingRead read, PipeSizingRunResult run)
        {
            HashSet<ElementId> result = ResultsChanging(read, run);
            HashSet<ElementId> touched = Touched(doc);
            // The pipes whose results change are borrowed together with the resize, so a lock on
            // either shows up in one place.
            touched.UnionWith(result);
            Dictionary<ElementId, PipeSizingBorrow.Locked> locked = PipeSizingBorrow.Borrow(doc, touched);

            foreach (KeyValuePair<ElementId, PipeSizingBorrow.Locked> item in locked.OrderBy(l => l.Key.GetIdValue()))
            {
                var entry = new NotChanged { Element = item.Value };
                Hold(doc, item.Key, entry.Kept);
                if (result.Contains(item.Key)) { entry.ResultsNotSaved = true; resultsSkipped.Add(item.Key); }
                // An entry that held no pipes and skipped no results is not reported.
                if (entry.Kept.Count > 0 || entry.ResultsNotSaved) NotModifiable.Add(entry);
            }
        }

        /// <summary>Everything the resize changes — before borrowing it.</summary>
        private HashSet<ElementId> Touched(Document doc)
        {
            var pipes = new HashSet<ElementId>(SizeFor.Keys);

            var resized = SizeFor.Keys.Select(id => doc.GetElement(id) as MEPCurve).Where(m => m != null).ToList();
            foreach (FamilyInstance fitting in MepCurveShared.FittingsAround(resized, PipeShared.Kind))
            {
                pipes.Add(fitting.Id);
                // Only pipe fittings bring in the pipes joined to them; other instances around the
                // pipes add only themselves.
                if (fitting.Category?.Id.GetIdValue() == (int)BuiltInCategory.OST_PipeFitting)
                    pipes.UnionWith(PipesAt(doc, fitting.Id));
            }

            // A pipe's insulation and lining come with it.
            foreach (ElementId id in pipes.ToList())
            {
                // GetInsulationIds can throw for an id that has none to give, such as a fitting.
                // That id adds nothing.
                try { pipes.UnionWith(InsulationLiningBase.GetInsulationIds(doc, id)); }
                catch { }
            }
            return pipes;
        }

        /// <summary>Holds the pipes of one element that could not be borrowed,
        ///  and returns the pipes it took out of the resize.</summary>
        private List<ElementId> HoldLocked(Document doc, ElementId id, PipeSizingBorrow.Locked locked)
        {
            var dropped = new List<ElementId>();
            if (locked == null) return dropped;
            // One entry per locked element, reused across tries, so repeated tries add to it
            // rather than duplicating it.
            NotChanged entry = NotModifiable.FirstOrDefault(n => n.Element.ElementId == id.GetIdValue());
            if (entry == null) NotModifiable.Add(entry = new NotChanged { Element = locked });

            int before = entry.Kept.Count;
            Hold(doc, id, entry.Kept);
            // Only the pipes this call held, not the ones the entry already kept.
            dropped.AddRange(entry.Kept.Skip(before).Select(k => k.PipeId.MakeElementId()));
            // Drops an entry that this call created and that ended up holding nothing.
            if (entry.Kept.Count == 0 && !entry.ResultsNotSaved) NotModifiable.Remove(entry);
            return dropped;
        }

        /// <summary>Holds a pipe at its size — and a fitting's pipes, and the
        ///  pipes at the fittings of a pipe that isn't being resized.</summary>
        private void Hold(Document doc, ElementId id, List<KeptPipe> kept)
        {
            Element element = doc.GetElement(id);
            if (element is InsulationLiningBase il) { id = il.HostElementId; element = doc.GetElement(id); }

            var pipes = new List<ElementId>();
            // A pipe still being resized holds itself.
            if (SizeFor.ContainsKey(id)) pipes.Add(id);
            if (element is FamilyInstance) pipes.AddRange(PipesAt(doc, id));
            else if (element is Pipe && !SizeFor.ContainsKey(id))
                foreach (ElementId fitting in FittingsAt(doc, id)) pipes.AddRange(PipesAt(doc, fitting));

            // Keep reads SizeFor, so it has to run before the pipe is removed.
            foreach (ElementId resized in pipes.Distinct().Where(SizeFor.ContainsKey).ToList())
            {
                kept.Add(Keep(doc, resized));
                SizeFor.Remove(resized);
            }
        }

        /// <summary>Every pipe whose saved results or flow parameters the run
        ///  changes.</summary>
        private static HashSet<ElementId> ResultsChanging(PipeSizingRead read, PipeSizingRunResult run)
        {
            HashSet<ElementId> changed = PipeFlowParameters.Changing(read, run);

            foreach ((Pipe pipe, PipeSizingPipeData data, bool changes) in Results(read, run))
                if (changes) changed.Add(pipe.Id);

            return changed;
        }

        /// <summary>Every pipe the run reports on, and what it would put on
        ///  it: its loads and base load. The last item is whether that
        ///  differs from what's there now.</summary>
        private static IEnumerable<(Pipe pipe, PipeSizingPipeData data, bool changes)> Results(
            PipeSizingRead read, PipeSizingRunResult run)
        {
            var systemTypeOf = new Dictionary<string, string>();
            foreach (PipeSection s in read.Input.AllSections()) systemTypeOf[s.Id] = s.SystemTypeKey;

            foreach (PipeSizingResult p in run.Pipes)
            {
                if (!read.Pipes.TryGetValue(p.PipeId, out Pipe pipe) || !pipe.IsValidObject) continue;

                PipeSizingPipeData data;
                try { data = PipeInfo.ReadSizing(pipe); }
                catch (System.InvalidOperationException) { continue; }
                // Empty data counts as null, so a pipe with no data before or after counts as
                // unchanged.
                string was = data.IsEmpty ? null : data.ToJson();

                systemTypeOf.TryGetValue(p.PipeId, out string systemTypeKey);
                List<LoadCategory> categories = PipeSizingEngine.CategoriesFor(read.Input, systemTypeKey);
                data.Loads = categories.Select(c => new PipeSizingLoad
                {
                    Category = c.Name,
                    Value = p.Loads.FirstOrDefault(l => l.Key == c.Name).Value,
                }).ToList();
                data.BaseLoad = p.BaseLoad;

                string now = data.IsEmpty ? null : data.ToJson();
                // Whether anything changed is decided by comparing the JSON text before and after.
                yield return (pipe, data, was != now);
            }
        }

        /// <summary>Read before anything borrows, so the check afterwards has
        ///  something to be compared with: each pipe's centre, its segment
        ///  by unique id, and whether it had sizing settings.</summary>
        public static PipeSizingApply Plan(PipeSizingRead read, PipeSizingRunResult run)
        {
            var plan = new PipeSizingApply();
            foreach (PipeSizingResult p in run.Pipes)
                // Only pipes in their segment, with a sizing table, whose
                // size actually changes.
                if (!p.NotInSegment && p.GovernedBy != SizeGovernedBy.NoTable
                   && System.Math.Abs(p.SizeAfterFt - p.SizeBeforeFt) > 0.0005)
                    plan.SizeFor[read.Pipes[p.PipeId].Id] = p.SizeAfterFt;
            // With nothing to resize, no snapshot is taken, so Check later finds nothing to
            // report.
            if (plan.SizeFor.Count == 0) return plan;

            // Every pipe read is recorded, not only the resized ones, so merges and segment
            // changes anywhere in the run are caught.
            foreach (Pipe pipe in read.Pipes.Values)
            {
                XYZ point = null;
                // The midpoint of the pipe's curve, on the normalized parameter. It stays null
                // when it can't be found, and a vanished pipe then gets no MergedInto.
                try { point = MepCurveShared.CurveOf(pipe).Evaluate(0.5, true); } catch { }
                string unique = null;
                try { unique = pipe.PipeSegment?.UniqueId; } catch { }
                bool hadSettings = false;
                try { hadSettings = PipeInfo.ReadSizing(pipe).HasSettings; } catch { }
                plan.before.Add((pipe.Id, point, unique, hadSettings));
            }
            return plan;
        }

        /// <summary>A Diagnostics trailer: the errors, the elements they name,
        ///  and in a workshared model what the resize touches that another
        ///  user owns. Each element says whether it's borrowed, and by whom.</summary>
        private string Diagnose(Document doc, CollectErrors errors, int attempt)
        {
            var text = new StringBuilder();
            text.Append($" [Diagnostics: try {attempt}, {SizeFor.Count} pipes still being resized.");

            foreach (string message in errors.Texts.Distinct())
                text.Append($" Error: {message}");

            List<ElementId> named = errors.ElementIds.Distinct().ToList();
            // At most 30 elements are described, to keep the message bounded.
            text.Append(named.Count == 0
               ? " The errors named no element."
               : " Named: " + string.Join("; ", named.Take(30).Select(Describe)) + ".");

            if (doc.IsWorkshared)
            {
                // This runs after the holds, so only what is still being resized is looked at.
                List<ElementId> touched = Touched(doc).Where(OwnedByOther).ToList();
                text.Append(touched.Count == 0
                   ? " Nothing the resize touches is another user's."
                   : " Touched and another user's: " + string.Join("; ", touched.Take(30).Select(Describe)) + ".");
            }

            text.Append("]");
            return text.ToString();

            string Describe(ElementId id)
            {
                Element element = doc.GetElement(id);
                if (element == null) return $"{id.GetIdValue()} (gone)";

                var s = new StringBuilder();
                s.Append($"{id.GetIdValue()} {element.Category?.Name ?? element.GetType().Name}");
                try
                {
                    CheckoutStatus status = WorksharingUtils.GetCheckoutStatus(doc, id, out string owner);
                    s.Append($" {status}{(string.IsNullOrEmpty(owner) ? "" : " by " + owner)}, {WorksharingUtils.GetModelUpdatesStatus(doc, id)}");
                }
                catch { }
                if (SizeFor.ContainsKey(id)) s.Append(", being resized");
                if (NotModifiable.Any(n => n.Element.ElementId == id.GetIdValue())) s.Append(", held at the borrow");
                return s.ToString();
            }

            bool OwnedByOther(ElementId id)
            {
                try { return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser; }
                catch { return false; }
            }
        }

        /// <summary>A kept pipe: its diameter now, the one it was to get, and its length.</summary>
        private KeptPipe Keep(Document doc, ElementId id)
        {
            double kept = 0;
            // A pipe that can no longer be read reports a kept diameter of 0.
            try { kept = ((Pipe)doc.GetElement(id)).Diameter; } catch { }
            return new KeptPipe { PipeId = id.GetIdValue(), KeptFt = kept, WantedFt = SizeFor[id], LengthFt = LengthOf(doc, id) };
        }

        /// <summary>Every pipe kept at its size by a fitting not remade or a
        ///  pipe refused, once each.</summary>
        public List<KeptPipe> AllKept => FittingsNotRemade.SelectMany(f => f.Kept).Concat(PipesRefused.SelectMany(p => p.Kept))
            .GroupBy(k => k.PipeId).Select(g => g.First()).ToList();

        private static List<ElementId> FittingsAt(Document doc, ElementId pipeId)
        {
            var fittings = new List<ElementId>();
            if (!(doc.GetElement(pipeId) is Pipe pipe)) return fittings;
            foreach (Connector end in MepCurveShared.EndConnectors(pipe, Domain.DomainPiping))
                foreach (Connector partner in MepCurveShared.Partners(end))
                {
                    if (!(partner.Owner is FamilyInstance fi)) continue;
                    fittings.Add(fi.Id);
                    // The fittings at a transition's ends come with it.
                    if (!(fi.MEPModel is MechanicalFitting mf) || mf.PartType != PartType.Transition) continue;
                    foreach (Connector fend in MepCurveShared.EndConnectors(fi, Domain.DomainPiping))
                        foreach (Connector fpartner in MepCurveShared.Partners(fend))
                            if (fpartner.Owner is FamilyInstance other && other.Id != fi.Id) fittings.Add(other.Id);
                }
            return fittings.Distinct().ToList();
        }

        /// <summary>The pipes joined to one fitting's ends, and — through a
        ///  transition at an end — the pipes joined to the transition.</summary>
        private static List<ElementId> PipesAt(Document doc, ElementId fittingId)
        {
            var pipes = new List<ElementId>();
            if (!(doc.GetElement(fittingId) is FamilyInstance fitting)) return pipes;
            foreach (Connector end in MepCurveShared.EndConnectors(fitting, Domain.DomainPiping))
                foreach (Connector partner in MepCurveShared.Partners(end))
                {
                    // Pipes are collected through at most one transition, not a chain of fittings.
                    if (partner.Owner is Pipe p) { pipes.Add(p.Id); continue; }
                    if (partner.Owner is FamilyInstance mid && mid.MEPModel is MechanicalFitting mf
                       && mf.PartType == PartType.Transition)
                        foreach (Connector far in MepCurveShared.EndConnectors(mid, Domain.DomainPiping))
                            foreach (Connector fp in MepCurveShared.Partners(far))
                                if (fp.Owner is Pipe q) pipes.Add(q.Id);
                }
            return pipes.Distinct().ToList();
        }

        // ── Save ──────────────────────────────────────────────────────────

        /// <summary>Writes what the run reports onto the pipes, and the flow
        ///  parameters. If Revit rolls that back, the save is tried again
        ///  without the flow parameters. Returns null, or what went wrong.</summary>
        public string SaveResults(Document doc, string name, PipeSizingRead read, PipeSizingRunResult run)
        {
            string problem = TrySaveResults(doc, name, read, run, flows: true, out string flowProblem);
            // The first save worked, and its flow-parameter problem, or null, is all there is to
            // report.
            if (problem == null) return flowProblem;

            // The whole save failed — Revit rolls a failed transaction back
            // in full — so it is tried again without the flow parameters.
            if (TrySaveResults(doc, name, read, run, flows: false, out _) == null)
                return "Revit rolled back writing the flow parameters, so they weren't written; "
                    + "the pipes' loads were saved. " + problem;
            return "Revit rolled back saving the pipes' loads and flows, so Element Edit "
                + "shows the loads of the last sizing and the flow parameters are the old "
                + "ones. " + problem;
        }

        private string TrySaveResults(Document doc, string name, PipeSizingRead read, PipeSizingRunResult run,
           bool flows, out string flowProblem)
        {
            flowProblem = null;
            CalcProgress.Phase("save", flows ? "Saving the pipes' loads and flows" : "Saving the pipes' loads", run.Pipes.Count);
            var errors = new CollectErrors();
            string problem;
            var elementIds = new List<string>();

            using (Transaction t = new Transaction(doc, name))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(errors);
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                foreach ((Pipe pipe, PipeSizingPipeData data, bool changes) in Results(read, run))
                {
                    CalcProgress.Step();
                    // Pipes whose results couldn't be borrowed are left as they are, as are pipes
                    // with nothing new.
                    if (changes && !resultsSkipped.Contains(pipe.Id)) PipeInfo.WriteSizing(pipe, data);
                }

                if (flows)
                {
                    flowProblem = PipeFlowParameters.Write(doc, read, run, resultsSkipped);
                }

                if (t.Commit() == TransactionStatus.Committed) return null;
                problem = errors.Texts.FirstOrDefault() ?? "An error it could not resolve.";
                // At most 10 element ids go into the message.
                elementIds = errors.ElementIds.Distinct().Take(10).Select(id => id.GetIdValue().ToString()).ToList();
            }
            return "Revit's reason: " + problem
               + (elementIds.Count > 0 ? " (elements " + string.Join(", ", elementIds) + ")" : "");
        }

        /// <summary>Compares the model with what was read before: pipes gone
        ///  (and the pipe now at their centre), sizes not taken, and segments
        ///  changed.</summary>
        public void Check(Document doc)
        {
            foreach ((ElementId id, XYZ point, string segment, bool hadSettings) in before)
            {
                // A pipe that has gone is looked for at its old centre, to find the pipe it became
                // part of.
                if (!(doc.GetElement(id) is Pipe pipe) || !pipe.IsValidObject)
                {
                    MergedPipes.Add(new MergedPipe
                    {
                        PipeId = id.GetIdValue(),
                        MergedInto = point != null ? PipeAt(doc, point)?.Id.GetIdValue() : (long?)null,
                        HadSizingSettings = hadSettings,
                    });
                    continue;
                }
                // Compared with SizeFor after the holds, so held pipes are not reported as sizes
                // not taken.
                if (SizeFor.TryGetValue(id, out double want) && Math.Abs(pipe.Diameter - want) > 0.0005)
                    SizesNotTaken.Add(new SizeNotTaken { PipeId = id.GetIdValue(), WantedFt = want, NowFt = pipe.Diameter });

                PipeSegment now = null;
                try { now = pipe.PipeSegment; } catch { }
                // A pipe whose segment couldn't be read before is not compared.
                if (segment != null && now?.UniqueId != segment)
                    SegmentChanges.Add(new SegmentChange
                    {
                        PipeId = id.GetIdValue(),
                        SegmentBefore = RoomToolsShared.SafeName(doc.GetElement(segment)),
                        SegmentNow = now != null ? RoomToolsShared.SafeName(now) : null,
                    });
            }
        }

        private static Pipe PipeAt(Document doc, XYZ p)
        {
            foreach (Pipe pipe in new FilteredElementCollector(doc).OfClass(typeof(Pipe))
                .WherePasses(new BoundingBoxContainsPointFilter(p, 0.5)).Cast<Pipe>())
            {
                try { if (MepCurveShared.CurveOf(pipe).Distance(p) < 0.010) return pipe; } catch { }
            }
            return null;
        }

        private static double LengthOf(Document doc, ElementId id)
        {
            // Returns 0 when the element isn't a readable curve.
            try { return MepCurveShared.CurveOf((MEPCurve)doc.GetElement(id)).Length; }
            catch { return 0; }
        }
    }
}
