/*
 * A modal prompt for copying a sizing table to a chosen system type and segment under a new name.
 * The window binds to its view model and selects the whole name once loaded. On OK it asks the
 * view model for the first problem. If there is one, it is shown as a warning and the window stays
 * open; otherwise DialogResult true closes it. The caller supplies the check for whether the name
 * is already taken for that system type and segment.
 */
#region Namespaces
using ZallaNix.PipeSizing;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
#endregion

namespace ZallaNix.UIForm
{
    public partial class PipeSizingTableCopy : Window
    {
        private readonly PipeSizingTableCopyViewModel vm;

        public PipeSizingTableCopy(PipeSizingTableCopyViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;

            WPFUtil.SetRevitAsOwner(this);
            // This waits for Loaded so the name box is shown before it takes focus. Selecting all
            // lets typing replace the suggested name.
            Loaded += (s, e) => { textName.Focus(); textName.SelectAll(); };
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string problem = vm.Problem();
            if (problem != null) { DMUtil.MessageBoxWarning(problem); return; }

            DialogResult = true;
        }
    }

    /// <summary>The copy prompt's choices: the system type and segment to copy the table to,
    /// and the copy's name</summary>
    public class PipeSizingTableCopyViewModel : ViewModelBase
    {
        /// <summary>Whether a table of that name already exists for the system type and segment</summary>
        private readonly Func<PipeSizingSystemTypeItem, PipeSizingSegmentItem, string, bool> nameTaken;

        public PipeSizingTableCopyViewModel(List<PipeSizingSystemTypeItem> systemTypes, List<PipeSizingSegmentItem> segments,
            PipeSizingSystemTypeItem systemType, PipeSizingSegmentItem segment, string name,
            Func<PipeSizingSystemTypeItem, PipeSizingSegmentItem, string, bool> nameTaken)
        {
            SystemTypes = systemTypes;
            Segments = segments;
            // A system type that is not among the choices starts as null, so Problem asks for one
            // to be picked.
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

        /// <summary>
        /// This returns the first failing check in this order: name, system type, segment,
        /// duplicate. It returns null when all pass. For example, a blank name with no segment
        /// reports only the name. The duplicate check runs last, so nameTaken is never given a null
        /// selection.
        /// </summary>
        public string Problem()
        {
            if (string.IsNullOrWhiteSpace(Name)) return "Enter a name for the copy.";
            if (SelectedSystemType == null) return "Pick the system type to copy the table to.";
            if (SelectedSegment == null) return "Pick the segment to copy the table to.";
            if (nameTaken(SelectedSystemType, SelectedSegment, Name)) return "There is already a sizing table \"" + Name.Trim()
                + "\" for " + SelectedSystemType.Name + " and " + SelectedSegment.Name + ".";
            return null;
        }
    }
}
