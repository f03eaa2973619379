using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
	/// <summary>
	/// Whether this user may change an element: not in a group, and in a workshared model neither another user's
	/// nor changed or deleted in the central model since the last reload.
	/// </summary>
	public static partial class DmExtensions
	{
		public static bool IsEditable( this Element element )
		{
			if( element == null || !element.IsValidObject || element.IsInGroup() )
				return false;
			Document doc = element.Document;
			if( !doc.IsWorkshared )
				return true;
			var cache = DMUtil.WorkeshareCaches.CheckedOut;
			if( cache != null && cache.TryGetValue( element.Id.Value, out bool taken ) && taken )
				return true;
			bool editable = WorksharingUtils.GetCheckoutStatus( doc, element.Id ) != CheckoutStatus.OwnedByOtherUser;
			if( editable )
			{
				ModelUpdatesStatus updates = WorksharingUtils.GetModelUpdatesStatus( doc, element.Id );
				editable = updates != ModelUpdatesStatus.UpdatedInCentral && updates != ModelUpdatesStatus.DeletedInCentral;
			}
			if( cache != null )
				cache[ element.Id.Value ] = editable;
			return editable;
		}
	}
}
