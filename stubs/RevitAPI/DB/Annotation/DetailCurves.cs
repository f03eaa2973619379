// Stand-in for Revit's detail lines and line styles (DetailCurve, DetailLine, ItemFactoryBase.NewDetailCurve,
// Categories.NewSubcategory, Category.GetGraphicsStyle and its line weight): a detail line is a curve drawn in one
// view with a line style; a line style is a subcategory of Lines with its graphics style.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class DetailCurve : CurveElement
    {
        protected DetailCurve() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Lines;
    }

    public partial class DetailLine : DetailCurve
    {
        internal DetailLine() { }
    }

    public partial class Category
    {
        // A subcategory: its own id, its parent's kind, and (for a line style) the graphics style drawn with it.
        internal Category(Category parent, string name, ElementId id)
        {
            Id = id;
            BuiltInCategory = BuiltInCategory.INVALID;
            Name = name;
            CategoryType = parent.CategoryType;
        }

        internal GraphicsStyle ProjectionStyle;
        int _lineWeight = 1;

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            graphicsStyleType == GraphicsStyleType.Projection ? ProjectionStyle : null;

        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) =>
            graphicsStyleType == GraphicsStyleType.Projection ? _lineWeight : (int?)null;

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
        {
            if (lineWeight < 1 || lineWeight > 16)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The line weight must be from 1 to 16.");
            if (graphicsStyleType != GraphicsStyleType.Projection) return;
            int old = _lineWeight;
            if (ProjectionStyle?.Document != null) ProjectionStyle.Document.Changed(ProjectionStyle, () => _lineWeight = old);
            _lineWeight = lineWeight;
        }
    }

    public partial class Categories
    {
        // A new line style under Lines: its graphics style is an element of the document, named as the subcategory.
        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(parentCategory));
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            if (parentCategory.SubCategories.Contains(name)
                || (parentCategory.BuiltInCategory == BuiltInCategory.OST_Lines && _doc.Elements.Values.OfType<GraphicsStyle>().Any(g => g.Name == name)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var style = GraphicsStyle.Make(name);
            _doc.Add(style);
            var sub = new Category(parentCategory, name, style.Id) { ProjectionStyle = style };
            style.GraphicsStyleCategoryInternal = sub;
            parentCategory.SubCategories.Map[name] = sub;
            _doc.Journal.Add(() => parentCategory.SubCategories.Map.Remove(name));
            return sub;
        }
    }

    public partial class GraphicsStyle
    {
        internal Category GraphicsStyleCategoryInternal;
        public Category GraphicsStyleCategory => GraphicsStyleCategoryInternal ?? Category;

        internal static GraphicsStyle Make(string name)
        {
            var g = new GraphicsStyle();
            g.InitName(name);
            return g;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class ItemFactoryBase
    {
        // A detail line in a view that takes drawing: not a 3D view, a schedule or a template.
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var doc = FactoryDocument;
            if (view == null || geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(view == null ? "view" : "geometryCurve");
            if (view.IsTemplate || view is View3D || view is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot take detail lines.");
            var line = new DetailLine { OwnerViewId = view.Id };
            doc.Add(line);
            line.GeometryCurve = geometryCurve;
            line.LineStyle = doc.Elements.Values.OfType<GraphicsStyle>().FirstOrDefault(g => g.Name == "Thin Lines");
            return line;
        }
    }
}
