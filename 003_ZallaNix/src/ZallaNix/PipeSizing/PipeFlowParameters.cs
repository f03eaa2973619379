/*
 * Writes each sized pipe's flow and three flow labels into four shared parameters on the Revit
 * pipe. Write first makes sure the parameters exist and are bound to the pipe category, doing this
 * inside a sub-transaction and loading any missing definitions from a shared parameters file
 * beside the add-in assembly. It then walks the run's pipes through Each and sets only the values
 * that differ from what is stored. Changing walks the same Each sequence with the same Differs
 * test, so it reports which pipes Write would touch. A SubTransaction needs an open transaction on
 * the document, so Write must be called inside one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Puts the number that drove each pipe's size onto the pipe as shared parameters.
    /// </summary>
    public static class PipeFlowParameters
    {
        /// <summary>
        /// Folder of the running assembly, or an empty string when GetDirectoryName gives null, in
        /// which case the file name later resolves against the current directory.
        /// </summary>
        private static string AddinFolder =>
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";

        // ============================================================================================
        // What goes on a pipe
        // ============================================================================================

        /// <summary>
        /// A combined run may list a pipe once per fixture group it serves. The entry with the largest size
        /// is kept, so the pipe's parameters are written once.
        /// </summary>
        public static List<PipeSizingResult> PipesOnce(PipeSizingRunResult run)
        {
            // GroupBy keeps groups in first-seen order, and the sort is stable. For example, a
            // pipe listed at 0.0833 ft and at 0.1667 ft keeps the 0.1667 entry, and on a tie the
            // earlier entry wins.
            return run.Pipes
                .GroupBy(p => p.PipeId)
                .Select(g => g.OrderByDescending(p => p.SizeAfterFt).First())
                .ToList();
        }

        /// <summary>
        /// The values for one pipe. The order InOrder gives must match Defs, because Write and
        /// Changing pair them by index.
        /// </summary>
        public class FlowValues
        {
            public double Flow;
            public string Label;
            public string Step1Label;
            public string Step2Label;

            /// <summary>In the order the parameters were created - ABIM_Flow is a number, the other three words.</summary>
            public object[] InOrder => new object[] { Flow, Label, Step1Label, Step2Label };
        }

        /// <summary>
        /// Flow is the raw base load, and the label is the sizing unit for that load. The two step
        /// labels come from the converted loads, using the categories for the pipe's system type.
        /// </summary>
        public static FlowValues Values(List<LoadCategory> categories, PipeSizingResult result) => new FlowValues
        {
            Flow = result.BaseLoad,
            Label = PipeFlow.SizingUnit(categories, result.BaseLoad),
            Step1Label = PipeFlow.Step(categories, result.ConvertedLoads, 1),
            Step2Label = PipeFlow.Step(categories, result.ConvertedLoads, 2)
        };

        // ============================================================================================
        // The parameters, made and bound once
        // ============================================================================================

        // Every write comes out in the same order, and every set is skipped when the value is already there.
        private static readonly (Guid Guid, string Name)[] Defs =
        {
            (DMP.ABIM_Flow, "ABIM_Flow"),
            (DMP.ABIM_FlowLabel, "ABIM_FlowLabel"),
            (DMP.ABIM_FlowStep1Label, "ABIM_FlowStep1Label"),
            (DMP.ABIM_FlowStep2Label, "ABIM_FlowStep2Label")
        };

        /// <returns>Null on success, else a message to show.</returns>
        public static string Write(Document doc, PipeSizingRead read, PipeSizingRunResult run,
                                   ICollection<ElementId>? skip = null)
        {
            string? error = null;
            using (SubTransaction sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    // Binding runs in its own sub-transaction and is rolled back when Bind returns
                    // a message, so a half-finished set of bindings is not kept.
                    error = Bind(doc);
                    if (error == null) sub.Commit(); else sub.RollBack();
                }
                catch (Exception ex)
                {
                    // The rollback is wrapped so that its own failure cannot replace the message
                    // built below.
                    try { sub.RollBack(); } catch { }
                    error = "The flow parameters could not be added to the project: " + ex.Message;
                }
            }
            // When binding failed, no pipe is written.
            if (error != null) return error;

            foreach ((Pipe pipe, FlowValues values) in Each(read, run))
            {
                // Pipes the caller lists in skip keep their current values.
                if (skip != null && skip.Contains(pipe.Id)) continue;
                object[] row = values.InOrder;
                // Each parameter is written separately. Set itself skips missing, read-only and
                // unchanged parameters.
                for (int i = 0; i < Defs.Length; i++) Set(pipe, Defs[i].Guid, row[i]);
            }
            return null;
        }

        /// <summary>Each valid pipe of the run with the values it should carry.</summary>
        private static IEnumerable<(Pipe, FlowValues)> Each(PipeSizingRead read, PipeSizingRunResult run)
        {
            Dictionary<string, string?> systemTypeOf = new Dictionary<string, string?>();
            // Maps each section Id to its system type key. A later section with the same Id
            // overwrites an earlier one.
            foreach (PipeSection s in read.Input.AllSections()) systemTypeOf[s.Id] = s.SystemTypeKey;

            foreach (PipeSizingResult result in PipesOnce(run))
            {
                // Results whose pipe is not in the read, or whose element is no longer valid, are
                // dropped silently.
                if (!read.Pipes.TryGetValue(result.PipeId, out Pipe pipe) || !pipe.IsValidObject) continue;
                // A pipe with no section leaves systemTypeKey null, and that null is passed on to
                // CategoriesFor.
                systemTypeOf.TryGetValue(result.PipeId, out string? systemTypeKey);
                yield return (pipe, Values(PipeSizingEngine.CategoriesFor(read.Input, systemTypeKey), result));
            }
        }

        /// <summary>Which pipes Write will change.</summary>
        public static HashSet<ElementId> Changing(PipeSizingRead read, PipeSizingRunResult run)
        {
            HashSet<ElementId> ids = new HashSet<ElementId>();
            foreach ((Pipe pipe, FlowValues values) in Each(read, run))
            {
                object[] row = values.InOrder;
                for (int i = 0; i < Defs.Length; i++)
                {
                    Parameter p = pipe.get_Parameter(Defs[i].Guid);
                    // && binds tighter than ||. A missing parameter counts as a change because
                    // Write binds it before setting it. A read-only one never counts, which
                    // matches Set.
                    if (p == null || !p.IsReadOnly && Differs(p, row[i]))
                    {
                        ids.Add(pipe.Id);
                        break;
                    }
                }
            }
            return ids;
        }

        private static void Set(Element e, Guid guid, object value)
        {
            Parameter p = e.get_Parameter(guid);
            if (p == null || p.IsReadOnly || !Differs(p, value)) return;
            // A null string is written as an empty one.
            if (value is double d) p.Set(d); else p.Set((string)value ?? "");
        }

        private static bool Differs(Parameter p, object value)
        {
            if (value is double d)
            {
                // A number differs when the parameter does not store a double, has no value, or is
                // more than 1e-6 away. For example, 2.0000004 stored against 2.0 is treated as
                // equal and is not rewritten.
                return !(p.StorageType == StorageType.Double && p.HasValue) || Math.Abs(p.AsDouble() - d) > 1e-6;
            }
            // Null and empty strings compare as equal.
            return (p.AsString() ?? "") != ((string)value ?? "");
        }

        private static string? Bind(Document doc)
        {
            Category category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves);
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            List<(Guid Guid, string Name)> added = new List<(Guid, string)>();

            foreach ((Guid guid, string name) in Defs)
            {
                SharedParameterElement? sp = SharedParameterElement.Lookup(doc, guid);
                InternalDefinition? def = sp?.GetDefinition();
                // Definitions not yet in the document are collected here and loaded from the file
                // after this loop.
                if (def == null) { added.Add((guid, name)); continue; }

                ElementBinding? existing = doc.ParameterBindings[def] as ElementBinding;
                if (existing != null && existing.Categories.Contains(category))
                {
                    continue;
                }

                CategorySet categories = app.Create.NewCategorySet();
                // The categories the parameter is already bound to are copied in, so that
                // rebinding adds pipes without dropping the others.
                if (existing != null) foreach (Category c in existing.Categories) categories.Insert(c);
                categories.Insert(category);
                // The parameter keeps its existing group where one can be read.
                ForgeTypeId group = GroupOf(def);
                bool ok = existing != null
                    ? doc.ParameterBindings.ReInsert(def, app.Create.NewInstanceBinding(categories), group)
                    : doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(categories), group);
                if (!ok) return "Revit would not add " + name + " to pipes.";
            }

            // When every definition is already in the document, the shared parameters file is
            // never opened.
            if (added.Count == 0) return null;

            string fileName = Path.Combine(AddinFolder, "AeroAquaBIM Shared Parameters.txt");
            if (!File.Exists(fileName)) return "The shared parameters file is missing.\n\nFile Location: " + fileName;

            // The application's shared parameters file is swapped for this call, and the finally
            // block restores it even on the early returns.
            string original = app.SharedParametersFilename;
            try
            {
                app.SharedParametersFilename = fileName;
                DefinitionFile? file = DMUtil.OpenSharedParameterFile(app, "Calculate");
                if (file == null) return "Unable to open the shared parameters file.\n\nFile Location: " + fileName;

                Dictionary<Guid, ExternalDefinition> defs = new Dictionary<Guid, ExternalDefinition>();
                // Definitions from every group are indexed by GUID. A GUID found twice keeps its
                // last definition.
                foreach (DefinitionGroup g in file.Groups)
                    foreach (Definition d in g.Definitions)
                        if (d is ExternalDefinition ed) defs[ed.GUID] = ed;

                foreach ((Guid guid, string name) in added)
                {
                    if (!defs.TryGetValue(guid, out ExternalDefinition? ext))
                        return name + " is missing from the shared parameters file.\n\nFile Location: " + fileName;

                    CategorySet categories = app.Create.NewCategorySet();
                    categories.Insert(category);
                    // Newly loaded parameters are bound as instance parameters to pipes only, in
                    // the Mechanical group.
                    if (!doc.ParameterBindings.Insert(ext, app.Create.NewInstanceBinding(categories), GroupTypeId.Mechanical))
                        return "Revit would not add " + name + " to the project. "
                            + "Is there already a project parameter with that name?";
                }
            }
            finally
            {
                try { app.SharedParametersFilename = original ?? ""; } catch { }
            }
            return null;
        }

        private static ForgeTypeId GroupOf(InternalDefinition? def)
        {
            try
            {
                // Falls back to Mechanical when the definition is null, its group is empty, or
                // reading the group throws.
                ForgeTypeId? g = def?.GetGroupTypeId();
                if (g != null && !g.Empty()) return g;
            }
            catch { }
            return GroupTypeId.Mechanical;
        }
    }
}
