using System;
using System.Collections.Generic;
using System.Windows;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>What the agent asked to be changed before the snapshot.</summary>
    internal sealed class CaptureRequest
    {
        /// <summary>
        /// Every field is public and mutable. The collection fields below start empty rather than
        /// null, so a request that only sets WindowType carries no grid edits, scroll targets or
        /// expansions.
        /// </summary>
        public string WindowType;
        public int? Width, Height;
        /// <summary>Named section to isolate (show only that one).</summary>
        public string IsolateSection;
        public bool StrictMatch;
        /// <summary>Interactive step (click tab / select row etc.) run once the
        /// window has loaded.</summary>
        public Action<Window> Choose;
        /// <summary>Dry run: load the window and report layout diagnostics
        /// without rendering.</summary>
        public bool DryRun;
        /// <summary>Temporary GridLength edits for the capture (from, to).</summary>
        public Dictionary<string, (List<GridLength> from, List<GridLength> to)> Grids =
            new Dictionary<string, (List<GridLength>, List<GridLength>)>();
        /// <summary>Scroll targets: a ScrollViewer (matched by name/type substring)
        /// and a named child to bring into view.</summary>
        public List<(string target, string scopeChild)> ScrollTo =
            new List<(string, string)>();
        /// <summary>
        /// Named children (matched by Name or WPF type-name substring) to
        /// expand before the snapshot.
        /// </summary>
        public List<string> Expand = new List<string>();
        /// <summary>
        /// Corner bitmask. Default 5.
        /// </summary>
        public int CornerMask = 5;
        /// <summary>Draw the frame border. Default true.</summary>
        public bool FrameBorder = true;
        /// <summary>
        /// Defaults to 45 seconds when the caller leaves it untouched.
        /// </summary>
        public TimeSpan Timeout = TimeSpan.FromSeconds(45);
    }
}
