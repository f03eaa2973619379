using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Viewport title (label) state shared by the layout and sheet tools.
    internal static class ViewportTitles
    {
        /// <summary>
        /// Widths and label values are taken before the edit; Viewport is the live element that Fit
        /// later writes to.
        /// </summary>
        internal sealed class Before
        {
            public Viewport Viewport;
            public double Width;
            public double LineLength;
            public XYZ Offset;
        }

        // Record the state before a change: only the viewports of this view, width from the
        // outline.
        public static List<Before> Capture(Document doc, View view)
        {
            List<Before> before = new List<Before>();
            foreach (Viewport viewport in new FilteredElementCollector(doc).OfClass(typeof(Viewport)))
            {
                // The collector returns every viewport in the document, so keep only those placing
                // this view.
                if (viewport.ViewId != view.Id)
                    continue;
                try
                {
                    Outline outline = viewport.GetBoxOutline();
                    before.Add(new Before
                    {
                        Viewport = viewport,
                        Width = outline.MaximumPoint.X - outline.MinimumPoint.X,
                        LineLength = viewport.LabelLineLength,
                        Offset = viewport.LabelOffset,
                    });
                }
                catch
                {
                    // nothing to report on this viewport
                }
            }
            return before;
        }

        // Rebuild the label position after a viewport's width changes: the line length and the
        // offset's X scale with the width factor. Call inside the transaction after the edit.
        // Returns one before/after row per viewport whose width changed.
        public static JArray Fit(List<Before> before)
        {
            JArray rows = new JArray();
            foreach (Before title in before)
            {
                try
                {
                    Outline outline = title.Viewport.GetBoxOutline();
                    double width = outline.MaximumPoint.X - outline.MinimumPoint.X;
                    // Skip a zero original width, which would divide by zero, and an unchanged
                    // width, which needs no rebuild and gets no row.
                    if (title.Width <= 1.0e-9 || Math.Abs(width - title.Width) < 1.0e-6)
                        continue;
                    // Example: width 2.0 grown to 3.0 gives factor 1.5, so an offset X of 0.4
                    // becomes 0.6 while Y stays.
                    double factor = width / title.Width;
                    // Z is always written as 0, whatever the captured offset held.
                    XYZ newOffset = new XYZ(title.Offset.X * factor, title.Offset.Y, 0.0);
                    // Only write a line length that was positive to begin with.
                    if (title.LineLength > 0.0)
                        title.Viewport.LabelLineLength = title.LineLength * factor;
                    title.Viewport.LabelOffset = newOffset;
                    // The "after" values are read back from the viewport, so a line length that
                    // was not positive shows the same before and after.
                    rows.Add(new JObject
                    {
                        ["placementId"] = title.Viewport.Id.GetIdValue(),
                        ["sheetId"] = title.Viewport.SheetId.GetIdValue(),
                        ["labelLineLength"] = new JObject
                        {
                            ["before"] = McpGeom.Len(title.LineLength),
                            ["after"] = McpGeom.Len(title.Viewport.LabelLineLength),
                        },
                        ["labelOffset"] = new JObject
                        {
                            ["before"] = McpGeom.Point2D(title.Offset),
                            ["after"] = McpGeom.Point2D(title.Viewport.LabelOffset),
                        },
                    });
                }
                catch
                {
                    // nothing to report on this viewport
                }
            }
            return rows;
        }
    }
}
