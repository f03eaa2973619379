using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ZallaNix.PipeSizing;

/// <summary>
/// Keeps the sizing tables' sheets current without anyone clicking a button.
///
/// Opening a project brings its sheets current, and so does a sync with central.
/// The work runs at Idling, outside the event that raised it: documents are only
/// noted when the event fires and updated once the application is idle.
/// </summary>
public static class SizingTableDrawingsWatcher
{
    /// <summary>
    /// Guards against subscribing twice, which would run each handler twice per event.
    /// </summary>
    private static bool registered;

    private static readonly List<Document> toCheck = new List<Document>();

    public static void Register(UIControlledApplication application)
    {
        if (registered) return;
        registered = true;

        application.ControlledApplication.DocumentOpened +=
            OnDocumentOpened;
        application.ControlledApplication.DocumentSynchronizedWithCentral +=
            OnSynchronized;
        application.ControlledApplication.DocumentClosing += OnClosing;
        application.Idling += OnIdling;
    }

    private static void Note(Document doc)
    {
        if (doc == null || doc.IsFamilyDocument || doc.IsLinked) return;
        // A document noted by both opening and syncing is queued once.
        if (!toCheck.Any(d => d.Equals(doc))) toCheck.Add(doc);
    }

    private static void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        => Note(e.Document);

    private static void OnSynchronized(
        object sender, DocumentSynchronizedWithCentralEventArgs e)
        => Note(e.Document);

    /// <summary>
    /// Drops the closing document and any already invalid, so Idling never works on a closed
    /// document.
    /// </summary>
    private static void OnClosing(object sender, DocumentClosingEventArgs e)
        => toCheck.RemoveAll(d => !d.IsValidObject || d.Equals(e.Document));

    private static void OnIdling(object sender, IdlingEventArgs e)
    {
        if (toCheck.Count == 0) return;

        // Clear first: a notice that pumps messages can raise more events.
        var batch = toCheck.ToList();
        toCheck.Clear();

        foreach (var doc in batch)
        {
            try
            {
                // Invalid, read-only or currently modifiable documents are skipped and not queued
                // again; they wait for their next open or sync.
                if (!doc.IsValidObject || doc.IsReadOnly || doc.IsModifiable)
                    continue;

                SizingTableDrawings.UpdateAndAlert(doc, true);
            }
            catch (Exception ex)
            {
                // Caught per document, so one failure does not stop the rest of the batch.
                DMCommand.HandleException("Update Pipe Sizing Tables", ex);
            }
        }
    }
}
