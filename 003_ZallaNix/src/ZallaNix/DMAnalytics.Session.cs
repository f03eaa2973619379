using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;

namespace ZallaNix
{
	/// <summary>
	/// The add-in's session: started with Revit, flushed when Revit closes.
	/// </summary>
	public static partial class DMAnalytics
	{
		public static void Init( ControlledApplication app )
		{
			Track( "session_start", new Dictionary<string, object> { [ "revit" ] = app.VersionNumber, [ "version" ] = Version.NameOnly } );
		}

		public static void Flush()
		{
			Track( "session_end", null );
			Trace.Flush();
		}
	}
}
