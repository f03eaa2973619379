using Autodesk.Revit.DB;

namespace ZallaNix
{
	public static partial class DMAnalytics
	{
		/// <summary>A project got its first pipe sizing data.</summary>
		public static void TrackPipeSizingInitialized( Document doc )
		{
			Track( "pipe_sizing_initialized", new System.Collections.Generic.Dictionary<string, object> { [ "document" ] = doc?.Title } );
		}
	}
}
