// Stand-in for Revit's raster images and PDF pages (ImageType, ImageTypeOptions, ImageInstance, ImagePlacementOptions,
// BoxPlacement, DrawLayer): an image type reads its file's size (pixels of a PNG, JPEG, GIF or BMP, the page box of a
// PDF page); an image placed in a view is that size on paper, at the view's scale in a model view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum BoxPlacement { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, Center = 4 }

    public enum DrawLayer { Background = 0, Foreground = 1 }

    public enum ImageTypeSource { Import = 0, Link = 1 }

    public partial class ImageTypeOptions : IDisposable
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path; UseRelativePath = useRelativePath; SourceType = sourceType;
        }
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public int PageNumber { get; set; } = 1;
        public double Resolution { get; set; } = 72;
        public bool IsValid() => File.Exists(Path) && PageNumber >= 1 && Resolution >= 18 && Resolution <= 1200;
        /// <summary>
        /// This stub's Dispose does nothing, whereas Revit's frees the native data behind the
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public partial class ImageType : ElementType
    {
        string _path = "";
        int _page = 1;
        double _dpi = 72;
        ImageTypeSource _source;
        (double W, double H) _paper;   // paper feet
        protected ImageType() { }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path)) throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist.");
            if (options.Resolution < 18 || options.Resolution > 1200) throw new Autodesk.Revit.Exceptions.ArgumentException("The resolution is outside 18 to 1200.");
            var t = new ImageType { _path = options.Path, _page = options.PageNumber, _dpi = options.Resolution, _source = options.SourceType };
            t._paper = t.Read();
            t.InitName(System.IO.Path.GetFileName(options.Path) + (IsPdfFile(options.Path) ? " (page " + options.PageNumber + ")" : ""));
            t.FamilyName = "Raster Image";
            document.Add(t);
            return t;
        }

        static bool IsPdfFile(string p) => string.Equals(System.IO.Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase);

        public string Path => _path;
        public int PageNumber => _page;
        public double Resolution => _dpi;
        public ImageTypeSource Source => _source;
        public bool CanReload() => _source == ImageTypeSource.Link;
        internal (double W, double H) PaperSize => _paper;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_RasterImages;

        // Re-reads the linked file.
        public void Reload()
        {
            if (!CanReload()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An imported image keeps its own copy and cannot be reloaded.");
            if (!File.Exists(_path)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The image file is not there.");
            var old = _paper; Document.Changed(this, () => _paper = old); _paper = Read();
        }

        // The file's size on paper: pixels at the resolution, or the PDF page box (points) at 72 to the inch.
        (double W, double H) Read()
        {
            byte[] b = File.ReadAllBytes(_path);
            if (IsPdfFile(_path))
            {
                string text = System.Text.Encoding.ASCII.GetString(b);
                var boxes = Regex.Matches(text, @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
                // When no MediaBox is found, this stub falls back to a fixed page size. It also
                // takes the last box when the page number is past the count. Revit instead reads
                // the page itself.
                if (boxes.Count == 0) return (8.5 / 12, 11.0 / 12);
                var m = boxes[Math.Min(_page, boxes.Count) - 1];
                double w = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) - double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double h = double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) - double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                return (Math.Abs(w) / 72 / 12, Math.Abs(h) / 72 / 12);
            }
            var (pw, ph) = Pixels(b);
            return (pw / _dpi / 12, ph / _dpi / 12);
        }

        static (int W, int H) Pixels(byte[] b)
        {
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return (BigEndian(b, 16), BigEndian(b, 20));
            if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                return (b[6] | b[7] << 8, b[8] | b[9] << 8);
            if (b.Length > 26 && b[0] == 'B' && b[1] == 'M')
                return (BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte marker = b[i + 1];
                    int len = b[i + 2] << 8 | b[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                    i += 2 + len;
                }
            }
            // Only PNG, GIF, BMP and JPEG headers are read here, so a TIFF file is rejected,
            // although Revit imports TIFF raster images.
            throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not an image Revit can read.");
        }

        static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }

    public partial class ImagePlacementOptions : IDisposable
    {
        public ImagePlacementOptions() { }
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) { Location = location; PlacementPoint = placementPoint; }
        public XYZ Location { get; set; } = XYZ.Zero;
        public BoxPlacement PlacementPoint { get; set; } = BoxPlacement.Center;
        public void Dispose() { }
    }

    public partial class ImageInstance : Element
    {
        XYZ _center = XYZ.Zero;
        double _w, _h;
        bool _lock = true;
        DrawLayer _layer = DrawLayer.Foreground;
        protected ImageInstance() { }

        // Sheets, drafting views, plans, sections, elevations and legends take images; 3D views and schedules do not.
        public static bool IsValidView(View view) =>
            view != null && !view.IsTemplate && !(view is View3D) && !(view is ViewSchedule) && !(view is TableView);

        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options)
        {
            if (!IsValidView(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot take images.");
            if (!(document.GetElement(typeId) is ImageType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an image type.");
            double scale = view is ViewSheet ? 1 : Math.Max(1, view.Scale);
            var img = new ImageInstance { OwnerViewId = view.Id, _w = type.PaperSize.W * scale, _h = type.PaperSize.H * scale };
            img.InitTypeId(typeId);
            img._center = img.CenterFor(options.Location, options.PlacementPoint);
            document.Add(img);
            return img;
        }

        XYZ Offset(BoxPlacement p) => p switch
        {
            BoxPlacement.TopLeft => new XYZ(-_w / 2, _h / 2, 0),
            BoxPlacement.TopRight => new XYZ(_w / 2, _h / 2, 0),
            BoxPlacement.BottomLeft => new XYZ(-_w / 2, -_h / 2, 0),
            BoxPlacement.BottomRight => new XYZ(_w / 2, -_h / 2, 0),
            _ => XYZ.Zero,
        };

        View OwnerView => Document?.GetElement(OwnerViewId) as View;
        XYZ InView(XYZ o) => OwnerView == null ? o : OwnerView.RightDirection * o.X + OwnerView.UpDirection * o.Y;
        XYZ CenterFor(XYZ point, BoxPlacement p) => point - InView(Offset(p));

        public XYZ GetLocation(BoxPlacement placementPoint) => _center + InView(Offset(placementPoint));

        public void SetLocation(XYZ location, BoxPlacement placementPoint)
        {
            var old = _center; Document.Changed(this, () => _center = old); _center = CenterFor(location, placementPoint);
        }

        public double Width
        {
            get => _w;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive.");
                var (w, h) = (_w, _h); Document.Changed(this, () => (_w, _h) = (w, h));
                if (_lock) _h = _h * value / _w;
                _w = value;
            }
        }

        public double Height
        {
            get => _h;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
                var (w, h) = (_w, _h); Document.Changed(this, () => (_w, _h) = (w, h));
                if (_lock) _w = _w * value / _h;
                _h = value;
            }
        }

        public bool LockProportions
        {
            get => _lock;
            set { bool old = _lock; Document.Changed(this, () => _lock = old); _lock = value; }
        }

        public DrawLayer DrawLayer
        {
            get => _layer;
            set { var old = _layer; Document.Changed(this, () => _layer = old); _layer = value; }
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_RasterImages;
        public override Location Location => new BoundLocationPoint(this, () => _center, p => { var old = _center; Document.Changed(this, () => _center = old); _center = p; });

        internal override BoundingBoxXYZ OwnBox(View view)
        {
            XYZ a = GetLocation(BoxPlacement.BottomLeft), b = GetLocation(BoxPlacement.TopRight);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)),
            };
        }
    }
}
