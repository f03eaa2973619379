using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace ZallaNix
{
	/// <summary>
	/// Whether a document carries the product's own parameters, and a key that names a document for the length of a call.
	/// </summary>
	internal static partial class DocumentTarget
	{
		/// <summary>A project set up for the product: one of the product's shared parameters (DMP) is bound in it.</summary>
		public static bool IsDmProject( Document doc )
		{
			if( doc == null || doc.IsFamilyDocument )
				return false;
			return ProductGuids().Any( g => SharedParameterElement.Lookup( doc, g ) is SharedParameterElement spe
				&& doc.ParameterBindings.Contains( spe.GetDefinition() ) );
		}

		/// <summary>A family set up for the product: it carries one of the product's shared parameters (DMP).</summary>
		public static bool IsDmFamily( Document doc )
		{
			if( doc == null || !doc.IsFamilyDocument || doc.FamilyManager == null )
				return false;
			var guids = ProductGuids().ToHashSet();
			return doc.FamilyManager.GetParameters().Any( p => p.IsShared && guids.Contains( p.GUID ) );
		}

		/// <summary>The key of an open document: its full path, else its title.</summary>
		public static string DocKey( Document doc )
		{
			if( doc == null || !doc.IsValidObject )
				throw new InvalidOperationException( "The document is closed." );
			return string.IsNullOrEmpty( doc.PathName ) ? "title:" + doc.Title : "path:" + doc.PathName;
		}

		static System.Collections.Generic.IEnumerable<Guid> ProductGuids() =>
			typeof( DMP ).GetFields( BindingFlags.Public | BindingFlags.Static ).Where( f => f.FieldType == typeof( Guid ) )
				.Select( f => (Guid)f.GetValue( null ) );
	}
}
