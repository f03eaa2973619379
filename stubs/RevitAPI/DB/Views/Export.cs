// Stand-in for Revit's sheet and view export (Document.Export with PDFExportOptions and DWGExportOptions): a PDF
// holds a page per view, drawn at its sheet size with the boxes of what is placed on it and their names; a "DWG"
// is written in DXF's text form with the same outlines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ColorDepthType { BlackLine = 0, GrayScale = 1, Color = 2 }

    public partial class PDFExportOptions : IDisposable
    {
        public PDFExportOptions() { }
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideReferencePlane { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; }
        public void Dispose() { }
    }

    public partial class BaseExportOptions : IDisposable
    {
        /// <summary>
        /// Releases nothing here, while Revit's Dispose frees the object's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public partial class ACADExportOptions : BaseExportOptions { }

    public partial class DWGExportOptions : ACADExportOptions
    {
        public DWGExportOptions() { }
        internal string SetupName;
        public bool MergedViews { get; set; }

        // The export setup of that name saved in the document, or null.
        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.DwgExportSetups.Contains(setupName) ? new DWGExportOptions { SetupName = setupName } : null;
    }

    public partial class Document
    {
        internal readonly HashSet<string> DwgExportSetups = new(StringComparer.Ordinal);

        /// <summary>
        /// ColorDepth and the Hide options are ignored, and each page carries only outlines and
        /// names. Revit draws the views' actual contents with those settings applied.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            var views = viewIds.Select(id => GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{id} is not a view.")).ToList();
            if (views.Any(v => !v.CanBePrinted)) return false;
            if (options.Combine)
            {
                string name = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
                File.WriteAllBytes(Path.Combine(folder, name + ".pdf"), ExportDrawing.Pdf(this, views));
            }
            else
                foreach (var v in views)
                    File.WriteAllBytes(Path.Combine(folder, ExportDrawing.FileNameOf(v) + ".pdf"), ExportDrawing.Pdf(this, new List<View> { v }));
            return true;
        }

        /// <summary>
        /// Writes DXF text under a .dwg file name and ignores the options, including any named
        /// setup and MergedViews. Revit writes binary DWG files that follow the chosen setup.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            var list = views.Select(id => GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{id} is not a view.")).ToList();
            if (list.Any(v => !v.CanBePrinted)) return false;
            foreach (var v in list)
            {
                string file = list.Count == 1 && !string.IsNullOrEmpty(name) ? name : (string.IsNullOrEmpty(name) ? "" : name + "-") + ExportDrawing.FileNameOf(v);
                File.WriteAllText(Path.Combine(folder, file + ".dwg"), ExportDrawing.Dxf(this, v));
            }
            return true;
        }
    }

    // What an exported page shows: the view's extent and the named boxes on it, in feet of paper.
    internal static class ExportDrawing
    {
        internal static string FileNameOf(View v) => v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.ViewType + " - " + v.Name;

        static (double W, double H, List<(string Name, Outline Box)> Boxes) Page(Document doc, View v)
        {
            var boxes = new List<(string, Outline)>();
            double w = 3, h = 2;
            if (v is ViewSheet sheet)
            {
                foreach (var e in doc.Elements.Values.Where(e => e.OwnerViewId == sheet.Id).ToList())
                {
                    var bb = e.get_BoundingBox(sheet);
                    if (bb == null) continue;
                    string name = e is Viewport vp ? doc.GetElement(vp.ViewId)?.Name ?? "" : e is ScheduleSheetInstance ssi ? doc.GetElement(ssi.ScheduleId)?.Name ?? "" : e is FamilyInstance fi ? fi.Symbol?.Name ?? "" : e.Name;
                    boxes.Add((name, new Outline(bb.Min, bb.Max)));
                    if (e is FamilyInstance) { w = Math.Max(w, bb.Max.X); h = Math.Max(h, bb.Max.Y); }
                }
            }
            else
            {
                var crop = v.CropBox;
                w = Math.Max(0.5, (crop.Max.X - crop.Min.X) / Math.Max(1, v.Scale));
                h = Math.Max(0.5, (crop.Max.Y - crop.Min.Y) / Math.Max(1, v.Scale));
                boxes.Add((v.Name, new Outline(XYZ.Zero, new XYZ(w, h, 0))));
            }
            return (w, h, boxes);
        }

        static string N(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        // A PDF with one page per view: 72 points to the inch of paper.
        internal static byte[] Pdf(Document doc, List<View> views)
        {
            var objects = new List<string>();
            var pageIds = new List<int>();
            objects.Add(null); // 1: catalog
            objects.Add(null); // 2: pages
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"); // 3: font
            foreach (var v in views)
            {
                var (w, h, boxes) = Page(doc, v);
                var content = new StringBuilder();
                content.Append("0.5 w\n");
                foreach (var (name, box) in boxes)
                {
                    double x = box.MinimumPoint.X * 864, y = box.MinimumPoint.Y * 864;
                    double bw = (box.MaximumPoint.X - box.MinimumPoint.X) * 864, bh = (box.MaximumPoint.Y - box.MinimumPoint.Y) * 864;
                    content.Append($"{N(x)} {N(y)} {N(bw)} {N(bh)} re S\n");
                    content.Append($"BT /F1 9 Tf {N(x + 4)} {N(y + 4)} Td ({Escape(name)}) Tj ET\n");
                }
                content.Append($"BT /F1 12 Tf 18 18 Td ({Escape(FileNameOf(v))}) Tj ET\n");
                string stream = content.ToString();
                objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}endstream");
                int contentId = objects.Count;
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w * 864)} {N(h * 864)}] /Contents {contentId} 0 R /Resources << /Font << /F1 3 0 R >> >> >>");
                pageIds.Add(objects.Count);
            }
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(i => i + " 0 R"))}] /Count {pageIds.Count} >>";

            var ms = new MemoryStream();
            void Write(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
            Write("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(ms.Position);
                Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            long xref = ms.Position;
            Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) Write($"{o:D10} 00000 n \n");
            Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }

        // The view's outlines as DXF lines, in inches of paper.
        internal static string Dxf(Document doc, View v)
        {
            var (_, _, boxes) = Page(doc, v);
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            foreach (var (name, box) in boxes)
            {
                double x0 = box.MinimumPoint.X * 12, y0 = box.MinimumPoint.Y * 12, x1 = box.MaximumPoint.X * 12, y1 = box.MaximumPoint.Y * 12;
                foreach (var (ax, ay, bx, by) in new[] { (x0, y0, x1, y0), (x1, y0, x1, y1), (x1, y1, x0, y1), (x0, y1, x0, y0) })
                    sb.Append($"0\nLINE\n8\n0\n10\n{N(ax)}\n20\n{N(ay)}\n11\n{N(bx)}\n21\n{N(by)}\n");
                sb.Append($"0\nTEXT\n8\n0\n10\n{N(x0)}\n20\n{N(y0)}\n40\n0.125\n1\n{name}\n");
            }
            sb.Append("0\nENDSEC\n0\nEOF\n");
            return sb.ToString();
        }
    }
}
