using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix;
using ZallaNix.MCP;

namespace AeroAquaBIM.Tests;

// The describe / edit engine the MEP set tools build on, tried on a small settings object of its own.
public class FieldEngineTests
{
    /// <summary>
    /// Writes counts every Apply call, so a test can prove nothing was written.
    /// </summary>
    sealed class Settings { public string Material = "Copper"; public string Note = ""; public int Writes; }

    static readonly FieldEngineOptions Options = new() { TargetNoun = "pipe", DescribeToolName = "describe_pipe" };

    /// <summary>
    /// A fresh registry on each call: a list field with two options, a free-text field also named
    /// by the alias "comment", and a read-only size with no Apply.
    /// </summary>
    static List<McpField<Settings>> Registry() => new()
    {
        new() { Key = "material", Label = "Material", Kind = "list", DefaultLabels = new[] { "Copper" },
                GetOptions = s => new[] { "Copper", "PVC - Schedule 40" }, GetCurrentLabel = s => s.Material,
                Apply = (s, input, label) => { s.Material = label ?? input; s.Writes++; } },
        new() { Key = "note", Label = "Note", Kind = "text", AllowFreeText = true, Aliases = new[] { "comment" },
                GetCurrentLabel = s => s.Note, Apply = (s, input, label) => { s.Note = input; s.Writes++; } },
        new() { Key = "size", Label = "Size", ReadOnly = true, GetCurrentLabel = s => "1\"" },
    };

    // Every key is checked before anything is written: one unknown or read-only key stops them all.
    [Fact]
    public void Apply_fields_refuses_the_whole_batch_when_a_key_is_unknown_or_read_only()
    {
        var s = new Settings();
        // "material":"PVC" is valid on its own; the read-only "size" and the unknown "colour" make
        // the two errors, and material is still not written.
        var e = Assert.Throws<McpException>(() => FieldEngine.ApplyFields(s, Registry(), JObject.Parse("""{"material":"PVC","size":"2","colour":"red"}"""), Options));
        Assert.Equal(2, ((JArray)e.ErrorData["errors"]!).Count);
        Assert.Contains("material", e.ErrorData["validFieldKeys"]!.Select(k => (string)k!));
        Assert.Equal(0, s.Writes);
    }

    // A value matches an option loosely (a word of it); an alias names its field.
    [Fact]
    public void Apply_fields_matches_an_option_by_a_word_and_a_field_by_its_alias()
    {
        var s = new Settings();
        // "pvc" matches "PVC - Schedule 40" by one of its words, ignoring case, and Apply receives
        // that full label.
        var applied = FieldEngine.ApplyFields(s, Registry(), JObject.Parse("""{"material":"pvc","comment":"riser"}"""), Options);
        Assert.Equal(("PVC - Schedule 40", "riser"), (s.Material, s.Note));
        Assert.Equal("PVC - Schedule 40", (string)applied[0]["appliedLabel"]!);
    }

    // A describe leaves out fields at their default unless asked, and refuses keys that name no field.
    [Fact]
    public void Describe_all_omits_defaults_and_refuses_unknown_field_keys()
    {
        var spec = new McpDescribeSpec { IncludeDefaults = false };
        // Material is at its default label (Copper) and Note is empty, so both are left out; size
        // has no default and stays.
        var fields = FieldEngine.DescribeAll(new Settings(), Registry(), Options, spec);
        Assert.Equal(new[] { "size" }, fields.Select(f => (string)f["key"]!));
        Assert.Equal(2, spec.DefaultsOmitted);

        var e = Assert.Throws<McpException>(() => FieldEngine.DescribeAll(new Settings(), Registry(), Options, new McpDescribeSpec { FieldKeys = new[] { "weight" } }));
        Assert.Equal("UnknownFieldKeys", (string)e.ErrorData["kind"]!);
    }
}
