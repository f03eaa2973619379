using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using ZallaNix.MCP;
using ZallaNix.Utilities.Extensions;

using Newtonsoft.Json.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>Takes ownership of elements that pipe sizing writes in, so they can be changed,
    /// and reports anything we still can't.
    /// </summary>
    /// <remarks>
    /// <para>Sizing pipe means writing in elements, and an element may still be owned by another
    /// user (checked out, or changed in the central model since you reloaded latest). To change
    /// it you must own it; <see cref="DmExtensions.IsEditable"/> says whether you may, and this
    /// class tries to take it. Only what can't be taken is handed on — in an MCP tool's error,
    /// or as the text the user is shown.</para>
    ///
    /// <para>The other reasons an element is off-limits aren't ownership at all: it's in a group,
    /// or it changed or was deleted in the central model since we loaded it. Both are for the
    /// user to clear (ungroup it, or use Reload Latest), and say so rather than being lumped in
    /// with the first.</para>
    /// </remarks>
    public static class PipeSizingBorrow
    {
        /// <summary>Why an element can't be changed, as reported to the user or to an MCP tool
        /// (<see cref="Refusal"/>).</summary>
        public enum Why
        {
            OwnedByOtherUser,
            ChangedInCentral,
            DeletedInCentral,
            InGroup,
        }

        /// <summary>An element that can't be changed.</summary>
        public class Locked
        {
            /// <summary>By id, not by Element: one we asked to take may have been deleted meanwhile.</summary>
            public long ElementId;

            /// <summary>What it is — the pipe sizing settings element, or a named element.</summary>
            public string Name;

            /// <summary>The reason we can't change it.</summary>
            public Why Why;

            /// <summary>Who owns it (<see cref="Why"/> says when they are someone); may be null.</summary>
            public string Owner;

            /// <summary>The reason as a clause to go after the name — "is in a group", "was changed
            /// in the central model since you last reloaded", "is checked out by ...".</summary>
            public string Reason
            {
                get
                {
                    switch (Why)
                    {
                        case Why.OwnedByOtherUser:
                            return "is checked out by " + (Owner ?? "another user");
                        case Why.DeletedInCentral:
                            return "was deleted in the central model";
                        case Why.InGroup:
                            return "is in a group";
                        default:
                            return "was changed in the central model since you last reloaded";
                    }
                }
            }
        }

        /// <summary>Try to take each element for this user; report each that can't be changed.</summary>
        /// <remarks>
        /// <para>Taking is done inside DMUtil.WorkeshareCaches, released before this returns;
        /// elements in a group are not checked out.</para>
        /// </remarks>
        public static Dictionary<ElementId, Locked> Borrow(Document doc, IEnumerable<ElementId> ids)
        {
            // Null and invalid ids, duplicates and ids that no longer resolve are dropped, so they
            // are never reported.
            List<Element> elements = ids.Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct()
                .Select(doc.GetElement)
                .Where(e => e != null && e.IsValidObject)
                .ToList();
            Dictionary<ElementId, Locked> result = new Dictionary<ElementId, Locked>();
            // Nothing to take, so the caches are never entered.
            if (elements.Count == 0) return result;

            using (new DMUtil.WorkeshareCaches())
            {
                if (doc.IsWorkshared)
                {
                    // Group members are not checked out. If they are not editable, they are
                    // reported below as being in a group.
                    DMUtil.CheckoutElements(doc,
                        elements.Where(e => !e.IsInGroup()).Select(e => e.Id).ToList());
                }

                foreach (Element e in elements)
                {
                    // This is checked after the checkout, so only what still cannot be taken is
                    // reported.
                    if (!e.IsEditable()) result[e.Id] = Describe(doc, e);
                }
            }

            return result;
        }

        /// <summary>One element's borrow; null when it can be changed.</summary>
        public static Locked Borrow(Document doc, Element e)
        {
            return e == null ? null :
                Borrow(doc, new[] { e.Id }).TryGetValue(e.Id, out Locked l) ? l : null;
        }

        /// <summary>Why an element can't be changed, without trying to take it; null when nothing
        /// stands in the way.</summary>
        public static Locked Check(Document doc, Element e)
        {
            if (e == null || !e.IsValidObject) return null;
            // The group check comes before the worksharing check, so a group blocks an element
            // even in a non-workshared model.
            if (e.IsInGroup()) return Describe(doc, e);
            if (!doc.IsWorkshared) return null;
            // If worksharing status cannot be read, the element is treated as not locked.
            try
            {
                if (WorksharingUtils.GetCheckoutStatus(doc, e.Id) == CheckoutStatus.OwnedByOtherUser)
                {
                    return Describe(doc, e);
                }

                ModelUpdatesStatus updates = WorksharingUtils.GetModelUpdatesStatus(doc, e.Id);
                if (updates == ModelUpdatesStatus.UpdatedInCentral
                    || updates == ModelUpdatesStatus.DeletedInCentral)
                {
                    return Describe(doc, e);
                }
            }
            catch
            {
                // no worksharing information — nothing is reported as locked
            }

            return null;
        }

        /// <summary>Names an element and says why it can't be changed, without asking it to be
        /// changed.</summary>
        private static Locked Describe(Document doc, Element e)
        {
            // ChangedInCentral is the fallback when the element is neither grouped, owned nor
            // deleted, or when its status cannot be read.
            Locked l = new Locked { ElementId = e.Id.GetIdValue(), Name = Name(e), Why = Why.ChangedInCentral };
            if (e.IsInGroup())
            {
                l.Why = Why.InGroup;
                return l;
            }
            try
            {
                if (WorksharingUtils.GetCheckoutStatus(doc, e.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
                {
                    l.Why = Why.OwnedByOtherUser;
                    // An empty owner becomes null, so Reason says "another user".
                    l.Owner = string.IsNullOrEmpty(owner) ? null : owner;
                }
                else if (WorksharingUtils.GetModelUpdatesStatus(doc, e.Id) == ModelUpdatesStatus.DeletedInCentral)
                {
                    l.Why = Why.DeletedInCentral;
                }
            }
            catch
            {
                // left as changed in the central model since we loaded it
            }
            return l;
        }

        private static string Name(Element e)
        {
            if (e is DataStorage) return "The project's pipe sizing settings element";
            string type = null;
            try
            {
                type = e is FamilyInstance fi
                    ? fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name
                    : e.Name;
            }
            catch
            {
                // a name to display, not worth failing over
            }
            // For example "Pipes 4521 (Standard)", or just "Pipes 4521" when no type name is
            // available.
            string id = string.Format("{0} {1}", e.Category?.Name ?? e.GetType().Name, e.Id.GetIdValue());
            return string.IsNullOrEmpty(type) ? id : id + " (" + type + ")";
        }

        /// <summary>What the user can do about the elements that <paramref name="locked"/> lists.</summary>
        public static string WhatToDo(IEnumerable<Locked> locked)
        {
            List<Locked> list = locked.ToList();
            HashSet<Why> reasons = new HashSet<Why>(list.Select(l => l.Why));

            List<string> steps = new List<string>();
            List<Locked> owned = list.Where(l => l.Why == Why.OwnedByOtherUser).ToList();
            // A null owner counts as one of the distinct owners, so one is only named when all
            // owned elements share one known owner.
            List<string> owners = owned.Select(l => l.Owner).Distinct().ToList();
            if (owned.Count > 0)
            {
                steps.Add(owners.Count == 1 && owners[0] != null
                    ? "ask " + owners[0] + " to synchronize with central and relinquish " +
                        (owned.Count == 1 ? "it" : "them")
                    : "ask the users who have them to synchronize with central and relinquish them");
            }
            if (reasons.Contains(Why.ChangedInCentral) || reasons.Contains(Why.DeletedInCentral))
            {
                steps.Add("use Reload Latest");
            }
            if (reasons.Contains(Why.InGroup)) steps.Add("ungroup those in a group");

            // Every Why adds a step, so this is only reached for an empty list.
            if (steps.Count == 0) return "";
            // Two steps are joined with "and". Three give "Ask X to …, use Reload Latest, ungroup
            // those in a group, then try again."
            string sentence = string.Join(steps.Count == 2 ? " and " : ", ", steps) + ", then try again.";
            return char.ToUpperInvariant(sentence[0]) + sentence.Substring(1);
        }

        /// <summary>One element's clause for the user, and the step that clears it.</summary>
        public static string Refusal(Locked locked)
        {
            return locked.Name + " " + locked.Reason + ", so it can't be changed.\n\n"
                + WhatToDo(new[] { locked });
        }

        /// <summary>The MCP tool's refusal for a write it can't complete — naming the element,
        /// who has it, and carrying the full set in notModifiable.</summary>
        internal static McpException ToolRefusal(string what, IList<Locked> locked)
        {
            // locked must not be empty. The kind, elementId and owner come from its first entry
            // only.
            Locked first = locked[0];
            JObject data = new JObject
            {
                ["kind"] = first.Why == Why.OwnedByOtherUser ? "OwnedByOtherUser" : "ElementNotEditable",
                ["elementId"] = first.ElementId,
                ["notModifiableCount"] = locked.Count,
                ["notModifiable"] = Json(locked),
            };
            if (first.Owner != null) data["owner"] = first.Owner;

            string clause = locked.Count == 1
                ? first.Name + " " + first.Reason
                : string.Format("{0} of the elements it changes can't be borrowed (notModifiable lists them); {1} {2}",
                    locked.Count, first.Name, first.Reason);
            return new McpException(-32003, what + ": " + clause + ". Nothing was changed. " + WhatToDo(locked), data);
        }

        /// <summary>The refusals as JSON, for an MCP tool's error data or result.</summary>
        public static JArray Json(IEnumerable<Locked> locked)
        {
            return new JArray(locked.Select(l => (JToken)new JObject
            {
                ["elementId"] = l.ElementId,
                ["name"] = l.Name,
                ["owner"] = l.Owner ?? "",
                ["reason"] = l.Reason,
            }).ToArray());
        }
    }
}
