using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
	/// <summary>
	/// An id as the 32-bit number older code stamps into its stored data.
	/// </summary>
	public static partial class DmExtensions
	{
		public static int GetIntValue( this ElementId id )
		{
			return (int)GetIdValue( id );
		}
	}
}
