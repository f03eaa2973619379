using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The ownership model for MCP writes: is a parameter FireBIM's to manage, and if it is not,
    /// what should be used instead.
    /// 
    /// The set of managed outputs is taken straight from DMP's Guid constants rather than from a
    /// second list that would need maintaining.
    /// </summary>
    internal static class ManagedParameters
    {
        /// <summary>
        /// Every Guid DMP declares as a public static field. Built from DMP so it cannot drift from it.
        /// </summary>
        private static readonly HashSet<Guid> _managedGuids = BuildManagedGuidSet();

        /// <summary>
        /// Runs from the static field initializer, so anything thrown here would make the whole
        /// class unusable; a field whose value cannot be read is skipped instead. The set also
        /// collapses two fields that hold the same Guid.
        /// </summary>
        private static HashSet<Guid> BuildManagedGuidSet()
        {
            var set = new HashSet<Guid>();
            foreach (FieldInfo f in typeof(DMP).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // The type must be exactly Guid, so fields of any other type, including Guid?, are
                // not part of the managed set.
                if (f.FieldType != typeof(Guid)) continue;
                try { set.Add((Guid)f.GetValue(null)); }
                catch { }
            }
            return set;
        }

        private const string WireGuidance =
            "FireBIM does its own conductor sizing and never writes Revit's wire parameters, so what is in them is stale. " +
            "Set the wire size with set_circuit (wireSize), or change the cable itself with edit_wire_settings op cable_types. " +
            "Read the result from describe_circuit's `wireSizeComputed`.";

        // ---- FireBIM's own native-parameter vocabulary ------------------------------
        //
        // FireBIM repurposes several of Revit's NATIVE parameters for its own meaning. These parameters
        // are not DMP constants, so they are kept here as rules.
        //
        // Keyed by BuiltInParameter, not by name: names are translated.
        internal sealed class NativeParameterRule
        {
            public string Name;
            /// <summary>Hides the parameter from discovery.</summary>
            public bool Hide;
            public string ScheduleReplacement;
            public string Guidance;
            public string FamilyGuidance;
        }

        private static readonly Dictionary<BuiltInParameter, NativeParameterRule> _nativeRules = new();
        
        /// <summary>
        /// The computed parameters a family ships with, keyed by their shared-parameter GUID: parameter
        /// NAMES are translated, the GUID is not.
        /// </summary>
        private static readonly Dictionary<Guid, string> _familyComputedParameters = new();

        /// <summary>
        /// Which guidance a parameter gets depends on the DOCUMENT it lives on: on a family document the
        /// family guidance (falling back to the rule's own), on a project that has not been set up for
        /// FireBIM a pointer to initialize_project first, and otherwise the rule's guidance.
        /// </summary>
        private static string Guidance(NativeParameterRule rule, Document doc,
            Func<Document, bool> isDmProject, Func<Document, bool> isDmFamily)
        {
            // A null rule gets null guidance, with no fallback text.
            if (rule == null) return null;

            // The family check comes first, so a family document never gets the initialize_project
            // pointer, whatever isDmProject would say.
            if (doc != null && doc.IsFamilyDocument)
                return FamilyGuidance(rule, doc, isDmFamily) ?? rule.Guidance;

            // A null document counts as set up and gets the rule's plain guidance. The predicate
            // is therefore never called with null.
            if (doc == null || isDmProject(doc)) return rule.Guidance;

            // The rule's own guidance is still appended after the setup pointer, so the next step
            // after initializing is not lost.
            return $"This project has not been set up for {McpServerHost.Product} yet, which is the first thing to fix: " +
                   $"initialize_project sets it up (a permanent change to the model), then do the electrical design through the product's own tools rather than through Revit's parameters. Once it is set up: {rule.Guidance}";
        }

        /// <summary>
        /// The family-side guidance of a rule for a family document. Returns null when there is no family
        /// guidance to give, so the caller falls back explicitly.
        /// </summary>
        public static string FamilyGuidanceFor(NativeParameterRule rule, Document famDoc) =>
            FamilyGuidance(rule, famDoc, DocumentTarget.IsDmFamily);

        private static string FamilyGuidance(NativeParameterRule rule, Document famDoc,
            Func<Document, bool> isDmFamily)
        {
            // Null means there is no family text to give, and the caller chooses the fallback
            // (Guidance uses rule.Guidance).
            if (rule?.FamilyGuidance == null) return null;
            // A null family document gets the plain family guidance, without the setup preamble.
            if (famDoc == null || isDmFamily(famDoc)) return rule.FamilyGuidance;

            return $"This family has not been set up for {McpServerHost.Product} yet, which comes first, and it takes a WRITE: " +
                   $"set_family_type on this family initializes it for {McpServerHost.Product} as a side effect of the first write " +
                   "(setting `deviceType` is the natural one, and it is a prerequisite below anyway). " +
                   "describe_family_type will NOT do it — it is read-only and rolls its own initialization back, " +
                   "so it can report the settings without ever persisting the setup. The family must be writable. " +
                   $"Then: {rule.FamilyGuidance}";
        }

        /// <summary>
        /// Is this a FireBIM-managed output? Only a SHARED parameter can be, in this product: the managed
        /// set is defined by GUID.
        /// </summary>
        public static bool IsManagedOutput(Parameter p)
        {
            // Sharedness is checked before p.GUID is read, because the Revit API defines GUID only
            // for shared parameters. A failed read counts as not managed.
            if (p == null || !p.IsShared) return false;
            try { return _managedGuids.Contains(p.GUID); }
            catch { return false; }
        }

        /// <summary>
        /// The same set, keyed by GUID — for a FAMILY, where the shared GUID is what there is to look up.
        /// </summary>
        public static bool IsManagedGuid(Guid guid)
        {
            try { return _managedGuids.Contains(guid); }
            catch { return false; }
        }

        public static bool TryGetSetPanelField(Parameter p, out string fieldKey) { fieldKey = null; return false; }
        
        public static bool TryGetNativeRule(Parameter p, out NativeParameterRule rule)
        {
            rule = null;
            // A null parameter, or a definition that is not an InternalDefinition, gives false
            // with rule left null.
            if (!(p?.Definition is InternalDefinition id)) return false;
            return TryGetNativeRule(id.BuiltInParameter, out rule);
        }

        public static bool TryGetNativeRule(BuiltInParameter bip, out NativeParameterRule rule)
        {
            rule = null;
            try { return _nativeRules.TryGetValue(bip, out rule); }
            catch { return false; }
        }

        /// <summary>The family side: only a rule that carries family guidance counts.</summary>
        public static bool TryGetNativeRule(FamilyParameter fp, out NativeParameterRule rule)
        {
            rule = null;
            if (!(fp?.Definition is InternalDefinition id)) return false;
            if (!TryGetNativeRule(id.BuiltInParameter, out NativeParameterRule r)) return false;
            // A rule without family guidance does not exist on the family side, so
            // TryGetHiddenFamilyRule ignores it even when Hide is set.
            if (r.FamilyGuidance == null) return false;
            rule = r;
            return true;
        }

        /// <summary>
        /// The computed parameters a family ships with, looked up by the shared GUID, which is
        /// locale-invariant where the name is not.
        /// </summary>
        public static bool TryGetFamilyComputedParameter(FamilyParameter fp, out string guidance)
        {
            guidance = null;
            // The "== true" turns the null from fp?.IsShared into false, so fp.GUID is read only
            // on a non-null shared parameter.
            try { return fp?.IsShared == true && _familyComputedParameters.TryGetValue(fp.GUID, out guidance); }
            catch { return false; }
        }

        /// <summary>
        /// The family-side rule of a parameter that is hidden from discovery.
        /// </summary>
        public static bool TryGetHiddenFamilyRule(FamilyParameter fp, out NativeParameterRule rule)
        {
            rule = null;
            // Both must hold: the rule must have family guidance and Hide must be set. Otherwise
            // rule stays null.
            if (!TryGetNativeRule(fp, out NativeParameterRule r) || !r.Hide) return false;
            rule = r;
            return true;
        }

        /// <summary>
        /// The rule of a parameter that is hidden from discovery, or null.
        /// </summary>
        public static NativeParameterRule GetHiddenRule(Parameter p)
        {
            return TryGetNativeRule(p, out NativeParameterRule r) && r.Hide ? r : null;
        }

        /// <summary>
        /// Guidance with its two predicates memoized per document, for the loops that call it per parameter.
        /// </summary>
        internal sealed class GuidanceScope
        {
            /// <summary>
            /// There are two memos because one document key is asked two different questions.
            /// Answers are never refreshed, so a document set up while the scope lives keeps its
            /// earlier answer.
            /// </summary>
            private readonly Dictionary<string, bool> _project = new();
            private readonly Dictionary<string, bool> _family = new();

            public string For(NativeParameterRule rule, Document doc) => Guidance(rule, doc, IsDmProject, IsDmFamily);
            public string ForFamily(NativeParameterRule rule, Document famDoc) => FamilyGuidance(rule, famDoc, IsDmFamily);

            private bool IsDmProject(Document doc) => Memo(_project, doc, DocumentTarget.IsDmProject);

            private bool IsDmFamily(Document doc) => Memo(_family, doc, DocumentTarget.IsDmFamily);

            // A doc can be invalid by the time its guidance is asked for, in which case its key is
            // unreadable: such a key is simply not memoized, and the predicate is the answer.
            private static bool Memo(Dictionary<string, bool> memo, Document doc, Func<Document, bool> read)
            {
                string key;
                try { key = DocumentTarget.DocKey(doc); }
                catch { return read(doc); }
                if (memo.TryGetValue(key, out bool v)) return v;
                // The assignment yields the stored value. For example, 200 parameters on one
                // document run each predicate once, not 200 times.
                return memo[key] = read(doc);
            }
        }

        /// <summary>
        /// Guidance for one parameter on the given document.
        /// </summary>
        public static string GuidanceFor(NativeParameterRule rule, Document doc) =>
            Guidance(rule, doc, DocumentTarget.IsDmProject, DocumentTarget.IsDmFamily);

        public static string OutputGuidance(Parameter p, Element host) => null;
    }
}
