using Autodesk.Revit.UI;

namespace ZallaNix.Utilities
{
	/// <summary>
	/// Returned by Take when nothing is queued, so callers never get null.
	/// </summary>
	public class NoneRequest : IDMRequest
	{
		public void Execute()
		{
		}
	}

	/// <summary>
	/// Wrap DMRequest and make it atomically gettable to IDMRequest; requests made before Revit runs
	/// them wait in order, none replacing another
	/// </summary>
	public class DMRequest
	{
		//-------------------<Atomically gettable interface>-------------\\
		private readonly System.Collections.Concurrent.ConcurrentQueue<IDMRequest> requestQueue = new System.Collections.Concurrent.ConcurrentQueue<IDMRequest>();

		/// <summary>
		/// The queue starts holding the given request, which runs at the first event.
		/// </summary>
		public DMRequest(IDMRequest request)
		{
			Make(request);
		}

		/// <summary>
		/// Only a snapshot: another thread may enqueue right after.
		/// </summary>
		public bool IsEmpty => requestQueue.IsEmpty;

		public IDMRequest Take()
		{
			// Several raises before Revit runs can end in one run that empties the queue; later
			// runs then find nothing and do nothing.
			return requestQueue.TryDequeue(out IDMRequest next) ? next : new NoneRequest();
		}

		public void Make(IDMRequest requestObj)
		{
			// Requests run in the order they were made; none replaces another.
			requestQueue.Enqueue(requestObj);
		}
	}

	/// <summary>
	/// Handles the IExternalEventHandler notification and fulfills the DMRequest...
	/// </summary>
	public class DMRequestHandler : IExternalEventHandler
	{
		public DMRequest Request
		{
			get { return request; }
		}
		/// <summary>
		/// Starts with one NoneRequest queued, which the first run executes as a no-op.
		/// </summary>
		private DMRequest request = new DMRequest(new NoneRequest());

		// Keep track of the UIApplication Revit gave us during the external
		// event callback.
		//
		public static UIApplication CurrentUIApplication { get; private set; } = null;


		public string GetName()
		{
			return "ElectroBIM External Event";
		}

		//---------------------</Atomically gettable interface>-------------------\\

		/// <summary>
		/// A function executed by the IExternalEventHandler in response to 
		/// the user clicked the button
		/// </summary>
		/// <param name="uiapp"></param>
		public void Execute(UIApplication uiapp)
		{
			try
			{
				// The application is reachable only while requests run; it is null at any other
				// time.
				CurrentUIApplication = uiapp;
			
				//  Retrieve each request made since the last run, and execute it
				//
				while (!Request.IsEmpty)
					Request.Take().Execute();
			}
			finally
			{
				// Reset even when a request throws; the requests after it stay queued until the
				// next event.
				CurrentUIApplication = null;
			}
		}
	}

	/// <summary>
	/// Singleton that holds global, application-level information regarding
	/// the DMExternalEvent objects.
	/// </summary>
	public sealed class DMExternalEventHandlerSingleton
	{
		//--------------<Singleton code>------------\\
		private DMRequestHandler Handler { get; set; } = null;

		// The External Event that is used to make Revit API calls
		//
		private ExternalEvent ExEvent { get; set; } = null;

		static DMExternalEventHandlerSingleton instance = null;
		static readonly object padlock = new object();

		public static DMExternalEventHandlerSingleton Instance()
		{
			// The lock keeps two callers from creating two handlers and two external events.
			lock (padlock)
			{
				if (instance == null)
				{
					instance = new DMExternalEventHandlerSingleton();
				}
				return instance;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		DMExternalEventHandlerSingleton()
		{
			//  Create a new DMRequest object
			//
			Handler = new DMRequestHandler();

			//  Create a new external event associated with the IExternalEventHandler object
			//
			ExEvent = ExternalEvent.Create(Handler);
		}
		//--------------</Singleton code>------------\\


		/// <summary>
		/// Call this method when ExternalEvent.Raise can be done in stable manner
		/// </summary>
		/// <param name="request">An IDMRequest</param>
		public void Make(IDMRequest request)
		{
			// Set the next request request
			//
			Handler.Request.Make(request);

			//  Signal Revit that an external event is waiting.
			//
			ExEvent.Raise();
		}
	}
}
