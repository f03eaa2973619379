using Autodesk.Revit.DB;

namespace ZallaNix
{
	internal static partial class ArgParse
	{
		/// <summary>The name of the level an element is on (<see cref="ResolveLevel"/>); null when it has none.</summary>
		public static string ResolveLevelName( Document doc, Element element )
		{
			return ResolveLevel( doc, element )?.Name;
		}
	}
}
