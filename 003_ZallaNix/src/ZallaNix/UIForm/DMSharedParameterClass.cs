using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A parameter a load value is read from, as it is saved (a shared parameter's GUID, else its name),
    /// shown (its name, instance or type) and valued on the element or family types it is read from.
    /// </summary>
    public class DMSharedParameterClass
    {
        /// <summary>A parameter of a family document, valued on some of its types.</summary>
        public class ParameterClass
        {
            public Document doc;
            public string savedSharedParameterString;
            public List<FamilyType> typeList = new List<FamilyType>();
        }

        /// <summary>The parameter on a placed fixture: its own, else its type's.</summary>
        public DMSharedParameterClass(FamilyInstance fixture, string parameter)
        {
            SaveString = parameter;
            // The fixture's own parameter wins. Only when it has none is the type's used, and it
            // is then shown as "(type)".
            Parameter p = ConnectorLoadsParameters.Find(fixture, parameter);
            bool instance = p != null;
            p = p ?? ConnectorLoadsParameters.Find(fixture?.Symbol, parameter);
            // With no parameter found, Name, Value and DialogDisplay stay null, and ToString falls
            // back to SaveString.
            if (p == null) return;
            Name = p.Definition.Name;
            // Text parameters keep their raw string. Others are formatted as Revit shows them,
            // with units.
            Value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            DialogDisplay = Display(Name, instance);
        }

        /// <summary>The parameter in a family document, with its value across the types listed.</summary>
        public DMSharedParameterClass(ParameterClass parameter)
        {
            SaveString = parameter.savedSharedParameterString;
            FamilyParameter fp = ConnectorLoadsParameters.FamilyParameter(parameter.doc, SaveString);
            if (fp == null) return;
            Name = fp.Definition.Name;
            // A null type list counts as empty, giving a null Value. Missing values count as "",
            // so a type without a value and one with "" agree.
            List<string> values = (parameter.typeList ?? new List<FamilyType>())
                .Select(t => fp.StorageType == StorageType.String ? t.AsString(fp) : t.AsValueString(fp))
                .Select(v => v ?? "").Distinct().ToList();
            // For example, "2" on every type gives "2", while "2" and "3" give Varies.
            Value = values.Count == 1 ? values[0] : values.Count == 0 ? null : EditMultiUtil.Varies;
            DialogDisplay = Display(Name, fp.IsInstance);
        }

        internal DMSharedParameterClass(string saveString, string name, string value, bool instance)
        {
            SaveString = saveString;
            Name = name;
            Value = value;
            DialogDisplay = Display(name, instance);
        }

        private static string Display(string name, bool instance) => name + (instance ? " (instance)" : " (type)");

        /// <summary>What a load source saves: the shared parameter's GUID, else the parameter's name.</summary>
        public string SaveString { get; }

        /// <summary>The parameter's name; null when it can't be found.</summary>
        public string Name { get; }

        /// <summary>Its value as Revit shows it; null when it can't be found.</summary>
        public string Value { get; }

        /// <summary>How the picker lists it; null when it can't be found.</summary>
        public string DialogDisplay { get; }

        public override string ToString() => DialogDisplay ?? SaveString;
    }
}
