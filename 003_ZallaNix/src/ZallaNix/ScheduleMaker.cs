/*
 * Builds a table out of Revit text notes and detail lines in one view. Callers set text types and
 * line styles, add columns in inches, then queue rows (header, section, column headers, data,
 * calculation) into an internal list. Nothing touches the document until Draw runs. Draw walks the
 * queued rows from top to bottom inside one transaction: it creates notes, regenerates the
 * document to measure them, and draws horizontal and vertical rules whose bottom follows the
 * lowest text in each row. Every created element is collected in InsertedElements, and text-box
 * offsets measured once per text type and alignment are cached for reuse.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZallaNix;


public class ScheduleMaker
{
    private readonly Document _doc;
    private readonly View _view;

    /// <summary>
    /// One table cell. Draw treats a ColSpan below 1 as 1, shifts left-aligned text right by twice
    /// the text height per IndentLevel, and lets a positive CustomWidth replace the spanned column
    /// widths for that cell.
    /// </summary>
    public sealed class CellInfo
    {
        public string Text { get; }
        public int IndentLevel { get; }= 0;
        public int ColSpan { get; }= 1;
        public double CustomWidth { get; set; }= 0.0; // inches

        public CellInfo(string text, int indentLevel = 0, int colSpan = 1, double customWidth = 0.0)
        {
            // Null text becomes empty, which Draw treats as a cell with no note that still
            // advances past its width.
            Text = text ?? string.Empty;
            IndentLevel = indentLevel;
            ColSpan = colSpan;
            CustomWidth = customWidth;
        }

        /// <summary>
        /// Lets plain strings stand in for cells with no indent, span 1 and the default width.
        /// </summary>
        public static implicit operator CellInfo(string text) => new CellInfo(text);
    }

    /// <summary>
    /// A queued row: Header and Section rows use only the full-width texts, and the other kinds use
    /// only Cells.
    /// </summary>
    private class RowEntry
    {
        public RowType Type;
        public List<CellInfo> Cells;
        public string FullWidthText = "";
        public string FullWidthText2 = "";
    }

    private enum RowType
    {
        Header,
        Section,
        ColumnHeader,
        Data,
        DataSection,
        Calculation
    }

    /// <summary>
    /// Text types per row kind; the subheader and section types are set only through SetTextType.
    /// </summary>
    private ElementId _headerTextType, _subheaderTextType, _sectionTextType, _columnHeaderTextType, _dataTextType;
    private GraphicsStyle _borderLineStyle, _internalLineStyle;

    /// <summary>
    /// Sum in inches, unlike ColumnWidths, which holds the same columns scaled to model length.
    /// </summary>
    public double TotalColumnWidth => _columnWidthsInches.Sum();

    /// <summary>
    /// Fallback sizes used until a TextNoteType is measured; after measuring they hold model
    /// lengths at the view scale.
    /// </summary>
    private double _headerTextHeight = 0.3;
    private double _subheaderTextHeight = 0.15;
    private double _sectionTextHeight = 0.15;
    private double _columnHeaderTextHeight = 0.15;
    private double _dataTextHeight = 0.15;

    private double _headerTextOffset = 0.3;
    private double _subheaderTextOffset = 0.15;
    private double _sectionTextOffset = 0.15;
    private double _columnHeaderTextOffset = 0.15;
    private double _dataTextOffset = 0.15;

    /// <summary>
    /// Unbounded until measured, so Math.Min in Draw leaves the computed width alone.
    /// </summary>
    private double _headerTextMaxWidth = double.MaxValue;
    private double _subheaderTextMaxWidth = double.MaxValue;
    private double _sectionTextMaxWidth = double.MaxValue;
    private double _columnHeaderTextMaxWidth = double.MaxValue;
    private double _dataTextMaxWidth = double.MaxValue;

    public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
    public double TextOffsetX { get; set; } = 0.15;
    public double TextSize { get; set; } = 0.2;
    public string Note { get; set; } = "";
    public List<double> ColumnWidths { get; private set; } = new List<double>();
    public List<Element> InsertedElements { get; private set; } = new List<Element>();

    private readonly List<double> _columnWidthsInches = new List<double>();
    private readonly List<RowEntry> _rows = new List<RowEntry>();
    /// <summary>
    /// Cache keyed by text type and vertical alignment, holding the gap above and below between the
    /// computed text lines and Revit's bounding box, measured from the first note of that key.
    /// </summary>
    private readonly Dictionary<(ElementId typeId, VerticalTextAlignment alignment), (double above, double below)> _textBoxOffsets = new();

    /// <summary>
    /// The view supplies the scale used for every conversion and is where all notes and curves are
    /// placed.
    /// </summary>
    public ScheduleMaker(Document doc, View view)
    {
        _doc = doc;
        _view = view;
    }

    public void SetBorderLineType(GraphicsStyle lineTypeStyle)
    {
        _borderLineStyle = lineTypeStyle;
    }

    public void SetInternalLineType(GraphicsStyle lineTypeStyle)
    {
        _internalLineStyle = lineTypeStyle;
    }

    /// <summary>
    /// Assigns the same type to every row kind. The ids are stored even if the element is not a
    /// TextNoteType, but the sizes are refreshed only when it is.
    /// </summary>
    public void SetTextType(ElementId textType)
    {
        _headerTextType = _subheaderTextType = _sectionTextType = _columnHeaderTextType = _dataTextType = textType;

        if (_doc.GetElement(textType) is TextNoteType t)
        {
            // TEXT_SIZE and LEADER_OFFSET_SHEET are sheet sizes; multiplying by the view scale
            // gives the model length they cover in this view.
            double height = DMUtil.GetParamDouble(t, BuiltInParameter.TEXT_SIZE) * _view.Scale;
            double offset = DMUtil.GetParamDouble(t, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
            double widthMax = TextElement.GetMaximumAllowedWidth(_doc, textType);

            _headerTextHeight = _subheaderTextHeight = _sectionTextHeight = _columnHeaderTextHeight = _dataTextHeight = height;
            _headerTextOffset = _subheaderTextOffset = _sectionTextOffset = _columnHeaderTextOffset = _dataTextOffset = offset;
            _headerTextMaxWidth = _subheaderTextMaxWidth = _sectionTextMaxWidth = _columnHeaderTextMaxWidth = _dataTextMaxWidth = widthMax;
        }
    }

    /// <summary>
    /// Shared by the per-kind setters. It returns false and leaves the refs untouched when the id
    /// is not a TextNoteType, so the caller keeps its previous type.
    /// </summary>
    private bool Measure(ElementId textType, ref double height, ref double offset, ref double maxWidth)
    {
        if (_doc.GetElement(textType) is not TextNoteType t) return false;

        height = DMUtil.GetParamDouble(t, BuiltInParameter.TEXT_SIZE) * _view.Scale;
        offset = DMUtil.GetParamDouble(t, BuiltInParameter.LEADER_OFFSET_SHEET) * _view.Scale;
        maxWidth = TextElement.GetMaximumAllowedWidth(_doc, textType);
        return true;
    }

    public void SetHeaderTextTypeId(ElementId textType)
    {
        if (Measure(textType, ref _headerTextHeight, ref _headerTextOffset, ref _headerTextMaxWidth))
            _headerTextType = textType;
    }

    public void SetColumnHeaderTextTypeId(ElementId textType)
    {
        if (Measure(textType, ref _columnHeaderTextHeight, ref _columnHeaderTextOffset, ref _columnHeaderTextMaxWidth))
            _columnHeaderTextType = textType;
    }

    public void SetDataTextTypeId(ElementId textType)
    {
        if (Measure(textType, ref _dataTextHeight, ref _dataTextOffset, ref _dataTextMaxWidth))
            _dataTextType = textType;
    }

    /// <summary>
    /// Adds to both width lists together so their indexes stay aligned; rows added later must match
    /// this count.
    /// </summary>
    public void AddColumn(double width)
    {
        if (width <= 0) throw new ArgumentException("Column width must be positive.");
        _columnWidthsInches.Add(width);
        ColumnWidths.Add(ToInternalWidth(width));
    }
    /// <summary>
    /// Converts inches on paper to feet in the model: 2 inches at scale 48 gives 2 × 48 / 12 = 8.
    /// </summary>
    private double ToInternalWidth(double widthInches)
    {
        return widthInches * (_view.Scale / 12.0);
    }

    /// <summary>
    /// Exactly one of the two strings passes through DMLicense.DemoValue: the header when it is
    /// non-empty, otherwise the subheader.
    /// </summary>
    public void InsertHeader(string text, string subheader)
    {
        bool t1Empty = string.IsNullOrEmpty(text);

        _rows.Add(new RowEntry
        {
            Type = RowType.Header,
            FullWidthText = t1Empty ? text : DMLicense.DemoValue(text),
            FullWidthText2 = t1Empty ? DMLicense.DemoValue(subheader) : subheader
        });
    }

    public void InsertSection(string text)
    {
        _rows.Add(new RowEntry { Type = RowType.Section, FullWidthText = text });
    }

    /// <summary>
    /// The titles become centered cells in Draw; the count check uses only the columns added so
    /// far.
    /// </summary>
    public void InsertColumnHeaders(List<string> columnTitles)
    {
        if (columnTitles.Count != ColumnWidths.Count)
            throw new ArgumentException("Header count must match number of columns.");
        _rows.Add(new RowEntry
        {
            Type = RowType.ColumnHeader,
            Cells = columnTitles.Select(t => new CellInfo(t)).ToList()
        });
    }

    public void InsertData(List<CellInfo> cells)
    {
        if (cells.Count != ColumnWidths.Count)
            throw new ArgumentException("Row must match the number of columns.");

        _rows.Add(new RowEntry
        {
            Type = RowType.Data,
            Cells = cells
        });
    }

    /// <summary>
    /// Data and DataSection rows differ only in their top rules. A Data row after a Data row gets
    /// the internal style, while a DataSection after a Data row gets the border style.
    /// </summary>
    public void InsertDataSection(List<CellInfo> cells)
    {
        if (cells.Count != ColumnWidths.Count)
            throw new ArgumentException("Row must match the number of columns.");

        _rows.Add(new RowEntry
        {
            Type = RowType.DataSection,
            Cells = cells
        });
    }

    public void InsertCalculation(List<string> values)
    {
        if (values.Count != ColumnWidths.Count)
            throw new ArgumentException("Row must match the number of columns.");

        _rows.Add(new RowEntry
        {
            Type = RowType.Calculation,
            Cells = values.Select(t => new CellInfo(t)).ToList()
        });
    }

    /// <summary>
    /// This overload does not compare the cell count with the column count.
    /// </summary>
    public void InsertCalculation(List<CellInfo> cells)
    {
        _rows.Add(new RowEntry
        {
            Type = RowType.Calculation,
            Cells = cells
        });
    }

    /// <summary>
    /// Requires at least one queued row, since the first row is read before the loop. startY moves
    /// down row by row to the lowest text bottom found, and all geometry is created inside the
    /// single transaction.
    /// </summary>
    public void Draw()
    {
        using Transaction t = new Transaction(_doc, "Draw Schedule");
        t.Start();

        // Prevent the user from inserting a schedule too far from the origin
        if (Math.Abs(Origin.X) >50000|| Math.Abs(Origin.Y) > 50000)
        {
            // Draws a line from the insertion point to the origin so the message below can
            // highlight it, and commits it before returning.
            DrawLine(Origin, new XYZ(0, 0, 0), _borderLineStyle);
            t.Commit();
            if (InsertedElements.Count == 0)
            {
                DMUtil.MessageBox(
                    "Insertion point is too far from the origin.\n\n" +
                    "Insert the schedule closer to the Revit origin.");
            }
            else
            {
                DMUtil.HighlightDevice(
                    new UIDocument(_doc),
                    InsertedElements.First().Id,
                    "Insertion point is too far from the origin.\n\n" +
                    "Insert the schedule closer to the Revit origin.\n\n" +
                    "The highlighted line indicates the location of the origin.");
            }
            return;
        }



        double startX = Origin.X;
        double startY = Origin.Y;
        // TW is the table width in model units, used for full-width rows and horizontal rules.
        double TW = ColumnWidths.Sum();

        // Seeding last with the first row makes the first row compare against itself when choosing
        // its top rule.
        RowEntry last = _rows[0];

        foreach (var row in _rows)
        {
            // Header, section and column-header rows draw their interior rules with the border
            // style; data and calculation rows use the internal style.
            var lineStyle = row.Type switch
            {
                RowType.Header or RowType.Section or RowType.ColumnHeader => _borderLineStyle,
                _ => _internalLineStyle
            };

            // Separation line from previous row
            if (last.Type != RowType.Calculation ||
                row.Type != RowType.Calculation)
            {
                // The top rule is skipped only between two Calculation rows. After a Data or
                // DataSection row it uses the row's own style, unless this row is a DataSection;
                // every other case gets the border style.
                if ((last.Type == RowType.Data ||
                    last.Type == RowType.DataSection) &&
                    row.Type != RowType.DataSection)
                {
                    DrawLine(
                    new XYZ(startX, startY, 0),
                    new XYZ(startX + TW, startY, 0),
                    lineStyle);
                }
                else
                {
                    DrawLine(
                    new XYZ(startX, startY, 0),
                    new XYZ(startX + TW, startY, 0),
                    _borderLineStyle);
                }
            }

            switch (row.Type)
            {
                case RowType.Header:
                case RowType.Section:
                    {
                        double height = row.Type == RowType.Header ? _headerTextHeight : _sectionTextHeight;
                        double offset = row.Type == RowType.Header ? _headerTextOffset : _sectionTextOffset;
                        ElementId type = row.Type == RowType.Header ? _headerTextType : _sectionTextType;
                        double widthMax = row.Type == RowType.Header ? _headerTextMaxWidth : _sectionTextMaxWidth;

                        // A centered, top-aligned note one offset below the row top; its width is
                        // the table width less padding, capped at the type's maximum.
                        XYZ pos = new(startX + TW / 2, startY - offset, 0);
                        var opts = new TextNoteOptions(type)
                        {
                            VerticalAlignment = VerticalTextAlignment.Top,
                            HorizontalAlignment = HorizontalTextAlignment.Center
                        };

                        var note = TextNote.Create(_doc, _view.Id, pos, Math.Min(ToWidth(TW, offset), widthMax), row.FullWidthText, opts);
                        double botY = startY;

                        _doc.Regenerate(); // needed before calculating the text box

                        var box = TextBox(note);

                        if (row.FullWidthText2 != "")
                        {
                            // The subheader sits half a subheader height below the header's
                            // computed box bottom.
                            XYZ subpos = new XYZ(pos.X, box.Min.Y - (_subheaderTextHeight * 0.5), 0);
                            opts = new TextNoteOptions(_subheaderTextType)
                            {
                                HorizontalAlignment = HorizontalTextAlignment.Center,
                                VerticalAlignment = VerticalTextAlignment.Bottom
                            };
                            TextNote subheaderNote = TextNote.Create(
                                _doc,
                                _view.Id,
                                subpos,
                                Math.Min(ToWidth(TW, offset), _subheaderTextMaxWidth),
                                row.FullWidthText2,
                                opts);
                            InsertedElements.Add(subheaderNote);

                            _doc.Regenerate(); // needed before calculating the text box
                            var box2 = TextBox(subheaderNote);

                            // The row ends at the bottom of the lower text, so the side rules and
                            // the next row follow it.
                            botY = box2.Min.Y;
                        }
                        else
                        {
                            botY = box.Min.Y;
                        }

                        DrawLine(new XYZ(startX, startY, 0), new XYZ(startX, botY, 0), lineStyle);
                        DrawLine(new XYZ(startX + TW, startY, 0), new XYZ(startX + TW, botY, 0), lineStyle);

                        InsertedElements.Add(note);

                        startY = botY;
                        break;
                    }

                case RowType.ColumnHeader:
                case RowType.Data:
                case RowType.DataSection:
                case RowType.Calculation:
                    {
                        double height = row.Type == RowType.ColumnHeader ? _columnHeaderTextHeight : _dataTextHeight;
                        double offset = row.Type == RowType.ColumnHeader ? _columnHeaderTextOffset : _dataTextOffset;
                        ElementId type = row.Type == RowType.ColumnHeader ? _columnHeaderTextType : _dataTextType;
                        double widthMax = row.Type == RowType.ColumnHeader ? _columnHeaderTextMaxWidth : _dataTextMaxWidth;

                        double botY = startY;
                        double topY = startY;
                        double x = startX;
                        List<Tuple<TextNote, double>> textBoxMiddles = [];
                        List<TextNote> notes = [];

                        // The first pass creates the notes. i jumps by the span, so the Cells
                        // entries under a spanned cell's extra columns are never read, yet they
                        // must still be present to satisfy the count check.
                        for (int i = 0; i < row.Cells.Count; )
                        {
                            var cell = row.Cells[i];
                            int span = Math.Max(cell.ColSpan, 1);
                            double colW = 0.0;
                            if (cell.CustomWidth > 0.0)
                            {
                                colW = ToInternalWidth(cell.CustomWidth);
                            } else
                            {
                                // Example: widths 8, 4, 4 and a cell at i = 1 with span 2 give 4 +
                                // 4 = 8.
                                colW = ColumnWidths.Skip(i).Take(span).Sum();
                            }

                                

                            if (!string.IsNullOrEmpty(cell.Text))
                            {
                                var opts = new TextNoteOptions(type)
                                {
                                    VerticalAlignment = VerticalTextAlignment.Top
                                };
                                XYZ pos;
                                // Example: IndentLevel 2 with a measured height of 0.5 gives an
                                // indent of 2.0, which is added to the left padding and taken off
                                // the note width.
                                double indentDistance = cell.IndentLevel * height * 2;

                                if (row.Type == RowType.ColumnHeader)
                                {
                                    // Column headers are centered in their cell width rather than
                                    // padded from the left.
                                    pos = new XYZ(x + colW / 2, startY - offset, 0);
                                    opts.HorizontalAlignment = HorizontalTextAlignment.Center;

                                    TextNote note = TextNote.Create(_doc, _view.Id, pos, Math.Min(ToWidth(colW, offset), widthMax), cell.Text, opts);
                                    InsertedElements.Add(note);
                                    notes.Add(note);
                                } else
                                {
                                    /*
                                     * Revit places the text notes poorly, and moving a text note repeatedly distorts its position,
                                     * so instead of placing the text note once, it is better to calculate the position initially
                                     * to avoid repeated movement (which is accomplished by the Move function below
                                     */
                                    pos = new XYZ(x + (offset) + (indentDistance), startY - offset, 0);

                                    TextNote note = TextNote.Create(
                                    _doc,
                                    _view.Id,
                                    pos,
                                    Math.Min(ToWidth(colW - indentDistance, offset), widthMax),
                                    cell.Text,
                                    opts);

                                    InsertedElements.Add(note);

                                    notes.Add(note);
                                }
                                    
                            }

                            x += colW;
                            i += span;
                        }

                        if (notes.Count > 0)
                        {
                            _doc.Regenerate(); // needed before performing move or getting text box
                        }

                        // botY becomes the lowest box bottom in the row. Because botY only falls,
                        // topY ends as the midpoint between the row top and that bottom: bottoms
                        // of -3 and -5 under a top of 0 give botY -5 and topY -2.5.
                        foreach (TextNote entry in notes)
                        {
                            var box = TextBox(entry);
                            botY = Math.Min(botY, box.Min.Y);
                            topY = Math.Min(topY, (startY+botY)*(0.5));
                            textBoxMiddles.Add(new Tuple<TextNote, double>(entry, ((box.Min.Y+box.Max.Y) * 0.5)));
                        }

                        // Each note is moved once so its box middle lands on that midpoint. A note
                        // whose middle is at -1.5 moves by -1.0, which centers every note of the
                        // row vertically.
                        foreach (Tuple<TextNote,double> entry in textBoxMiddles)
                        {
                            DMUtil.Move(entry.Item1, new XYZ(0, topY - entry.Item2, 0), false);

                        }

                        x = startX;

                        // The second pass walks the same spans and custom widths to place the
                        // vertical dividers, so x must be advanced exactly as in the first pass.
                        for (int i = 0; i < row.Cells.Count;)
                        {
                            var cell = row.Cells[i];
                            int span = Math.Max(cell.ColSpan, 1);
                            double colW = 0.0;
                            if (cell.CustomWidth > 0.0)
                            {
                                colW = ToInternalWidth(cell.CustomWidth);
                            }
                            else
                            {
                                colW = ColumnWidths.Skip(i).Take(span).Sum();
                            }

                            // The left edge always uses the border style; Calculation rows draw no
                            // interior dividers.
                            if (i==0 || row.Type != RowType.Calculation)
                            {
                                if (i==0)
                                {
                                    DrawLine(new XYZ(x, startY, 0), new XYZ(x, botY, 0), _borderLineStyle);
                                } else
                                {
                                    DrawLine(new XYZ(x, startY, 0), new XYZ(x, botY, 0), lineStyle);
                                }
                                
                            }

                            x += colW;

                            i += span;
                        }

                        // After the loop, x is the right edge of the last cell, and that edge is
                        // closed with the border style.
                        DrawLine(new XYZ(x, startY, 0), new XYZ(x, botY, 0), _borderLineStyle);

                        startY = botY;
                        break;
                    }

                default:
                    break;
            }

            last = row;
        }

        // Final line at bottom
        DrawLine(new XYZ(startX, startY, 0), new XYZ(startX + ColumnWidths.Sum(), startY, 0), _borderLineStyle);


        // Optional note below
        if (Note != "")
        {
            // The note text goes below the final rule, left-aligned, padded by the data text
            // offset and as wide as the table.
            XYZ notePos = new(startX + _dataTextOffset, startY - _dataTextOffset, 0);
            var noteOpts = new TextNoteOptions(_dataTextType)
            {
                VerticalAlignment = VerticalTextAlignment.Top,
                HorizontalAlignment = HorizontalTextAlignment.Left
            };
            var noteObj = TextNote.Create(_doc, _view.Id, notePos, Math.Min(ToWidth(ColumnWidths.Sum(), _dataTextOffset), _dataTextMaxWidth), Note, noteOpts);
            InsertedElements.Add(noteObj);
        }


        t.Commit();
    }

    /// <summary>
    /// Removes padding on both sides and converts a model length back to sheet scale by dividing by
    /// the view scale. With width 8, offset 1 and scale 48 the result is 6 / 48 = 0.125. When the
    /// padding exceeds the width, the full width is used instead: width 1 with offset 1 gives 1 /
    /// 48.
    /// </summary>
    private double ToWidth(double width, double offset)
    {
        var ret = width - (offset * 2);
        if (ret < 0) {
            ret = width;
        }
        return ret/_view.Scale;
    }
    /// <summary>
    /// Builds a text box from the note's anchor and its height at the view scale, then corrects it
    /// by the cached offsets. Only Y is meaningful, since Min and Max X both equal the anchor X. If
    /// anything throws, Revit's own bounding box is returned.
    /// </summary>
    private BoundingBoxXYZ TextBox(TextNote note)
    {
        try
        {
            double height = note.Height * _view.Scale;
            double baselineY = note.Coord.Y;
            VerticalTextAlignment alignment = note.VerticalAlignment;

            // With Top alignment the code takes the text top as one height above the anchor, with
            // Middle as half a height above it, and otherwise as the anchor itself.
            double topY = alignment switch
            {
                VerticalTextAlignment.Top => baselineY + height,
                VerticalTextAlignment.Middle => baselineY + (height / 2),
                _ => baselineY
            };

            double bottomY = topY - height;

            // Compute text box treating the top of the first line as the top of the text box
            var key = (note.GetTypeId(), alignment);

            // Only the first note of each type and alignment pays for a real bounding box. Later
            // notes reuse its offsets, so every note of that key gets the same gaps.
            if (!_textBoxOffsets.TryGetValue(key, out var delta))
            {
                var box = DMUtil.BoundingBoxNotNull(note, _view);
                delta = (box.Max.Y - topY, box.Min.Y - bottomY);
                _textBoxOffsets[key] = delta;
            }

            // Construct text box using X of the note and adjusted Y coordinate positions
            return new BoundingBoxXYZ
            {
                Min = new XYZ(note.Coord.X, bottomY+delta.below, 0),
                Max = new XYZ(note.Coord.X, topY + delta.above, 0)
            };
        } catch
        {
            return DMUtil.BoundingBoxNotNull(note, _view);
        }
    }

    /// <summary>
    /// Every rule becomes a detail curve in the view and is recorded in InsertedElements; a null
    /// style leaves Revit's default line style in place.
    /// </summary>
    private void DrawLine(XYZ start, XYZ end, GraphicsStyle lineStyle)
    {
        // Create line
        Line line = Line.CreateBound(start, end);
        DetailCurve dcLine = _doc.Create.NewDetailCurve(_view, line);

        // Explicitly set the line style if a valid style is provided
        if (lineStyle != null)
        {
            dcLine.LineStyle = lineStyle;
        }

        InsertedElements.Add(dcLine);
    }
}
