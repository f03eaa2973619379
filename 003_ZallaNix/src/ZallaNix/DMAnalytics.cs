using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZallaNix
{
	/// <summary>
	/// Usage analytics. The analytics service is not part of this repository: events are written to the
	/// trace log, one line each, and nothing leaves the machine.
	/// </summary>
	public static partial class DMAnalytics
	{
		public static void TrackAsyncJob( string sOperation, Dictionary<string, object> props )
		{
			Track( "async_job " + sOperation, props );
		}

		static void Track( string sEvent, Dictionary<string, object> props )
		{
			var parts = new List<string>();
			if( props != null )
				foreach( KeyValuePair<string, object> kv in props )
					parts.Add( kv.Key + "=" + kv.Value );
			Trace.WriteLine( "[analytics] " + sEvent + ( parts.Count > 0 ? " " + string.Join( " ", parts ) : "" ) );
		}
	}
}
