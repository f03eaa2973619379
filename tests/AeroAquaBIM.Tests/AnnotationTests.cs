/*
 * Drives the annotate command through a live Revit session and checks its JSON replies. The
 * command adds and edits text notes, replaces text in bulk with a dry-run preview, tags a pipe,
 * and draws reference planes and filled regions. It also places and resizes images on a sheet. A
 * refused request surfaces as a RevitPipeException whose Kind names the reason, and some tests
 * assert on that. Elements a test creates are not deleted, so later tests see them in the shared
 * model.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>
/// xUnit runs every class in the "Revit" collection one at a time and hands each the same
/// RevitSession fixture.
/// </summary>
[Collection("Revit")]
public class AnnotationTests(RevitSession revit)
{

    async Task<long> SheetId()
    {
        // The placement is expected to be refused. The error data lists the document's sheets, and
        // the first one's id is used as the target sheet.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_sheets", """{"op":"place","sheetId":1,"items":[{"viewId":1}]}"""));
        return e.ErrorData!["sheets"]![0]!["sheetId"]!.GetValue<long>();
    }

    [Fact]
    public async Task Annotate_adds_a_text_note_and_replace_text_changes_its_words()
    {
        long note = (await revit.Call("annotate", """{"op":"add_text","text":"AT JE37 BREAKER","point":{"x":1,"y":2}}"""))["textNoteId"]!.GetValue<long>();
        // The dry run only previews the change: notes[0] holds the text the note would get, "AT
        // JE37 BREAKER" becoming "AT JE371 BREAKER".
        var dry = await revit.Call("annotate", """{"op":"replace_text","find":"AT JE37","replace":"AT JE371","dryRun":true}""");
        Assert.Equal("AT JE371 BREAKER", dry["notes"]![0]!["after"]!.GetValue<string>());

        await revit.Call("annotate", """{"op":"replace_text","find":"AT JE37","replace":"AT JE371"}""");
        // The "before" text already reads JE371, which proves the non-dry replace_text committed.
        // The edit then swaps BREAKER for CB in that note alone.
        var edited = (await revit.Call("annotate", $$"""{"op":"edit_text","edits":[{"textNoteId":{{note}},"find":"BREAKER","replace":"CB"}]}"""))["textNotes"]![0]!;
        Assert.Equal(("AT JE371 BREAKER", "AT JE371 CB"), (edited["before"]!.GetValue<string>(), edited["after"]!.GetValue<string>()));
    }

    // An edit that cannot apply is refused whole: a find that is not in the note, an id that is not a note.
    [Fact]
    public async Task Edit_text_refuses_a_missing_find_and_an_element_that_is_not_a_note()
    {
        long note = (await revit.Call("annotate", """{"op":"add_text","text":"AT PANEL A","point":{"x":3,"y":3}}"""))["textNoteId"]!.GetValue<long>();
        var missing = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("annotate", $$"""{"op":"edit_text","edits":[{"textNoteId":{{note}},"find":"PANEL B","replace":"x"}]}"""));
        Assert.Equal("TextNotFound", missing.Kind);
        // A level's id is passed as the textNoteId, so it names an element that exists but is not
        // a note.
        long level = (await revit.Call("list_levels"))["levels"]![0]!["id"]!.GetValue<long>();
        var notNote = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("annotate", $$"""{"op":"edit_text","edits":[{"textNoteId":{{level}},"text":"x"}]}"""));
        Assert.Equal("NotATextNote", notNote.Kind);
    }

    [Fact]
    public async Task Annotate_tag_tags_a_pipe()
    {
        // First throws if the model has no system type named Domestic Cold Water, which fails the
        // test before any pipe is drawn.
        long dcw = (await revit.Call("list_piping_types"))["pipingSystemTypes"]!.AsArray()
            .First(t => t!["name"]!.GetValue<string>() == "Domestic Cold Water")!["systemTypeId"]!.GetValue<long>();
        long level = (await revit.Call("list_levels"))["levels"]![0]!["id"]!.GetValue<long>();
        // Two points 20 ft apart along x at z 9 give one straight run, so pipes[0] is the only
        // pipe.
        var drawn = await revit.Call("insert_pipes", $$"""{"points":[{"x":300,"y":0,"z":9},{"x":320,"y":0,"z":9}],"systemTypeId":{{dcw}},"levelId":{{level}}}""");
        long pipe = drawn["pipes"]![0]!["elementId"]!.GetValue<long>();
        var tag = (await revit.Call("annotate", $$"""{"op":"tag","elementIds":[{{pipe}}]}"""))["tags"]![0]!;
        Assert.Equal(pipe, tag["elementId"]!.GetValue<long>());
    }

    // With nothing matching, replace_text changes nothing and says why.
    [Fact]
    public async Task Replace_text_with_no_match_changes_nothing()
    {
        var r = await revit.Call("annotate", """{"op":"replace_text","find":"AT no such words","replace":"x","dryRun":true}""");
        Assert.Equal((0, true), (r["matchedNoteCount"]!.GetValue<int>(), r["dryRun"]!.GetValue<bool>()));
        Assert.Contains("No text note contains", r["note"]!.GetValue<string>());
    }

    [Fact]
    public async Task Annotate_reference_plane_names_it_and_sets_is_reference_by_label()
    {
        var planes = (await revit.Call("annotate", """
            {"op":"reference_plane","planes":[{"x":3,"name":"AT RP"},{"from":{"x":0,"y":0},"to":{"x":5,"y":5},"isReference":"center-left/right"}]}
            """))["planes"]!.AsArray();
        // A plane given only an x value of 3 is checked to come back with normal x equal to 1. The
        // label "center-left/right" is echoed back as its display name "Center (Left/Right)".
        Assert.Equal(("AT RP", 1.0), (planes[0]!["name"]!.GetValue<string>(), planes[0]!["normal"]!["x"]!.GetValue<double>()));
        Assert.Equal("Center (Left/Right)", planes[1]!["isReference"]!.GetValue<string>());

        var bad = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("annotate", """{"op":"reference_plane","planes":[{"x":1,"isReference":"sideways"}]}"""));
        Assert.Equal("BadIsReference", bad.Kind);
    }

    [Fact]
    public async Task Annotate_filled_region_takes_closed_loops_and_refuses_an_open_one()
    {
        var region = await revit.Call("annotate", """
            {"op":"filled_region","loops":[{"points":[{"x":0,"y":0},{"x":4,"y":0},{"x":4,"y":3}]},{"center":{"x":10,"y":10},"radius":2}],"lineStyle":"Wide Lines"}
            """);
        // The three-point list and the circle each count as one loop, giving 2. No fill type was
        // asked for, and "Solid Black" comes back.
        Assert.Equal((2, "Solid Black"), (region["loopCount"]!.GetValue<int>(), region["fillType"]!.GetValue<string>()));

        var open = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("annotate", """
            {"op":"filled_region","loops":[{"segments":[{"start":{"x":0,"y":0},"end":{"x":3,"y":0}},{"start":{"x":3,"y":0},"end":{"x":3,"y":3}}]}]}
            """));
        // The two segments run (0,0) to (3,0) to (3,3) and never return to the start, so the
        // boundary is open.
        Assert.Equal("BadBoundary", open.Kind);
    }

    [Fact]
    public async Task Annotate_places_an_image_on_the_sheet_and_edit_images_keeps_its_proportions()
    {
        string png = Path.Combine(Path.GetTempPath(), "at-" + Guid.NewGuid().ToString("N") + ".png");
        // A 144 by 72 pixel image at 72 dpi is 2 by 1 inches, which is 2/12 by 1/12 ft.
        File.WriteAllBytes(png, Png(144, 72));
        var image = (await revit.Call("annotate", $$"""{"op":"place_images","viewId":{{await SheetId()}},"images":[{"path":"{{png}}","point":{"x":1,"y":1} }]}"""))["images"]![0]!;
        Assert.Equal((2.0 / 12, 1.0 / 12), (image["widthFeet"]!.GetValue<double>(), image["heightFeet"]!.GetValue<double>()), new Near());

        long id = image["imageId"]!.GetValue<long>();
        // Setting the width to 0.5 ft keeps the 2:1 ratio, so the height becomes 0.25 ft. moveBy
        // shifts the center by 1 along x.
        var edited = (await revit.Call("annotate", $$"""{"op":"edit_images","edits":[{"imageId":{{id}},"width":0.5,"moveBy":{"x":1,"y":0,"z":0} }]}"""))["images"]![0]!;
        Assert.Equal(0.25, edited["heightFeet"]!.GetValue<double>(), 6);
        Assert.Equal(image["center"]!["x"]!.GetValue<double>() + 1, edited["center"]!["x"]!.GetValue<double>(), 6);
        File.Delete(png);
    }

    sealed class Near : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-5 && Math.Abs(a.Item2 - b.Item2) < 1e-5;
        /// <summary>
        /// With every hash equal to 0, only Equals decides whether two pairs match, within 1e-5 on
        /// each item.
        /// </summary>
        public int GetHashCode((double, double) obj) => 0;
    }

    // A w x h red PNG (72 dpi: w/72 inches wide).
    static byte[] Png(int w, int h)
    {
        static byte[] Chunk(string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            var body = t.Concat(data).ToArray();
            // A PNG chunk is the data length, then type plus data, then a CRC computed over type
            // plus data.
            return BigEndian(data.Length).Concat(body).Concat(BigEndian((int)Crc(body))).ToArray();
        }
        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        // This is the bitwise CRC-32 that the PNG format requires on each chunk.
        static uint Crc(byte[] bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }
        var raw = new MemoryStream();
        // Each scanline starts with filter type 0 (none), followed by one red RGB triple per
        // pixel.
        for (int y = 0; y < h; y++) { raw.WriteByte(0); for (int x = 0; x < w; x++) raw.Write(new byte[] { 255, 0, 0 }); }
        var z = new MemoryStream();
        // leaveOpen is true, so disposing the zlib stream flushes it into z while z stays
        // readable.
        using (var d = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(d);
        // The header holds width and height, then bit depth 8 and colour type 2 (RGB), with
        // default compression, filter and no interlace.
        var ihdr = BigEndian(w).Concat(BigEndian(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray();
        // The fixed PNG file signature comes first, then the header, data and end chunks.
        return new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }
            .Concat(Chunk("IHDR", ihdr)).Concat(Chunk("IDAT", z.ToArray())).Concat(Chunk("IEND", Array.Empty<byte>())).ToArray();
    }
}
