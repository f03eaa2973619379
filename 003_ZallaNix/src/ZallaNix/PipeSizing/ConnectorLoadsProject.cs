using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using static ZallaNix.PipeSizing.ConnectorLoadNames;
using static ZallaNix.Utilities.Extensions.DmExtensions;

namespace ZallaNix.PipeSizing;

/// One family opened for its load mapping. The family is opened into a
/// detached working document of the project (EditFamily), and the document
/// is loaded back into the project when the mapping ends.
public sealed class ConnectorLoadsProject : IDisposable
{
    /// The transaction group the family is loaded back in.
    public const string ReloadName = "Family Edit";

    /// The refusal for Revit's own pipe fittings and accessories.
    public const string FittingRefusal = "Selected family category is not supported.";

    /// The family's project.
    public readonly Document ProjectDoc;

    /// The family being mapped, as the project has it.
    public readonly Family Family;

    /// The detached working document of the family.
    public Document FamilyDoc { get; private set; }

    /// The family as it was loaded back into the project.
    public Family Loaded { get; private set; }

    /// Whether anything in the family document has been changed, by Undo too:
    /// the data is compared to what was opened, not to whether a change was
    /// reported. True only after the family document reported a change.
    public bool Changed =>
        sawChange && Snapshot(FamilyDoc) != opened;

    /// The family document reported a change.
    bool sawChange;

    /// The snapshot of the family document taken when it was opened.
    string opened;

    EventHandler<DocumentChangedEventArgs> watcher;

    private ConnectorLoadsProject(Document projectDoc, Family family)
    {
        ProjectDoc = projectDoc;
        Family = family;
    }

    /// The fixture behind an element the user picked: a family instance with
    /// a pipe connector that is not a fitting or accessory. Null otherwise.
    public static FamilyInstance FixtureOf(Element? e)
    {
        var instance = e is null ? null : DMUtil.GetFamilyInstanceFromElement(e);
        return instance is not null && !IsFittingOrAccessory(instance.Category) && HasPipeConnector(instance)
            ? instance
            : null;
    }

    /// Revit's own pipe fittings and accessories are not mapped.
    public static bool IsFittingOrAccessory(Category? category)
    {
        if (category is null) return false;
        var value = category.Id.GetIdValue();
        return value is (long)BuiltInCategory.OST_PipeFitting
            or (long)BuiltInCategory.OST_PipeAccessory;
    }

    public static bool IsFittingOrAccessory(Element? e)
    {
        var instance = e is null ? null : DMUtil.GetFamilyInstanceFromElement(e);
        return instance is not null && IsFittingOrAccessory(instance.Category);
    }

    /// Whether the family instance carries at least one pipe-domain connector.
    public static bool HasPipeConnector(FamilyInstance fi)
    {
        ConnectorSet? connectors;
        // A connector manager that throws counts as having no pipe connector.
        try { connectors = fi.MEPModel?.ConnectorManager?.Connectors; }
        catch { return false; }
        return connectors is not null
            && connectors.Cast<Connector>().Any(c => c.Domain == Domain.DomainPiping);
    }

    /// Why the family cannot be edited, or null when it can.
    public static string? Refusal(Document projectDoc, Family family)
    {
        if (family is null || !family.IsValidObject)
            return "The selected item is not an instance of a loadable family.";
        if (!family.IsEditable || family.IsInPlace)
            return $"The family \"{family.Name}\" can't be edited: it is a system family or an in-place family.";
        if (IsFittingOrAccessory(family.FamilyCategory))
            return FittingRefusal;
        foreach (Document other in projectDoc.Application.Documents)
        {
            // A family document's title may carry the file extension; names are compared without
            // it and case-insensitively.
            if (other is { IsValidObject: true, IsFamilyDocument: true }
                && string.Equals(Path.GetFileNameWithoutExtension(other.Title), family.Name,
                    StringComparison.OrdinalIgnoreCase))
                return $"The family \"{family.Name}\" is already open in the family editor. Close it and try again, or run Family Edit there.";
        }
        return null;
    }

    public static string? Checkout(Document projectDoc, Family family) =>
        CheckoutOrRefuse(projectDoc, family)?.Message;

    /// In a workshared project, borrow the family, its types and the pipes
    /// joined to its fixtures; the refusal when any of them can't be had,
    /// else null.
    public static CheckoutRefusal? CheckoutOrRefuse(Document projectDoc, Family family)
    {
        if (!projectDoc.IsWorkshared)
            return null;
        // The family, its types and the pipes joined to its placed fixtures are all touched when
        // the family is loaded back.
        var should = new List<ElementId> { family.Id };
        should.AddRange(family.GetFamilySymbolIds());
        should.AddRange(JoinedCurves(projectDoc, family));
        // Every element is checked before any is borrowed, so this refusal leaves nothing checked
        // out.
        var reads = should.Distinct()
            .Select(id => PipeSizingBorrow.Check(
                projectDoc, projectDoc.GetElement(id)))
            .Where(l => l is not null).ToList();
        if (reads.Count > 0)
            return Refusal(family, reads, false);
        // Borrow hands back the elements it could not borrow; any others stay checked out, which
        // the refusal's tail tells the user.
        var borrowed = PipeSizingBorrow.Borrow(projectDoc, should).Values.ToList();
        if (borrowed.Count == 0) return null;
        return Refusal(family, borrowed, true);
    }

