using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using DMUtil = ZallaNix.RenewablePower.Common.Utils;

namespace ZallaNix.PipeSizing
{
	/// <summary>
	/// Makes an element that can't be changed say <em>why</em>, and — in a workshared project — tries to
	/// check it out first.
	///
	/// <para>
	/// An element is not editable either because it is checked out by another user or changed/deleted in
	/// the central model, or because it belongs to a group. The reason travels in the error (its
	/// <see cref="McpException.Data"/>) together with what to do about it, because the remedy depends on
	/// which is true: a checkout can't unlock a group member, and ungrouping doesn't help when the element
	/// is merely checked out.
	/// </para>
	/// </summary>
	public static class PipeSizingBorrow
	{
		public class Locked
		{
			public long ElementId;
			public string Name;
			/// <remarks>Null when <see cref="Why"/> is <see cref="Why.InGroup"/>.</remarks>
			public string Owner;
			public Why Why;

			public string Reason => Why switch
			{
				Why.OwnedByOtherUser => "is checked out by " + (Owner ?? "another user"),
				Why.DeletedInCentral => "was deleted in the central model",
				Why.InGroup => "is in a group",
				_ => "was changed in the central model since you last reloaded",
			};
		}

		public enum Why { OwnedByOtherUser, ChangedInCentral, DeletedInCentral, InGroup }

		/// <summary>
		/// Tries to check the elements out, then names anything still not editable and why.
		/// </summary>
		public static Dictionary<ElementId, Locked> Borrow(Document doc, IEnumerable<ElementId> ids)
		{
			// Null and invalid ids and duplicates are dropped before lookup, and missing or
			// invalid elements are skipped, so each element is checked and reported once.
			List<Element> elements = ids.Where(id => id != null && id != ElementId.InvalidElementId)
				.Distinct().Select(doc.GetElement).Where(e => e != null && e.IsValidObject).ToList();

			var locked = new Dictionary<ElementId, Locked>();
			// Empty input returns an empty map without opening the workshare cache scope.
			if (elements.Count == 0) return locked;

			using (new DMUtil.WorkeshareCaches())
			{
				// Outside worksharing nothing is checked out, but group members and other
				// non-editable elements are still reported below.
				if (doc.IsWorkshared)
				{
					// Group members can't be checked out.
					DMUtil.CheckoutElements(doc, elements.Where(e => !e.IsInGroup()).Select(e => e.Id).ToList());
				}

				foreach (Element e in elements)
				{
					// Editability is read after the checkout attempt, so only elements that
					// checkout couldn't unlock are reported.
					if (!e.IsEditable()) locked[e.Id] = Describe(doc, e);
				}
			}
			return locked;
		}

		/// <summary>The one element, if it's locked.</summary>
		public static Locked Borrow(Document doc, Element e)
		{
			// A null element gives null instead of throwing.
			return e != null && Borrow(doc, new[] { e.Id }).TryGetValue(e.Id, out Locked locked) ? locked : null;
		}

		/// <summary>
		/// Names a locked element <em>without</em> checking anything out.
		/// </summary>
		public static Locked Check(Document doc, Element e)
		{
			if (e == null || !e.IsValidObject) return null;
			// Groups lock elements even in a project that isn't workshared, so this test comes
			// before the workshared one.
			if (e.IsInGroup()) return Describe(doc, e);
			if (!doc.IsWorkshared) return null;
			// A failing worksharing query counts as not locked.
			try
			{
				if (WorksharingUtils.GetCheckoutStatus(doc, e.Id) == CheckoutStatus.OwnedByOtherUser)
					return Describe(doc, e);
				ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(doc, e.Id);
				if (status == ModelUpdatesStatus.UpdatedInCentral || status == ModelUpdatesStatus.DeletedInCentral)
					return Describe(doc, e);
			}
			catch { }
			return null;
		}

