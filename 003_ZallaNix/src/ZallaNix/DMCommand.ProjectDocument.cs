using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	public static partial class DMCommand
	{
		/// <summary>
		/// A project command may run: a project (not a family) is open in Revit and AeroAquaBIM is licensed.
		/// The family command (cmd_Family_1_FamilyEdit) checks the same for a family document itself.
		/// </summary>
		public static bool CheckProjectDocument( ExternalCommandData commandData )
		{
			UIDocument uidoc = commandData?.Application?.ActiveUIDocument;
			Document doc = uidoc?.Document;
			if( doc == null )
			{
				DMUtil.MessageBox( "Open a project first." );
				return false;
			}
			if( doc.IsFamilyDocument )
			{
				DMUtil.MessageBox( "This command works in a project, not in a family." );
				return false;
			}
			return DMLicense.CheckLicense( uidoc, Main.releaseDate );
		}
	}
}
