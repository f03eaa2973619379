using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ZallaNix.PipeSizing;

/// Keep the family's stored data consistent with changes made in the editor
/// itself: a connector added or deleted (the stored rows would point at
/// nothing), and a family type added, renamed or deleted (each change is
/// applied to the load values through ConnectorLoadsReconcile).
public static class ConnectorLoadsTracker
{
        /// What a connector-load family document looked like at the last look:
        /// its family types, its current type, and whether it carried our data
        /// at all.
        private sealed class State
        {
                public bool HasLoads;
                public List<string> Types;
                public string CurrentType;
        	public bool ConnectorsChanged;
        	public readonly List<(List<string> Before, List<string> After, string Current)>
        	    TypeChanges = new();
        }

        /// <summary>
        /// One entry per family document seen. DocumentClosing removes it, so a document reopened
        /// later is taken as a fresh baseline.
        /// </summary>
        private static readonly Dictionary<Document, State> states = new();

        /// True while we ourselves commit a change to a family document, so the
        /// tracker ignores the DocumentChanged that commit raises.
        public static bool Suspended;

        public static void Register(UIControlledApplication application)
        {
		application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentSaving += OnDocumentSaving;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.Idling += OnIdling;
        }

        static List<string> TypeNames(Document doc) =>
            doc.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name).ToList();

        static State Snapshot(Document doc)
        {
            var state = new State { Types = TypeNames(doc), CurrentType = doc.FamilyManager.CurrentType?.Name };
            try
            {
                state.HasLoads = ConnectorLoadsFamily.Stored(doc) != null;
            }
            catch (InvalidOperationException)
            {
                // its data fails validation: not ours while it stays that way
            }
            states[doc] = state;
            return state;
        }

	/// Record what the editor changed in a family document carrying our
	/// data: type changes, and that the connectors may have changed.
	private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
	{
		try
		{
			var doc = e.GetDocument();
			// Non-family documents are never tracked. While Suspended, nothing is recorded and the
			// stored Types stay as they were.
			if (doc is null || !doc.IsFamilyDocument || Suspended) return;
			if (!states.TryGetValue(doc, out var state))
			{
				// The first sighting only records the document. Whatever this transaction changed
				// becomes the baseline rather than a change.
				Snapshot(doc);
				return;
			}
			var types = TypeNames(doc);
			var current = doc.FamilyManager.CurrentType?.Name;
			// This name must match the transaction Flush opens. Otherwise Flush's own commit would
			// count as an editor change and be flushed again on the next idle.
			if (e.GetTransactionNames().Contains("ZentaNo connector loads"))
			{
				// our own write: the document carries the data from now on
				state.HasLoads = true;
			}
			else if (state.HasLoads)
			{
				// Any change to the type-name list counts: add, delete, rename or reorder. The
				// current type is stored as it was before the change.
				if (!types.SequenceEqual(state.Types))
					state.TypeChanges.Add((state.Types, types, state.CurrentType));
				// Any other transaction may have touched connectors. Flush compares the JSON
				// before and after, so a transaction that changed nothing writes nothing.
				state.ConnectorsChanged = true;
			}
			// Updated even for documents without our data, so later changes are measured from the
			// latest state.
			state.Types = types;
			state.CurrentType = current;
		}
		catch (Exception ex)
		{
                DMCommand.LogHandledException("ConnectorLoadsTracker.DocumentChanged", ex);
		}
        }

	private static void OnIdling(object? sender, IdlingEventArgs e)
	{
		// Only the active document is flushed on idling. Other open family documents wait until
		// they become active or are saved.
		var doc = (sender as UIApplication)?.ActiveUIDocument?.Document;
		if (doc is not { IsFamilyDocument: true } || Suspended) return;
		// A family document not seen before is recorded as soon as it is seen.
		if (!states.ContainsKey(doc)) { Snapshot(doc); return; }
		Flush(doc);
	}

        /// Write the accumulated changes before the family document is saved.
        private static void OnDocumentSaving(object? sender, DocumentSavingEventArgs e)
        {
            if (e.Document is { IsFamilyDocument: true } doc && !Suspended)
            {
                Flush(doc);
            }
        }

        private static void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            if (e.Document is { } doc)
                states.Remove(doc);
        }

	/// Apply the accumulated type changes to the data. With forget, the type
	/// changes and the connector change are cleared afterwards.
	public static void TakeTypeChanges(Document doc, ConnectorLoadsData data, bool forget = true)
	{
		if (!states.TryGetValue(doc, out var state)) return;
		// Changes are applied in the order recorded. Each one's Before is the previous one's
		// After, so reordering would apply a rename to names that no longer exist.
		foreach (var (before, after, current) in state.TypeChanges)
			ConnectorLoadsReconcile.ApplyTypeChange(data, before, after, current);
		if (forget)
		{
			state.TypeChanges.Clear();
			state.ConnectorsChanged = false;
		}
	}

	public static void Flush(Document doc)
	{
		if (!states.TryGetValue(doc, out var state) || !state.HasLoads) return;
		if (state.TypeChanges.Count == 0 && !state.ConnectorsChanged) return;
		try
		{
			// Only written while no transaction is open and the document can
			// be written at all.
			if (doc.IsModifiable || doc.IsReadOnly) return;
            var data = ConnectorLoadsFamily.Stored(doc);
            // Changes that cannot be applied are dropped, or every idle would try them again.
            if (data is null || data.IsNewerVersion)
            {
                state.TypeChanges.Clear();
                state.ConnectorsChanged = false;
                return;
            }
		// Snapshot used to skip the transaction when reconciling changed nothing.
		var before = data.ToJson();
		// This clears the pending type changes and the connector flag before the write below.
		TakeTypeChanges(doc, data, forget: true);
		var connectors = ConnectorLoadsFamily.PipeConnectors(doc)
		    .Select(c => ConnectorLoadsFamily.Read(doc, c)).ToList();
		ConnectorLoadsReconcile.Connectors(data, connectors, false);
		if (data.ToJson() != before)
		{
			using var transaction = new Transaction(doc, "ZentaNo connector loads");
			transaction.Start();
			FamilyInfo.WriteConnectorLoads(doc.OwnerFamily, data);
			transaction.Commit();
		}
	}
	catch (Exception ex)
	{
		DMCommand.LogHandledException("ConnectorLoadsTracker.Flush", ex);
	}
}
}