    private static CheckoutRefusal Refusal(
        Family family, List<PipeSizingBorrow.Locked> locked, bool borrowed)
    {
        var familyId = family.Id.GetIdValue();
        var symbolIds = new HashSet<long>(
            family.GetFamilySymbolIds().Select(id => id.GetIdValue()));
        // The family itself is named first, then one of its types, then a joined pipe. locked is
        // never empty here: both callers pass only a non-empty list.
        var first = locked.FirstOrDefault(l => l.ElementId == familyId)
            ?? locked.FirstOrDefault(l => symbolIds.Contains(l.ElementId))
            ?? locked[0];
        var name = first.ElementId == familyId ? $"The family \"{family.Name}\""
            : symbolIds.Contains(first.ElementId)
                ? $"The family \"{family.Name}\"'s type {first.Name}"
            : $"{first.Name}, joined to a placed \"{family.Name}\",";
        var count = locked.Count > 1
            ? $" ({locked.Count} of the elements loading it back changes can't be borrowed.)"
            : "";
        var tail = borrowed
            ? " Nothing was changed, but the rest of what loading it back changes is now checked out to you; synchronize with central, or use Relinquish All Mine, to give it back."
            : "";
        return new CheckoutRefusal
        {
            Message = $"{name} {first.Reason}, so the family can't be edited and loaded back.{count} {PipeSizingBorrow.WhatToDo(locked)}{tail}",
            Locked = locked,
            First = first,
            FamilyHeld = first.ElementId == familyId || symbolIds.Contains(first.ElementId),
            BorrowedKept = borrowed,
        };
    }

    /// Why the family can't be checked out: the message, the elements that
    /// can't be borrowed, the first of them, whether that one is the family's
    /// own, and whether the borrowed ones were kept.
    public sealed class CheckoutRefusal
    {
        public string Message;
        public List<PipeSizingBorrow.Locked> Locked;
        public PipeSizingBorrow.Locked First;
        public bool FamilyHeld;
        public bool BorrowedKept;
    }

    /// Pipes and other MEP curves joined to a connector of the family's
    /// placed fixtures.
    static IEnumerable<ElementId> JoinedCurves(Document doc, Family family)
    {
        var curves = new HashSet<ElementId>();
        var instances = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(fi => fi.Symbol?.Family?.Id == family.Id);
        foreach (var fi in instances)
        {
            ConnectorSet? connectors = null;
            // Reading the connectors can throw for some instances; such an instance is skipped.
            try { connectors = fi.MEPModel?.ConnectorManager?.Connectors; }
            catch { }
            if (connectors is null) continue;
            foreach (Connector connector in connectors)
            {
                if (!connector.IsConnected) continue;
                foreach (Connector other in connector.AllRefs)
                    if (other.Owner is MEPCurve curve && curve.Id != fi.Id)
                        curves.Add(curve.Id);
            }
        }
        return curves;
    }

    /// Open the family for mapping: detached copy of the project family,
    /// chosen type current, baseline taken.
    public static ConnectorLoadsProject Open(Document projectDoc, Family family,
        string typeName)
    {
        var edit = new ConnectorLoadsProject(projectDoc, family);
        try
        {
            edit.FamilyDoc = DMUtil.EditFamilyWithoutWarnings(projectDoc, family);
            if (edit.FamilyDoc is not { IsFamilyDocument: true })
                throw new InvalidOperationException(
                    $"Revit could not open the family \"{family.Name}\" for editing.");
            var why = ConnectorLoadsFamily.Refusal(edit.FamilyDoc);
            if (why is not null)
                throw new InvalidOperationException(why);

            // Open on the type the user had current in the project.
            var manager = edit.FamilyDoc.FamilyManager;
            // Matched with SameType; when nothing matches, or no name is given, the family's
            // current type stays.
            var type = typeName is null ? null : manager.Types.Cast<FamilyType>()
                .FirstOrDefault(t => ConnectorLoadNames.SameType(t.Name, typeName));
            if (type is not null && manager.CurrentType?.Name != type.Name)
            {
                using var transaction = new Transaction(
                    edit.FamilyDoc, "ZentaNo connector loads");
                transaction.Start();
                manager.CurrentType = type;
                transaction.Commit();
            }
            // Taken after the type switch, so opening on the project's type is part of the
            // baseline and not a change.
            edit.opened = Snapshot(edit.FamilyDoc);

            // Watched for the whole session: the first change the family
            // document reports.
            var watched = edit.FamilyDoc;
            edit.watcher = (_, e) =>
            {
                // The event fires for every document in the application, the project included, so
                // only the family document's changes count. After the first, nothing more is
                // checked.
                if (!edit.sawChange && watched.Equals(e.GetDocument())
                    && (e.GetAddedElementIds().Count > 0
                        || e.GetModifiedElementIds().Count > 0
                        || e.GetDeletedElementIds().Count > 0))
                    edit.sawChange = true;
            };
            // Subscribed only after the type switch, so that transaction never sets sawChange.
            projectDoc.Application.DocumentChanged += edit.watcher;
            return edit;
        }
        catch
        {
            // Unsubscribes and closes the family document unsaved before rethrowing, so a failed
            // open leaves nothing behind.
            edit.Dispose();
            throw;
        }
    }

