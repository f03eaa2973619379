using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ZallaNix.PipeSizing;
using Microsoft.Win32;
using static ZallaNix.UIForm.PipeSizingSettingsViewModel;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// One row of the Load Categories grid.
    ///
    /// The sizing unit is not converted. Every other category converts each pipe's total by a
    /// multiplier, a lookup table, a demand curve or the water demand calculator.
    ///
    /// "Into" is what the result of a conversion adds on to: the sizing unit, or another category's
    /// total.
    /// </summary>
    public class CategoryRowViewModel : ViewModelBase
    {
        public const string LookupName = "Lookup Table";
        public const string HunterName = "Demand Curve";
        public const string WaterDemandName = "Water Demand Calculator";

        /// <summary>Conversion to the sizing unit, which is the conversion of a category made the unit.</summary>
        public const string BaseInto = "(sizing unit)";

        /// <summary>
        /// The sizing unit's Conversion. It is not converted into the unit, so what gets typed behind
        /// it is not saved.
        /// </summary>
        public const string SizingUnitConversion = "None (Sizing Unit)";

        private readonly PipeSizingSettingsViewModel owner;
        private readonly bool loadedAsWaterDemand;

        /// <summary>
        /// The category's name when the project was loaded, so a rename can carry the pipes that
        /// name it along with it.
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// The rows this one sits among, so Into can tell the sizing unit (the first row) and find
        /// another category by name.
        /// </summary>
        internal ObservableCollection<CategoryRowViewModel> Siblings;

        public CategoryRowViewModel(LoadCategory category, PipeSizingSettingsViewModel owner)
        {
            this.owner = owner;
            loadedAsWaterDemand = category.Conversion == LoadConversion.WaterDemand;
            _name = category.Name;
            // Any conversion not listed here, including the sizing unit's, shows as "None".
            _conversion = category.Conversion == LoadConversion.Multiplier ? "Multiplier"
                : category.Conversion == LoadConversion.Lookup ? LookupName
                : category.Conversion == LoadConversion.Hunter ? HunterName
                : category.Conversion == LoadConversion.WaterDemand ? WaterDemandName
                : "None";
            _multiplierText = category.Conversion == LoadConversion.Multiplier ? Format(category.Multiplier)
                : category.Conversion == LoadConversion.WaterDemand ? Format(Math.Max(0d, category.Multiplier))
                : "1";
            // The saved Into stays a name until ResolveInto turns it into a row, which can only
            // happen once every sibling exists.
            _intoName = category.HasInto() ? category.Into.Trim() : BaseInto;
            _curve = category.Conversion == LoadConversion.Hunter ? owner.CurveNamed(category.Curve) : null;
            _flowText = category.Flow.HasValue ? Format(category.Flow.Value) : "";
            // Probability is saved as a fraction but shown as a percentage. Rounding to 10 places
            // removes the floating-point noise of the multiply, so 0.07 shows as 7 and not
            // 7.000000000000001.
            _probabilityText = category.Probability.HasValue ? Format(Math.Round(category.Probability.Value * 100d, 10)) : "";
            // Rows with a negative count are left out of the grid and sorted by count, so the grid
            // holds only real counts in rising order.
            LookupRows = new ObservableCollection<LookupRowViewModel>(
                category.Lookup.Where(r => r.Count >= 0d).OrderBy(r => r.Count).Select(r => new LookupRowViewModel
                {
                    CountText = Format(r.Count), LoadText = Format(r.Load),
                    MinNominalFt = r.MinNominalFt, MinNominalVerticalFt = r.MinNominalVerticalFt,
                }));
            // Only the first negative-count row is read; it becomes the Each Additional text, and
            // 0 when there is none.
            var additional = category.Lookup.FirstOrDefault(r => r.Count < 0d);
            // A row with a negative count holds the Each Additional amount.
            hadAdditional = additional != null;
            _eachAdditionalText = Format(additional != null ? additional.Load : 0d);
            // Adding, removing or moving rows raises Changed. Text typed into a row only raises
            // that row's PropertyChanged.
            LookupRows.CollectionChanged += (s, e) => Changed?.Invoke();
        }

        /// <summary>
        /// Raised whenever anything on the row changes.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Both notifications are raised even when the value is unchanged.
        /// </summary>
        private void Set<T>(ref T field, T value, string property)
        {
            field = value;
            RaisePropertyChanged(property);
            Changed?.Invoke();
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                Set(ref _name, value, "Name");
                RaisePropertyChanged("ConversionNote");
                // The owner is told because a rename can change wording it shows that uses this
                // row's name.
                owner.RaiseBaseUnit();
            }
        }

        /// <summary>
        /// The sizing unit is offered no conversion but None.
        /// </summary>
        public string[] ConversionOptions
        {
            get
            {
                if (IsBase) return new[] { "None" };
                // Water Demand Calculator is offered only where the owner shows it, or where the
                // category was loaded as one.
                if (owner.ShowWaterDemandOption || loadedAsWaterDemand) return AllConversions;
                return AllConversions.Where(c => c != WaterDemandName).ToArray();
            }
        }

        private bool _isBase;
        public bool IsBase
        {
            get => _isBase;
            set
            {
                // Turning into the sizing unit writes "None" straight to the field. The
                // multiplier, table and curve are left as they were.
                _isBase = value;
                if (value) _conversion = "None";
                else if (_conversion == "None")
                {
                    // A category that stops being the sizing unit starts as a Multiplier.
                    _conversion = "Multiplier";
                    if (string.IsNullOrWhiteSpace(_multiplierText)) _multiplierText = "1";
                    RaisePropertyChanged("MultiplierText");
                }
                RaisePropertyChanged("IsBase");
                RaisePropertyChanged("ConversionOptions");
                RaisePropertyChanged("Conversion");
                RaiseConversionKind();
            }
        }

        private void RaiseConversionKind()
        {
            RaisePropertyChanged("IsMultiplier");
            RaisePropertyChanged("IsLookup");
            RaisePropertyChanged("IsHunter");
            RaisePropertyChanged("IsWaterDemand");
            RaisePropertyChanged("ShowInto");
            RaisePropertyChanged("ShowIntoPicker");
            RaisePropertyChanged("ConversionNote");
        }

        public static readonly string[] AllConversions =
        {
            "Multiplier", LookupName, HunterName, WaterDemandName,
        };

        public static readonly string[] SimpleConversions = { "Multiplier" };

        private string _conversion;
        public string Conversion
        {
            get => _conversion;
            set
            {
                if (value == null || value == _conversion) return;
                // The sizing unit keeps "None" whatever is asked for.
                Set(ref _conversion, _isBase ? "None" : value, "Conversion");
                // A table needs at least one row, so one is made ready for the count to be read into.
                if (IsLookup && LookupRows.Count == 0)
                {
                    // The count is 1 because Invalid rejects a count that is not above 0.
                    var row = new LookupRowViewModel { CountText = "1", LoadText = "0" };
                    LookupRows.Add(row);
                    SelectedLookupRow = row;
                }
                // A curve can only be looked up if one has been chosen.
                if (IsHunter && _curve == null)
                {
                    // When no curve exists yet, the owner makes one, so a Demand Curve row is
                    // never left without one.
                    Curve = owner.Curves.FirstOrDefault() ?? owner.AddDefaultCurve();
                }
                // Blank fields get defaults that pass Invalid. They are written to the fields
                // directly and announced just below.
                if ((IsMultiplier || IsWaterDemand) && string.IsNullOrWhiteSpace(_multiplierText)) _multiplierText = "1";
                if (IsWaterDemand && string.IsNullOrWhiteSpace(_flowText)) _flowText = "1";
                if (IsWaterDemand && string.IsNullOrWhiteSpace(_probabilityText)) _probabilityText = DefaultProbabilityPercent;
                if (IsLookup && string.IsNullOrWhiteSpace(_eachAdditionalText)) _eachAdditionalText = "0";
                RaisePropertyChanged("MultiplierText");
                RaisePropertyChanged("FlowText");
                RaisePropertyChanged("ProbabilityText");
                RaisePropertyChanged("EachAdditionalText");
                RaiseConversionKind();
                owner.RaiseBaseUnit();
            }
        }

        public bool IsMultiplier => _conversion == "Multiplier";
        public bool IsLookup => _conversion == LookupName;
        public bool IsHunter => _conversion == HunterName;
        public bool IsWaterDemand => _conversion == WaterDemandName;

        public string ConversionNote
        {
            get
            {
                if (_isBase) return SizingUnitNote(owner.BaseUnit);
                var into = IntoDisplay;
                if (IsMultiplier) return "Each pipe's total of this category is multiplied by the multiplier and added to " + into + ".";
                if (IsLookup) return "Each pipe's total of this category is looked up in the table, and the value found is added to " + into + ".";
                if (IsHunter) return "Each pipe's total of this category is converted to " + owner.BaseUnit + " on the curve. Pipes that serve a flush valve fixture use the curve's Flush Valve points. Other pipes use its Flush Tank points.";
                if (IsWaterDemand) return "Each pipe's total of this category is the number of these fixtures it serves. How it is converted depends on the pipe's sizing table.";
                return "";
            }
        }

        public string FlowLabel => "Flow per Fixture (" + owner.BaseUnit + "):";
        public string CalculatorNote => "The calculator finds the pipe's demand in " + owner.BaseUnit + " from how many of these fixtures it serves, each one's flow, and its probability of use.";
        public string OtherTablesNote => "Each fixture adds the multiplier to " + IntoDisplay + ".";

        /// <summary>Only a Multiplier or a Lookup picks what it adds on to.</summary>
        public bool ShowIntoPicker => IsMultiplier || IsLookup;

        /// <summary>The name of the sizing unit.</summary>
        public string SizingUnitName => owner.BaseUnit;

        private static string SizingUnitNote(string unit) =>
            $"{unit} is the sizing unit. It isn't converted. Every other category converts into it, and each pipe is sized by its total {unit}."
            + $"\n\nThe sizing tables are written in {unit}. Their Horizontal and Vertical columns are the most {unit} each size can carry.";

        private string _multiplierText;
        public string MultiplierText
        {
            get => _multiplierText;
            set { Set(ref _multiplierText, value, "MultiplierText"); owner.RaiseBaseUnit(); }
        }

        /// <summary>
        /// A Water Demand row shows what it adds on to, but ShowIntoPicker gives it no picker. Its
        /// loaded Into is still saved through HasInto.
        /// </summary>
        public bool ShowInto => IsMultiplier || IsLookup || IsWaterDemand;

        /// <summary>What a Multiplier or a Lookup adds on to.</summary>
        public List<CategoryRowViewModel> IntoOptions => owner.IntoOptionsFor(this);

        /// <summary>Told of a rename or a new category, so which totals exist is read again.</summary>
        public void RaiseIntoOptions()
        {
            RaisePropertyChanged("IntoOptions");
            RaisePropertyChanged("IntoChoice");
            RaisePropertyChanged("ConversionNote");
            RaisePropertyChanged("FlowLabel");
            RaisePropertyChanged("CalculatorNote");
            RaisePropertyChanged("OtherTablesNote");
            RaisePropertyChanged("SizingUnitName");
        }

        /// <summary>
        /// The first sibling is the sizing unit. This is null until Siblings is set.
        /// </summary>
        private CategoryRowViewModel SizingUnitRow => Siblings?.FirstOrDefault();

        /// <summary>
        /// What this category's conversion adds on to, kept as a row so a rename follows.
        /// </summary>
        private CategoryRowViewModel _intoRow;
        /// <summary>
        /// The name of what this category adds on to until the rows are resolved. BaseInto is the
        /// sizing unit.
        /// </summary>
        private string _intoName;
        /// <summary>
        /// Turns a saved Into into rows, once every category is there to be named. The sizing unit has
        /// no row - it is BaseInto - so only another category's name is looked for.
        /// </summary>
        internal void ResolveInto()
        {
            // Names are matched trimmed and ignoring case, and never against this row itself. When
            // no row matches, _intoName is kept, so the saved name is still shown and saved. A
            // match on the first row counts as the sizing unit, and no Into is then saved.
            if (_intoName == BaseInto || Siblings == null) return;
            _intoRow = Siblings.FirstOrDefault(c => c != this &&
                string.Equals(c.Name?.Trim(), _intoName, StringComparison.OrdinalIgnoreCase));
            if (_intoRow != null) _intoName = null;
        }

        public string LookupCountHeader => string.IsNullOrWhiteSpace(Name) ? "Count" : Name.Trim();

        public string LookupLoadHeader => IntoDisplay;

        /// <summary>
        /// Falls back from the chosen row's name, to an unresolved saved name, to the sizing unit's
        /// name. For example, an Into of "Drains" with no such row shows "Drains".
        /// </summary>
        private string IntoDisplay => IntoChoice?.Name?.Trim() ?? (_intoName != BaseInto ? _intoName : null) ?? owner.BaseUnit;

        /// <summary>
        /// A resolved row counts as the sizing unit only while it is the first sibling.
        /// </summary>
        private bool IntoIsSizingUnit => _intoRow == null ? _intoName == BaseInto : _intoRow == SizingUnitRow;
        public bool HasInto => ShowInto && !IntoIsSizingUnit;

        public CategoryRowViewModel IntoChoice
        {
            // An unresolved saved name gives null here, so the picker shows nothing chosen while
            // the name is still kept.
            get => _intoRow ?? (_intoName == BaseInto ? SizingUnitRow : null);
            set
            {
                if (value == null || value == IntoChoice) return;
                // Choosing the sizing unit stores BaseInto and not the row, so the choice follows
                // whichever row is first.
                if (value == SizingUnitRow) { _intoRow = null; _intoName = BaseInto; }
                else { _intoRow = value; _intoName = null; }
                RaisePropertyChanged("IntoChoice");
                Changed?.Invoke();
                owner.RaiseBaseUnit();
            }
        }

        private CurveRowViewModel _curve;
        public CurveRowViewModel Curve
        {
            get => _curve;
            // A curve can be swapped but never cleared through this setter.
            set { if (value == null || value == _curve) return; Set(ref _curve, value, "Curve"); }
        }

        public ObservableCollection<CurveRowViewModel> CurveOptions => owner.Curves;

        private string _flowText;
        /// <summary>The fixture's own water demand, in the unit.</summary>
        public string FlowText
        {
            get => _flowText;
            set => Set(ref _flowText, value, "FlowText");
        }

        private string _probabilityText;
        private const string DefaultProbabilityPercent = "2";
        /// <summary>How much of the time the fixture is open, as a percentage.</summary>
        public string ProbabilityText
        {
            get => _probabilityText;
            set => Set(ref _probabilityText, value, "ProbabilityText");
        }

        public ObservableCollection<LookupRowViewModel> LookupRows { get; }

        private LookupRowViewModel _selectedLookupRow;
        public LookupRowViewModel SelectedLookupRow
        {
            get => _selectedLookupRow;
            set { _selectedLookupRow = value; RaisePropertyChanged("SelectedLookupRow"); }
        }

        /// <summary>
        /// Whether the loaded lookup had an Each Additional row.
        /// </summary>
        private readonly bool hadAdditional;

        private string _eachAdditionalText;
        public string EachAdditionalText
        {
            get => _eachAdditionalText;
            set => Set(ref _eachAdditionalText, value, "EachAdditionalText");
        }

        /// <summary>The reason this category can't be saved, or null if it can.</summary>
        public string Invalid()
        {
            // Written as !(m > 0) so that NaN fails as well.
            if (IsMultiplier && (!TryNumber(MultiplierText, out var m) || !(m > 0d)))
                return "the multiplier must be greater than 0.";
            if (IsLookup)
            {
                if (LookupRows.Count == 0) return "a lookup needs at least one row.";
                var counts = new List<double>();
                foreach (var row in LookupRows)
                {
                    // Counts are compared after parsing, so "2" and "2.0" are reported as two rows
                    // for the same count.
                    if (!TryNumber(row.CountText, out var count) || !(count > 0d)) return "the lookup's " + LookupCountHeader + " must be greater than 0.";
                    if (counts.Contains(count)) return $"the lookup has two rows for {Format(count)} {LookupCountHeader}.";
                    counts.Add(count);
                    if (!TryNumber(row.LoadText, out _)) return $"the lookup's {LookupLoadHeader} for {Format(count)} {LookupCountHeader} is not a number.";
                }
                if (!TryNumber(EachAdditionalText, out _)) return "Each Additional must be a number.";
            }
            if (IsHunter && _curve == null) return "pick a demand curve.";
            if (IsWaterDemand)
            {
                // Flow and multiplier may be 0 here but not negative. Probability must be from 0
                // to 100 inclusive.
                if (!TryNumber(FlowText, out var fl) || !(fl >= 0d)) return "the flow must be a number of 0 or more.";
                if (!(TryNumber(ProbabilityText, out var p) && p >= 0d && p <= 100d)) return "the probability of use must be a percentage from 0 to 100.";
                if (!TryNumber(MultiplierText, out var wm) || !(wm >= 0d)) return "the multiplier must be a number of 0 or more.";
            }
            return null;
        }

        public LoadCategory ToCategory()
        {
            var c = new LoadCategory
            {
                Name = Name?.Trim(),
                Conversion = IsMultiplier ? LoadConversion.Multiplier
                    : IsLookup ? LoadConversion.Lookup
                    : IsHunter ? LoadConversion.Hunter
                    : IsWaterDemand ? LoadConversion.WaterDemand
                    : LoadConversion.None,
            };
            // Only a Multiplier or a Water Demand category saves a multiplier.
            if (IsMultiplier || IsWaterDemand) c.Multiplier = TryNumber(MultiplierText, out var m) ? m : 0d;
            // The sizing unit is saved as no Into at all. A resolved row saves its current trimmed
            // name, so a rename is carried over.
            if (HasInto) c.Into = _intoRow != null ? _intoRow.Name?.Trim() : _intoName;
            if (IsHunter) c.Curve = _curve?.Name?.Trim();
            if (IsWaterDemand)
            {
                c.Flow = TryNumber(FlowText, out var fl) ? (double?)fl : null;
                // The percentage is saved as a fraction: 2 becomes 0.02.
                c.Probability = TryNumber(ProbabilityText, out var p) ? (double?)(p / 100d) : null;
            }
            if (IsLookup)
            {
                // A count or load that does not parse becomes 0. Invalid reports such text, so
                // this is expected to run only after that check passes.
                c.Lookup = LookupRows.Select(r => new LookupRow
                {
                    Count = TryNumber(r.CountText, out var count) ? count : 0d,
                    Load = TryNumber(r.LoadText, out var load) ? load : 0d,
                    MinNominalFt = r.MinNominalFt,
                    MinNominalVerticalFt = r.MinNominalVerticalFt,
                }).OrderBy(r => r.Count).ToList();
                // The amount for the counts above the last one given. 0 is not saved, except where
                // the table already had one.
                if (TryNumber(EachAdditionalText, out var each) && (each != 0d || hadAdditional))
                    c.Lookup.Add(new LookupRow { Count = -1d, Load = each });
            }
            return c;
        }
    }

    /// <summary>
    /// One demand curve on the Load Categories grid. A curve is a Flush Tank line and a Flush Valve
    /// line of fixture units against flow.
    /// </summary>
    public class CurveRowViewModel : ViewModelBase
    {
        private readonly PipeSizingSettingsViewModel owner;

        /// <summary>The curve's name when the project was loaded, so a rename can carry the pipes that name it along.</summary>
        public string OriginalName { get; }

        public CurveRowViewModel(DemandCurve curve, PipeSizingSettingsViewModel owner, bool inProject)
        {
            this.owner = owner;
            // A curve not loaded with the project has no original name, so there is no earlier
            // name whose pipes need carrying to the new one.
            OriginalName = inProject ? curve.Name?.Trim() : null;
            _name = curve.Name;
            FlushTank = Points(curve.FlushTank);
            FlushValve = Points(curve.FlushValve);
        }

        private static ObservableCollection<CurvePointViewModel> Points(IEnumerable<CurvePoint> points) =>
            new ObservableCollection<CurvePointViewModel>(points.OrderBy(p => p.FixtureUnits)
                .Select(p => new CurvePointViewModel(p)));

        private string _name;
        public string Name
        {
            get => _name;
            set { _name = value; RaisePropertyChanged("Name"); }
        }

        public ObservableCollection<CurvePointViewModel> FlushTank { get; }
        public ObservableCollection<CurvePointViewModel> FlushValve { get; }

        private CurvePointViewModel _selectedTankPoint;
        public CurvePointViewModel SelectedTankPoint
        {
            get => _selectedTankPoint;
            set { _selectedTankPoint = value; RaisePropertyChanged("SelectedTankPoint"); }
        }

        private CurvePointViewModel _selectedValvePoint;
        public CurvePointViewModel SelectedValvePoint
        {
            get => _selectedValvePoint;
            set { _selectedValvePoint = value; RaisePropertyChanged("SelectedValvePoint"); }
        }

        private ObservableCollection<CurvePointViewModel> Set(bool valve) => valve ? FlushValve : FlushTank;

        public void NewPoint(bool valve)
        {
            var points = Set(valve);
            // The new point sits one fixture unit above the largest value that parses, with text
            // that does not parse counted as 0. Points at 3 and 10 give 11; an empty line gives 1.
            // Flow starts at 0.
            var fixtureUnits = points.Select(p => TryNumber(p.FixtureUnitsText, out var fu) ? fu : 0d).DefaultIfEmpty(0d).Max() + 1d;
            var point = new CurvePointViewModel(new CurvePoint { FixtureUnits = fixtureUnits, Flow = 0d });
            points.Add(point);
            if (valve) SelectedValvePoint = point; else SelectedTankPoint = point;
        }

        public void DeletePoint(bool valve)
        {
            var points = Set(valve);
            var selected = valve ? _selectedValvePoint : _selectedTankPoint;
            if (selected == null) return;
            // The index is taken before removal, so the selection moves to the point that took its
            // place, or to the new last point.
            var at = points.IndexOf(selected);
            points.Remove(selected);
            var next = points.Count == 0 ? null : points[Math.Min(at, points.Count - 1)];
            if (valve) SelectedValvePoint = next; else SelectedTankPoint = next;
        }

        /// <summary>Replaces one line's points, for the Excel import.</summary>
        public void SetPoints(bool valve, IEnumerable<CurvePoint> points)
        {
            var list = Set(valve);
            list.Clear();
            // Points are added sorted by fixture units, as they are when a curve is loaded.
            foreach (var p in points.OrderBy(p => p.FixtureUnits)) list.Add(new CurvePointViewModel(p));
        }

        /// <summary>Copies another curve into this row, for the Excel import.</summary>
        public void Replace(DemandCurve curve)
        {
            Name = curve.Name;
            SetPoints(false, curve.FlushTank);
            SetPoints(true, curve.FlushValve);
        }

        /// <summary>The reason this curve can't be saved, or null if it can.</summary>
        public string Invalid()
        {
            // Flush Valve may be empty, but Flush Tank may not.
            if (FlushTank.Count == 0) return "it needs at least one Flush Tank point.";
            foreach (var line in new[] { (FlushTank, "Flush Tank"), (FlushValve, "Flush Valve") })
            {
                var units = new List<double>();
                foreach (var point in line.Item1)
                {
                    // !(fu > 0) also rejects NaN. Duplicates are found after parsing, so "5" and
                    // "5.0" clash.
                    if (!TryNumber(point.FixtureUnitsText, out var fu) || !(fu > 0d)) return line.Item2 + ": fixture units must be greater than 0.";
                    if (units.Contains(fu)) return line.Item2 + " has two points at " + Format(fu) + " fixture units.";
                    units.Add(fu);
                    if (!TryNumber(point.FlowText, out var fl) || !(fl >= 0d)) return line.Item2 + ": the flow at " + Format(fu) + " fixture units must be 0 or more.";
                }
            }
            return null;
        }

        public DemandCurve ToCurve() => new DemandCurve
        {
            Name = Name?.Trim(),
            FlushTank = ToPoints(FlushTank),
            FlushValve = ToPoints(FlushValve),
        };

        public override string ToString() => Name;

        /// <summary>
        /// Text that does not parse becomes 0, and the points are sorted by fixture units, whatever
        /// order they were typed in.
        /// </summary>
        internal static List<CurvePoint> ToPoints(IEnumerable<CurvePointViewModel> points) => points
            .Select(p => new CurvePoint { FixtureUnits = TryNumber(p.FixtureUnitsText, out var a) ? a : 0d, Flow = TryNumber(p.FlowText, out var b) ? b : 0d })
            .OrderBy(p => p.FixtureUnits).ToList();
    }

    /// <summary>One point of a demand curve, both fields as the text that is being typed.</summary>
    public class CurvePointViewModel : ViewModelBase
    {
        public CurvePointViewModel(CurvePoint point)
        {
            _fixtureUnitsText = PipeSizingSettingsViewModel.Format(point.FixtureUnits);
            _flowText = PipeSizingSettingsViewModel.Format(point.Flow);
        }

        private string _fixtureUnitsText;
        public string FixtureUnitsText
        {
            get => _fixtureUnitsText;
            set { _fixtureUnitsText = value; RaisePropertyChanged("FixtureUnitsText"); }
        }

        private string _flowText;
        public string FlowText
        {
            get => _flowText;
            set { _flowText = value; RaisePropertyChanged("FlowText"); }
        }
    }

    /// <summary>One row of a demand lookup, the two fields as the text that is being typed.</summary>
    public class LookupRowViewModel : ViewModelBase
    {
        private string _countText;
        public string CountText
        {
            get => _countText;
            set { _countText = value; RaisePropertyChanged("CountText"); }
        }

        private string _loadText;
        public string LoadText
        {
            get => _loadText;
            set { _loadText = value; RaisePropertyChanged("LoadText"); }
        }

        private double? _minNominalFt;
        public double? MinNominalFt
        {
            get => _minNominalFt;
            set { _minNominalFt = value; RaisePropertyChanged("MinNominalFt"); }
        }

        private double? _minNominalVerticalFt;
        public double? MinNominalVerticalFt
        {
            get => _minNominalVerticalFt;
            set { _minNominalVerticalFt = value; RaisePropertyChanged("MinNominalVerticalFt"); }
        }
    }
}
