using System;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    internal static partial class InsertFamilyInstanceTool
    {
        /// <summary>
        /// A reference plane through <paramref name="point"/> facing <paramref name="normal"/>: a work plane for a
        /// work-plane-based family placed off any host. Needs an open transaction.
        /// </summary>
        public static ReferencePlane WorkPlaneThrough(Document doc, XYZ point, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ along = Math.Abs(n.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            return doc.Create.NewReferencePlane(point, point + along, n.CrossProduct(along), doc.ActiveView);
        }
    }
}
