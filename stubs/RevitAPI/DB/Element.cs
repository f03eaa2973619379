// Stand-in for Autodesk.Revit.DB.Element, ElementType and Category (Revit API): elements of the in-memory
// model, each with its parameters; changes are journaled on their document.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class APIObject : IDisposable
    {
        public virtual bool IsReadOnly => false;
        public void Dispose() { }
    }

    public partial class Element : IDisposable
    {
        string _name = "";
        ElementId _typeId = ElementId.InvalidElementId;
        bool _pinned;
        internal List<Parameter> ParameterList = new();

        protected Element() { }

        public Document Document { get; private set; }
        public ElementId Id { get; private set; } = ElementId.InvalidElementId;
        public string UniqueId { get; private set; } = "";
        public bool IsValidObject { get; internal set; }

        // The category this kind of element belongs to; null for elements without one.
        internal virtual BuiltInCategory? BuiltInCategoryInternal => null;
        internal BuiltInCategory? CategoryOverride;

        public Category Category
        {
            get
            {
                var bic = CategoryOverride ?? BuiltInCategoryInternal;
                return bic.HasValue && Document != null ? Category.GetCategory(Document, bic.Value) : null;
            }
        }

        // An element without a name of its own (a pipe, a family instance) is called by its type's name.
        public virtual string Name
        {
            get => _name.Length == 0 && Document?.GetElement(_typeId) is ElementType type ? type.Name : _name;
            set { string old = _name; Document?.Changed(this, () => _name = old); _name = value ?? ""; }
        }

        // Sets the name without journaling, while the element is being built.
        internal void InitName(string name) => _name = name ?? "";

        public virtual ElementId LevelId => ElementId.InvalidElementId;
        public virtual Location Location => null;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        /// <summary>
        /// This is always invalid, and IsInGroup is always false. Groups are not modeled here,
        /// whereas in Revit a member of a group reports that group.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        /// <summary>
        /// This setter and the next one change the phase without a transaction and without
        /// journaling, so a rollback leaves the new value. Revit throws when the model is changed
        /// outside a transaction.
        /// </summary>
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Every element reports workset 0, even when IsWorkshared is set. In a workshared Revit
        /// model each element reports its own workset.
        /// </summary>
        public WorksetId WorksetId => new WorksetId(0);
        /// <summary>
        /// This is always null, which is what Revit gives for elements in the main model. Design
        /// options are not modeled here.
        /// </summary>
        public ElementId DesignOption => null;

        public bool Pinned
        {
            get => _pinned;
            set { bool old = _pinned; Document?.Changed(this, () => _pinned = old); _pinned = value; }
        }

        public ElementId GetTypeId() => _typeId;
        internal void InitTypeId(ElementId typeId) => _typeId = typeId ?? ElementId.InvalidElementId;

        public Element ChangeTypeId(ElementId typeId)
        {
            if (!(Document.GetElement(typeId) is ElementType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a valid type for this element.");
            ElementId old = _typeId;
            Document.Changed(this, () => _typeId = old);
            _typeId = typeId;
            return this;
        }

        public virtual ICollection<ElementId> GetValidTypes() =>
            Document.Elements.Values.OfType<ElementType>().Where(t => t.GetType() == (Document.GetElement(_typeId)?.GetType())).Select(t => t.Id).ToList();

        public bool IsHidden(View view) => view != null && view.HiddenIds.Contains(Id);
        public bool CanBeHidden(View view) => !(this is View) && view != null;
        public bool IsInGroup() => false;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            ParameterList.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        public Parameter get_Parameter(Guid guid) => ParameterList.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        /// <summary>
        /// A parameter whose definition merely has the same name also matches here. Revit matches
        /// the definition itself, so two parameters with one name can give a different result than
        /// in Revit.
        /// </summary>
        public Parameter get_Parameter(Definition definition) =>
            ParameterList.FirstOrDefault(p => ReferenceEquals(p.Definition, definition) || p.Definition.Name == definition?.Name);
        public Parameter get_Parameter(ForgeTypeId parameterTypeId) => ParameterList.FirstOrDefault(p => p.GetTypeId() == parameterTypeId);
        public Parameter LookupParameter(string name) => ParameterList.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => ParameterList.Where(p => p.Definition.Name == name).ToList();
        /// <summary>
        /// This returns all parameters in the order they were added. Revit returns only those shown
        /// in the element's properties, in their display order.
        /// </summary>
        public IList<Parameter> GetOrderedParameters() => ParameterList.ToList();
        public ParameterSet Parameters => new ParameterSet(ParameterList);

        // The element is deleted together with the given one (its type, host or owner).
        internal virtual bool DependsOn(Element other) => _typeId == other.Id || OwnerViewId == other.Id;
        internal virtual void OnDeleted() { }
        internal virtual void OnRegenerate() { }

        internal void Bind(Document doc, ElementId id)
        {
            Document = doc;
            Id = id;
            // The string has Revit's shape: a GUID, a hyphen, then the id as eight hex digits.
            // Here every element gets a fresh GUID, whereas Revit shares one GUID among many
            // elements. The GUID part therefore says nothing about which elements belong together.
            UniqueId = $"{Guid.NewGuid():D}-{id.Value:x8}";
            AddBuiltInParameters();
        }

        // Every element carries the parameters its kind has in Revit.
        internal virtual void AddBuiltInParameters() { }

        // Adds a parameter unless the element already has one of that built-in id (a copy keeps its own).
        internal Parameter AddParameter(Parameter p)
        {
            if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID && get_Parameter(d.BuiltInParameter) is Parameter had)
                return had;
            ParameterList.Add(p);
            return p;
        }

        public void Dispose() { }
    }

    public partial class ElementType : Element
    {
        protected ElementType() { }

        public virtual string FamilyName { get; internal set; } = "";
        /// <summary>
        /// This property and CanBeRenamed are always true here. Revit can report false for some
        /// types.
        /// </summary>
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;

        // No other type of its kind (its class and family) may have the name.
        public override string Name
        {
            get => base.Name;
            set
            {
                if (value != base.Name && Document?.Elements.Values.OfType<ElementType>()
                        .Any(t => t != this && t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == value) == true)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        public virtual ElementType Duplicate(string name)
        {
            if (Document.Elements.Values.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var copy = (ElementType)MemberwiseCloneElement();
            copy.InitName(name);
            Document.Add(copy);
            return copy;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => null;
    }

    public partial class Element
    {
        // A copy of this element's own state, not yet in any document: its stored parameter values go
        // with it; its computed ones are made anew when the copy is added.
        internal virtual Element MemberwiseCloneElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.Document = null;
            copy.Id = ElementId.InvalidElementId;
            copy.IsValidObject = false;
            copy.ParameterList = ParameterList.Where(p => p.IsStored).Select(p => p.CloneFor(copy)).ToList();
            return copy;
        }
    }

    public partial class Category : APIObject
    {
        internal Category(Document doc, BuiltInCategory bic, string name, CategoryType type)
        {
            Id = new ElementId(bic);
            BuiltInCategory = bic;
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; internal set; }
        public CategoryType CategoryType { get; }
        public Category Parent => null;
        /// <summary>
        /// This map is always empty, while many Revit categories (doors, walls and others) come
        /// with built-in subcategories.
        /// </summary>
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        public bool IsTagCategory => Name.EndsWith("Tags", StringComparison.Ordinal);
        public bool CanAddSubcategory => true;
        public BuiltInCategory GetBuiltInCategory() => BuiltInCategory;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId == null ? null : document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);
        public static bool IsBuiltInCategory(ElementId categoryId) => categoryId != null && categoryId.Value < -1;
        public static BuiltInCategory GetBuiltInCategory(ElementId categoryId) => (BuiltInCategory)categoryId.Value;

        public override bool Equals(object obj) => obj is Category c && c.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public partial class CategoryNameMap : System.Collections.IEnumerable
    {
        internal readonly Dictionary<string, Category> Map = new(StringComparer.OrdinalIgnoreCase);
        public int Size => Map.Count;
        public bool IsEmpty => Map.Count == 0;
        public bool Contains(string key) => Map.ContainsKey(key);
        public Category get_Item(string key) => Map.TryGetValue(key, out var c) ? c : null;
        public System.Collections.IEnumerator GetEnumerator() => Map.Values.GetEnumerator();
    }

    public partial class Categories : CategoryNameMap
    {
        readonly Document _doc;
        readonly Dictionary<BuiltInCategory, Category> _byId = new();

        internal Categories(Document doc)
        {
            _doc = doc;
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            {
                if (bic == BuiltInCategory.INVALID) continue;
                string name = CategoryNames.NameOf(bic);
                var cat = new Category(doc, bic, name, CategoryNames.TypeOf(bic));
                _byId[bic] = cat;
                Map[name] = cat;
            }
        }

        public Category get_Item(BuiltInCategory categoryId) => _byId.TryGetValue(categoryId, out var c) ? c : null;
    }

    // The display name and kind of each built-in category, read off its enum name.
    internal static partial class CategoryNames
    {
        static readonly Dictionary<BuiltInCategory, string> Named = new()
        {
            [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_DuctCurves] = "Ducts",
            [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes",
            [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts",
            [BuiltInCategory.OST_PlaceHolderPipes] = "Pipe Placeholders",
            [BuiltInCategory.OST_PlaceHolderDucts] = "Duct Placeholders",
            [BuiltInCategory.OST_DuctTerminal] = "Air Terminals",
            [BuiltInCategory.OST_PipingSystem] = "Piping Systems",
            [BuiltInCategory.OST_DuctSystem] = "Duct Systems",
            [BuiltInCategory.OST_MEPSpaces] = "Spaces",
            [BuiltInCategory.OST_HVAC_Zones] = "HVAC Zones",
            [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_CLines] = "Reference Planes",
            [BuiltInCategory.OST_IOSModelGroups] = "Model Groups",
        };

        /// <summary>
        /// Names outside the table are spelled out from the enum name: OST_ElectricalEquipment
        /// gives "ElectricalEquipment", then "Electrical Equipment". Revit's names are localized
        /// and may not match.
        /// </summary>
        public static string NameOf(BuiltInCategory bic)
        {
            if (Named.TryGetValue(bic, out string n)) return n;
            string raw = bic.ToString().Substring(4).Replace("_", " ");
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && char.IsUpper(raw[i]) && char.IsLower(raw[i - 1])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }

        public static CategoryType TypeOf(BuiltInCategory bic)
        {
            string n = bic.ToString();
            // Every category here is either Annotation or Model. Revit also has Internal and
            // AnalyticalModel category types.
            return n.EndsWith("Tags") || n is "OST_TextNotes" or "OST_GenericAnnotation" or "OST_Dimensions" or "OST_Viewports" or "OST_Sheets" or "OST_Views" or "OST_Levels" or "OST_Grids" or "OST_TitleBlocks" or "OST_Schedules" or "OST_FilledRegion" or "OST_DetailComponents" or "OST_RasterImages" or "OST_Revisions"
                ? CategoryType.Annotation : CategoryType.Model;
        }
    }
}