    /// Load the family back into the project, as one transaction group.
    public void Reload()
    {
        ConnectorLoadsTracker.Flush(FamilyDoc);
        using var group = new TransactionGroup(ProjectDoc, ReloadName);
        group.Start();
        var loaded = DMUtil.LoadFamilyWithoutWarnings(FamilyDoc, ProjectDoc,
            new McpFamilyLoadOptions(false));
        if (loaded is not { IsValidObject: true })
        {
            // Undoes whatever the load did, so the project is left as it was.
            group.RollBack();
            throw new InvalidOperationException(
                $"Revit did not load the family \"{Family.Name}\" back into the project. Nothing was changed in the project.");
        }
        // The load's transactions become one undo step named ReloadName.
        group.Assimilate();
        Loaded = loaded;
    }

    /// The load category names of the project's piping system types, by
    /// system classification.
    public static Dictionary<string, List<string>> CategoryNames(Document projectDoc)
    {
        var itemNames = new Dictionary<string, List<string>>();
        PipeSizingProjectData data = null;
        try
        {
            data = ProjectData.ReadPipeSizing(projectDoc);
        }
        catch (InvalidOperationException)
        {
            // A stored value this version does not understand: an empty
            // catalogue is all the option lists need from here.
        }
        foreach (var sizing in new FilteredElementCollector(projectDoc)
            .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
        {
            string system;
            try { system = sizing.SystemClassification.ToString(); }
            catch { continue; } // no classification, nothing to reconcile it with

            var stored = data?.CategoriesFor(sizing.UniqueId)?.Categories;
            // Stored categories win only when there is at least one; otherwise they are inferred
            // from the classification and the type's name.
            var sizingLoads = stored is { Count: > 0 }
                ? stored
                : PipeSizingClassification.ImplicitCategories(system, sizing.Name);
            // Several system types can share a classification; their names are merged into one
            // list.
            if (!itemNames.TryGetValue(system, out var systemLoads))
                itemNames[system] = systemLoads = new();
            foreach (var load in sizingLoads)
            {
                var name = Clean(load.Name);
                // Names that clean to null are dropped. Of two matching names, the first spelling
                // is kept.
                if (name is not null && !systemLoads.Any(n => SameName(n, name)))
                    systemLoads.Add(name);
            }
        }
        return itemNames;
    }

    /// The family document's stored data, its connector element ids cleared,
    /// and its pipe connectors sorted: Revit hands a family document's
    /// connectors back in no stable order.
    static string Snapshot(Document famDoc)
    {
	ConnectorLoadsData stored = null;
        // Cloned, so clearing the element ids below leaves the document's stored data untouched.
        // Unreadable data becomes null, and only the connectors are compared.
        try { stored = ConnectorLoadsFamily.Stored(famDoc)?.Clone(); }
        catch (InvalidOperationException) { }
        foreach (var record in stored?.Connectors ?? Enumerable.Empty<ConnectorRecord>())
            record.ElementId = null;
	var connectors = ConnectorLoadsFamily.PipeConnectors(famDoc)
	    .Select(e => ConnectorLoadsFamily.Read(famDoc, e))
	    .Select(r => new { r.Description, r.System })
	    .OrderBy(r => r.Description, StringComparer.Ordinal)
	    .ThenBy(r => r.System, StringComparer.Ordinal).ToList();
        // Two equal strings mean the same data and the same connectors, whatever order Revit
        // returned them in.
        return JsonConvert.SerializeObject(new { stored = stored?.ToJson(), connectors });
    }

    public void Dispose()
    {
        // Cleared after removal, so a second Dispose does not unsubscribe again.
        if (watcher is not null)
        {
            ProjectDoc.Application.DocumentChanged -= watcher;
            watcher = null;
        }
        // Failures while closing are swallowed, so Dispose also works on the failure path of Open.
        if (FamilyDoc is { IsValidObject: true })
        {
            // Closed unsaved.
		try { FamilyDoc.Close(false); } catch { }
        }
    }
}
