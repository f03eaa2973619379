using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	internal static partial class DocumentTarget
	{
		/// <summary>How a request to show a view ended: shown, left for Revit to show once it is idle, or refused.</summary>
		public enum ActivationResult { Applied, Pending, Failed }

		/// <summary>Shows the view in Revit. The view must belong to the active document; why it could not be shown
		/// comes back in <paramref name="note"/>.</summary>
		public static ActivationResult ActivateView( UIApplication uiapp, Document doc, View view, out string note )
		{
			note = null;
			UIDocument active = uiapp?.ActiveUIDocument;
			if( view == null )
			{
				note = "there is no view to show.";
				return ActivationResult.Failed;
			}
			if( active == null || !active.Document.Equals( doc ) )
			{
				note = "'" + doc.Title + "' is not the active document in Revit.";
				return ActivationResult.Failed;
			}
			if( active.ActiveView != null && active.ActiveView.Id == view.Id )
				return ActivationResult.Applied;
			try
			{
				active.ActiveView = view;
				return ActivationResult.Applied;
			}
			catch( Exception ex )
			{
				note = ex.Message;
				return ActivationResult.Failed;
			}
		}
	}
}
