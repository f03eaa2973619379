// Stand-in for Revit's text (TextElement, TextNote, TextElementType, TextNoteType, TextNoteOptions, FormattedText,
// TextRange, Leader) and for a document's default types (ElementTypeGroup, GetDefaultElementTypeId): a text note
// sits at a point of its view, with a width on paper that its text wraps to, leaders, and the look of its type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left = 1, Center = 2, Right = 4 }

    public enum VerticalTextAlignment { Top = 0, Middle = 1, Bottom = 2 }

    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L = 0, TNLT_STRAIGHT_R = 1, TNLT_ARC_L = 2, TNLT_ARC_R = 3 }

    public enum TextNoteLeaderStyles { Straight = 0, Arc = 1 }

    public enum LeaderAtachement { TopLine = 0, Midpoint = 1, BottomLine = 2 }

    public enum ElementTypeGroup
    {
        WallType = 0, FloorType = 1, CeilingType = 2, RoofType = 3, TextNoteType = 4, DimensionType = 5, FilledRegionType = 6,
        PipeType = 7, DuctType = 8, FlexPipeType = 9, FlexDuctType = 10, CableTrayType = 11, ConduitType = 12,
        ViewportType = 13, SpotElevationType = 14, ViewTypePlan = 15, ViewType3D = 16, ViewTypeSection = 17,
        ViewTypeSchedule = 18, TagNoteType = 19,
    }

    public partial class Document
    {
        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypes = new();

        // The type set as the group's default, else the first type of the group's class (the class the group is named for).
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            if (DefaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) is ElementType) return id;
            string cls = defaultTypeId == ElementTypeGroup.ViewportType ? null : defaultTypeId.ToString();
            var t = Elements.Values.OfType<ElementType>().FirstOrDefault(e =>
                cls != null ? e.GetType().Name == cls : e.Category?.Id == new ElementId(BuiltInCategory.OST_Viewports));
            return t?.Id ?? ElementId.InvalidElementId;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            if (!(GetElement(typeId) is ElementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an element type.");
            RequireModifiable();
            bool had = DefaultTypes.TryGetValue(defaultTypeId, out var old);
            Journal.Add(() => { if (had) DefaultTypes[defaultTypeId] = old; else DefaultTypes.Remove(defaultTypeId); });
            DefaultTypes[defaultTypeId] = typeId;
        }

        // A template's default type, set before the document opens.
        internal void InitDefaultElementTypeId(ElementTypeGroup group, ElementId typeId) => DefaultTypes[group] = typeId;

        public bool IsDefaultElementTypeIdValid(ElementTypeGroup defaultTypeId, ElementId typeId) =>
            GetElement(typeId) is ElementType t && (defaultTypeId == ElementTypeGroup.ViewportType
                ? t.Category?.Id == new ElementId(BuiltInCategory.OST_Viewports) : t.GetType().Name == defaultTypeId.ToString());
    }

    // A location point that moves the element's own position.
    internal sealed class BoundLocationPoint : LocationPoint
    {
        readonly Func<XYZ> _get;
        readonly Action<XYZ> _set;
        internal BoundLocationPoint(Element owner, Func<XYZ> get, Action<XYZ> set) : base(owner, get()) { _get = get; _set = set; }
        public override XYZ Point { get => _get(); set => _set(value); }
    }

    public partial class TextElementType
    {
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_TextNotes;
    }

    public partial class TextNoteType
    {
        internal double Size => get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 3.0 / 32 / 12;
        internal double WidthFactor => get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1;
    }

    public partial class TextElement : Element
    {
        internal XYZ CoordInternal = XYZ.Zero;
        internal string TextInternal = "";
        double? _width;
        HorizontalTextAlignment _h = HorizontalTextAlignment.Left;
        VerticalTextAlignment _v = VerticalTextAlignment.Top;
        protected TextElement() { }

        public XYZ Coord
        {
            get => CoordInternal;
            set { var old = CoordInternal; Document.Changed(this, () => CoordInternal = old); CoordInternal = value; }
        }

        public virtual string Text
        {
            get => TextInternal;
            set
            {
                if (string.IsNullOrEmpty(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text cannot be empty.");
                var old = TextInternal; Document.Changed(this, () => TextInternal = old); TextInternal = value;
            }
        }

        public TextElementType Symbol => Document?.GetElement(GetTypeId()) as TextElementType;
        View OwnerView => Document?.GetElement(OwnerViewId) as View;
        public XYZ BaseDirection => OwnerView?.RightDirection ?? XYZ.BasisX;
        public XYZ UpDirection => OwnerView?.UpDirection ?? XYZ.BasisY;
        public override Location Location => new BoundLocationPoint(this, () => CoordInternal, p => Coord = p);

        double Size => (Symbol as TextNoteType)?.Size ?? 3.0 / 32 / 12;

        // The width on paper: as set, else as wide as the longest line.
        public double Width
        {
            // When no width has been set, this estimates one as the longest line's character count
            // × text size × 0.7 × the type's width factor, floored at the minimum width, instead
            // of measuring the font's real glyphs as Revit does. For example, 10 characters at
            // 3/32 inch (0.0078125 ft) with factor 1 give 0.0546875 ft.
            get => _width ?? Math.Max(GetMinimumAllowedWidth(), TextInternal.Split('\n', '\r').Max(l => l.Length) * Size * 0.7 * ((Symbol as TextNoteType)?.WidthFactor ?? 1));
            set
            {
                if (value < GetMinimumAllowedWidth() - 1e-9 || value > GetMaximumAllowedWidth() + 1e-9)
                    throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The width is outside what the note allows.");
                var old = _width; Document.Changed(this, () => _width = old); _width = value;
            }
        }

        // At least one character wide; at most three feet of paper.
        public double GetMinimumAllowedWidth() => Size * 0.7 * 2;
        public double GetMaximumAllowedWidth() => 3.0;

        /// <summary>
        /// The height is estimated, not laid out as Revit lays out the font: it is the line count
        /// (newlines + 1) plus the number of wraps (whole text length × size × 0.7 ÷ width,
        /// truncated), times 1.5 × size.
        /// </summary>
        public double Height => (TextInternal.Count(c => c == '\n') + 1 + (int)(TextInternal.Length * Size * 0.7 / Math.Max(Width, 1e-9))) * Size * 1.5;

        public HorizontalTextAlignment HorizontalAlignment
        {
            get => _h;
            set { var old = _h; Document.Changed(this, () => _h = old); _h = value; }
        }

        public VerticalTextAlignment VerticalAlignment
        {
            get => _v;
            set { var old = _v; Document.Changed(this, () => _v = old); _v = value; }
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_TextNotes;

        // The note's box in its view: its width and height at the view's scale, from its point.
        internal override BoundingBoxXYZ OwnBox(View view)
        {
            double scale = OwnerView is View v && !(v is ViewSheet) ? Math.Max(1, v.Scale) : 1;
            XYZ right = BaseDirection * (Width * scale), down = UpDirection.Negate() * (Height * scale);
            XYZ a = CoordInternal, b = CoordInternal + right + down;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)),
            };
        }
    }

    public partial class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId defaultTypeId) { TypeId = defaultTypeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
        public bool KeepRotatedTextReadable { get; set; }
    }

    public partial class TextRange
    {
        public TextRange() { }
        public TextRange(int start, int length) { Start = start; Length = length; }
        public int Start { get; set; }
        public int Length { get; set; }
        public int End => Start + Length;
    }

    // The note's text with bold, italic and underline per character.
    public partial class FormattedText
    {
        internal readonly List<char> Chars = new();
        internal readonly List<(bool B, bool I, bool U)> Styles = new();

        public FormattedText() { }
        public FormattedText(string plainText) { SetPlainText(plainText); }
        internal FormattedText(FormattedText other) { Chars.AddRange(other.Chars); Styles.AddRange(other.Styles); }

        public string GetPlainText() => new string(Chars.ToArray());
        public string GetPlainText(TextRange textRange) => new string(Chars.Skip(textRange.Start).Take(textRange.Length).ToArray());
        public TextRange AsTextRange() => new TextRange(0, Chars.Count);

        public void SetPlainText(string plainText)
        {
            Chars.Clear(); Styles.Clear();
            foreach (char c in plainText ?? "") { Chars.Add(c); Styles.Add((false, false, false)); }
        }

        // The range's text replaced; the new text takes the style the range began with.
        public void SetPlainText(TextRange textRange, string plainText)
        {
            Check(textRange);
            var style = textRange.Start < Styles.Count ? Styles[textRange.Start] : Styles.Count > 0 ? Styles[^1] : (false, false, false);
            Chars.RemoveRange(textRange.Start, textRange.Length);
            Styles.RemoveRange(textRange.Start, textRange.Length);
            Chars.InsertRange(textRange.Start, plainText ?? "");
            Styles.InsertRange(textRange.Start, Enumerable.Repeat(style, (plainText ?? "").Length));
        }

        // The first match at or after start; an empty range when there is none.
        public TextRange Find(string searchString, int startIndex, bool matchCase, bool matchWholeWord)
        {
            if (string.IsNullOrEmpty(searchString)) throw new Autodesk.Revit.Exceptions.ArgumentException("searchString cannot be empty.");
            string text = GetPlainText();
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int i = Math.Max(0, startIndex);
            while (i <= text.Length && (i = text.IndexOf(searchString, i, cmp)) >= 0)
            {
                bool whole = !matchWholeWord || ((i == 0 || !char.IsLetterOrDigit(text[i - 1]))
                    && (i + searchString.Length >= text.Length || !char.IsLetterOrDigit(text[i + searchString.Length])));
                if (whole) return new TextRange(i, searchString.Length);
                i++;
            }
            return new TextRange(0, 0);
        }

        public void SetBoldStatus(TextRange textRange, bool isBold) => Restyle(textRange, s => (isBold, s.I, s.U));
        public void SetItalicStatus(TextRange textRange, bool isItalic) => Restyle(textRange, s => (s.B, isItalic, s.U));
        public void SetUnderlineStatus(TextRange textRange, bool isUnderlined) => Restyle(textRange, s => (s.B, s.I, isUnderlined));
        public void SetBoldStatus(bool isBold) => SetBoldStatus(AsTextRange(), isBold);
        public void SetItalicStatus(bool isItalic) => SetItalicStatus(AsTextRange(), isItalic);
        public void SetUnderlineStatus(bool isUnderlined) => SetUnderlineStatus(AsTextRange(), isUnderlined);

        void Restyle(TextRange r, Func<(bool B, bool I, bool U), (bool, bool, bool)> f)
        {
            Check(r);
            for (int i = r.Start; i < r.End; i++) Styles[i] = f(Styles[i]);
        }

        void Check(TextRange r)
        {
            if (r == null || r.Start < 0 || r.Length < 0 || r.End > Chars.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The range is outside the text.");
        }
    }

    public partial class Leader : APIObject
    {
        internal Leader(TextNote owner, bool right, bool arc) { Owner = owner; Right = right; Arc = arc; }
        internal readonly TextNote Owner;
        internal readonly bool Right, Arc;
        XYZ _end, _elbow;

        // Where the leader leaves the note: the side it is on, at the note's top line.
        public XYZ Anchor
        {
            get
            {
                // The anchor always sits at the note point's Y, that is the top line, whatever
                // LeaderLeftAttachment or LeaderRightAttachment holds; Revit moves it to the
                // midpoint or bottom line when those are set.
                var bb = Owner.OwnBox(null);
                return new XYZ(Right ? bb.Max.X : bb.Min.X, Owner.Coord.Y, Owner.Coord.Z);
            }
        }
        public XYZ End
        {
            get => _end ?? Anchor + (Right ? XYZ.BasisX : XYZ.BasisX.Negate()) * 2;
            set { var old = _end; Owner.Document.Changed(Owner, () => _end = old); _end = value; }
        }
        public XYZ Elbow
        {
            get => _elbow ?? (Anchor + End) / 2;
            set { var old = _elbow; Owner.Document.Changed(Owner, () => _elbow = old); _elbow = value; }
        }
        public TextNoteLeaderStyles LeaderShape => Arc ? TextNoteLeaderStyles.Arc : TextNoteLeaderStyles.Straight;
        internal void SetEnds(XYZ end, XYZ elbow) { _end = end; _elbow = elbow; }
    }

    public partial class TextNote : TextElement
    {
        List<Leader> _leaders = new();
        LeaderAtachement _left = LeaderAtachement.TopLine, _right = LeaderAtachement.TopLine;
        protected TextNote() { }

        // A copy (a view duplicated with its detailing) has leaders of its own, ending where these end.
        internal override Element MemberwiseCloneElement()
        {
            var copy = (TextNote)base.MemberwiseCloneElement();
            copy._leaders = new List<Leader>();
            foreach (var l in _leaders)
            {
                var c = new Leader(copy, l.Right, l.Arc);
                c.SetEnds(l.End, l.Elbow);
                copy._leaders.Add(c);
            }
            return copy;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Create(document, viewId, position, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            var note = Create(document, viewId, position, text, options);
            note.Width = width;
            return note;
        }

        // A note in a graphical view: not a schedule, a template, or a 3D view whose orientation is unlocked.
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is ViewSchedule || view is TableView
                || (view is View3D v3 && !v3.IsLocked))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot take text notes.");
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("text cannot be empty.");
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The options name no text note type.");
            var note = new TextNote { OwnerViewId = viewId, CoordInternal = position, TextInternal = text };
            note.InitTypeId(options.TypeId);
            document.Add(note);
            note.HorizontalAlignment = options.HorizontalAlignment;
            note.VerticalAlignment = options.VerticalAlignment;
            return note;
        }

        public FormattedText GetFormattedText()
        {
            var ft = new FormattedText(TextInternal);
            if (_styles != null && _styles.Count == TextInternal.Length)
                for (int i = 0; i < _styles.Count; i++) ft.Styles[i] = _styles[i];
            return ft;
        }

        List<(bool B, bool I, bool U)> _styles;

        public void SetFormattedText(FormattedText formattedText)
        {
            string text = formattedText.GetPlainText();
            if (text.Length == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The text cannot be empty.");
            var oldText = TextInternal; var oldStyles = _styles;
            Document.Changed(this, () => { TextInternal = oldText; _styles = oldStyles; });
            TextInternal = text;
            _styles = formattedText.Styles.ToList();
        }

        public override string Text
        {
            get => TextInternal;
            set { base.Text = value; _styles = null; }
        }

        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            var l = new Leader(this, leaderType is TextNoteLeaderTypes.TNLT_STRAIGHT_R or TextNoteLeaderTypes.TNLT_ARC_R,
                leaderType is TextNoteLeaderTypes.TNLT_ARC_L or TextNoteLeaderTypes.TNLT_ARC_R);
            Document.Changed(this, () => _leaders.Remove(l));
            _leaders.Add(l);
            return l;
        }

        public IList<Leader> GetLeaders() => _leaders.ToList();
        public int LeaderCount => _leaders.Count;

        public void RemoveLeaders()
        {
            var old = _leaders.ToList();
            Document.Changed(this, () => { _leaders.Clear(); _leaders.AddRange(old); });
            _leaders.Clear();
        }

        public LeaderAtachement LeaderLeftAttachment
        {
            get => _left;
            set { var old = _left; Document.Changed(this, () => _left = old); _left = value; }
        }

        public LeaderAtachement LeaderRightAttachment
        {
            get => _right;
            set { var old = _right; Document.Changed(this, () => _right = old); _right = value; }
        }

        public TextNoteType TextNoteType => Document?.GetElement(GetTypeId()) as TextNoteType;
    }
}
