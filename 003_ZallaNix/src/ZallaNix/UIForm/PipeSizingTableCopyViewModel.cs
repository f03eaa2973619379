/*
 * Holds the choices for copying a sizing table and checks them. The caller supplies the lists and
 * a nameTaken callback that decides whether the name already exists for the chosen system type and
 * segment.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
	/// <summary>
	/// The name, system type and segment picked for a copy of a sizing table.
	/// </summary>
	public class PipeSizingTableCopyViewModel : ViewModelBase
	{
		private readonly Func<PipeSizingSystemTypeItem, PipeSizingSegmentItem, string, bool> nameTaken;

		public PipeSizingTableCopyViewModel(List<PipeSizingSystemTypeItem> systemTypes, List<PipeSizingSegmentItem> segments,
			PipeSizingSystemTypeItem systemType, PipeSizingSegmentItem segment, string name,
			Func<PipeSizingSystemTypeItem, PipeSizingSegmentItem, string, bool> nameTaken)
		{
			SystemTypes = systemTypes;
			Segments = segments;
			// A system type not in the offered list starts unselected, so Problem asks the user to
			// pick one.
			SelectedSystemType = systemTypes.Contains(systemType) ? systemType : null;
			SelectedSegment = segment;
			Name = name;
			this.nameTaken = nameTaken;
		}

		public List<PipeSizingSystemTypeItem> SystemTypes { get; }

		public List<PipeSizingSegmentItem> Segments { get; }

		public PipeSizingSystemTypeItem SelectedSystemType { get; set; }

		public PipeSizingSegmentItem SelectedSegment { get; set; }

		public string Name { get; set; }

		/// <summary>What keeps the copy from being made, or null if nothing does.</summary>
		public string Problem()
		{
			if (string.IsNullOrWhiteSpace(Name))
				return "Enter a name for the copy.";
			if (SelectedSystemType == null)
				return "Pick the system type to copy the table to.";
			if (SelectedSegment == null)
				return "Pick the segment to copy the table to.";
			// Checked last, so the callback only gets a non-blank name and a non-null system type
			// and segment.
			if (nameTaken(SelectedSystemType, SelectedSegment, Name))
				return $"There is already a sizing table \"{Name.Trim()}\" for {SelectedSystemType.Name} and {SelectedSegment.Name}.";
			return null;
		}
	}
}
