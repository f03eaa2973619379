using System;
using System.Collections.Generic;

namespace ZallaNix
{
	/// <summary>
	/// The usage of the ribbon commands: a command's scope is begun before it checks anything, armed with
	/// its name once it really runs, and traced when it ends with the result and properties noted meanwhile.
	/// </summary>
	public static partial class DMAnalytics
	{
		[ThreadStatic] static CommandScope current;

		sealed class CommandScope : IDisposable
		{
			internal readonly CommandScope Outer;
			internal string Name;
			internal string Result;
			internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();

			internal CommandScope( CommandScope outer )
			{
				Outer = outer;
			}

			public void Dispose()
			{
				if( current == this )
					current = Outer;
				if( Name == null )
					return;
				Props[ "result" ] = Result ?? "completed";
				Track( "command " + Name, Props );
			}
		}

		/// <summary>Opens a command's scope; nothing is traced unless ArmCommand names it.</summary>
		public static IDisposable BeginCommand()
		{
			current = new CommandScope( current );
			return current;
		}

		/// <summary>The command of the open scope runs: it is traced when the scope ends.</summary>
		public static void ArmCommand( string sName )
		{
			if( current != null )
				current.Name = sName;
		}

		/// <summary>How the running command ended, when not completed ("cancelled").</summary>
		public static void NoteCommandResult( string sResult )
		{
			if( current != null )
				current.Result = sResult;
		}

		/// <summary>A property traced with the running command.</summary>
		public static void NoteCommandProperty( string sName, object value )
		{
			if( current != null )
				current.Props[ sName ] = value;
		}
	}
}
