using System;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Two text note CHARACTERISTICS: WIDTH (where the text wraps, and so how many lines it takes) and BACKGROUND
/// (opaque text masks what it is drawn over; transparent text floats over the view).
///
/// Width is set on the note itself, kept within the range Revit allows for it. Background is a type setting, so
/// it is changed by moving the note to a TYPE of the same text style with the other background.
/// </summary>
internal static class TextNoteBox
{
    /// <summary>
    /// JSON-RPC's invalid-params error code.
    /// </summary>
    private const int InvalidParams = -32602;

    /// <summary>True when the args ask for a width or a background change.</summary>
    public static bool Has(JObject o) => o["widthInches"] != null || o["widthMm"] != null || o["background"] != null;

    /// <summary>
    /// Applies the asked-for width / background to a text note (CALLED INSIDE A TRANSACTION). What was not taken
    /// exactly as asked is returned in `info` - a width outside Revit's range for the note, and the type swap.
    /// </summary>
    public static void Apply(Document doc, TextNote note, JObject o, JObject info)
    {
        var widthInches = o.Value<double?>("widthInches");
        var widthMm = o.Value<double?>("widthMm");
        if (widthInches != null && widthMm != null)
            throw new McpException(InvalidParams, "pass widthInches OR widthMm, not both.");
        // 12 inches or 304.8 mm make one foot, so 6" gives 0.5 ft. With neither value given, feet
        // stays null and the width is left alone.
        var feet = widthInches != null ? widthInches / 12.0 : widthMm / 304.8; // Revit API lengths are feet
        if (feet != null)
        {
            if (feet <= 0) throw new McpException(InvalidParams, "the width must be greater than 0.");
            // The width is kept between the smallest and largest width Revit allows for this note.
            var min = note.GetMinimumAllowedWidth();
            var max = note.GetMaximumAllowedWidth();
            // Example: 0.5" asked (about 0.0417 ft) against a minimum of 0.1 ft is set to 1.2".
            var clamped = Math.Max(min, Math.Min(max, feet.Value));
            note.Width = clamped;
            // The 1e-6 ft tolerance stops unit-conversion rounding from being reported as a clamp.
            if (Math.Abs(clamped - feet.Value) > 1e-6)
                info["widthNote"] =
                    $"Revit allows this note a width between {Math.Round(min * 12, 3)}\" and {Math.Round(max * 12, 3)}\" (paper); it was set to {Math.Round(clamped * 12, 3)}\".";
        }

        var background = o.Value<string>("background");
        if (background != null)
        {
            // Trimmed and lower-cased, so " Opaque" is accepted.
            background = background.Trim().ToLowerInvariant();
            if (background != "opaque" && background != "transparent")
                throw new McpException(InvalidParams,
                    $"background '{background}' is not 'opaque' or 'transparent'.");
            // Background() reads 0 as opaque and anything else as transparent.
            var want = background == "opaque" ? 0 : 1; // BACKGROUND on the text note type
            // Nothing changes when the note's type already has the wanted background or cannot be
            // read as a TextNoteType.
            if (doc.GetElement(note.GetTypeId()) is TextNoteType current && Background(current) != want)
            {
                // The other kind of a style is named "<style> (Opaque|Transparent)".
                var baseName = System.Text.RegularExpressions.Regex.Replace(
                    current.Name, @" \((Opaque|Transparent)\)$", "");
                var name = baseName + (want == 0 ? " (Opaque)" : " (Transparent)");
                var all = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                    .ToList();
                // A type under the base name with the wanted background comes first, then one under the derived name.
                var type = all.FirstOrDefault(t => t.Name == baseName && Background(t) == want)
                           ?? all.FirstOrDefault(t => t.Name == name && Background(t) == want);
                var made = false;
                if (type == null)
                {
                    // Not in this document: copy the current type (so `TEXT_SIZE`, the font and the arrow
                    // settings all carry over) and set its background.
                    type = (TextNoteType)current.Duplicate(name);
                    type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(want);
                    made = true;
                }

                note.ChangeTypeId(type.Id);
                info["backgroundNote"] =
                    $"Background is a text TYPE setting, so the note now uses type '{type.Name}' (id {type.Id.GetIdValue()}" +
                    $"{(made ? ", made now as a copy of its old type" : "")}).";
            }
        }
    }

    private static int Background(TextNoteType t)
    {
        // A missing parameter also reads as 0, so it counts as opaque.
        try { return t.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.AsInteger() ?? 0; }
        catch { return 0; } // an unreadable style is the opaque one, Revit's own out-of-the-box default
    }

    /// <summary>A text note's width and background as the MCP tool reports them.</summary>
    public static void Report(Document doc, TextNote note, JObject o)
    {
        try
        {
            // Width is in feet; times 12 gives paper inches, rounded to 3 places.
            o["widthInches"] = Math.Round(note.Width * 12, 3);
            if (doc.GetElement(note.GetTypeId()) is TextNoteType t)
                o["background"] = Background(t) == 0 ? "opaque" : "transparent";
        }
        catch {} // a note whose width or type cannot be read is reported without them
    }
}
