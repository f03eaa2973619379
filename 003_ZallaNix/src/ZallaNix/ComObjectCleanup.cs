using System;

namespace ZallaNix
{
	/// <summary>
	/// Releases the COM objects the add-in still holds when Revit exits: their wrappers are finalized then, so the COM
	/// servers behind them (a mail program drafting an e-mail, say) aren't left running.
	/// </summary>
	internal static class ComObjectCleanup
	{
		static bool bInstalled;

		public static void Install()
		{
			if( bInstalled )
				return;
			bInstalled = true;
			AppDomain.CurrentDomain.ProcessExit += ( sender, e ) =>
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			};
		}
	}
}
