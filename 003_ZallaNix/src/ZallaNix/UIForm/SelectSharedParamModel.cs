using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The shared parameters a load value can be read from, and the one picked. A placed fixture offers
    /// its own and its type's; a family document, the family's.
    /// </summary>
    public class SelectSharedParamModel
    {
        /// <summary>A placed fixture's shared parameters; <paramref name="current"/> is the saved one.</summary>
        public SelectSharedParamModel(Document doc, FamilyInstance fixture, string current)
        {
            // Instance parameters come before type ones, so when a GUID is on both the instance
            // entry is kept; a null fixture gives an empty list.
            Parameters = Offered(fixture, true).Concat(Offered(fixture?.Symbol, false))
                .GroupBy(p => p.SaveString).Select(g => g.First())
                .OrderBy(p => p.DialogDisplay, new DMUtil.NaturalComparer()).ToList();
            // No match, or a null current, leaves nothing selected.
            SelectedParameter = Parameters.FirstOrDefault(p => p.SaveString == current);
        }

        /// <summary>The family document's shared parameters; <paramref name="currentName"/> names the one in use.</summary>
        public SelectSharedParamModel(Document doc, string currentName)
        {
            // A null document or one without a family manager gives an empty list.
            FamilyManager manager = doc?.FamilyManager;
            Parameters = manager == null ? new List<DMSharedParameterClass>()
                : manager.Parameters.Where(p => p.IsShared && Holds(p.StorageType))
                    .Select(p => new DMSharedParameterClass(p.GUID.ToString(), p.Definition.Name, null, p.IsInstance))
                    .OrderBy(p => p.DialogDisplay, new DMUtil.NaturalComparer()).ToList();
            // Matched by name here, not by save string as for a placed fixture.
            SelectedParameter = Parameters.FirstOrDefault(p => p.Name == currentName);
        }

        private static IEnumerable<DMSharedParameterClass> Offered(Element element, bool instance)
        {
            if (element == null) return Enumerable.Empty<DMSharedParameterClass>();
            // Text parameters show their string; numbers show Revit's formatted value string.
            return element.GetOrderedParameters().Where(p => p.IsShared && Holds(p.StorageType))
                .Select(p => new DMSharedParameterClass(p.GUID.ToString(), p.Definition.Name,
                    p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(), instance));
        }

        /// <summary>A number, or text a number can be read off.</summary>
        private static bool Holds(StorageType type) =>
            type == StorageType.Double || type == StorageType.Integer || type == StorageType.String;

        public List<DMSharedParameterClass> Parameters { get; }

        public DMSharedParameterClass SelectedParameter { get; set; }
    }
}
