// Stand-in for Revit's per-view element graphic overrides (OverrideGraphicSettings, View.GetElementOverrides,
// View.SetElementOverrides, View.AreGraphicsOverridesAllowed): a view keeps the overrides set on each element by id.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings : IDisposable
    {
        public OverrideGraphicSettings() { }
        /// <summary>
        /// A null source gives default settings here, whereas Revit's copy constructor throws
        /// ArgumentNullException for a null argument.
        /// </summary>
        public OverrideGraphicSettings(OverrideGraphicSettings other) : this() { if (other != null) CopyFrom(other); }
        void CopyFrom(OverrideGraphicSettings o)
        {
            Halftone = o.Halftone; Transparency = o.Transparency; DetailLevel = o.DetailLevel;
            ProjectionLineColor = o.ProjectionLineColor; CutLineColor = o.CutLineColor;
            ProjectionLineWeight = o.ProjectionLineWeight; CutLineWeight = o.CutLineWeight;
            ProjectionLinePatternId = o.ProjectionLinePatternId; CutLinePatternId = o.CutLinePatternId;
            SurfaceForegroundPatternId = o.SurfaceForegroundPatternId; SurfaceBackgroundPatternId = o.SurfaceBackgroundPatternId;
            CutForegroundPatternId = o.CutForegroundPatternId; CutBackgroundPatternId = o.CutBackgroundPatternId;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor; SurfaceBackgroundPatternColor = o.SurfaceBackgroundPatternColor;
            CutForegroundPatternColor = o.CutForegroundPatternColor; CutBackgroundPatternColor = o.CutBackgroundPatternColor;
            IsSurfaceForegroundPatternVisible = o.IsSurfaceForegroundPatternVisible; IsSurfaceBackgroundPatternVisible = o.IsSurfaceBackgroundPatternVisible;
            IsCutForegroundPatternVisible = o.IsCutForegroundPatternVisible; IsCutBackgroundPatternVisible = o.IsCutBackgroundPatternVisible;
        }

        public static int InvalidPenNumber => -1;
        public bool Halftone { get; internal set; }
        public int Transparency { get; internal set; }
        public ViewDetailLevel DetailLevel { get; internal set; } = ViewDetailLevel.Undefined;
        public Color ProjectionLineColor { get; internal set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; internal set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; internal set; } = InvalidPenNumber;
        public int CutLineWeight { get; internal set; } = InvalidPenNumber;
        public ElementId ProjectionLinePatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; internal set; } = Color.InvalidColorValue;
        public Color SurfaceBackgroundPatternColor { get; internal set; } = Color.InvalidColorValue;
        public Color CutForegroundPatternColor { get; internal set; } = Color.InvalidColorValue;
        public Color CutBackgroundPatternColor { get; internal set; } = Color.InvalidColorValue;
        public bool IsSurfaceForegroundPatternVisible { get; internal set; } = true;
        public bool IsSurfaceBackgroundPatternVisible { get; internal set; } = true;
        public bool IsCutForegroundPatternVisible { get; internal set; } = true;
        public bool IsCutBackgroundPatternVisible { get; internal set; } = true;
        /// <summary>
        /// Dispose does nothing in this stub; in Revit it releases the object's resources at once,
        /// and the settings object is no longer valid afterwards.
        /// </summary>
        public void Dispose() { }
    }

    public partial class View
    {
        Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        // Templates, schedules and sheets draw no model elements to override.
        public bool AreGraphicsOverridesAllowed() => !IsTemplate && !(this is TableView) && !(this is ViewSheet);

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _elementOverrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!AreGraphicsOverridesAllowed())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view does not allow graphic overrides.");
            if (Document.GetElement(elementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an element of the document.");
            var old = _elementOverrides;
            Document.Changed(this, () => _elementOverrides = old);
            _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(old)
            {
                [elementId] = new OverrideGraphicSettings(overrideGraphicSettings),
            };
        }
    }
}
