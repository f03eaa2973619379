/*
 * Reads a document's project-parameter bindings into Bound records, reports them as JSON, and
 * turns the categories a call names into Category objects. All walks the binding map. BoundJson
 * reports one record from it. ResolveCategories checks a call's category list, and ToSet packs the
 * result into a CategorySet made by the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared by the tools that bind and unbind project parameters: the document's bindings, the categories a
    /// call names, and how a binding is reported.
    /// </summary>
    internal static class ProjectParameterCommon
    {
        /// <summary>One project parameter: its definition in the document and how it is bound.</summary>
        internal sealed class Bound
        {
            public Definition Definition;
            public Binding Binding;
            public string Name;
            public bool IsShared;
            /// <summary>
            /// Guid stays Guid.Empty unless IsShared is set.
            /// </summary>
            public Guid Guid;
        }

        /// <summary>Every project parameter of the document, in binding order.</summary>
        public static List<Bound> All(Document doc)
        {
            var list = new List<Bound>();
            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                var def = it.Key;
                // Binding is null when the map's value is not a Binding, and Name is null when the
                // key is null.
                var b = new Bound { Definition = def, Binding = it.Current as Binding, Name = def?.Name };
                // A parameter counts as shared only when its definition's element is a
                // SharedParameterElement; any other parameter keeps IsShared false.
                if (def is InternalDefinition id && doc.GetElement(id.Id) is SharedParameterElement spe)
                {
                    b.IsShared = true;
                    b.Guid = spe.GuidValue;
                }
                list.Add(b);
            }
            return list;
        }

        /// <summary>"Instance" or "Type".</summary>
        public static string BindingKind(Binding binding) => binding is TypeBinding ? "Type" : "Instance";

        /// <summary>The categories a binding covers; none for no binding.</summary>
        public static List<Category> CategoriesOf(Binding binding)
        {
            var cats = new List<Category>();
            // A binding that is not an ElementBinding, or that has no category set, gives an empty
            // list.
            if (binding is ElementBinding eb && eb.Categories != null)
                foreach (Category c in eb.Categories) cats.Add(c);
            return cats;
        }

        public static JObject BoundJson(Bound b, bool includeCategories)
        {
            var o = new JObject
            {
                ["name"] = b.Name,
                ["bindingType"] = BindingKind(b.Binding),
                ["isShared"] = b.IsShared,
            };
            // The guid key is written only for shared parameters, so a non-shared one never
            // reports Guid.Empty.
            if (b.IsShared) o["guid"] = b.Guid.ToString();
            // A definition that throws, or is null, just leaves out dataType or group instead of
            // failing the whole report.
            try { o["dataType"] = b.Definition.GetDataType()?.TypeId; } catch { }
            try { o["group"] = b.Definition.GetGroupTypeId()?.TypeId; } catch { }
            var cats = CategoriesOf(b.Binding);
            o["categoryCount"] = cats.Count;
            if (includeCategories)
                o["categories"] = new JArray(cats.Select(c => (object)ViewFilterShared.CategoryKey(c)).OrderBy(n => (string)n).ToArray());
            return o;
        }

        /// <summary>
        /// The categories a call names (BuiltInCategory names such as OST_PipeCurves, or display names), at least one;
        /// a category that cannot carry project parameters is refused.
        /// </summary>
        public static List<Category> ResolveCategories(Document doc, JToken categories)
        {
            // Anything other than a non-empty JSON array is refused, including a single string.
            if (!(categories is JArray arr) || arr.Count == 0)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "categories is required: BuiltInCategory names (OST_PipeCurves, OST_PlumbingFixtures…) or category names.",
                    new JObject { ["kind"] = "CategoriesRequired" });
            var result = new List<Category>();
            var unknown = new List<string>();
            var refused = new List<string>();
            foreach (var t in arr)
            {
                string name = t.ToString().Trim();
                Category cat = null;
                // The OST_ prefix is added when it is missing, so "PipeCurves" and
                // "OST_PipeCurves" both parse. Enum parsing ignores case.
                string full = name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? name : "OST_" + name;
                if (Enum.TryParse(full, true, out BuiltInCategory bic) && bic != BuiltInCategory.INVALID)
                {
                    // A failing lookup is swallowed, and the name falls through to the
                    // display-name match below.
                    try { cat = Category.GetCategory(doc, bic); } catch { }
                }
                // The first category whose display name matches, ignoring case, is used.
                if (cat == null)
                    foreach (Category c in doc.Settings.Categories)
                        if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) { cat = c; break; }
                if (cat == null) { unknown.Add(name); continue; }
                if (!cat.AllowsBoundParameters) { refused.Add(cat.Name); continue; }
                // Duplicates are dropped by Id, so "OST_Walls" and "Walls" add one category.
                if (!result.Any(c => c.Id == cat.Id)) result.Add(cat);
            }
            // Every name is checked before anything is thrown, so the error lists all unknown
            // names at once. Unknown names are reported ahead of refused ones.
            if (unknown.Count > 0)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    $"Not categories: {string.Join(", ", unknown.Select(u => "'" + u + "'"))}. Use BuiltInCategory names (OST_PipeCurves) or the category names Revit shows.",
                    new JObject { ["kind"] = "UnknownCategory", ["categories"] = new JArray(unknown.ToArray()) });
            if (refused.Count > 0)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    $"These categories cannot carry project parameters: {string.Join(", ", refused)}.",
                    new JObject { ["kind"] = "CategoryNotBindable", ["categories"] = new JArray(refused.ToArray()) });
            return result;
        }

        public static CategorySet ToSet(UIApplication uiapp, IEnumerable<Category> categories)
        {
            var set = uiapp.Application.Create.NewCategorySet();
            foreach (var c in categories) set.Insert(c);
            return set;
        }
    }
}
