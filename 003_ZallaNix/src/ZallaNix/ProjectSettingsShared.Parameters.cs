using Autodesk.Revit.DB;

namespace ZallaNix
{
	/// <summary>
	/// How a parameter's value reads.
	/// </summary>
	internal static partial class ProjectSettingsShared
	{
		/// <summary>A Yes/No parameter: reported as a boolean.</summary>
		public static bool IsYesNo( Definition definition )
		{
			try
			{
				return definition != null && definition.GetDataType() == SpecTypeId.Boolean.YesNo;
			}
			catch
			{
				return false;
			}
		}
	}
}