		static Locked Describe(Document doc, Element e)
		{
			// ChangedInCentral is the fallback when no other user owns the element, it isn't
			// deleted in central, or the queries throw.
			var locked = new Locked { ElementId = e.Id.GetIdValue(), Name = Name(e), Why = Why.ChangedInCentral };
			if (e.IsInGroup()) { locked.Why = Why.InGroup; return locked; }
			try
			{
				if (WorksharingUtils.GetCheckoutStatus(doc, e.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
				{
					locked.Why = Why.OwnedByOtherUser;
					// An empty owner is stored as null so the wording falls back to "another
					// user".
					locked.Owner = string.IsNullOrEmpty(owner) ? null : owner;
				}
				else if (WorksharingUtils.GetModelUpdatesStatus(doc, e.Id) == ModelUpdatesStatus.DeletedInCentral)
				{
					locked.Why = Why.DeletedInCentral;
				}
			}
			catch { }
			return locked;
		}

		/// <remarks>
		/// A DataStorage has no category; it's the project's pipe sizing settings element, named that way
		/// rather than as a bare id.
		/// </remarks>
		static string Name(Element e)
		{
			if (e is DataStorage) return "The project's pipe sizing settings element";

			string family = null;
			try
			{
				if (e is FamilyInstance fi) family = fi.Symbol?.FamilyName + " : " + fi.Symbol?.Name;
				else family = e.Name;
			}
			catch { }
			string what = $"{e.Category?.Name ?? e.GetType().Name} {e.Id.GetIdValue()}";
			return string.IsNullOrEmpty(family) ? what : what + " (" + family + ")";
		}

		/// <summary>
		/// What to <em>do</em> about these, not what's wrong with them.
		/// </summary>
		public static string WhatToDo(IEnumerable<Locked> locked)
		{
			List<Locked> all = locked.ToList();
			var why = new HashSet<Why>(all.Select(l => l.Why));

			var steps = new List<string>();
			List<Locked> owned = all.Where(l => l.Why == Why.OwnedByOtherUser).ToList();
			// Only a single known owner is named; several owners, or an unknown one, get the
			// generic request.
			List<string> names = owned.Select(l => l.Owner).Distinct().ToList();
			if (owned.Count > 0)
				steps.Add(names.Count == 1 && names[0] != null
					? "ask " + names[0] + " to synchronize with central and relinquish " + (owned.Count == 1 ? "it" : "them")
					: "ask the users who have them to synchronize with central and relinquish them");
			if (why.Contains(Why.ChangedInCentral) || why.Contains(Why.DeletedInCentral))
				steps.Add("use Reload Latest");
			if (why.Contains(Why.InGroup))
				steps.Add("ungroup those in a group");
			if (steps.Count == 0) return "";

			// Two steps are joined with " and ", three with commas: "ask Ann to synchronize with
			// central and relinquish it and use Reload Latest, then try again."
			string commands = string.Join(steps.Count == 2 ? " and " : ", ", steps) + ", then try again.";
			return char.ToUpperInvariant(commands[0]) + commands.Substring(1);
		}

		/// <summary>
		/// One element that can't be changed, and — on a separate paragraph — what to do about it.
		/// </summary>
		public static string Refusal(Locked locked) => $"{locked.Name} {locked.Reason}, so it can't be changed.\n\n{WhatToDo(new[] { locked })}";

		/// <summary>
		/// The refusal with its reasons attached: the message names the first element and what to do, and
		/// <c>Data</c> lists every element that can't be changed, with its owner and reason.
		/// </summary>
		internal static McpException ToolRefusal(string what, IList<Locked> locked)
		{
			// The list must be non-empty; locked[0] throws on an empty one.
			Locked first = locked[0];
			var data = new JObject
			{
				["kind"]            = first.Why == Why.OwnedByOtherUser ? "OwnedByOtherUser" : "ElementNotEditable",
				["elementId"]       = first.ElementId,
				["notModifiableCount"] = locked.Count,
				["notModifiable"]   = Json(locked),
			};
			// The owner key is present only when the first element is held by a named user.
			if (first.Owner != null) data["owner"] = first.Owner;

			string because = locked.Count == 1
				? first.Name + " " + first.Reason
				: locked.Count + " of the elements it changes can't be borrowed (notModifiable lists them); " + first.Name + " " + first.Reason;
			return new McpException(-32003, $"{what}: {because}. Nothing was changed. {WhatToDo(locked)}", data);
		}

		public static JArray Json(IEnumerable<Locked> locked)
		{
			return new JArray(locked.Select(l => new JObject
			{
				["elementId"] = l.ElementId,
				["name"]      = l.Name,
				["owner"]     = l.Owner ?? "",
				["reason"]    = l.Reason,
			}).Cast<JToken>().ToArray());
		}
	}
}
