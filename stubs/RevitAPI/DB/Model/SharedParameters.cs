// Stand-in for Revit's shared parameter files and project parameter bindings (DefinitionFile, DefinitionGroup,
// ExternalDefinition, Application.OpenSharedParameterFile, CategorySet, InstanceBinding, TypeBinding,
// BindingMap, SharedParameterElement, GroupTypeId, Creation.Application): the file is Revit's tab-separated
// text; a binding puts the parameter on every element of its categories, instances or types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class GroupTypeId
    {
        static ForgeTypeId G(string name) => new ForgeTypeId("autodesk.parameter.group:" + name + "-1.0.0");
        public static ForgeTypeId General => G("general");
        public static ForgeTypeId Constraints => G("constraints");
        public static ForgeTypeId Dimensions => G("dimensions");
        public static ForgeTypeId Data => G("data");
        public static ForgeTypeId IdentityData => G("identityData");
        public static ForgeTypeId Text => G("text");
        public static ForgeTypeId Mechanical => G("mechanical");
        public static ForgeTypeId MechanicalAirflow => G("mechanicalAirflow");
        public static ForgeTypeId Plumbing => G("plumbing");
        public static ForgeTypeId Electrical => G("electrical");
        public static ForgeTypeId Graphics => G("graphics");
        public static ForgeTypeId Materials => G("materials");
        public static ForgeTypeId Construction => G("construction");
        public static ForgeTypeId Phasing => G("phasing");
    }

    public partial class CategorySet : APIObject, IEnumerable<Category>
    {
        readonly List<Category> _cats = new();
        public CategorySet() { }
        public int Size => _cats.Count;
        public bool IsEmpty => _cats.Count == 0;
        public bool Contains(Category item) => item != null && _cats.Any(c => c.Id == item.Id);
        public bool Insert(Category item)
        {
            if (item == null || Contains(item)) return false;
            _cats.Add(item);
            return true;
        }
        public int Erase(Category item) => _cats.RemoveAll(c => c.Id == item?.Id);
        public void Clear() => _cats.Clear();
        public IEnumerator<Category> GetEnumerator() => _cats.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal CategorySet Copy() { var s = new CategorySet(); foreach (var c in _cats) s.Insert(c); return s; }
    }

    public abstract partial class Binding : APIObject { }

    public abstract partial class ElementBinding : Binding
    {
        CategorySet _categories = new CategorySet();
        public CategorySet Categories { get => _categories; set => _categories = value ?? new CategorySet(); }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding() { }
        public InstanceBinding(CategorySet categories) { Categories = categories; }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding() { }
        public TypeBinding(CategorySet categories) { Categories = categories; }
    }

    public partial class ExternalDefinitionCreationOptions : IDisposable
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public void Dispose() { }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(DefinitionGroup group, string name, Guid guid, ForgeTypeId dataType)
        {
            OwnerGroup = group; Name = name; GUID = guid; DataType = dataType ?? SpecTypeId.String.Text;
        }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; internal set; } = true;
        public string Description { get; internal set; } = "";
        public bool UserModifiable { get; internal set; } = true;
        public bool HideWhenNoValue { get; internal set; }
    }

    public partial class Definitions : APIObject, IEnumerable<Definition>
    {
        readonly DefinitionGroup _group;
        internal readonly List<ExternalDefinition> List = new();
        internal Definitions(DefinitionGroup group) { _group = group; }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public bool Contains(Definition definition) => List.Contains(definition as ExternalDefinition);
        public Definition get_Item(string name) => List.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrWhiteSpace(options?.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition needs a name.");
            if (_group.File.Groups.SelectMany(g => g.Definitions.List).Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition named '" + options.Name + "' is already in the file.");
            var d = new ExternalDefinition(_group, options.Name, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID, options.Type)
            {
                Visible = options.Visible, Description = options.Description ?? "", UserModifiable = options.UserModifiable, HideWhenNoValue = options.HideWhenNoValue,
            };
            List.Add(d);
            _group.File.Save();
            return d;
        }

        public IEnumerator<Definition> GetEnumerator() => List.Cast<Definition>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup : APIObject
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name) { File = file; Id = id; Name = name; Definitions = new Definitions(this); }
        internal readonly DefinitionFile File;
        internal readonly int Id;
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class DefinitionGroups : APIObject, IEnumerable<DefinitionGroup>
    {
        readonly DefinitionFile _file;
        internal readonly List<DefinitionGroup> List = new();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => List.Count;
        public bool IsEmpty => List.Count == 0;
        public DefinitionGroup get_Item(string name) => List.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (List.Any(g => g.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A group named '" + name + "' is already in the file.");
            var g = new DefinitionGroup(_file, List.Count == 0 ? 1 : List.Max(x => x.Id) + 1, name);
            List.Add(g);
            _file.Save();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A shared parameter file as Revit writes it: *META / *GROUP / *PARAM header lines, then tab-separated rows.
    public partial class DefinitionFile : APIObject
    {
        internal DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }
        public override bool IsReadOnly => (File.GetAttributes(Filename) & FileAttributes.ReadOnly) != 0;

        static readonly Dictionary<string, ForgeTypeId> DataTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TEXT"] = SpecTypeId.String.Text, ["MULTILINETEXT"] = SpecTypeId.String.MultilineText, ["URL"] = SpecTypeId.String.Url,
            ["INTEGER"] = SpecTypeId.Int.Integer, ["NUMBER"] = SpecTypeId.Number, ["LENGTH"] = SpecTypeId.Length,
            ["AREA"] = SpecTypeId.Area, ["VOLUME"] = SpecTypeId.Volume, ["ANGLE"] = SpecTypeId.Angle,
            ["YESNO"] = SpecTypeId.Boolean.YesNo, ["MATERIAL"] = SpecTypeId.Reference.Material,
        };

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile(path);
            var rows = File.ReadAllLines(path).Where(l => !l.StartsWith("#") && l.Trim().Length > 0).Select(l => l.Split('\t')).ToList();
            if (!rows.Any(r => r[0] == "*PARAM") && rows.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file is not a shared parameter file.");
            foreach (var r in rows.Where(r => r[0] == "GROUP" && r.Length >= 3))
                file.Groups.List.Add(new DefinitionGroup(file, int.Parse(r[1], CultureInfo.InvariantCulture), r[2]));
            foreach (var r in rows.Where(r => r[0] == "PARAM" && r.Length >= 6))
            {
                var group = file.Groups.List.FirstOrDefault(g => g.Id.ToString(CultureInfo.InvariantCulture) == r[5]);
                if (group == null || !Guid.TryParse(r[1], out Guid guid)) continue;
                ForgeTypeId type = DataTypes.TryGetValue(r[3], out var t) ? t : r[3].Contains(':') ? new ForgeTypeId(r[3]) : SpecTypeId.String.Text;
                group.Definitions.List.Add(new ExternalDefinition(group, r[2], guid, type)
                {
                    Visible = r.Length <= 6 || r[6] != "0",
                    Description = r.Length > 7 ? r[7] : "",
                    UserModifiable = r.Length <= 8 || r[8] != "0",
                    HideWhenNoValue = r.Length > 9 && r[9] == "1",
                });
            }
            return file;
        }

        internal void Save()
        {
            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.", "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION", "META\t2\t1",
                "*GROUP\tID\tNAME",
            };
            lines.AddRange(Groups.Select(g => "GROUP\t" + g.Id + "\t" + g.Name));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var g in Groups)
                foreach (var d in g.Definitions.List)
                {
                    string type = DataTypes.FirstOrDefault(kv => kv.Value == d.GetDataType()).Key ?? d.GetDataType().TypeId;
                    lines.Add(string.Join("\t", "PARAM", d.GUID.ToString("D"), d.Name, type, "", g.Id.ToString(CultureInfo.InvariantCulture),
                        d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", d.HideWhenNoValue ? "1" : "0"));
                }
            File.WriteAllText(Filename, string.Join("\r\n", lines) + "\r\n");
        }
    }

    public partial class ParameterElement : Element
    {
        internal InternalDefinition DefinitionInternal;
        protected ParameterElement() { }
        public InternalDefinition GetDefinition() => DefinitionInternal;
    }

    // The project's record of a shared parameter: its GUID and the definition bound in the project.
    public partial class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement() { }
        public Guid GuidValue { get; internal set; }
        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.Values.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
        public static SharedParameterElement Create(Document document, ExternalDefinition sharedParameterDefinition)
        {
            var have = Lookup(document, sharedParameterDefinition.GUID);
            if (have != null) return have;
            var spe = new SharedParameterElement { GuidValue = sharedParameterDefinition.GUID };
            spe.InitName(sharedParameterDefinition.Name);
            document.Add(spe);
            spe.DefinitionInternal = new InternalDefinition(sharedParameterDefinition.Name, BuiltInParameter.INVALID, sharedParameterDefinition.GetDataType())
            {
                Id = spe.Id, SharedGuid = sharedParameterDefinition.GUID,
            };
            return spe;
        }
    }

    public partial class InternalDefinition
    {
        // The GUID of the shared parameter this project definition stands for.
        internal Guid? SharedGuid;
    }

    public partial class DefinitionBindingMapIterator : IDisposable
    {
        readonly List<KeyValuePair<Definition, Binding>> _items;
        int _i = -1;
        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) { _items = items.ToList(); }
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public Definition Key => _items[_i].Key;
        public object Current => _items[_i].Value;
        public void Dispose() { }
    }

    public abstract partial class DefinitionBindingMap : APIObject
    {
        internal readonly List<KeyValuePair<Definition, Binding>> Map = new();
        public int Size => Map.Count;
        public bool IsEmpty => Map.Count == 0;
        public bool Contains(Definition key) => Index(key) >= 0;
        public Binding this[Definition key] { get { int i = Index(key); return i < 0 ? null : Map[i].Value; } }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Map);
        public DefinitionBindingMapIterator ReverseIterator() => new DefinitionBindingMapIterator(Enumerable.Reverse(Map));

        // A key matches its own definition, or the definition bound for the same shared GUID or name.
        internal int Index(Definition key)
        {
            if (key == null) return -1;
            for (int i = 0; i < Map.Count; i++)
            {
                var k = Map[i].Key;
                if (ReferenceEquals(k, key)) return i;
                if (key is ExternalDefinition ed && k is InternalDefinition id && id.SharedGuid == ed.GUID) return i;
            }
            return -1;
        }
    }

    public partial class BindingMap : DefinitionBindingMap
    {
        readonly Document _doc;
        internal BindingMap(Document doc)
        {
            _doc = doc;
            // Elements made by any part of the model pick up their categories' bound parameters once committed.
            doc.Application.DocumentChanged += (s, e) =>
            {
                if (e.GetDocument() != _doc || Map.Count == 0) return;
                foreach (var id in e.GetAddedElementIds())
                    if (_doc.GetElement(id) is Element el) ProjectParameterBindings.Attach(el);
            };
        }

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _doc.RequireModifiable();
            if (!(item is ElementBinding eb) || key == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The binding is not an instance or type binding.");
            if (Contains(key) || Map.Any(kv => kv.Key.Name == key.Name)) return false;
            if (!eb.Categories.Any(c => c.AllowsBoundParameters)) return false;
            InternalDefinition def = key as InternalDefinition;
            if (key is ExternalDefinition ext) def = SharedParameterElement.Create(_doc, ext).GetDefinition();
            if (def == null) return false;
            var oldGroup = def.GroupType;
            def.GroupType = groupTypeId ?? GroupTypeId.Data;
            var entry = new KeyValuePair<Definition, Binding>(def, Snapshot(eb));
            Map.Add(entry);
            _doc.Journal.Add(() => { Map.Remove(entry); def.GroupType = oldGroup; });
            ProjectParameterBindings.Refresh(_doc, def);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _doc.RequireModifiable();
            int i = Index(key);
            if (i < 0) return Insert(key, item, groupTypeId ?? GroupTypeId.Data);
            if (!(item is ElementBinding eb)) throw new Autodesk.Revit.Exceptions.ArgumentException("The binding is not an instance or type binding.");
            var old = Map[i];
            var def = (InternalDefinition)old.Key;
            if (old.Value.GetType() != item.GetType()) return false;
            var oldGroup = def.GroupType;
            if (groupTypeId != null) def.GroupType = groupTypeId;
            Map[i] = new KeyValuePair<Definition, Binding>(def, Snapshot(eb));
            _doc.Journal.Add(() => { Map[Map.FindIndex(kv => ReferenceEquals(kv.Key, def))] = old; def.GroupType = oldGroup; });
            ProjectParameterBindings.Refresh(_doc, def);
            return true;
        }

        public bool Remove(Definition key)
        {
            _doc.RequireModifiable();
            int i = Index(key);
            if (i < 0) return false;
            var old = Map[i];
            Map.RemoveAt(i);
            _doc.Journal.Add(() => Map.Insert(Math.Min(i, Map.Count), old));
            ProjectParameterBindings.Refresh(_doc, (InternalDefinition)old.Key);
            return true;
        }

        public void Clear()
        {
            foreach (var key in Map.Select(kv => kv.Key).ToList()) Remove(key);
        }

        static ElementBinding Snapshot(ElementBinding b) =>
            b is TypeBinding ? new TypeBinding(b.Categories.Copy()) : new InstanceBinding(b.Categories.Copy());
    }

    public partial class Document
    {
        BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        internal bool HasBindings => _bindings != null && _bindings.Map.Count > 0;
    }

    // Puts bound project parameters on elements and takes them off again.
    internal static class ProjectParameterBindings
    {
        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.MultilineText || spec == SpecTypeId.String.Url) return StorageType.String;
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            if (spec == SpecTypeId.Reference.Material) return StorageType.ElementId;
            return StorageType.Double;
        }

        // Gives the element the parameters bound to its category (instance bindings for instances, type bindings for types).
        internal static void Attach(Element e)
        {
            var doc = e.Document;
            if (doc == null || doc.IsFamilyDocument || !doc.HasBindings || e.Category == null) return;
            foreach (var kv in doc.ParameterBindings.Map)
            {
                if (!Applies(kv.Value, e)) continue;
                var def = (InternalDefinition)kv.Key;
                if (e.ParameterList.Any(p => ReferenceEquals(p.Definition, def))) continue;
                var spe = doc.GetElement(def.Id) as SharedParameterElement;
                var storage = StorageOf(def.GetDataType());
                e.ParameterList.Add(new Parameter(e, def, storage, FamilySymbol.DefaultOf(storage)) { GUIDInternal = spe?.GuidValue });
            }
        }

        static bool Applies(Binding b, Element e) =>
            b is ElementBinding eb && eb.Categories.Contains(e.Category) && (b is TypeBinding ? e is ElementType : !(e is ElementType));

        // After a binding changed: every element of the document carries the definition exactly when a binding applies.
        internal static void Refresh(Document doc, InternalDefinition def)
        {
            var binding = doc.ParameterBindings[def];
            foreach (var e in doc.Elements.Values.ToList())
            {
                var had = e.ParameterList.FirstOrDefault(p => ReferenceEquals(p.Definition, def));
                bool wants = binding != null && e.Category != null && Applies(binding, e);
                if (wants && had == null)
                {
                    var spe = doc.GetElement(def.Id) as SharedParameterElement;
                    var storage = StorageOf(def.GetDataType());
                    var p = new Parameter(e, def, storage, FamilySymbol.DefaultOf(storage)) { GUIDInternal = spe?.GuidValue };
                    e.ParameterList.Add(p);
                    doc.Journal.Add(() => e.ParameterList.Remove(p));
                }
                else if (!wants && had != null)
                {
                    int at = e.ParameterList.IndexOf(had);
                    e.ParameterList.Remove(had);
                    doc.Journal.Add(() => e.ParameterList.Insert(Math.Min(at, e.ParameterList.Count), had));
                }
            }
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    // Stand-in for Autodesk.Revit.Creation.Application: the application's factory of non-element objects.
    public partial class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public InstanceBinding NewInstanceBinding() => new InstanceBinding();
        public TypeBinding NewTypeBinding() => new TypeBinding();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        Autodesk.Revit.Creation.Application _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();

        // The shared parameter file named by SharedParametersFilename; null when none is set or it is missing.
        public DefinitionFile OpenSharedParameterFile()
        {
            string path = SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return null;
            return DefinitionFile.Read(path);
        }
    }
}
