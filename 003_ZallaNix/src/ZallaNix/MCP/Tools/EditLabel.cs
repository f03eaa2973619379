using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Step names the stage of the dialog run that failed, such as "navigate" or "write".
/// </summary>
internal sealed class EditLabelException : Exception
{
    public readonly string Step;
    public EditLabelException(string step, string message) : base(message) { Step = step; }
}

internal sealed class JournalEvent
{
    public string Kind;
    public List<string> Args = new();
    public override string ToString() => Kind + " " + string.Join(" | ", Args);
}

/// <summary>Incremental reader of Revit's UI journal. Reports the quoted values of the
/// continuation line that follows each 'Jrn.Grid' record.</summary>
internal sealed class JournalTail
{
    private readonly string _path;
    /// <summary>
    /// A byte offset into the file. It advances only over bytes that were decoded, so a split
    /// character is read again later.
    /// </summary>
    private long _pos;
    private bool _inGrid;
    private string _carry = "";

    public JournalTail(string path)
    {
        // If the file cannot be measured, reading starts from its beginning.
        _path = path;
        // Start at the current end: only entries written after this point are of interest.
        try { _pos = new FileInfo(path).Length; }
        catch { _pos = 0; }
    }

    public List<JournalEvent> Read()
    {
        var events = new List<JournalEvent>();
        string text;
        try
        {
            using var f = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Nothing is read unless the file has grown past the last position.
            if (f.Length <= _pos) return events; // nothing new
            f.Seek(_pos, SeekOrigin.Begin);
            var buf = new byte[f.Length - _pos];
            var n = f.Read(buf, 0, buf.Length);
            // For example, a read ending in the first two bytes of a three-byte character drops
            // those 2 bytes, and the next poll reads them again with the rest.
            n -= IncompleteTail(buf, n); // leave a partly written character for the next poll
            _pos += n; // tail the raw bytes and decode per read
            text = _carry + DecodeJournal(buf, n);
        }
        catch (IOException) { return events; }
        // Process only newline-terminated records; keep the unterminated tail for the next poll.
        var lastNl = text.LastIndexOf('\n');
        if (lastNl < 0) { _carry = text; return events; }
        _carry = text[(lastNl + 1)..];
        // _inGrid carries across polls, so a Jrn.Grid record whose continuation arrives in the
        // next poll is still paired with it.
        foreach (var raw in text[..lastNl].Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.StartsWith("Jrn.Grid", StringComparison.Ordinal)) { _inGrid = true; continue; }
            if (_inGrid && line.StartsWith(",", StringComparison.Ordinal))
            {
                var m = Quoted.Matches(line);
                if (m.Count >= 1)
                {
                    var ev = new JournalEvent { Kind = Unq(m[0].Groups[1].Value) };
                    for (var i = 1; i < m.Count; i++) ev.Args.Add(Unq(m[i].Groups[1].Value));
                    events.Add(ev);
                }
                _inGrid = false;
                continue;
            }
            // Blank lines and "'" comment lines keep waiting for the continuation; any other line
            // ends the record.
            if (line.Length > 0 && !line.StartsWith("'", StringComparison.Ordinal)) _inGrid = false;
        }
        return events;
    }

    /// <summary>
    /// Matches a double-quoted value in which a doubled quote stands for one quote; Unq then undoes
    /// the doubling.
    /// </summary>
    private static readonly Regex Quoted =
        new("\"((?:[^\"]|\"\")*)\"", RegexOptions.Compiled);
    private static string Unq(string s) => s.Replace("\"\"", "\"");

    private static int IncompleteTail(byte[] buf, int n)
    {
        // Walks back at most 3 bytes. Continuation bytes (10xxxxxx) are skipped, and the first
        // lead byte found gives the character's length.
        for (var k = 1; k <= 3 && k <= n; k++)
        {
            var b = buf[n - k];
            if ((b & 0xC0) == 0x80) continue;
            var need = b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 1;
            return need > k ? k : 0;
        }
        return 0;
    }

    /// <summary>Strict UTF-8 decode, falling back to the default encoding when the bytes
    /// are not valid UTF-8.</summary>
    private static string DecodeJournal(byte[] buf, int n)
    {
        // The strict decoder throws on invalid bytes, which is what triggers the fallback.
        try { return new UTF8Encoding(false, true).GetString(buf, 0, n); }
        catch (DecoderFallbackException) { return Encoding.Default.GetString(buf, 0, n); }
    }
}
