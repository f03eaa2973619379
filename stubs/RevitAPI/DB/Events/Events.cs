// Stand-in for Autodesk.Revit.DB.Events (Revit API): the event arguments of the application events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// Event arguments hold the document, transaction name and element id sets they were built
    /// with. No event can be cancelled here, and Status always reports success. In Revit,
    /// pre-events can be cancellable, and post-events can report a cancelled or failed operation.
    /// </summary>
    public enum RevitAPIEventStatus { Cancelled = -1, Succeeded = 0, Failed = 1 }
    public enum UndoOperation { TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2, TransactionGroupRolledBack = 3, TransactionRolledBack = 4 }

    public partial class RevitAPIEventArgs : EventArgs
    {
        public bool Cancellable => false;
        public bool IsCancelled() => false;
    }

    public partial class RevitAPIPostDocEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPostDocEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }

    public partial class RevitAPIPreDocEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPreDocEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
        /// <summary>
        /// Cancel does nothing in this stub, so the operation goes on; in Revit it stops a
        /// cancellable pre-event.
        /// </summary>
        public void Cancel() { }
    }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document _doc;
        readonly string _name;
        readonly ICollection<ElementId> _added, _modified, _deleted;
        internal DocumentChangedEventArgs(Document doc, string name, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, bool undone)
        {
            _doc = doc; _name = name; _added = added; _modified = modified; _deleted = deleted;
            Operation = undone ? UndoOperation.TransactionUndone : UndoOperation.TransactionCommitted;
        }
        public Document GetDocument() => _doc;
        public ICollection<string> GetTransactionNames() => new List<string> { _name };
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => _added.Where(id => filter.PassesFilter(_doc, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => _modified.Where(id => filter.PassesFilter(_doc, id)).ToList();
        public UndoOperation Operation { get; }
    }

    public partial class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { internal DocumentSynchronizedWithCentralEventArgs(Document d) : base(d) { } }
    public partial class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs { internal DocumentReloadedLatestEventArgs(Document d) : base(d) { } }
    public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { internal DocumentOpenedEventArgs(Document d) : base(d) { } }
    public partial class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { internal DocumentClosingEventArgs(Document d) : base(d) { } }
    public partial class DocumentSavingEventArgs : RevitAPIPreDocEventArgs { internal DocumentSavingEventArgs(Document d) : base(d) { } }

    public partial class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        readonly FailuresAccessor _accessor;
        FailureProcessingResult _result = FailureProcessingResult.Continue;
        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) => _result = result;
        public FailureProcessingResult GetProcessingResult() => _result;
    }
}
