/*
 * Tracks whether this user may change the project's pipe sizing settings. Open records the first
 * storage element that PipeSizingBorrow.Check reports as locked, and TryEdit tries to borrow only
 * while nothing is recorded. Once Locked is set, this instance never tries to borrow again: Note
 * turns the lock into the view-only message, and Changed tells listeners that a lock appeared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    public class PipeSizingSettingsLock
    {
        private readonly Document doc;
        public bool Borrowed { get; private set; }
        public PipeSizingBorrow.Locked Locked { get; private set; }
        public event Action Changed;

        private PipeSizingSettingsLock(Document doc) { this.doc = doc; }

        public static PipeSizingSettingsLock Open(Document doc)
        {
            var l = new PipeSizingSettingsLock(doc);
            foreach (ElementId id in InfoStorage.ProjectStorageIds(doc))
            {
                // A null from Check means that storage element is free. The loop stops at the
                // first lock, so Locked holds only one of possibly several.
                var locked = PipeSizingBorrow.Check(doc, doc.GetElement(id));
                if (locked != null) { l.Locked = locked; break; }
            }
            return l;
        }

        public string Note
        {
            get
            {
                if (Locked == null) return null;
                string cmd = cmd_PipeSizing_6_Settings.name;
                return Locked.Why == PipeSizingBorrow.Why.OwnedByOtherUser
                    ? (Locked.Owner != null
                        ? $"View only: {Locked.Owner} has the pipe sizing settings checked out. To change them, ask {Locked.Owner} to synchronize with central and relinquish them, then open {cmd} again."
                        : "View only: another user has the pipe sizing settings checked out. To change them, ask them to synchronize with central and relinquish them, then open " + cmd + " again.")
                    : "View only: another user changed the pipe sizing settings since you last reloaded. To change them, use Reload Latest, then open " + cmd + " again.";
            }
        }

        /// <summary>
        /// Returns true on every call after a successful borrow without borrowing again. A borrow
        /// that throws leaves Borrowed and Locked unchanged, so a later call tries again.
        /// </summary>
        public bool TryEdit()
        {
            if (Borrowed) return true;
            if (Locked == null)
            {
                List<PipeSizingBorrow.Locked> blocked;
                try { blocked = ProjectData.BorrowPipeSizing(doc); }
                catch (Exception ex)
                {
                    DMUtil.MessageBoxWarning("Revit couldn't borrow the pipe sizing settings from the central model, so they can't be changed now.\n\n" + ex.Message);
                    return false;
                }
                // An empty list means nothing blocked the borrow. Otherwise only the first blocker
                // is kept, and Changed fires before the warning is shown.
                if (blocked.Count == 0) { Borrowed = true; return true; }
                Locked = blocked[0];
                Changed?.Invoke();
            }
            DMUtil.MessageBoxWarning(Note);
            return false;
        }
    }
}
