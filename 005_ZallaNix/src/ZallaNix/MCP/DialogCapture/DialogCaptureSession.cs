using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>
    /// Waits for one dialog of the requested type to load, prepares it for a screenshot
    /// (size, splitter positions, expanded or isolated sections, scrolling, focus cues),
    /// and captures its own window.
    ///
    /// Runs on Revit's UI thread. Usage is Arm -> open the dialog -> Disarm.
    /// </summary>
    internal sealed class DialogCaptureSession
    {
        /// <summary>
        /// Read through reflection from a non-public field; it is null where the field does not
        /// exist, and ClearFocusCues then warns instead.
        /// </summary>
        static readonly DependencyProperty ShowKeyboardCuesProperty =
            typeof(KeyboardNavigation)
                .GetField("ShowKeyboardCuesProperty",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as DependencyProperty;

        readonly CaptureRequest _req;
        readonly HashSet<IntPtr> _dialogsBefore;
        Window _target;              // the WPF window being captured
        DispatcherTimer _watchdog;
        bool _finished;

        /// <summary>
        /// Only the most recently armed session receives window loads; Arm replaces any earlier
        /// one.
        /// </summary>
        static DialogCaptureSession _armed;
        /// <summary>
        /// A class handler cannot be removed, so it is registered once per process and always
        /// routes through _armed.
        /// </summary>
        static bool _handlerRegistered;

        public double DpiScale { get; private set; } = 1;
        public bool TargetSeen { get; private set; }
        public bool Captured { get; private set; }
        public string Error { get; private set; }        // set => failed

        public byte[] Png { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public JObject Grids { get; private set; }               // reported back, also when dry-run
        public JObject IsolatedSection { get; private set; }
        public JArray VisibleLabels { get; private set; }        // text visible in the captured dialog
        public JArray ScrolledTo { get; } = new JArray();        // what scrollTo matched, next to what was asked
        public JArray Expanded { get; } = new JArray();

        public List<string> Warnings { get; } = new List<string>();
        public List<string> OtherWindows { get; } = new List<string>();

        readonly List<Window> _opened = new List<Window>();

        public DialogCaptureSession(CaptureRequest req)
        {
            _req = req;
            // Native dialogs present at construction are remembered so that OnTimeout closes only
            // those that appeared later.
            _dialogsBefore = new HashSet<IntPtr>(CaptureNative.ThreadDialogWindows());
        }

        public void Arm()
        {
            if (!_handlerRegistered)
            {
                EventManager.RegisterClassHandler(
                    typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)OnAnyWindowLoaded);
                _handlerRegistered = true;
            }
            _armed = this;

            _watchdog = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher)
            {
                Interval = _req.Timeout,
            };
            _watchdog.Tick += (s, e) => OnTimeout();
            _watchdog.Start();
        }

        public void Disarm()
        {
            // Clears _armed only if this session still holds it, so disarming an older session
            // does not unhook a newer one.
            if (ReferenceEquals(_armed, this)) _armed = null;
            _watchdog?.Stop();
            _watchdog = null;
        }

        static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
        {
            var win = sender as Window;
            var session = _armed;
            if (session == null || win == null || !ReferenceEquals(e.OriginalSource, win)) return;
            try
            {
                session.OnWindowLoaded(win);
            }
            catch (Exception ex)
            {
                // An exception here must not escape into WPF's Loaded dispatch; it becomes the
                // session's Error instead.
                session.Fail("Capture failed while the dialog was loading: " + ex.Message);
            }
        }

        void OnWindowLoaded(Window w)
        {
            // Guard against the event being delivered twice for one window.
            if (_opened.Contains(w)) return;
            _opened.Add(w);

            // The match is on the runtime type's short name, and the first such window wins. Later
            // windows, including another of the same type, only go into OtherWindows.
            if (_target == null && !_finished && w.GetType().Name == _req.WindowType)
            {
                _target = w;
                TargetSeen = true;
                EventHandler onRendered = null;
                // The handler removes itself, so the layout stage starts once, after the first
                // rendered frame, even if ContentRendered fires again.
                onRendered = (s, e) =>
                {
                    w.ContentRendered -= onRendered;
                    Next(DispatcherPriority.ApplicationIdle, StageLayout);
                };
                w.ContentRendered += onRendered;
            }
            else if (!ReferenceEquals(w, _target))
            {
                // Recorded for the report.
                OtherWindows.Add(w.GetType().Name +
                                 (string.IsNullOrEmpty(w.Title) ? "" : " \"" + w.Title + "\""));
            }
        }

        /// <summary>
        /// Each stage is queued rather than called, so higher-priority layout and render work runs
        /// between stages. A stage queued before a timeout or failure does nothing once _finished
        /// is set, and its exceptions become the session's Error.
        /// </summary>
        void Next(DispatcherPriority priority, Action stage)
        {
            _target.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_finished) return;
                try { stage(); }
                catch (Exception ex) { Fail("Capture failed: " + ex.Message); }
            }), priority);
        }

        /// <summary>Size, dividers, and any section expansion - everything that changes what is on screen.</summary>
        void StageLayout()
        {
            var win = _target;

            if (_req.Choose != null)
            {
                // Runs first, because the choice can change which controls exist.
                _req.Choose(win);                 // e.g. ExportResourcesDialog's exporter combo-box
                win.UpdateLayout();
            }

            // Only the horizontal scale is read, and it is also used to scale the corner mask.
            DpiScale = VisualTreeHelper.GetDpi(win).DpiScaleX;
            if (Math.Abs(DpiScale - 1.0) > 0.001)
                Warnings.Add(string.Format(
                    "Display scaling is {0:0}%, not 100%: the image is {1:0.##}x the size of the existing docs shots. " +
                    "Move Revit to a 100% display.", DpiScale * 100, DpiScale));

            // A trial banner is not part of the dialog being documented: hide any that turned up.
            foreach (var banner in win.Descendants().OfType<TrialBanner>())
                banner.Visibility = Visibility.Collapsed;

            foreach (var kv in _req.Grids)
            {
                // FindName resolves only the window's own name scope; the tree search also finds
                // grids named inside templates. The first grid in tree order wins.
                var grid = (win.FindName(kv.Key) as Grid) ??
                           win.Descendants().OfType<Grid>().FirstOrDefault(g => g.Name == kv.Key);
                if (grid == null)
                {
                    // Reports what was there instead.
                    Warnings.Add("grids: no grid named '" + kv.Key + "' in " + _req.WindowType +
                                 ". Grids with dividers: " +
                                 string.Join(", ", DividerGrids(win).Select(g => g.Name)) + ".");
                    continue;
                }
                // Item1 holds the column lengths and Item2 the row lengths; a null list leaves
                // that dimension as it is.
                Apply(grid.ColumnDefinitions.Cast<DefinitionBase>().ToList(), kv.Value.Item1, kv.Key, "columns",
                      (d, l) => ((ColumnDefinition)d).Width = l);
                Apply(grid.RowDefinitions.Cast<DefinitionBase>().ToList(), kv.Value.Item2, kv.Key, "rows",
                      (d, l) => ((RowDefinition)d).Height = l);
            }

            // Layout is refreshed before each search, because the previous expansion can add text,
            // and FindText orders text by laid-out position.
            foreach (var label in _req.Expand)
            {
                win.UpdateLayout();
                var match = FindText(win, label);
                // Under strictMatch, a partial or non-header match stops the stage; otherwise it
                // is a warning and the expansion goes ahead.
                if (match != null && !MatchOk("expand", label, "", match)) return;
                var o = match?.Block.Ancestors()
                    .FirstOrDefault(a => a is Expander || a is TreeViewItem);
                var exp = o as Expander;
                if (exp != null) { exp.IsExpanded = true; Expanded.Add(match.Text); continue; }
                var tvi = o as TreeViewItem;
                if (tvi != null) { tvi.IsExpanded = true; Expanded.Add(match.Text); continue; }
                if (!Problem(match == null
                    ? "expand: no text '" + label + "' in the dialog."
                    : "expand: '" + match.Text + "' is not in an expander or tree node.")) return;
            }

            if (_req.Width != null || _req.Height != null)
            {
                var hwnd = new WindowInteropHelper(win).Handle;
                CaptureNative.GetWindowRect(hwnd, out var r);
                // The invisible frame padding is part of the window rect but not of the
                // picture: add it so the requested size is the picture size.
                var frame = CaptureNative.FrameBounds(hwnd) ?? r;
                // The window rect includes invisible frame padding that FrameBounds leaves out.
                // For example, a rect 816 wide with frame bounds 800 gives padW 16, so a requested
                // Width of 800 is sent as 816. When FrameBounds returns null, the padding is 0.
                int padW = (r.Right - r.Left) - (frame.Right - frame.Left);
                int padH = (r.Bottom - r.Top) - (frame.Bottom - frame.Top);
                // A dimension that is not requested keeps the current visible size.
                int w = (_req.Width ?? frame.Right - frame.Left) + padW;
                int h = (_req.Height ?? frame.Bottom - frame.Top) + padH;
                // The size is applied to the restored window, so a maximized or minimized window
                // is made Normal first.
                if (win.WindowState != WindowState.Normal) win.WindowState = WindowState.Normal;
                CaptureNative.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, w, h,
                    CaptureNative.SWP_NOMOVE | CaptureNative.SWP_NOZORDER | CaptureNative.SWP_NOACTIVATE);
            }

            win.UpdateLayout();
            Next(DispatcherPriority.ApplicationIdle, StageScroll);
        }

        /// <summary>
        /// Isolates a section if asked, then scrolls each requested text to the top
        /// of its scrolling area.
        /// </summary>
        void StageScroll()
        {
            var win = _target;
            // A false result means strictMatch has already failed the capture.
            if (!string.IsNullOrWhiteSpace(_req.IsolateSection) && !Isolate(win, _req.IsolateSection))
                return;

            foreach (var (inName, text) in _req.ScrollTo)
            {
                var where = inName == null ? "" : " in " + inName;
                FrameworkElement root = win;
                if (inName != null)
                {
                    // Named controls in a template do not resolve through the window's
                    // name scope; the visual tree is searched as a whole.
                    root = win.Descendants().OfType<FrameworkElement>()
                               .FirstOrDefault(f => f.Name == inName);
                    if (root == null)
                    {
                        if (!Problem("scrollTo: no control named '" + inName + "' in " + _req.WindowType +
                            ". Named scrolling areas: " + string.Join(", ", ScrollAreas(win)) + ".")) return;
                        continue;
                    }
                }
                var match = FindText(root, text);
                if (match == null) { if (!Problem("scrollTo: no text '" + text + "'" + where + ".")) return; continue; }
                if (!MatchOk("scrollTo", text, where, match)) return;
                // When Problem returns false the capture has failed; when it returns true only
                // this item is skipped.
                if (!ScrollToTop(match.Block)) { if (!Problem("scrollTo: '" + match.Text + "'" + where + " is not inside a scrolling area.")) return; continue; }
                var rec = new JObject { ["to"] = text, ["matched"] = match.Text, ["exact"] = match.Exact, ["header"] = match.Header };
                if (inName != null) rec["in"] = inName;
                rec["area"] = AreaName(match.Block);
                ScrolledTo.Add(rec);
                win.UpdateLayout();
            }

            ClearFocusCues(win);
            win.UpdateLayout();
            // Waits for idle, then another 400 ms. The one-shot timer still checks _finished,
            // because the watchdog can fire during the wait.
            Next(DispatcherPriority.ApplicationIdle, () =>
            {
                // Give deferred layout passes a moment to finish before capturing.
                var settle = new DispatcherTimer(DispatcherPriority.ApplicationIdle, win.Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(400),
                };
                settle.Tick += (s, e) =>
                {
                    settle.Stop();
                    if (_finished) return;
                    try { StageCapture(); }
                    catch (Exception ex) { Fail("Capture failed: " + ex.Message); }
                };
                settle.Start();
            });
        }

        void StageCapture()
        {
            var win = _target;
            // Grids and labels are read from the same state that is captured.
            Grids = ReportGrids(win);
            VisibleLabels = new JArray(CollectVisibleLabels(win).Cast<object>().ToArray());
            var hwnd = new WindowInteropHelper(win).Handle;

            // Draw the title bar as active.
            CaptureNative.SendMessage(hwnd, CaptureNative.WM_NCACTIVATE, (IntPtr)1, IntPtr.Zero);
            var px = CaptureNative.PrintWindowPixels(hwnd, out int w, out int h, out int rw, out int rh);
            PixelWidth = w;
            PixelHeight = h;

            if (!_req.DryRun)
            {
                // A dry run still reports size, grids and labels; only the pixel work is skipped,
                // and Png stays null.
                if (_req.FrameBorder) CaptureImage.PaintFrameBorder(px, w, h);
                // The corner mask is given at 100% display scaling.
                CaptureImage.MaskCorners(px, w, h, (int)Math.Round(_req.CornerMask * DpiScale));
                Png = CaptureImage.EncodePng(px, w, h);
            }

            // Set before Finish, so a watchdog tick that is still pending returns early.
            Captured = true;
            Finish();
        }

        void Finish()
        {
            _finished = true;
            _watchdog?.Stop();
            // A failure to close is only a warning, so it does not turn a completed capture into a
            // failed one.
            try { _target?.Close(); }
            catch (Exception ex) { Warnings.Add("Closing the dialog: " + ex.Message); }
        }

        void Fail(string message)
        {
            // Only the first error is kept. Before a target is found there is nothing to close,
            // and _finished makes later windows be ignored.
            Error = Error ?? message;
            if (_target != null) Finish(); else _finished = true;
        }

        void OnTimeout()
        {
            _watchdog?.Stop();
            // After a capture, Finish has already closed the dialog.
            if (Captured) return;
            // An Error already set, such as a strictMatch failure, takes precedence over the
            // timeout message.
            if (Error == null)
                Error = TargetSeen
                    ? string.Format("Timed out after {0:0} s waiting for {1} to settle.", _req.Timeout.TotalSeconds, _req.WindowType)
                    : string.Format("Timed out after {0:0} s: {1} never opened", _req.Timeout.TotalSeconds, _req.WindowType) +
                      (OtherWindows.Count > 0 ? " (opened instead: " + string.Join(", ", OtherWindows) + ")." : ".");
            // Set before closing, so queued stages and the settle timer do nothing afterwards.
            _finished = true;
            // Close every window that opened, the last-opened first.
            for (int i = _opened.Count - 1; i >= 0; i--)
            {
                // Windows that are already closed are skipped, and a failure is ignored so each
                // remaining window still gets closed.
                try { if (_opened[i].IsLoaded) _opened[i].Close(); } catch { }
            }
            // Native message boxes that opened since arming are reported and closed.
            foreach (var w in CaptureNative.ThreadDialogWindows().Where(h => !_dialogsBefore.Contains(h)))
            {
                OtherWindows.Add("message box \"" + CaptureNative.WindowText(w) + "\"");
                // Posted rather than sent, so the call returns without waiting for the box to
                // close.
                CaptureNative.PostMessage(w, CaptureNative.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        // ------------------------------------------------------------------ layout

        void Apply(List<DefinitionBase> defs, List<GridLength> lengths, string grid, string what,
                   Action<DefinitionBase, GridLength> set)
        {
            if (lengths == null) return;
            // For example, three lengths for a two-column grid apply the first two and warn. Fewer
            // lengths than definitions leave the rest unchanged.
            if (lengths.Count != defs.Count)
                Warnings.Add(string.Format("grids.{0}.{1}: {2} given, the grid has {3}; the first {4} were applied.",
                    grid, what, lengths.Count, defs.Count, Math.Min(lengths.Count, defs.Count)));
            for (int i = 0; i < Math.Min(lengths.Count, defs.Count); i++)
                set(defs[i], lengths[i]);
        }

        static bool ScrollToTop(FrameworkElement fe)
        {
            var sv = fe.Ancestors().OfType<ScrollViewer>().FirstOrDefault();
            if (sv == null) return false;
            // With item scrolling the offset is an item index.
            if (sv.CanContentScroll &&
                sv.Ancestors().OfType<ItemsControl>().FirstOrDefault() is ItemsControl ic)
            {
                var container = ic.ContainerFromElement(fe);
                // An index of -1 falls through to pixel scrolling.
                int index = container == null ? -1 : ic.ItemContainerGenerator.IndexFromContainer(container);
                if (index >= 0)
                {
                    // Under item scrolling the offset counts items, so the item's index puts it at
                    // the top.
                    sv.ScrollToVerticalOffset(index);
                    return true;
                }
            }

            // Otherwise the offset is in pixels, measured in the viewport the ScrollViewer has.
            var presenter = sv.Template?.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement ?? sv;
            // The row holding the text when there is one, else the text itself.
            var row = fe.Ancestors().TakeWhile(a => !ReferenceEquals(a, sv))
                        .OfType<FrameworkElement>()
                        .FirstOrDefault(a => a is DataGridRow || a is ListBoxItem || a is TreeViewItem)
                    ?? fe;
            // The offset is relative to the viewport, so it is added to the current offset. With
            // offset 120 and the row 40 px down the viewport, the new offset is 160 and the row
            // sits at the top. A row above the viewport gives a negative Y and scrolls up.
            var pos = row.TransformToAncestor(presenter).Transform(new Point(0, 0));
            sv.ScrollToVerticalOffset(sv.VerticalOffset + pos.Y);
            return true;
        }

        /// <summary>Named grids that hold a GridSplitter.</summary>
        static IEnumerable<Grid> DividerGrids(Window w) =>
            w.Descendants().OfType<Grid>()
             .Where(g => !string.IsNullOrEmpty(g.Name) && g.Children.OfType<GridSplitter>().Any());

        static JObject ReportGrids(Window w)
        {
            var o = new JObject();
            foreach (var g in DividerGrids(w))
            {
                // Names can repeat in the tree; only the first grid with a name is reported.
                if (o.ContainsKey(g.Name)) continue;
                var conv = new GridLengthConverter();
                o[g.Name] = new JObject
                {
                    ["columns"] = new JArray(g.ColumnDefinitions.Select(c => (object)conv.ConvertToInvariantString(c.Width)).ToArray()),
                    ["columnPixels"] = new JArray(g.ColumnDefinitions.Select(c => (object)Math.Round(c.ActualWidth)).ToArray()),
                    ["rows"] = new JArray(g.RowDefinitions.Select(r => (object)conv.ConvertToInvariantString(r.Height)).ToArray()),
                    ["rowPixels"] = new JArray(g.RowDefinitions.Select(r => (object)Math.Round(r.ActualHeight)).ToArray()),
                };
            }
            return o;
        }

        // ------------------------------------------------------------------ text

        /// <summary>Whitespace collapsed, trailing colon dropped.</summary>
        static string Normalize(string s)
        {
            if (s == null) return "";
            // For example, "  Save\n as: " becomes "Save as". TrimEnd drops every trailing colon,
            // and the last Trim drops a space left before a colon.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.TrimEnd(':').Trim();
        }

        /// <summary>
        /// The text block a label names, top to bottom then left to right.
        /// A header row reading exactly the label comes first, then any exact text,
        /// then a header row containing it, then any text containing it.
        /// </summary>
        static TextMatch FindText(FrameworkElement root, string label)
        {
            var want = Normalize(label);
            // An empty or whitespace-only label never matches.
            if (want.Length == 0) return null;
            bool ExactText(TextMatch b) => string.Equals(b.Text, want, StringComparison.OrdinalIgnoreCase);
            bool PartText(TextMatch b) => b.Text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
            // Positions are taken against the window, so order is the same whatever root is
            // searched.
            var origin = Window.GetWindow(root) ?? (Visual)root;
            var found = root.Descendants().OfType<TextBlock>()
                            .Where(t => t.IsVisible && !string.IsNullOrWhiteSpace(t.Text))
                            .Select(t => new { Block = t, Pos = SafePos(t, origin) })
                            .OrderBy(x => x.Pos.Y).ThenBy(x => x.Pos.X)
                            .Select(x => new TextMatch { Block = x.Block, Text = Normalize(x.Block.Text), Header = IsHeader(x.Block) })
                            .ToList();
            // Counted over every visible text under root, not only the matching ones.
            bool areaHasHeaders = found.Any(b => b.Header);
            var m = found.FirstOrDefault(b => b.Header && ExactText(b))
                 ?? found.FirstOrDefault(ExactText)
                 ?? found.FirstOrDefault(b => b.Header && PartText(b))
                 ?? found.FirstOrDefault(PartText);
            if (m == null) return null;
            // True only when one of the two exact passes found the match.
            m.Exact = ExactText(m);
            m.AreaHasHeaders = areaHasHeaders;
            return m;
        }

        /// <summary>
        /// Reports a match that is only part of a text, or a content text in an area
        /// that has header rows, so the words asked and the block found can be compared.
        /// </summary>
        bool MatchOk(string param, string asked, string where, TextMatch m)
        {
            if (!m.Exact)
                return Problem(param + ": no text reads exactly '" + asked + "'" + where +
                               "; used '" + m.Text + "', the first " +
                               (m.Header ? "header" : "text") +
                               " containing it. Check the image, or pass the full text.");
            // Only exact matches reach this check.
            if (!m.Header && m.AreaHasHeaders)
                return Problem(param + ": '" + m.Text + "'" + where +
                               " matched text that is not a section or header row, though the area has header rows. " +
                               "If a header was meant, name its scrolling area with in.");
            return true;
        }

        /// <summary>
        /// A request that cannot be carried out: a warning, or under strictMatch a
        /// failed capture. Returns whether to go on.
        /// </summary>
        bool Problem(string message)
        {
            if (!_req.StrictMatch) { Warnings.Add(message); return true; }
            Fail(message + " (strictMatch)");
            return false;
        }

        /// <summary>Whether the text sits in a list row whose item is a section or header row.</summary>
        static bool IsHeader(TextBlock tb)
        {
            // The climb stops at 25 ancestors or at the window. The first row container found
            // decides the answer.
            foreach (var anc in tb.Ancestors().Take(25))
            {
                if (anc is DataGridRow || anc is ListBoxItem || anc is TreeViewItem)
                {
                    var item = ((FrameworkElement)anc).DataContext;
                    bool topLevel;
                    return IsHeaderItem(item, out topLevel);
                }
                if (anc is Window) break;
            }
            return false;
        }

        /// <summary>
        /// An item is a top-level header when its IsHeaderRow is true or its RowType
        /// is "Header"; a RowType of "SubHeader" is a nested header.
        /// </summary>
        static bool IsHeaderItem(object item, out bool topLevel)
        {
            topLevel = false;
            if (item == null) return false;
            var t = item.GetType();
            // Read through reflection, so any item type with these property names qualifies.
            // IsHeaderRow is checked first, and RowType is compared through ToString, so both
            // enums and strings work.
            if (t.GetProperty("IsHeaderRow")?.GetValue(item) is bool isHeader && isHeader)
            {
                topLevel = true;
                return true;
            }
            var rowType = t.GetProperty("RowType")?.GetValue(item)?.ToString();
            if (rowType == "Header")
            {
                topLevel = true;
                return true;
            }
            return rowType == "SubHeader";
        }

        /// <summary>The nearest enclosing list or scrolling area that the dialog names itself.</summary>
        static string AreaName(FrameworkElement fe) =>
            fe.Ancestors().OfType<FrameworkElement>()
              .FirstOrDefault(a => IsDialogName(a) &&
                                   (a is ItemsControl || a is ScrollViewer))
              ?.Name;

        /// <summary>
        /// Every scrolling area the window names itself, to offer in the error when
        /// one is not found.
        /// </summary>
        static IEnumerable<string> ScrollAreas(Window w) =>
            w.Descendants().OfType<FrameworkElement>()
             .Where(f => IsDialogName(f) &&
                         (f is ScrollViewer ||
                          (f is ItemsControl && f.Descendants().OfType<ScrollViewer>().Any())))
             .Select(f => f.Name)
             .Distinct();

        /// <summary>A name the dialog declared itself, not one from a control template.</summary>
        static bool IsDialogName(FrameworkElement f) =>
            !string.IsNullOrEmpty(f.Name) && f.TemplatedParent == null;

        // ------------------------------------------------------------------ per-dialog presentation

        /// <summary>
        /// Show one section of a list of section rows on its own: the text of every
        /// built row outside the section is hidden.
        /// </summary>
        bool Isolate(Window w, string section)
        {
            var want = Normalize(section);
            // The list whose items are section rows.
            var list = w.Descendants().OfType<ItemsControl>()
                        .FirstOrDefault(ic => ic.Items.Cast<object>().Any(i =>
                        {
                            bool topLevel;
                            return IsHeaderItem(i, out topLevel) &&
                                   i.GetType().GetProperty("RowType") != null;
                        }));
            if (list == null)
                return Problem("isolateSection: " + _req.WindowType + " has no list of section rows (it works in Project Options).");
            var rows = list.Items.Cast<object>().ToList();
            // An exact header label is tried first, then the first header containing the text.
            int hi = rows.FindIndex(i =>
            { bool topLevel; return IsHeaderItem(i, out topLevel) && string.Equals(ItemLabel(i), want, StringComparison.OrdinalIgnoreCase); });
            bool exact = hi >= 0;
            if (hi < 0) hi = rows.FindIndex(i =>
            { bool topLevel; return IsHeaderItem(i, out topLevel) && ItemLabel(i).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0; });
            if (hi < 0)
                return Problem("isolateSection: no section header '" + section + "'. Sections: " +
                               string.Join(", ", rows.Where(i => { bool topLevel; return IsHeaderItem(i, out topLevel) & topLevel; }).Select(ItemLabel)) + ".");
            if (!exact && !Problem("isolateSection: no section header reads exactly '" + section + "'; used '" + ItemLabel(rows[hi]) + "'."))
                return false;
            bool top;
            IsHeaderItem(rows[hi], out top);
            // A section ends at the next top-level header, or at any next header when the chosen
            // one is a sub-header. Otherwise it runs to the end of the list. With Header A, Sub
            // a1, row, Sub a2, Header B: isolating A keeps the four rows before B, and isolating
            // a1 keeps a1 and the row, stopping at a2.
            int end = rows.Count;
            for (int i = hi + 1; i < rows.Count; i++)
                if (IsHeaderItem(rows[i], out bool nextTopLevel) && (nextTopLevel || !top)) { end = i; break; }

            int hidden = 0, unbuilt = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i >= hi && i < end) continue;
                // Virtualized lists build containers only for realized rows; rows without one
                // cannot be hidden and are counted instead.
                var c = list.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (c == null) { unbuilt++; continue; }
                foreach (DependencyObject d in c.Descendants())
                {
                    // Hidden, not collapsed: the row keeps its place.
                    if (d is TextBlock t) t.Visibility = Visibility.Hidden;
                    // Text boxes stay in place, their text made transparent.
                    else if (d is TextBox tb)
                    {
                        tb.Foreground = Brushes.Transparent;
                        tb.CaretBrush = Brushes.Transparent;
                    }
                }
                hidden++;
            }
            if (unbuilt > 0) Warnings.Add($"isolateSection: {unbuilt} rows were not built yet and could not be hidden.");
            // The row count includes the header row.
            IsolatedSection = new JObject { ["section"] = ItemLabel(rows[hi]), ["rows"] = end - hi, ["rowsHidden"] = hidden };
            w.UpdateLayout();
            return true;
        }

        /// <summary>An item's Label property, through reflection, normalized.</summary>
        internal static string ItemLabel(object i) =>
            Normalize(i.GetType().GetProperty("Label")?.GetValue(i)?.ToString());

        /// <summary>
        /// Focus rectangles and access-key underlines are state a live dialog shows,
        /// not something a docs shot should: remove them.
        /// </summary>
        void ClearFocusCues(Window w)
        {
            foreach (var f in w.Descendants().OfType<FrameworkElement>()) f.FocusVisualStyle = null;
            var focused = Keyboard.FocusedElement;
            bool winHad = focused is DependencyObject fo &&
                          (ReferenceEquals(fo, w) || fo.Ancestors().Contains(w));
            // The focused element is focused again afterwards, unless it is a GridSplitter.
            Keyboard.ClearFocus();
            if (winHad && !(focused is GridSplitter)) focused.Focus();

            // The override is skipped when Windows always shows cues.
            if (SystemParameters.KeyboardCues)
                Warnings.Add("Windows is set to always underline access keys (Settings > Accessibility > Keyboard), " +
                             "so the dialog's buttons show them. Turn that off for docs shots.");
            else if (ShowKeyboardCuesProperty != null)
                w.SetValue(ShowKeyboardCuesProperty, false);
            else
                Warnings.Add("Could not switch off access-key underlines: this version of WPF has no " +
                             "KeyboardNavigation.ShowKeyboardCuesProperty.");
        }

        private sealed class TextMatch
        {
            public TextBlock Block;
            public string Text;
            public bool Exact;
            public bool Header;
            public bool AreaHasHeaders;
        }

        static Point SafePos(Visual v, Visual w)
        {
            // Blocks that cannot be transformed to the window sort last.
            try { return v.TransformToAncestor(w).Transform(new Point(0, 0)); }
            catch { return new Point(double.MaxValue, double.MaxValue); }
        }

        // ------------------------------------------------------------------ verification

        /// <summary>
        /// Lists the dialog's text as the image shows it: visible, inside the window,
        /// at least half inside every scrolling area around it, top to bottom, each
        /// text once, at most 600.
        /// </summary>
        static List<string> CollectVisibleLabels(Window w)
        {
            var found = new List<(double Y, double X, string Text)>();
            var content = w.Content as FrameworkElement;
            // Bounds are the window content's area, or the whole window when there is no element
            // content.
            var bounds = content == null
                ? new Rect(0, 0, w.ActualWidth, w.ActualHeight)
                : content.TransformToAncestor(w).TransformBounds(new Rect(0, 0, content.ActualWidth, content.ActualHeight));

            foreach (var tb in w.Descendants().OfType<TextBlock>())
            {
                if (!tb.IsVisible || tb.ActualHeight < 1 || tb.ActualWidth < 1) continue;
                var text = Normalize(tb.Text);
                // Texts with no letters, such as numbers or punctuation alone, are left out.
                if (text.Length == 0 || !text.Any(char.IsLetter)) continue;

                Rect r;
                try { r = tb.TransformToAncestor(w).TransformBounds(new Rect(0, 0, tb.ActualWidth, tb.ActualHeight)); }
                catch { continue; }
                var vis = Rect.Intersect(r, bounds);
                // The text is clipped by each enclosing scroll viewport in turn; a viewport that
                // cannot be transformed counts as not visible.
                foreach (var sv in tb.Ancestors().OfType<ScrollViewer>())
                {
                    if (vis.IsEmpty) break;
                    var presenter = sv.Template?.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement ?? sv;
                    Rect area;
                    try { area = presenter.TransformToAncestor(w).TransformBounds(new Rect(0, 0, presenter.ActualWidth, presenter.ActualHeight)); }
                    catch { vis = Rect.Empty; break; }
                    vis.Intersect(area);
                }
                // For example, a 20 px high text is kept with 10 px visible and dropped with 9 px.
                if (vis.IsEmpty || vis.Height < r.Height / 2) continue;
                // Y is rounded, so texts within a pixel of one line sort left to right.
                found.Add((Math.Round(r.Y), r.X, text));
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Duplicates are dropped after sorting, keeping the topmost occurrence, and the 600
            // limit applies after that.
            return found.OrderBy(f => f.Y).ThenBy(f => f.X).Select(f => f.Text).Where(seen.Add).Take(600).ToList();
        }
    }
}
