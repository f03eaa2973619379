// Stand-in for Autodesk.Revit.DB.CurveElement (Revit API), which TransformHelpers reads: a line drawn in the model
// or in a view.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // A line drawn in the model or in a view: its curve is its geometry.
    public partial class CurveElement : Element
    {
        Curve _curve;
        protected CurveElement() { }
        public Curve GeometryCurve
        {
            get => _curve;
            set { var old = _curve; Document.Changed(this, () => _curve = old); _curve = value; }
        }
        public Element LineStyle { get; set; }
        public override Location Location => new LocationCurve(this, _curve);
    }
}
