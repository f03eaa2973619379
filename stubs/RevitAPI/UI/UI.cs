// Stand-in for Autodesk.Revit.UI (Revit API): the UI application and document, external applications and
// events. Raised ExternalEvents wait in a queue that the Revit stand-in drains on its main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public partial class ExternalEvent : IDisposable
    {
        // Raised events, run in order on Revit's main thread when it is idle.
        internal static readonly ConcurrentQueue<ExternalEvent> Raised = new();
        readonly IExternalEventHandler _handler;
        int _pending;
        bool _disposed;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));

        public bool IsPending => _pending != 0;

        // A raised event runs once however many times it is raised before Revit gets to it.
        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (System.Threading.Interlocked.Exchange(ref _pending, 1) != 0) return ExternalEventRequest.Pending;
            Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        // Runs every raised event; called by the Revit stand-in on its main thread.
        internal static int RunRaised(UIApplication app)
        {
            int n = 0;
            while (Raised.TryDequeue(out var e))
            {
                System.Threading.Interlocked.Exchange(ref e._pending, 0);
                if (e._disposed) continue;
                n++;
                try { e._handler.Execute(app); }
                catch (Exception ex) { Console.Error.WriteLine($"[Revit] external event '{e._handler.GetName()}' threw: {ex}"); }
            }
            return n;
        }

        public void Dispose() => _disposed = true;
    }

    public partial class UIApplication : IDisposable
    {
        UIDocument _active;

        public UIApplication(Application revitApplication) { Application = revitApplication; }

        public Application Application { get; }
        public ControlledApplication ControlledApplication => new ControlledApplication(Application);
        /// <summary>
        /// This stub always gives a zero handle; in Revit this is the handle of Revit's main
        /// window, often used as the owner of an add-in's own windows.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public bool IsValidObject => true;

        public UIDocument ActiveUIDocument
        {
            get
            {
                var doc = Application.ActiveDocumentInternal;
                if (doc == null) return null;
                if (_active?.Document != doc) _active = new UIDocument(doc, this);
                return _active;
            }
        }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        internal void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
        internal void RaiseViewActivated(View previous, View current) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(previous, current));
        internal int RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) { DialogBoxShowing?.Invoke(this, args); return args.Result; }

        public void Dispose() { }
    }

    public partial class UIDocument : IDisposable
    {
        public UIDocument(Document document) { Document = document; }
        internal UIDocument(Document document, UIApplication application) { Document = document; _application = application; }
        readonly UIApplication _application;
        public Document Document { get; }
        public UIApplication Application => _application ?? new UIApplication(Document.Application);
        public bool IsValidObject => Document.IsValidObject;

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be activated.");
                Document.ActiveView = value;
            }
        }

        /// <summary>
        /// In this stub this is simply the active view; in Revit, when the active view is not
        /// graphical (such as a schedule), this gives the last active graphical view instead.
        /// </summary>
        public View ActiveGraphicalView => ActiveView;
        /// <summary>
        /// This stub does nothing here; in Revit the call redraws the active view so that changes
        /// already made show on screen.
        /// </summary>
        public void RefreshActiveView() { }
        public void Dispose() { }
    }

    public partial class UIControlledApplication
    {
        internal UIControlledApplication(UIApplication uiapp) { UIApplication = uiapp; }
        internal UIApplication UIApplication { get; }
        public ControlledApplication ControlledApplication => UIApplication.ControlledApplication;
        public event EventHandler<IdlingEventArgs> Idling { add => UIApplication.Idling += value; remove => UIApplication.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => UIApplication.ViewActivated += value; remove => UIApplication.ViewActivated -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => UIApplication.DialogBoxShowing += value; remove => UIApplication.DialogBoxShowing -= value; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class RevitAPIEventArgs : EventArgs { }

    public partial class IdlingEventArgs : RevitAPIEventArgs
    {
        /// <summary>
        /// This stub ignores the request; in Revit it makes Revit raise Idling again right away
        /// rather than waiting for user activity.
        /// </summary>
        public void SetRaiseWithoutDelay() { }
    }

    public partial class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView?.Document;
        public Autodesk.Revit.DB.Events.RevitAPIEventStatus Status => Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded;
    }

    public partial class DialogBoxShowingEventArgs : RevitAPIEventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        internal int Result;
        public string DialogId { get; }
        public bool OverrideResult(int resultCode) { Result = resultCode; return true; }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public partial class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal MessageBoxShowingEventArgs(string message) : base("") { Message = message; }
        public string Message { get; }
        public int DialogType => 0;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        // The document Revit shows: the last one opened.
        internal Document ActiveDocumentInternal => OpenDocuments.LastOrDefault();
    }
}
