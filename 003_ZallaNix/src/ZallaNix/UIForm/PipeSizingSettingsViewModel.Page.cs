using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZallaNix.MCP.Tools;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The Pipe Size Settings window: for the piping system type picked, its sizing tables and their
    /// values, and its load categories; and the project's demand curves. Edits stay here until Commit.
    /// </summary>
    public partial class PipeSizingSettingsViewModel : ViewModelBase
    {
        private readonly PipeSizingSettingsModel model;

        // Every table's row, made once; the categories of each system type once it is shown, with the
        // categories as they were shown first, so an unedited system type is written back as it was.
        private readonly Dictionary<SizingTableData, TableRowViewModel> tableRows = new Dictionary<SizingTableData, TableRowViewModel>();
        private readonly Dictionary<string, ObservableCollection<CategoryRowViewModel>> categoryRows = new Dictionary<string, ObservableCollection<CategoryRowViewModel>>();
        private readonly Dictionary<string, string> categoriesShown = new Dictionary<string, string>();

        public PipeSizingSettingsViewModel(PipeSizingSettingsModel model)
        {
            this.model = model;
            Curves = new ObservableCollection<CurveRowViewModel>(model.Data.DemandCurves.Select(c => new CurveRowViewModel(c, this, true)));
            foreach (SizingTableData table in model.Data.Tables)
                tableRows[table] = new TableRowViewModel(table, SegmentOf(table), model.Units);
            SystemTypes = model.SystemTypes.Select(t => new SystemTypeEntryViewModel(t)).ToList();
            foreach (SystemTypeEntryViewModel entry in SystemTypes)
            {
                int count = TablesOf(entry).Count();
                entry.SetStatus(count == 0 ? "No sizing tables" : count + " " + DMUtil.MakePlural(count, "sizing table", "sizing tables"), count > 0);
            }
            SelectedSystemType = SystemTypes.FirstOrDefault(s => s.IsSetUp) ?? SystemTypes.FirstOrDefault();
        }

        public Document Doc => model.Doc;

        /// <summary>The segment a table sizes; one with no sizes when the project no longer has it.</summary>
        private PipeSizingSegmentItem SegmentOf(SizingTableData table) =>
            (table.Id != null && model.TableKeys.TryGetValue(table.Id, out var keys)
                ? model.Segments.FirstOrDefault(s => s.Key == keys.segment) : null)
            ?? new PipeSizingSegmentItem { Name = table.Segment?.Name };

        private IEnumerable<TableRowViewModel> TablesOf(SystemTypeEntryViewModel entry) =>
            tableRows.Values.Where(t => t.Table.Id != null && model.TableKeys.TryGetValue(t.Table.Id, out var keys) && keys.systemType == entry.Item.Key)
                .OrderBy(t => t.Table.SortOrder).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase);

        // System types -------------------------------------------------------------------

        public List<SystemTypeEntryViewModel> SystemTypes { get; }

        private SystemTypeEntryViewModel _selectedSystemType;
        public SystemTypeEntryViewModel SelectedSystemType
        {
            get => _selectedSystemType;
            set
            {
                if (value == null || value == _selectedSystemType) return;
                _selectedSystemType = value;
                Tables = new ObservableCollection<TableRowViewModel>(TablesOf(value));
                Categories = CategoriesOf(value);
                RaisePropertyChanged(nameof(SelectedSystemType));
                RaisePropertyChanged(nameof(Tables));
                RaisePropertyChanged(nameof(Categories));
                RaisePropertyChanged(nameof(ShowWaterDemandOption));
                SelectedTable = Tables.FirstOrDefault();
                SelectedCategory = Categories.FirstOrDefault();
                RaiseBaseUnit();
            }
        }

        // Sizing tables --------------------------------------------------------------------

        public ObservableCollection<TableRowViewModel> Tables { get; private set; } = new ObservableCollection<TableRowViewModel>();

        private TableRowViewModel _selectedTable;
        public TableRowViewModel SelectedTable
        {
            get => _selectedTable;
            set { _selectedTable = value; RaisePropertyChanged(nameof(SelectedTable)); }
        }

        /// <summary>Raised when a new or copied table is to be named.</summary>
        public event Action<TableRowViewModel> EditTableNameRequested;

        /// <summary>Asks where a table is copied to and under which name; true for OK.</summary>
        public Func<PipeSizingTableCopyViewModel, bool> ShowCopyDialog;

        // Load categories ------------------------------------------------------------------

        public ObservableCollection<CategoryRowViewModel> Categories { get; private set; } = new ObservableCollection<CategoryRowViewModel>();

        private CategoryRowViewModel _selectedCategory;
        public CategoryRowViewModel SelectedCategory
        {
            get => _selectedCategory;
            set { _selectedCategory = value; RaisePropertyChanged(nameof(SelectedCategory)); }
        }

        /// <summary>Raised when a new or copied category is to be named.</summary>
        public event Action<CategoryRowViewModel> EditCategoryNameRequested;

        /// <summary>A system type's categories as rows: its own, or, when it has none, those its
        /// classification implies. The first row is the sizing unit.</summary>
        private ObservableCollection<CategoryRowViewModel> CategoriesOf(SystemTypeEntryViewModel entry)
        {
            if (categoryRows.TryGetValue(entry.Item.Key, out var shown)) return shown;
            SystemCategoriesData stored = model.CategoriesFor(entry.Item);
            List<LoadCategory> categories = stored != null && !stored.IsEmpty ? stored.Categories
                : PipeSizingClassification.NewImplicitCategories(entry.Item.Classification, entry.Item.Name);
            var rows = new ObservableCollection<CategoryRowViewModel>();
            foreach (LoadCategory category in categories)
                rows.Add(new CategoryRowViewModel(category, this) { OriginalName = category.Name?.Trim(), Siblings = rows });
            if (rows.Count > 0) rows[0].IsBase = true;
            foreach (CategoryRowViewModel row in rows) row.ResolveInto();
            categoryRows[entry.Item.Key] = rows;
            categoriesShown[entry.Item.Key] = CategoriesJson(rows);
            return rows;
        }

        private static string CategoriesJson(IEnumerable<CategoryRowViewModel> rows) =>
            JsonConvert.SerializeObject(rows.Select(r => r.ToCategory()).ToList());

        /// <summary>The sizing unit: the name of the system type's first category.</summary>
        public string BaseUnit => Categories.FirstOrDefault()?.Name?.Trim() ?? "";

        /// <summary>Raised when the sizing unit's name, or a category it names, changes.</summary>
        public event Action BaseUnitChanged;

        public void RaiseBaseUnit()
        {
            RaisePropertyChanged(nameof(BaseUnit));
            foreach (CategoryRowViewModel row in Categories) row.RaiseIntoOptions();
            BaseUnitChanged?.Invoke();
        }

        /// <summary>The Water Demand Calculator is offered where a table of the system type uses it.</summary>
        public bool ShowWaterDemandOption => Tables.Any(t => t.WaterDemandCalculator);

        /// <summary>What a category can add on to: the sizing unit, or another category that converts
        /// straight into it by Multiplier, Lookup Table or Demand Curve.</summary>
        public List<CategoryRowViewModel> IntoOptionsFor(CategoryRowViewModel row)
        {
            var rows = row.Siblings ?? Categories;
            return rows.Where((c, i) => i == 0 || (c != row && !c.HasInto && (c.IsMultiplier || c.IsLookup || c.IsHunter))).ToList();
        }

        /// <summary>The categories renamed since the project was loaded, for the families' values to follow.</summary>
        public List<LoadCategoryRename> Renames()
        {
            var renames = new List<LoadCategoryRename>();
            foreach (var shown in categoryRows)
            {
                PipeSizingSystemTypeItem item = model.SystemTypes.First(t => t.Key == shown.Key);
                foreach (CategoryRowViewModel row in shown.Value)
                {
                    string name = row.Name?.Trim();
                    if (row.OriginalName == null || string.IsNullOrEmpty(name) || name == row.OriginalName) continue;
                    renames.Add(new LoadCategoryRename
                    {
                        SystemTypeKey = item.Key, SystemTypeName = item.Name, Classification = item.Classification,
                        From = row.OriginalName, To = name,
                    });
                }
            }
            return renames;
        }

        /// <summary>The renames to carry into the families, once the user agreed; null for none.</summary>
        public LoadCategoryRenamePlan RenamePlan { get; set; }

        // Demand curves --------------------------------------------------------------------

        public ObservableCollection<CurveRowViewModel> Curves { get; }

        private CurveRowViewModel _selectedCurve;
        public CurveRowViewModel SelectedCurve
        {
            get => _selectedCurve;
            set { _selectedCurve = value; RaisePropertyChanged(nameof(SelectedCurve)); }
        }

        /// <summary>Raised when a new curve is to be named.</summary>
        public event Action<CurveRowViewModel> EditCurveNameRequested;

        public CurveRowViewModel CurveNamed(string name) =>
            string.IsNullOrWhiteSpace(name) ? null : Curves.FirstOrDefault(c => PipeSizingTransfer.SameName(c.Name, name));

        /// <summary>Adds Hunter's curve, under a name no curve has yet, and selects it.</summary>
        public CurveRowViewModel AddDefaultCurve()
        {
            DemandCurve curve = DemandCurve.Hunter();
            string name = curve.Name;
            for (int n = 2; CurveNamed(name) != null; n++) name = curve.Name + " " + n;
            curve.Name = name;
            var row = new CurveRowViewModel(curve, this, false);
            Curves.Add(row);
            SelectedCurve = row;
            return row;
        }

        /// <summary>The curves as they stand, texts and all, for the curves window to put back on Cancel.</summary>
        public sealed class CurveSnapshot
        {
            internal readonly List<(CurveRowViewModel Row, string Name, List<(string, string)> Tank, List<(string, string)> Valve)> Curves;

            internal CurveSnapshot(IEnumerable<CurveRowViewModel> rows)
            {
                Curves = rows.Select(r => (r, r.Name, Texts(r.FlushTank), Texts(r.FlushValve))).ToList();
            }

            private static List<(string, string)> Texts(IEnumerable<CurvePointViewModel> points) =>
                points.Select(p => (p.FixtureUnitsText, p.FlowText)).ToList();
        }

        public CurveSnapshot SnapshotCurves() => new CurveSnapshot(Curves);

        public void RestoreCurves(CurveSnapshot snapshot)
        {
            Curves.Clear();
            foreach (var (row, name, tank, valve) in snapshot.Curves)
            {
                row.Name = name;
                Restore(row.FlushTank, tank);
                Restore(row.FlushValve, valve);
                Curves.Add(row);
            }
            if (!Curves.Contains(SelectedCurve)) SelectedCurve = Curves.FirstOrDefault();
        }

        private static void Restore(ObservableCollection<CurvePointViewModel> points, List<(string FixtureUnits, string Flow)> texts)
        {
            points.Clear();
            foreach (var (fixtureUnits, flow) in texts)
                points.Add(new CurvePointViewModel(new CurvePoint()) { FixtureUnitsText = fixtureUnits, FlowText = flow });
        }

        // Rules ----------------------------------------------------------------------------

        /// <summary>The first rule the settings break, and where.</summary>
        public sealed class RuleBroken
        {
            public string Message;
            public SystemTypeEntryViewModel SystemType;
            public TableRowViewModel Table;
            /// <summary>The size whose flow breaks the table's rule, with the break itself.</summary>
            public ValueRowViewModel Cell;
            public SizingTableRules.Break Break;
            public CategoryRowViewModel Category;
            public CurveRowViewModel Curve;
        }

        /// <summary>The demand curves' first broken rule, or null.</summary>
        public RuleBroken CheckCurves()
        {
            var names = new List<string>();
            foreach (CurveRowViewModel curve in Curves)
            {
                string name = curve.Name?.Trim();
                string problem = string.IsNullOrEmpty(name) ? "A demand curve needs a name."
                    : names.Any(n => PipeSizingTransfer.SameName(n, name)) ? "Two demand curves are named \"" + name + "\"."
                    : curve.Invalid() is string invalid ? "The demand curve \"" + name + "\" can't be saved: " + invalid
                    : null;
                if (problem != null) return new RuleBroken { Message = problem, Curve = curve };
                names.Add(name);
            }
            return null;
        }

        /// <summary>The first rule the settings break, or null when they can be saved: the tables' names and
        /// values, the categories of every system type shown, then the demand curves.</summary>
        public RuleBroken CheckRules()
        {
            foreach (SystemTypeEntryViewModel entry in SystemTypes)
            {
                RuleBroken broken = CheckTables(entry, TablesOf(entry).ToList()) ?? CheckCategories(entry);
                if (broken != null) return broken;
            }
            // Tables whose system type is gone are checked too.
            var placed = new HashSet<TableRowViewModel>(SystemTypes.SelectMany(TablesOf));
            return CheckTables(null, tableRows.Values.Where(t => !placed.Contains(t)).ToList()) ?? CheckCurves();
        }

        private static RuleBroken CheckTables(SystemTypeEntryViewModel entry, List<TableRowViewModel> tables)
        {
            string owner = entry?.Name ?? "A system type no longer in the project";
            foreach (TableRowViewModel table in tables)
            {
                string name = table.Name?.Trim();
                string segment = table.Table.Segment?.Name;
                RuleBroken Broken(string message) => new RuleBroken { Message = message, SystemType = entry, Table = table };
                if (string.IsNullOrEmpty(name))
                    return Broken(owner + ": a sizing table needs a name.");
                if (tables.Any(t => t != table && t.Table.Segment?.UniqueId == table.Table.Segment?.UniqueId
                        && PipeSizingTransfer.SameName(t.Name, name)))
                    return Broken(owner + " has two sizing tables named \"" + name + "\" for " + segment + ".");
                if (table.InvalidValue() is string invalid)
                    return Broken("The sizing table \"" + name + "\" can't be saved: " + invalid);
                SizingTableRules.Break b = table.RuleBreak();
                if (b != null)
                {
                    RuleBroken broken = Broken("The sizing table \"" + name + "\" can't be saved:\n\n" + table.RuleBroken());
                    broken.Cell = table.ValueAt(b.Row.NominalFt);
                    broken.Break = b;
                    return broken;
                }
            }
            return null;
        }

        private RuleBroken CheckCategories(SystemTypeEntryViewModel entry)
        {
            if (!categoryRows.TryGetValue(entry.Item.Key, out var rows)) return null;
            List<LoadCategory> categories = rows.Select(r => r.ToCategory()).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                string name = rows[i].Name?.Trim();
                string problem = string.IsNullOrEmpty(name) ? entry.Name + ": a load category needs a name."
                    : rows.Take(i).Any(r => PipeSizingTransfer.SameName(r.Name, name)) ? entry.Name + " has two load categories named \"" + name + "\"."
                    : (rows[i].Invalid() ?? LoadCategoryRules.Invalid(categories, i, c => CurveNamed(c) != null)) is string invalid
                        ? entry.Name + ": the load category \"" + name + "\" can't be saved: " + invalid
                    : null;
                if (problem != null) return new RuleBroken { Message = problem, SystemType = entry, Category = rows[i] };
            }
            return null;
        }

        /// <summary>Shows where the rule is broken: its system type, table, category or curve, and the cell.</summary>
        public void ShowRuleBroken(RuleBroken broken)
        {
            if (broken.SystemType != null) SelectedSystemType = broken.SystemType;
            if (broken.Table != null) SelectedTable = broken.Table;
            if (broken.Category != null) SelectedCategory = broken.Category;
            if (broken.Curve != null) SelectedCurve = broken.Curve;
            if (broken.Cell != null && broken.Break != null) broken.Cell.Flag(broken.Break.Vertical);
        }

        // Saving ---------------------------------------------------------------------------

        /// <summary>The settings as edited: each table's values, the categories of the system types whose
        /// categories were changed, and the demand curves.</summary>
        public PipeSizingProjectData Commit()
        {
            foreach (TableRowViewModel table in tableRows.Values) table.CommitValues();
            foreach (var shown in categoryRows)
            {
                if (CategoriesJson(shown.Value) == categoriesShown[shown.Key]) continue;
                PipeSizingSystemTypeItem item = model.SystemTypes.First(t => t.Key == shown.Key);
                SystemCategoriesData stored = model.CategoriesFor(item);
                if (stored == null)
                {
                    stored = new SystemCategoriesData { SystemType = item.Ref ?? new ElementRef(item.Key, item.Name) };
                    model.Data.Categories.Add(stored);
                }
                stored.Categories = shown.Value.Select(r => r.ToCategory()).ToList();
            }
            model.Data.DemandCurves = Curves.Select(c => c.ToCurve()).ToList();
            return model.Data.Clone();
        }

        public bool HasChanges() => Commit().ToJson() != model.OriginalJson;

        /// <summary>The settings can be changed: they aren't checked out by another user.</summary>
        public bool TryEdit() => model.Lock == null || model.Lock.TryEdit();

        /// <summary>Writes the settings as edited to a settings file the user picks.</summary>
        public void Export()
        {
            var dialog = new SaveFileDialog
            {
                Filter = PipeSizingSettingsFile.FileFilter,
                FileName = PipeSizingSettingsFile.DefaultFileName,
                OverwritePrompt = true,
            };
            string folder = DMUtil.GetDirectoryPath(Doc);
            if (folder.Length > 0 && Directory.Exists(folder)) dialog.InitialDirectory = folder;
            if (dialog.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(dialog.FileName, PipeSizingShared.Export(Doc, Commit(), null).ToJson());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DMUtil.MessageBoxError("The settings couldn't be written to \"" + dialog.FileName + "\": " + ex.Message);
            }
        }

        /// <summary>Imports a settings file the user picks into the settings as edited; the window then
        /// shows the view-model returned. Null when nothing was imported.</summary>
        public PipeSizingSettingsViewModel Import()
        {
            var dialog = new OpenFileDialog { Filter = PipeSizingSettingsFile.FileFilter, CheckFileExists = true };
            string folder = DMUtil.GetDirectoryPath(Doc);
            if (folder.Length > 0 && Directory.Exists(folder)) dialog.InitialDirectory = folder;
            if (dialog.ShowDialog() != true) return null;

            PipeSizingSettingsFile file;
            try
            {
                file = PipeSizingSettingsFile.FromJson(File.ReadAllText(dialog.FileName));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                DMUtil.MessageBoxWarning(ex.Message);
                return null;
            }
            PipeSizingProjectData data = Commit();
            PipeSizingImportResult result = PipeSizingShared.Import(Doc, data, file, new PipeSizingImportOptions());
            DMUtil.MessageBoxInfo(result.Changed ? "Settings imported" : "Nothing was imported", result.Describe());
            if (!result.Changed) return null;

            PipeSizingSettingsModel next = PipeSizingSettingsModel.Load(Doc, data, model.OriginalJson);
            next.Lock = model.Lock;
            return new PipeSizingSettingsViewModel(next);
        }
    }
}
