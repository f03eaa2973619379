namespace ZallaNix.Utilities
{
	/// <summary>
	/// A piece of work to run on Revit's main thread, handed to DMRequestHandler.
	/// </summary>
	public interface IDMRequest
	{
		/// <summary>
		/// Runs inside DMRequestHandler.Execute, while DMRequestHandler.CurrentUIApplication is
		/// set.
		/// </summary>
		void Execute();
	}
}
