// Stand-in for Revit's schedules (ViewSchedule, ScheduleDefinition, SchedulableField, ScheduleField, ScheduleFilter,
// ScheduleSortGroupField, TableData, TableSectionData, AreaScheme): a schedule lists the elements of its category
// that pass its filters, a column per visible field, sorted and grouped by its sort fields; its cells are the
// elements' parameter values as the document formats them, with totals and a grand total row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Edits to a ScheduleDefinition go through Changed, which copies its fields, filters, sort
    /// fields and flags, and hands the document a restore step before applying the edit.
    /// ScheduleContent builds the whole table again from the document on each read. It gathers the
    /// category's elements and keeps those that pass every filter, plus the sheet test when that is
    /// set. It orders them by the sort fields and then by element id, and makes one body row per
    /// element or per group. GetCellText, GetTableData and PaperSize each rebuild the table, so
    /// what they return follows the document as it stands at that call.
    /// </summary>
    public enum ScheduleFieldType
    {
        Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5, Room = 6, FromRoom = 7,
        ToRoom = 8, ProjectInfo = 9, Material = 10, MaterialQuantity = 11, RevitLinkInstance = 12, RevitLinkType = 13,
        StructuralMaterial = 14, Space = 15, Analytical = 16,
    }

    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4 }

    public enum ScheduleHorizontalAlignment { Left = 0, Center = 1, Right = 2 }

    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }

    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6,
        NotContains = 7, BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11, HasParameter = 12,
        HasValue = 13, HasNoValue = 14,
    }

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public partial class AreaScheme : Element
    {
        protected AreaScheme() { }
        internal static AreaScheme Template(Document doc, string name)
        {
            var s = new AreaScheme();
            s.InitName(name);
            doc.AddTemplate(s);
            return s;
        }
        public bool IsGrossBuildingArea => Name == "Gross Building";
    }

    public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
    }

    // A field the schedule can show: a parameter of the elements (or of their types), or the count.
    public partial class SchedulableField : IDisposable
    {
        internal SchedulableField(ScheduleFieldType type, ElementId parameterId, string name, StorageType storage, ForgeTypeId spec, BuiltInParameter bip)
        {
            FieldType = type; ParameterId = parameterId; Name = name; Storage = storage; Spec = spec ?? new ForgeTypeId(); Bip = bip;
        }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId, fieldType.ToString(), StorageType.None, null, BuiltInParameter.INVALID) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId)
            : this(fieldType, parameterId, "", StorageType.None, null, parameterId.Value < -1 ? (BuiltInParameter)parameterId.Value : BuiltInParameter.INVALID) { }

        internal readonly string Name;
        internal readonly StorageType Storage;
        internal readonly ForgeTypeId Spec;
        internal readonly BuiltInParameter Bip;
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        /// <summary>
        /// The document argument is ignored here, and a field made with the public constructor from
        /// a parameter id carries an empty name. In Revit, GetName resolves the parameter's name
        /// from the document.
        /// </summary>
        public string GetName(Document doc) => FieldType == ScheduleFieldType.Count ? "Count" : Name;
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public partial class ScheduleField : IDisposable
    {
        readonly ScheduleDefinition _def;
        internal readonly SchedulableField Source;
        string _heading;
        bool _hidden;
        ScheduleFieldDisplayType _display;
        double _width = 1.0 / 12;
        ScheduleHorizontalAlignment _align;

        internal ScheduleField(ScheduleDefinition def, SchedulableField source, ScheduleFieldId id)
        {
            _def = def; Source = source; FieldId = id; _heading = source.GetName(null);
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType => Source.FieldType;
        public ElementId ParameterId => Source.ParameterId;
        public int FieldIndex => _def.GetFieldOrder().IndexOf(FieldId);
        public string GetName() => Source.GetName(null);
        public SchedulableField GetSchedulableField() => Source;
        public ForgeTypeId GetSpecTypeId() => Source.Spec;
        /// <summary>
        /// Fixed at false in this stub; in Revit it is true for formula and percentage fields.
        /// </summary>
        public bool IsCalculatedField => false;

        public string ColumnHeading { get => _heading; set => _def.Changed(() => _heading = value ?? ""); }
        public bool IsHidden { get => _hidden; set => _def.Changed(() => _hidden = value); }
        public double SheetColumnWidth
        {
            get => _width;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The column width must be positive.");
                _def.Changed(() => _width = value);
            }
        }
        public ScheduleHorizontalAlignment HorizontalAlignment { get => _align; set => _def.Changed(() => _align = value); }
        public ScheduleFieldDisplayType DisplayType
        {
            get => _display;
            set
            {
                if (value != ScheduleFieldDisplayType.Standard && !CanTotal())
                    throw new Autodesk.Revit.Exceptions.ArgumentException("This field cannot be totaled.");
                _def.Changed(() => _display = value);
            }
        }

        // The count, a measured number or a whole number that is not a yes/no.
        public bool CanTotal() =>
            FieldType == ScheduleFieldType.Count
            || (Source.Storage == StorageType.Double && !Source.Spec.Empty())
            || (Source.Storage == StorageType.Integer && Source.Spec != SpecTypeId.Boolean.YesNo);

        internal ScheduleField Snapshot(ScheduleDefinition def) =>
            new ScheduleField(def, Source, FieldId) { _heading = _heading, _hidden = _hidden, _display = _display, _width = _width, _align = _align };

        public void Dispose() { }
    }

    public partial class ScheduleFilter : IDisposable
    {
        object _value;
        public ScheduleFilter() { FieldId = new ScheduleFieldId(-1); }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value ?? ""; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsNullValue => _value == null;
        public bool IsStringValue => _value is string;
        public bool IsIntegerValue => _value is int;
        public bool IsDoubleValue => _value is double;
        public bool IsElementIdValue => _value is ElementId;
        public string GetStringValue() => _value as string ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not a string.");
        public int GetIntegerValue() => _value is int i ? i : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not an integer.");
        public double GetDoubleValue() => _value is double d ? d : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not a double.");
        public ElementId GetElementIdValue() => _value as ElementId ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter value is not an ElementId.");
        internal object Value => _value;
        public void Dispose() { }
    }

    public partial class ScheduleSortGroupField : IDisposable
    {
        public ScheduleSortGroupField() { FieldId = new ScheduleFieldId(-1); }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
        public void Dispose() { }
    }

    public partial class ScheduleDefinition : IDisposable
    {
        readonly ViewSchedule _owner;
        List<ScheduleField> _fields = new();
        List<ScheduleFilter> _filters = new();
        List<ScheduleSortGroupField> _sorts = new();
        int _nextField;
        bool _itemized = true, _grandTotal, _grandTitle = true, _grandCount, _bySheet, _headers = true;

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { _owner = owner; CategoryId = categoryId; }

        public ElementId CategoryId { get; }
        public ElementId AreaSchemeId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Fixed at false in this stub; in Revit it is true for key schedules.
        /// </summary>
        public bool IsKeySchedule => false;

        // Every change is journaled on the schedule's document: a rollback restores the whole definition.
        internal void Changed(Action change)
        {
            var fields = _fields.Select(f => f.Snapshot(this)).ToList();
            var filters = _filters.ToList(); var sorts = _sorts.ToList();
            int next = _nextField;
            var flags = (_itemized, _grandTotal, _grandTitle, _grandCount, _bySheet, _headers);
            _owner.Document?.Changed(_owner, () =>
            {
                _fields = fields; _filters = filters; _sorts = sorts; _nextField = next;
                (_itemized, _grandTotal, _grandTitle, _grandCount, _bySheet, _headers) = flags;
            });
            change();
        }

        public IList<SchedulableField> GetSchedulableFields() => ScheduleContent.SchedulableFields(_owner.Document, this);
        public bool IsSchedulableField(SchedulableField schedulableField) =>
            GetSchedulableFields().Any(f => f.FieldType == schedulableField.FieldType && f.ParameterId == schedulableField.ParameterId);

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var known = GetSchedulableFields().FirstOrDefault(f => f.FieldType == schedulableField.FieldType && f.ParameterId == schedulableField.ParameterId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not schedulable in this schedule.");
            ScheduleField field = null;
            Changed(() =>
            {
                field = new ScheduleField(this, known, new ScheduleFieldId(_nextField++));
                _fields.Add(field);
            });
            return field;
        }

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));

        public int GetFieldCount() => _fields.Count;
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public ScheduleField GetField(ScheduleFieldId fieldId) =>
            _fields.FirstOrDefault(f => f.FieldId == fieldId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schedule.");
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleFieldId GetFieldId(int index) => _fields[index].FieldId;
        public bool IsValidFieldId(ScheduleFieldId fieldId) => _fields.Any(f => f.FieldId == fieldId);

        public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
        {
            if (fieldIds.Count != _fields.Count || fieldIds.Distinct().Count() != _fields.Count || fieldIds.Any(id => !IsValidFieldId(id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field order must name every field of the schedule once.");
            Changed(() => _fields = fieldIds.Select(id => _fields.First(f => f.FieldId == id)).ToList());
        }

        // Removing a field removes the filters and the sorting that use it.
        public void RemoveField(ScheduleFieldId fieldId)
        {
            GetField(fieldId);
            Changed(() =>
            {
                _fields.RemoveAll(f => f.FieldId == fieldId);
                _filters.RemoveAll(f => f.FieldId == fieldId);
                _sorts.RemoveAll(s => s.FieldId == fieldId);
            });
        }

        public int GetFilterCount() => _filters.Count;
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public ScheduleFilter GetFilter(int index) => _filters[index];
        public void ClearFilters() => Changed(() => _filters.Clear());

        // A filter names a field of the schedule and a value of the field's own kind; at most eight.
        public void AddFilter(ScheduleFilter filter)
        {
            if (_filters.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule has at most 8 filters.");
            var field = GetField(filter.FieldId);
            ScheduleContent.CheckFilter(field, filter);
            Changed(() => _filters.Add(filter));
        }

        public int GetSortGroupFieldCount() => _sorts.Count;
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sorts.ToList();
        public ScheduleSortGroupField GetSortGroupField(int index) => _sorts[index];
        public void ClearSortGroupFields() => Changed(() => _sorts.Clear());
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            var field = GetField(sortGroupField.FieldId);
            if (field.FieldType == ScheduleFieldType.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The count cannot sort a schedule.");
            if (_sorts.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule sorts by at most 8 fields.");
            Changed(() => _sorts.Add(sortGroupField));
        }

        public bool IsItemized { get => _itemized; set => Changed(() => _itemized = value); }
        public bool ShowGrandTotal { get => _grandTotal; set => Changed(() => _grandTotal = value); }
        public bool ShowGrandTotalTitle { get => _grandTitle; set => Changed(() => _grandTitle = value); }
        public bool ShowGrandTotalCount { get => _grandCount; set => Changed(() => _grandCount = value); }
        public bool ShowHeaders { get => _headers; set => Changed(() => _headers = value); }
        public bool IsFilteredBySheet
        {
            get => _bySheet;
            set
            {
                if (value && !IsValidCategoryForFilterBySheet()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This schedule cannot be filtered by sheet.");
                Changed(() => _bySheet = value);
            }
        }

        // Model elements and keynotes can be narrowed to what a sheet shows; views and sheets cannot.
        public bool IsValidCategoryForFilterBySheet()
        {
            if (CategoryId == ElementId.InvalidElementId) return true;
            var bic = (BuiltInCategory)CategoryId.Value;
            return bic == BuiltInCategory.OST_KeynoteTags || CategoryNames.TypeOf(bic) == CategoryType.Model;
        }

        internal List<ScheduleField> Fields => _fields;

        // A copy of another definition's fields, filters, sorting and settings, for a duplicated schedule.
        internal void CopyFrom(ScheduleDefinition other)
        {
            _fields = other._fields.Select(f => f.Snapshot(this)).ToList();
            _filters = other._filters.ToList();
            _sorts = other._sorts.ToList();
            _nextField = other._nextField;
            (_itemized, _grandTotal, _grandTitle, _grandCount, _bySheet, _headers) =
                (other._itemized, other._grandTotal, other._grandTitle, other._grandCount, other._bySheet, other._headers);
        }
        public void Dispose() { }
    }

    public partial class ViewSchedule : TableView
    {
        internal bool KeynoteLegend;
        protected ViewSchedule() { ViewTypeInternal = ViewType.Schedule; }

        public static bool IsValidCategoryForSchedule(ElementId categoryId)
        {
            if (categoryId == ElementId.InvalidElementId) return true;
            if (!Category.IsBuiltInCategory(categoryId) || !Enum.IsDefined(typeof(BuiltInCategory), (BuiltInCategory)categoryId.Value)) return false;
            var bic = (BuiltInCategory)categoryId.Value;
            return bic is BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Views or BuiltInCategory.OST_Revisions
                || (CategoryNames.TypeOf(bic) == CategoryType.Model && bic != BuiltInCategory.OST_PipeSegments);
        }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            if (!IsValidCategoryForSchedule(categoryId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId cannot be scheduled.");
            bool areas = categoryId.Value == (long)BuiltInCategory.OST_Areas;
            if (areas != (areaSchemeId != null && areaSchemeId != ElementId.InvalidElementId) || (areas && !(document.GetElement(areaSchemeId) is AreaScheme)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An Areas schedule needs an area scheme, and only it takes one.");
            var vs = new ViewSchedule();
            vs.Definition = new ScheduleDefinition(vs, categoryId) { AreaSchemeId = areaSchemeId ?? ElementId.InvalidElementId };
            var vft = document.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Schedule);
            if (vft != null) vs.InitTypeId(vft.Id);
            document.Add(vs);
            string stem = categoryId == ElementId.InvalidElementId ? "Multi-Category" : Category.GetCategory(document, categoryId)?.Name ?? "Schedule";
            vs.InitName(UniqueName(document, stem + " Schedule"));
            return vs;
        }

        // The keynotes shown by the keynote tags, one row per key: Key Value and Keynote Text.
        public static ViewSchedule CreateKeynoteLegend(Document document)
        {
            var vs = new ViewSchedule { KeynoteLegend = true };
            vs.Definition = new ScheduleDefinition(vs, new ElementId(BuiltInCategory.OST_KeynoteTags));
            var vft = document.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Schedule);
            if (vft != null) vs.InitTypeId(vft.Id);
            document.Add(vs);
            vs.InitName(UniqueName(document, "Keynote Legend"));
            foreach (var f in vs.Definition.GetSchedulableFields()) vs.Definition.AddField(f);
            vs.Definition.IsItemized = false;
            vs.Definition.AddSortGroupField(new ScheduleSortGroupField(vs.Definition.GetFieldOrder()[0]));
            return vs;
        }

        public ScheduleDefinition Definition { get; private set; }
        /// <summary>
        /// These three are fixed at false in this stub, whereas Revit reports the schedule's actual
        /// state, for example true from IsSplit once a schedule has been split into segments.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;
        public bool IsSplit() => false;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Schedules;
        internal override bool Shows(Element e) => false;

        public ElementId BodyTextTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId HeaderTextTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId TitleTextTypeId { get; set; } = ElementId.InvalidElementId;

        public TableData GetTableData() => new TableData(ScheduleContent.Compute(Document, this));

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            var table = ScheduleContent.Compute(Document, this);
            var rows = sectionType == SectionType.Header ? table.Header : sectionType == SectionType.Body ? table.Body : null;
            if (rows == null || row < 0 || row >= rows.Count || column < 0 || column >= rows[row].Length)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The cell is outside the section.");
            return rows[row][column];
        }

        internal override void CopyStateTo(View copy)
        {
            var vs = (ViewSchedule)copy;
            vs.KeynoteLegend = KeynoteLegend;
            vs.Definition = new ScheduleDefinition(vs, Definition.CategoryId) { AreaSchemeId = Definition.AreaSchemeId };
            vs.Definition.CopyFrom(Definition);
        }

        // The schedule on paper: its columns' widths, a row height of 3/16" for the title, headings and each row.
        internal (double W, double H) PaperSize()
        {
            var table = ScheduleContent.Compute(Document, this);
            double w = Definition.Fields.Where(f => !f.IsHidden).Sum(f => f.SheetColumnWidth);
            double h = (table.Header.Count + table.Body.Count) * (3.0 / 16 / 12);
            return (Math.Max(w, 1.0 / 12), h);
        }
    }

    public partial class TableData : IDisposable
    {
        readonly ScheduleContent.Table _table;
        internal TableData(ScheduleContent.Table table) { _table = table; }
        public int NumberOfSections => 2;
        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.Header ? new TableSectionData(_table.Header, _table.Columns)
            : sectionType == SectionType.Body ? new TableSectionData(_table.Body, _table.Columns) : null;
        public TableSectionData GetSectionData(int section) => GetSectionData((SectionType)section);
        public void Dispose() { }
    }

    public partial class TableSectionData : IDisposable
    {
        readonly List<string[]> _rows;
        readonly int _columns;
        internal TableSectionData(List<string[]> rows, int columns) { _rows = rows; _columns = columns; }
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _columns;
        public int FirstRowNumber => 0;
        public int LastRowNumber => _rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => _columns - 1;
        public string GetCellText(int nRow, int nCol) => _rows[nRow][nCol];
        public void Dispose() { }
    }

    // What a schedule shows, computed from the document each time it is read.
    internal static class ScheduleContent
    {
        internal sealed class Table
        {
            public List<string[]> Header = new();
            public List<string[]> Body = new();
            public int Columns;
        }

        static readonly BuiltInParameter[] Common =
        {
            BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.ELEM_FAMILY_PARAM, BuiltInParameter.ELEM_TYPE_PARAM,
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_MARK,
        };

        static string CommonName(BuiltInParameter b) => b switch
        {
            BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM => "Family and Type",
            BuiltInParameter.ELEM_FAMILY_PARAM => "Family",
            BuiltInParameter.ELEM_TYPE_PARAM => "Type",
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS => "Comments",
            BuiltInParameter.ALL_MODEL_MARK => "Mark",
            _ => b.ToString(),
        };

        // The elements a schedule of this category lists, before its filters.
        internal static List<Element> Elements(Document doc, ScheduleDefinition def, bool keynoteLegend)
        {
            var cat = def.CategoryId;
            IEnumerable<Element> all = doc.Elements.Values.Where(e => !(e is ElementType) && e.Category != null);
            if (keynoteLegend) return all.Where(e => e.Category.Id == cat).ToList();
            if (cat == ElementId.InvalidElementId)
                return all.Where(e => e.Category.CategoryType == CategoryType.Model && !e.ViewSpecific && !(e is View)).ToList();
            return all.Where(e => e.Category.Id == cat && !(e is View v && v.IsTemplate)).ToList();
        }

        // A parameter id for a parameter known only by its name: stable for the name, never an element's id.
        static ElementId NamedId(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) { h ^= c; h *= 16777619; }
            return new ElementId(-3000000L - (h & 0xFFFFF));
        }

        static SchedulableField FieldOf(ScheduleFieldType type, Parameter p)
        {
            var bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
            var id = bip != BuiltInParameter.INVALID ? new ElementId(bip) : p.IsShared ? new ElementId(-4000000L - (p.GUID.GetHashCode() & 0xFFFFF)) : NamedId(p.Definition.Name);
            return new SchedulableField(type, id, p.Definition.Name, p.StorageType, p.Definition.GetDataType(), bip);
        }

        // The fields: the parameters the category's elements and their types carry, the common ones, and the count.
        internal static IList<SchedulableField> SchedulableFields(Document doc, ScheduleDefinition def)
        {
            var owner = doc.Elements.Values.OfType<ViewSchedule>().FirstOrDefault(v => v.Definition == def);
            bool legend = owner?.KeynoteLegend ?? false;
            var list = new List<SchedulableField>();
            void Add(SchedulableField f)
            {
                if (!list.Any(x => x.FieldType == f.FieldType && x.ParameterId == f.ParameterId)) list.Add(f);
            }
            if (legend)
            {
                Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.KEY_VALUE), "Key Value", StorageType.String, null, BuiltInParameter.KEY_VALUE));
                Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.KEYNOTE_PARAM), "Keynote Text", StorageType.String, null, BuiltInParameter.KEYNOTE_PARAM));
                return list;
            }
            foreach (var b in Common)
                Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(b), CommonName(b), b is BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS or BuiltInParameter.ALL_MODEL_MARK ? StorageType.String : StorageType.ElementId, null, b));
            var elements = Elements(doc, def, false);
            foreach (var e in elements)
                foreach (var p in e.Parameters)
                    Add(FieldOf(ScheduleFieldType.Instance, p));
            var types = elements.Select(e => doc.GetElement(e.GetTypeId())).OfType<ElementType>()
                .Concat(doc.Elements.Values.OfType<ElementType>().Where(t => def.CategoryId != ElementId.InvalidElementId && t.Category?.Id == def.CategoryId))
                .Distinct();
            foreach (var t in types)
                foreach (var p in t.Parameters)
                    Add(FieldOf(ScheduleFieldType.ElementType, p));
            Add(new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count", StorageType.Integer, null, BuiltInParameter.INVALID));
            return list;
        }

        // The parameter a field reads on an element: on the element, or on its type for a type field.
        internal static Parameter ParameterOf(Document doc, Element e, SchedulableField f)
        {
            Element src = f.FieldType == ScheduleFieldType.ElementType ? doc.GetElement(e.GetTypeId()) : e;
            if (src == null) return null;
            Parameter p = f.Bip != BuiltInParameter.INVALID ? src.get_Parameter(f.Bip) : null;
            return p ?? src.LookupParameter(f.Name);
        }

        // The text a cell shows for one element.
        internal static string Text(Document doc, Element e, SchedulableField f, bool legend)
        {
            if (f.FieldType == ScheduleFieldType.Count) return "1";
            if (legend) return LegendText(doc, e, f.Bip);
            var p = ParameterOf(doc, e, f);
            if (p == null)
            {
                var type = doc.GetElement(e.GetTypeId()) as ElementType;
                return f.Bip switch
                {
                    BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM => type == null ? "" : type.FamilyName + ": " + type.Name,
                    BuiltInParameter.ELEM_FAMILY_PARAM => type?.FamilyName ?? "",
                    BuiltInParameter.ELEM_TYPE_PARAM => type?.Name ?? "",
                    _ => "",
                };
            }
            return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }

        // A keynote tag's key: its own Key Value, else the keynote of what it tags (the element, then its type).
        static string LegendText(Document doc, Element tag, BuiltInParameter which)
        {
            string key = tag.get_Parameter(BuiltInParameter.KEY_VALUE)?.AsString();
            if (string.IsNullOrEmpty(key) && tag is IndependentTag it)
                foreach (var e in it.GetTaggedLocalElements())
                {
                    key = e.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
                    if (string.IsNullOrEmpty(key)) key = doc.GetElement(e.GetTypeId())?.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString();
                    if (!string.IsNullOrEmpty(key)) break;
                }
            key ??= "";
            if (which == BuiltInParameter.KEY_VALUE) return key;
            var entry = KeynoteTable.GetKeynoteTable(doc)?.GetKeyBasedTreeEntries().OfType<KeynoteEntry>().FirstOrDefault(k => k.Key == key);
            return entry?.KeynoteText ?? "";
        }

        static double? Number(Document doc, Element e, SchedulableField f)
        {
            if (f.FieldType == ScheduleFieldType.Count) return 1;
            var p = ParameterOf(doc, e, f);
            if (p == null || !p.HasValue) return null;
            return p.StorageType == StorageType.Double ? p.AsDouble() : p.StorageType == StorageType.Integer ? p.AsInteger() : (double?)null;
        }

        // The value kinds a field's filter can take, and the comparisons that apply to them.
        internal static void CheckFilter(ScheduleField field, ScheduleFilter filter)
        {
            var t = filter.FilterType;
            if (field.FieldType == ScheduleFieldType.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The count cannot filter a schedule.");
            if (t is ScheduleFilterType.HasValue or ScheduleFilterType.HasNoValue or ScheduleFilterType.HasParameter)
            {
                if (!filter.IsNullValue) throw new Autodesk.Revit.Exceptions.ArgumentException("This comparison takes no value.");
                return;
            }
            bool textual = t is ScheduleFilterType.Contains or ScheduleFilterType.NotContains or ScheduleFilterType.BeginsWith
                or ScheduleFilterType.NotBeginsWith or ScheduleFilterType.EndsWith or ScheduleFilterType.NotEndsWith;
            bool ordered = t is ScheduleFilterType.GreaterThan or ScheduleFilterType.GreaterThanOrEqual or ScheduleFilterType.LessThan or ScheduleFilterType.LessThanOrEqual;
            var storage = field.Source.Storage;
            bool fits = storage switch
            {
                StorageType.String => filter.IsStringValue,
                StorageType.Double => filter.IsDoubleValue && !textual,
                StorageType.Integer => filter.IsIntegerValue && !textual,
                StorageType.ElementId => filter.IsElementIdValue && !textual && !ordered,
                _ => false,
            };
            if (!fits)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's value or comparison does not fit the field '" + field.GetName() + "'.");
        }

        static bool Passes(Document doc, Element e, ScheduleDefinition def, ScheduleFilter filter)
        {
            var field = def.Fields.FirstOrDefault(f => f.FieldId == filter.FieldId);
            if (field == null) return true;
            var p = ParameterOf(doc, e, field.Source);
            string text = Text(doc, e, field.Source, false);
            bool has = p != null && (p.StorageType == StorageType.String ? !string.IsNullOrEmpty(p.AsString()) : p.HasValue && !(p.StorageType == StorageType.ElementId && p.AsElementId() == ElementId.InvalidElementId))
                || (p == null && text.Length > 0);
            switch (filter.FilterType)
            {
                case ScheduleFilterType.HasParameter: return p != null;
                case ScheduleFilterType.HasValue: return has;
                case ScheduleFilterType.HasNoValue: return !has;
            }
            int cmp;
            switch (filter.Value)
            {
                case string s:
                    switch (filter.FilterType)
                    {
                        case ScheduleFilterType.Contains: return text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
                        case ScheduleFilterType.NotContains: return text.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0;
                        case ScheduleFilterType.BeginsWith: return text.StartsWith(s, StringComparison.OrdinalIgnoreCase);
                        case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(s, StringComparison.OrdinalIgnoreCase);
                        case ScheduleFilterType.EndsWith: return text.EndsWith(s, StringComparison.OrdinalIgnoreCase);
                        case ScheduleFilterType.NotEndsWith: return !text.EndsWith(s, StringComparison.OrdinalIgnoreCase);
                    }
                    cmp = string.Compare(text, s, StringComparison.OrdinalIgnoreCase);
                    break;
                case ElementId id:
                    bool same = p != null && p.AsElementId() == id;
                    return filter.FilterType == ScheduleFilterType.Equal ? same : !same;
                default:
                    double want = Convert.ToDouble(filter.Value, CultureInfo.InvariantCulture);
                    double? got = Number(doc, e, field.Source);
                    if (got == null) return filter.FilterType == ScheduleFilterType.NotEqual;
                    double tol = 1e-6 * Math.Max(1, Math.Abs(want));
                    cmp = Math.Abs(got.Value - want) <= tol ? 0 : got.Value.CompareTo(want);
                    break;
            }
            return filter.FilterType switch
            {
                ScheduleFilterType.Equal => cmp == 0,
                ScheduleFilterType.NotEqual => cmp != 0,
                ScheduleFilterType.GreaterThan => cmp > 0,
                ScheduleFilterType.GreaterThanOrEqual => cmp >= 0,
                ScheduleFilterType.LessThan => cmp < 0,
                ScheduleFilterType.LessThanOrEqual => cmp <= 0,
                _ => false,
            };
        }

        // A schedule filtered by sheet lists only what the views on the sheets it is placed on show.
        static IEnumerable<Element> BySheet(Document doc, ViewSchedule vs, IEnumerable<Element> elements)
        {
            var sheets = doc.Elements.Values.OfType<ScheduleSheetInstance>().Where(s => s.ScheduleId == vs.Id).Select(s => s.OwnerViewId).ToHashSet();
            if (sheets.Count == 0) return elements;
            var views = doc.Elements.Values.OfType<Viewport>().Where(v => sheets.Contains(v.OwnerViewId)).Select(v => doc.GetElement(v.ViewId)).OfType<View>().ToList();
            return elements.Where(e => views.Any(v => e.OwnerViewId == v.Id || (!e.ViewSpecific && v.Shows(e) && !v.HiddenIds.Contains(e.Id))));
        }

        sealed class TextComparer : IComparer<(string Text, double? Number)>
        {
            public int Compare((string Text, double? Number) a, (string Text, double? Number) b) =>
                a.Number.HasValue && b.Number.HasValue ? a.Number.Value.CompareTo(b.Number.Value) : string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        }

        internal static Table Compute(Document doc, ViewSchedule vs)
        {
            var def = vs.Definition;
            bool legend = vs.KeynoteLegend;
            var cols = def.Fields.Where(f => !f.IsHidden).ToList();
            var table = new Table { Columns = Math.Max(1, cols.Count) };
            table.Header.Add(Enumerable.Range(0, table.Columns).Select(i => i == 0 ? vs.Name : "").ToArray());

            IEnumerable<Element> elements = Elements(doc, def, legend).Where(e => def.GetFilters().All(f => Passes(doc, e, def, f)));
            if (def.IsFilteredBySheet) elements = BySheet(doc, vs, elements);
            var list = elements.ToList();

            var sorts = def.GetSortGroupFields().Select(s => (Field: def.Fields.FirstOrDefault(f => f.FieldId == s.FieldId), s.SortOrder)).Where(s => s.Field != null).ToList();
            IOrderedEnumerable<Element> ordered = list.OrderBy(e => 0);
            var cmp = new TextComparer();
            foreach (var (field, order) in sorts)
            {
                Func<Element, (string, double?)> key = e => (Text(doc, e, field.Source, legend), Number(doc, e, field.Source));
                ordered = order == ScheduleSortOrder.Ascending ? ordered.ThenBy(key, cmp) : ordered.ThenByDescending(key, cmp);
            }
            list = ordered.ThenBy(e => e.Id.Value).ToList();

            if (def.ShowHeaders && cols.Count > 0) table.Body.Add(cols.Select(f => f.ColumnHeading).ToArray());

            // Itemized: a row per element. Otherwise a row per group of the sort fields, or one row for all.
            List<List<Element>> groups;
            if (def.IsItemized && !legend) groups = list.Select(e => new List<Element> { e }).ToList();
            else if (sorts.Count > 0) groups = list.GroupBy(e => string.Join("\u0001", sorts.Select(s => Text(doc, e, s.Field.Source, legend)))).Select(g => g.ToList()).ToList();
            else groups = list.Count > 0 ? new List<List<Element>> { list } : new List<List<Element>>();
            foreach (var g in groups)
                table.Body.Add(cols.Select(f => Cell(doc, g, f, legend)).ToArray());

            if (def.ShowGrandTotal && cols.Count > 0)
            {
                var row = cols.Select(f => f.DisplayType == ScheduleFieldDisplayType.Totals ? Cell(doc, list, f, legend) : "").ToArray();
                if (def.ShowGrandTotalTitle && row[0].Length == 0)
                    row[0] = "Grand total" + (def.ShowGrandTotalCount ? ": " + list.Count.ToString(CultureInfo.InvariantCulture) : "");
                table.Body.Add(row);
            }
            return table;
        }

        // One cell for a row standing for these elements: the count, a total, or the value they share.
        static string Cell(Document doc, List<Element> group, ScheduleField f, bool legend)
        {
            if (group.Count == 0) return "";
            if (f.FieldType == ScheduleFieldType.Count) return group.Count.ToString(CultureInfo.InvariantCulture);
            if (group.Count > 1 && f.DisplayType == ScheduleFieldDisplayType.Totals)
            {
                double sum = group.Select(e => Number(doc, e, f.Source) ?? 0).Sum();
                if (f.Source.Storage == StorageType.Integer) return ((long)Math.Round(sum)).ToString(CultureInfo.InvariantCulture);
                return UnitFormatUtils.Format(doc.GetUnits(), f.Source.Spec, sum, false);
            }
            var texts = group.Select(e => Text(doc, e, f.Source, legend)).Distinct().ToList();
            if (texts.Count == 1) return texts[0];
            if (f.DisplayType == ScheduleFieldDisplayType.Totals)
            {
                double sum = group.Select(e => Number(doc, e, f.Source) ?? 0).Sum();
                return UnitFormatUtils.Format(doc.GetUnits(), f.Source.Spec, sum, false);
            }
            return "";
        }
    }
}
