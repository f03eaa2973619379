using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZallaNix
{
	/// <summary>
	/// Command events: each ribbon command runs in a scope that is armed with the command's name once it really starts.
	/// </summary>
	public static partial class DMAnalytics
	{
		/// <summary>Opens the scope of a command run; disposing it records how long the armed command took.</summary>
		public static IDisposable BeginCommand()
		{
			return new CommandScope();
		}

		/// <summary>The command of the open scope really runs (its checks passed).</summary>
		public static void ArmCommand( string sCommand )
		{
			if( CommandScope.Current != null )
				CommandScope.Current.sCommand = sCommand;
			Track( "command", new Dictionary<string, object> { [ "name" ] = sCommand } );
		}

		sealed class CommandScope : IDisposable
		{
			[ThreadStatic] internal static CommandScope Current;

			readonly CommandScope outer;
			readonly Stopwatch stopwatch = Stopwatch.StartNew();
			internal string sCommand;

			internal CommandScope()
			{
				outer = Current;
				Current = this;
			}

			public void Dispose()
			{
				if( Current == this )
					Current = outer;
				if( sCommand != null )
					Track( "command_end", new Dictionary<string, object> { [ "name" ] = sCommand, [ "ms" ] = stopwatch.ElapsedMilliseconds } );
			}
		}
	}
}
