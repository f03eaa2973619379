// Stand-in for Revit's external commands and task dialogs (Revit API): IExternalCommand, ExternalCommandData, the
// Transaction attribute, TaskDialog, and the interactive picks of Selection. No one sits at the stand-in: a task
// dialog is dismissed as with Esc (Cancel) unless an answer is set for it, and a pick is cancelled as Revit reports Esc.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    // The elements a failed command names back to Revit.
    public partial class ElementSet : APIObject { }
}

namespace Autodesk.Revit.UI
{
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application)
        {
            Application = application;
            View = application?.ActiveUIDocument?.ActiveView;
        }

        public UIApplication Application { get; set; }
        public View View { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004,
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone = 0, TaskDialogIconShield = 1, TaskDialogIconInformation = 2, TaskDialogIconError = 3, TaskDialogIconWarning = 4 }

    public partial class TaskDialog : APIObject
    {
        // Every dialog shown, newest last; and the answer given to the next ones, where one is set.
        internal static readonly List<TaskDialog> Shown = new List<TaskDialog>();
        internal static Func<TaskDialog, TaskDialogResult> Answer;

        internal readonly List<(TaskDialogCommandLinkId Id, string Main, string Supporting)> CommandLinks = new();

        public TaskDialog(string title) { Title = title ?? ""; }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public string VerificationText { get; set; } = "";
        public string ExtraCheckBoxText { get; set; } = "";
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, "");

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent)
        {
            CommandLinks.RemoveAll(l => l.Id == id);
            CommandLinks.Add((id, mainContent ?? "", supportingContent ?? ""));
        }

        /// <summary>
        /// Both checks always give false in this stub, even when VerificationText or
        /// ExtraCheckBoxText is set; in Revit they report whether the user ticked that box before
        /// the dialog closed.
        /// </summary>
        public bool WasVerificationChecked() => false;
        public bool WasExtraCheckBoxChecked() => false;

        public TaskDialogResult Show()
        {
            lock (Shown) Shown.Add(this);
            Console.Error.WriteLine($"[Revit] task dialog \"{Title}\": {MainInstruction}"
                + (string.IsNullOrEmpty(MainContent) ? "" : "\n  " + MainContent.Replace("\n", "\n  "))
                + string.Concat(CommandLinks.Select(l => $"\n  [{l.Id}] {l.Main}")));
            TaskDialogResult result = Answer?.Invoke(this) ?? TaskDialogResult.None;
            if (result != TaskDialogResult.None) return result;
            // Esc: Cancel where the dialog can be cancelled, else the way it offers to close.
            if (AllowCancellation || CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel)) return TaskDialogResult.Cancel;
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Ok;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        // No one is there to pick: the pick ends as when the user presses Esc.
        static Exception Cancelled() => new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");

        public Reference PickObject(ObjectType objectType) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public XYZ PickPoint() => throw Cancelled();
        public XYZ PickPoint(string statusPrompt) => throw Cancelled();
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        // Revit zooms a view onto the elements; the stand-in draws nothing, so it only checks them.
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to show.");
            foreach (ElementId id in elementIds)
                if (Document.GetElement(id) == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("An element to show is not in the document.");
        }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        public void ShowElements(Element element) => ShowElements(new List<ElementId> { element?.Id });
    }
}
