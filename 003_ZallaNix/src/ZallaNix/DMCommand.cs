using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;

namespace ZallaNix
{
	/// <summary>
	/// What every command does around its work: an error it didn't expect is shown to the user and traced;
	/// an error it handled itself is only traced.
	/// </summary>
	public static partial class DMCommand
	{
		/// <summary>A command failed: tells the user what went wrong, with what to send to support.</summary>
		public static void HandleException( string sCommand, Application app, Exception ex )
		{
			Report( sCommand, app?.VersionName, app?.VersionBuild, ex );
		}

		public static void HandleException( string sCommand, ControlledApplication app, Exception ex )
		{
			Report( sCommand, app?.VersionName, app?.VersionBuild, ex );
		}

		/// <summary>A failure away from a command (a background update): shown and traced the same way.</summary>
		public static void HandleException( string sCommand, Exception ex )
		{
			Report( sCommand, null, null, ex );
		}

		/// <summary>An error the caller recovered from: traced, not shown.</summary>
		public static void LogHandledException( string sWhere, Exception ex )
		{
			Trace.WriteLine( "[AeroAquaBIM] handled in " + sWhere + ": " + ex );
		}

		static void Report( string sCommand, string sRevit, string sBuild, Exception ex )
		{
			Trace.WriteLine( "[AeroAquaBIM] " + sCommand + " failed: " + ex );
			DMAnalytics.NoteCommandResult( "failed" );
			DMAnalytics.NoteCommandProperty( "error", ex.GetType().Name );

			string sDetail = ex.GetType().Name + ": " + ex.Message;
			if( !string.IsNullOrEmpty( sRevit ) )
				sDetail += "\n\n" + sRevit + " (" + sBuild + ")";
			sDetail += "\n\n" + ex.StackTrace;
			DMUtil.MessageBox( sCommand + " stopped because of an error.",
				sDetail + "\n\nIf it happens again, send this message to DorleRa Software support." );
		}
	}
}
