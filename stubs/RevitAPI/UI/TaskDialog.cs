// Stand-in for Autodesk.Revit.UI.TaskDialog (Revit API): Revit's own message dialog. No one answers a dialog here: it is
// written to standard error and closes as when dismissed with Esc or its X button, which Revit reports as Cancel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004,
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32,
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004,
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning,
        TaskDialogIconError,
        TaskDialogIconInformation,
        TaskDialogIconShield,
    }

    public partial class TaskDialog
    {
        readonly SortedDictionary<TaskDialogCommandLinkId, string> _links = new();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, "");

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supplementalContent) =>
            _links[id] = string.IsNullOrEmpty(supplementalContent) ? mainContent : mainContent + " (" + supplementalContent + ")";

        public TaskDialogResult Show()
        {
            string links = string.Concat(_links.Select(l => $"\n  [{l.Key}] {l.Value}"));
            Console.Error.WriteLine($"[Revit] task dialog \"{Title}\": {MainInstruction}"
                + (string.IsNullOrEmpty(MainContent) ? "" : "\n  " + MainContent.Replace("\n", "\n  ")) + links
                + "\n  (closed unanswered: Cancel)");
            return TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}
