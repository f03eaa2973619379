using System;
using System.Collections.Generic;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>A ribbon panel capture request: either a "Tab/Panel" capture (optionally a dry run
    /// that only resolves and validates) or an inspection of the live ribbon structure.</summary>
    internal sealed class RibbonCaptureRequest
    {
        public string Tab;                 // resolved tab name for a capture
        public string Command;             // raw "Tab/Panel" spec for a capture
        public string OpenDropdown;        // key or label of a stack tool to expand
        /// <summary>
        /// Starts empty and never null, unlike KeepTabs, where null means all tabs.
        /// </summary>
        public List<string> Keep = new List<string>(); // panel column keys to keep
        public List<string> KeepTabs;      // tab labels to keep (null = all tabs)
        public string Inspect;             // what to inspect instead of a capture
        public RibbonHalf Half = RibbonHalf.Whole; // final image: the whole panel or one half
        /// <summary>
        /// The File text is hidden unless the caller turns this off.
        /// </summary>
        public bool HideFileText = true;
        public bool DryRun;                // resolve/validate only, no capture
        /// <summary>
        /// A capture uses 30 seconds unless the caller sets another limit.
        /// </summary>
        public TimeSpan Timeout = TimeSpan.FromSeconds(30);
    }
}
