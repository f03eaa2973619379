// Stand-in for Revit's transactions and failure processing (Transaction, SubTransaction, TransactionGroup,
// FailuresAccessor...): changes are journaled on the document; a rollback replays the journal backwards, a
// commit runs the posted failures through the preprocessor and Application.FailuresProcessing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        readonly Document _doc;
        string _name;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _doc = document; _name = name ?? ""; }

        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        /// <summary>
        /// Always true in this stub. In Revit it turns false once the transaction object is no
        /// longer valid, for example after it has been disposed.
        /// </summary>
        public bool IsValidObject => true;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            if (_doc.OpenTransactions > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            if (_doc.IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only: no transaction can be started.");
            _name = name;
            _mark = _doc.Journal.Count;
            _doc.OpenTransactions++;
            _doc.PostedFailures.Clear();
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit() => Commit(_options);
        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet.");
            _doc.Regenerate();
            if (!Failures.Process(_doc, options))
            {
                Undo();
                return _status = TransactionStatus.RolledBack;
            }
            _doc.OpenTransactions--;
            _doc.IsModified = true;
            _doc.TransactionNames.Add(_name);
            if (_doc.OpenGroups == 0) _doc.EndOfChanges(_name, _mark);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack() => RollBack(_options);
        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet.");
            Undo();
            return _status = TransactionStatus.RolledBack;
        }

        void Undo()
        {
            _doc.UndoTo(_mark);
            _doc.OpenTransactions--;
            _doc.PostedFailures.Clear();
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class SubTransaction : IDisposable
    {
        readonly Document _doc;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { _doc = document; }
        public TransactionStatus Start()
        {
            _doc.RequireModifiable();
            _mark = _doc.Journal.Count;
            return _status = TransactionStatus.Started;
        }
        /// <summary>
        /// Commit does not check that the sub-transaction was started, and it changes nothing but
        /// the status. Revit throws when a sub-transaction that is not started is committed.
        /// </summary>
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>
        /// RollBack does not check the status either, so it replays the journal back to whatever
        /// mark was last set. Revit throws when the sub-transaction is not started.
        /// </summary>
        public TransactionStatus RollBack() { _doc.UndoTo(_mark); return _status = TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        readonly Document _doc;
        string _name;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _doc = document; _name = name ?? ""; }
        public bool IsFailureHandlingForcedModal { get; set; }
        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            if (_doc.OpenTransactions > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started while a transaction is open.");
            _name = name;
            _mark = _doc.Journal.Count;
            _doc.OpenGroups++;
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Assimilate() => End(_name);
        /// <summary>
        /// Commit takes the same path as Assimilate, so the group's changes always become one undo
        /// step under the group's name. In Revit only Assimilate merges them; Commit keeps each
        /// inner transaction as its own undo step.
        /// </summary>
        public TransactionStatus Commit() => End(_name);
        TransactionStatus End(string name)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            _doc.OpenGroups--;
            if (_doc.OpenGroups == 0) _doc.EndOfChanges(name, _mark);
            return _status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            _doc.UndoTo(_mark);
            _doc.OpenGroups--;
            return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class Document
    {
        // Replays the journal backwards to the mark.
        internal void UndoTo(int mark)
        {
            for (int i = Journal.Count - 1; i >= mark; i--) Journal[i]();
            Journal.RemoveRange(mark, Journal.Count - mark);
        }

        // The outermost transaction or group has ended: its changes become one undo step, and
        // Application.DocumentChanged reports them.
        internal void EndOfChanges(string name, int mark)
        {
            var undo = Journal.Skip(mark).ToList();
            Journal.RemoveRange(mark, Journal.Count - mark);
            if (undo.Count > 0) UndoStack.Push((name, undo));
            var added = Added.ToList(); var modified = Modified.Except(Added).ToList(); var deleted = Deleted.ToList();
            Added.Clear(); Modified.Clear(); Deleted.Clear();
            Application.RaiseDocumentChanged(this, name, added, modified, deleted);
        }

        // Undoes the last committed step, as Revit's Undo command does.
        internal bool UndoLast()
        {
            if (UndoStack.Count == 0 || OpenTransactions > 0) return false;
            var (name, undo) = UndoStack.Pop();
            var before = Elements.Keys.ToHashSet();
            OpenTransactions++;
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            OpenTransactions--;
            // The undo brings back what the step deleted and takes away what it added.
            var added = Elements.Keys.Where(k => !before.Contains(k)).Select(k => new ElementId(k)).ToList();
            var deleted = before.Where(k => !Elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            var modified = Modified.ToList();
            Added.Clear(); Modified.Clear(); Deleted.Clear();
            Application.RaiseDocumentChanged(this, name, added, modified, deleted, undone: true);
            return true;
        }
    }

    public partial class FailureHandlingOptions : IDisposable
    {
        internal IFailuresPreprocessor Preprocessor;
        internal bool ClearAfterRollback;
        internal bool DelayedMiniWarnings;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
        public bool GetClearAfterRollback() => ClearAfterRollback;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) { DelayedMiniWarnings = delayedMiniWarnings; return this; }
        /// <summary>
        /// The argument is ignored and nothing is stored, unlike Revit, which records whether
        /// failures are handled modally.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModal) => this;
        public void Dispose() { }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public partial class FailureMessage : IDisposable
    {
        readonly List<ElementId> _failing = new();
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        internal FailureMessage(string description, FailureSeverity severity, bool hasResolutions = false)
        {
            Id = new FailureDefinitionId(Guid.NewGuid()); Description = description; Severity = severity; HasResolutionsInternal = hasResolutions;
        }
        internal string Description = "";
        internal FailureSeverity Severity = FailureSeverity.Warning;
        internal bool HasResolutionsInternal;
        public FailureDefinitionId Id { get; }
        public FailureMessage SetFailingElement(ElementId id) { _failing.Add(id); return this; }
        public FailureMessage SetFailingElements(ICollection<ElementId> idsToWarnAbout) { _failing.AddRange(idsToWarnAbout); return this; }
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        public void Dispose() { }
    }

    public partial class FailureMessageAccessor : IDisposable
    {
        internal readonly FailureMessage Message;
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        public string GetDescriptionText() => Message.Description;
        public FailureSeverity GetSeverity() => Message.Severity;
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
        public bool HasResolutions() => Message.HasResolutionsInternal;
        public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
        public void Dispose() { }
    }

    public partial class FailuresAccessor : IDisposable
    {
        readonly Document _doc;
        internal readonly List<FailureMessage> Pending;
        internal FailuresAccessor(Document doc, List<FailureMessage> pending) { _doc = doc; Pending = pending; }
        public Document GetDocument() => _doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => Pending.Select(m => new FailureMessageAccessor(m)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => Pending.Where(m => m.Severity == severity).Select(m => new FailureMessageAccessor(m)).ToList();
        public FailureSeverity GetSeverity() => Pending.Count == 0 ? FailureSeverity.None : Pending.Max(m => m.Severity);
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.Message.Severity != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure is not a warning.");
            Pending.Remove(failure.Message);
        }
        public void DeleteAllWarnings() => Pending.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.Message.HasResolutionsInternal)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure has no resolution.");
            Pending.Remove(failure.Message);
        }
        public void Dispose() { }
    }

    internal static partial class Failures
    {
        // True when the transaction may commit: no error is left unresolved.
        internal static bool Process(Document doc, FailureHandlingOptions options)
        {
            if (doc.PostedFailures.Count == 0) return true;
            var accessor = new FailuresAccessor(doc, doc.PostedFailures.ToList());
            doc.PostedFailures.Clear();
            FailureProcessingResult result = options?.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack) return false;
            result = doc.Application.RaiseFailuresProcessing(accessor);
            if (result == FailureProcessingResult.ProceedWithRollBack) return false;
            // Warnings nobody removed stay as the model's warnings; an error nobody resolved rolls back.
            return !accessor.Pending.Any(m => m.Severity >= FailureSeverity.Error);
        }
    }
}
