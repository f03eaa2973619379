using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	/// <summary>
	/// The drawing helpers ScheduleMaker calls: a parameter's number, an element's box, a move, and an element shown
	/// to the user with a message.
	/// </summary>
	public static partial class DMUtil
	{
		/// <summary>The parameter's number in internal units; 0 when the element hasn't got it.</summary>
		public static double GetParamDouble( Element element, BuiltInParameter bip )
		{
			Parameter p = element?.get_Parameter( bip );
			return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
		}

		/// <summary>The element's box in the view, else in the model, else a point's box at its location.</summary>
		public static BoundingBoxXYZ BoundingBoxNotNull( Element element, View view )
		{
			BoundingBoxXYZ box = element.get_BoundingBox( view ) ?? element.get_BoundingBox( null );
			if( box != null )
				return box;
			XYZ at = ( element.Location as LocationPoint )?.Point ?? XYZ.Zero;
			return new BoundingBoxXYZ { Min = at, Max = at };
		}

		/// <summary>Moves the element by the vector; with <paramref name="bRegenerate"/> the document is regenerated after.</summary>
		public static void Move( Element element, XYZ translation, bool bRegenerate )
		{
			ElementTransformUtils.MoveElement( element.Document, element.Id, translation );
			if( bRegenerate )
				element.Document.Regenerate();
		}

		/// <summary>Selects and shows the element, then tells the user why.</summary>
		public static void HighlightDevice( UIDocument uidoc, ElementId id, string sMessage )
		{
			uidoc.Selection.SetElementIds( new List<ElementId> { id } );
			uidoc.ShowElements( id );
			MessageBox( sMessage );
		}
	}
}
