using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix
{
	internal static partial class SpaceShared
	{
		/// <summary>The document's newest phase (the last of its phases), null when it has none.</summary>
		public static Phase LastPhase( Document doc )
		{
			PhaseArray phases = doc.Phases;
			return phases == null || phases.Size == 0 ? null : phases.get_Item( phases.Size - 1 );
		}
	}
}
