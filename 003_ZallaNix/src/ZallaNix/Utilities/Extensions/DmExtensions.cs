using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
	/// <summary>
	/// Element id conversions: an id's value as a long, and a long back to an id.
	/// </summary>
	public static partial class DmExtensions
	{
		public static long GetIdValue( this ElementId id )
		{
			return id == null ? ElementId.InvalidElementId.Value : id.Value;
		}

		public static ElementId MakeElementId( this long id )
		{
			return new ElementId( id );
		}

		public static ElementId MakeElementId( this int id )
		{
			return new ElementId( (long)id );
		}
	}
}
