using Autodesk.Revit.DB;

namespace ZallaNix
{
	/// <summary>
	/// Categories as the view tools name them.
	/// </summary>
	internal static partial class ViewFilterShared
	{
		/// <summary>A category's key: its BuiltInCategory name (OST_PipeCurves), else its name.</summary>
		public static string CategoryKey( Category c )
		{
			if( c == null )
				return "";
			if( Category.IsBuiltInCategory( c.Id ) )
				return ( (BuiltInCategory)c.Id.Value ).ToString();
			return c.Name;
		}
	}
}
