using System;
using System.IO;

using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB;
using System.Linq;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Family-document helpers for the DorleRa Family Editor. Revit-API shaped.
    /// </summary>
    public static class EditFamilyShared
    {
        // ---------------------------------------------------------------
        // Adds a new family type, optionally copying from an existing type.
        // copiedSettings reports whether settings were copied from a source.
        // ---------------------------------------------------------------
        public static int AddFamilyType(Document doc, string newTypeName, FamilyType copyFrom,
                                        out bool copiedSettings, out string settingsSource)
        {
            // The out values are set before any early return, so callers always receive them.
            copiedSettings = false;
            settingsSource = "none";
            if (doc == null || !doc.IsFamilyDocument) return 0;
            FamilyManager mgr = doc.FamilyManager;
            if (mgr == null) return 0;

            using (Transaction tx = new Transaction(doc, "Add family type"))
            {
                tx.Start();
                // NewType takes its parameter values from the current type, so making copyFrom
                // current first copies its settings.
                if (copyFrom != null) { mgr.CurrentType = copyFrom; copiedSettings = true; settingsSource = copyFrom.Name; }   // 'pick' / copy from selected type
                mgr.NewType(newTypeName);
                tx.Commit();
            }
            return 0;
        }

        // ---------------------------------------------------------------
        // Renames a family type.
        // ---------------------------------------------------------------
        public static bool RenameFamilyType(Document doc, FamilyType type, string newTypeName)
        {
            if (doc == null || !doc.IsFamilyDocument || type == null) return false;
            FamilyManager mgr = doc.FamilyManager;
            if (mgr == null) return false;

            using (Transaction tx = new Transaction(doc, "Rename family type"))
            {
                tx.Start();
                // Rename and delete act only on the current type, so the target is made current
                // first.
                mgr.CurrentType = type;            // CurrentType only works for the active document
                mgr.RenameCurrentType(newTypeName);
                tx.Commit();
            }
            return true;
        }

        // ---------------------------------------------------------------
        // Follow a renamed/copied family type into existing project type
        // settings. hadSettings is always reported as false.
        // ---------------------------------------------------------------
        public static bool RemapProjectTypeName(FamilySymbol fs, string oldName, string newName,
                                                out bool hadSettings)
        {
            hadSettings = false;
            return false;
        }

        /// <summary>
        /// Deletes a family type.
        /// </summary>
        public static void DeleteFamilyType(Document doc, FamilyType type)
        {
            // A null or non-family document, or a null type, is ignored without a message.
            if (doc == null || !doc.IsFamilyDocument || type == null) return;
            FamilyManager mgr = doc.FamilyManager;
            if (mgr == null) return;

            using (Transaction tx = new Transaction(doc, "Delete family type"))
            {
                tx.Start();
                mgr.CurrentType = type;
                mgr.DeleteCurrentType();
                tx.Commit();
            }
        }

        /// <summary>
        /// Resolve the family name for notification: owner family name, then file base name.
        /// </summary>
        public static string ResolveFamilyName(Document doc)
        {
            // Falls back from the owner family, to the saved file name, to the title, then to
            // empty.
            string ownerName = doc.OwnerFamily?.Name;
            if (!String.IsNullOrEmpty(ownerName)) return ownerName;

            if (!String.IsNullOrEmpty(doc.PathName))
                return Path.GetFileNameWithoutExtension(doc.PathName);

            if (!String.IsNullOrEmpty(doc.Title))
                return Path.GetFileNameWithoutExtension(doc.Title);

            return "";
        }
    }
}
