// Stand-in for Revit's postable commands (PostableCommand, RevitCommandId, UIApplication.PostCommand): a posted
// command runs on Revit's main thread once the current external event is done; Undo reverts the active
// document's last committed step.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { Undo = 0, Redo = 1, Save = 2, Close = 3 }

    public partial class RevitCommandId
    {
        RevitCommandId(string name, PostableCommand? postable) { Name = name; Postable = postable; }
        internal readonly PostableCommand? Postable;
        public string Name { get; }
        public bool HasBinding => false;

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) =>
            postableCommand == PostableCommand.Undo ? new RevitCommandId("ID_EDIT_UNDO", postableCommand) : null;

        public static RevitCommandId LookupCommandId(string name) =>
            name == "ID_EDIT_UNDO" ? new RevitCommandId(name, PostableCommand.Undo) : null;
    }

    public partial class UIApplication
    {
        internal RevitCommandId PendingCommand;

        public bool CanPostCommand(RevitCommandId commandId) => commandId?.Postable == PostableCommand.Undo;

        // Revit runs one posted command at a time, after the API call that posted it has returned.
        public void PostCommand(RevitCommandId commandId)
        {
            if (!CanPostCommand(commandId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The command cannot be posted.");
            if (PendingCommand != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A command is already posted and has not run yet.");
            PendingCommand = commandId;
            ExternalEvent.Create(new PostedCommand(this)).Raise();
        }

        sealed class PostedCommand : IExternalEventHandler
        {
            readonly UIApplication _app;
            public PostedCommand(UIApplication app) { _app = app; }
            public string GetName() => "Posted command";
            public void Execute(UIApplication app)
            {
                var command = _app.PendingCommand;
                _app.PendingCommand = null;
                if (command?.Postable == PostableCommand.Undo) _app.ActiveUIDocument?.Document.UndoLast();
            }
        }
    }
}
