using System;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;

namespace ZallaNix
{
	/// <summary>
	/// What the ribbon commands share.
	/// </summary>
	public static partial class DMCommand
	{
		/// <summary>Reports an exception a command didn't handle, offering to send support what it needs to find it.</summary>
		public static void HandleException( string sCommand, Application app, Exception ex )
		{
			Trace.WriteLine( "[command] " + sCommand + " failed: " + ex );
			DMUtil.EmailDiagnosticTaskDialog( sCommand + " Error", "The command stopped: " + ex.Message,
				DMUtil.sMenuHelp + ": " + sCommand + " Error",
				"The " + sCommand + " command stopped with an error.\n\nRevit " + app?.VersionNumber + "\n\n" + ex );
		}
	}
}
