/*
 * Captures one WPF dialog as a PNG and reports what it showed, driven by a request object. Arm
 * registers a class-wide Loaded handler that passes every window load to the armed session, which
 * takes the first window whose type name matches and waits for its ContentRendered. From there
 * three stages are chained through the dispatcher at ApplicationIdle: layout (choose callback,
 * grid lengths, expanders, window size), scroll (section isolation, scroll targets, focus cues,
 * then a 400 ms settle timer), and capture (grid report, visible labels, PrintWindow, image
 * post-processing), after which the dialog is closed. Each queued stage first checks the finished
 * flag, so Fail, Finish or the watchdog timeout stops the chain. Results, errors and warnings are
 * left on the public properties for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
    /// One-shot capture of a WPF dialog. Once armed, it waits for a window of the
    /// requested type to load and render. It then runs the layout, scroll and capture
    /// stages on the dispatcher, takes the pixels with PrintWindow and closes the dialog.
    /// A watchdog timer ends the session if the dialog never opens or never settles.
    /// </summary>
    internal sealed class DialogCaptureSession
    {
        private readonly CaptureRequest _req;
        /// <summary>
        /// Dialog handles this thread already owned when the session was built; the timeout uses
        /// them to close only the message boxes that appeared after that.
        /// </summary>
        private readonly HashSet<IntPtr> _dialogsBefore;
        /// <summary>
        /// The first loaded window whose type name matches the request; once it is set, later
        /// windows are only recorded in OtherWindows.
        /// </summary>
        private Window _target;
        private DispatcherTimer _watchdog;
        /// <summary>
        /// Set by Finish, Fail and the timeout; every queued stage and the settle timer check it
        /// first and do nothing once it is true.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Every window that loaded while this session was armed, in load order; each is handled on
        /// its first Loaded only, and the timeout closes them newest first.
        /// </summary>
        private readonly List<Window> _opened = new List<Window>();

        /// <summary>
        /// The single session that the class-wide Loaded handler reports to; a later Arm replaces
        /// it, so only one capture listens at a time.
        /// </summary>
        private static DialogCaptureSession _armed;
        /// <summary>
        /// Registration happens once per process, because the class handler stays attached; later
        /// sessions only swap the armed slot.
        /// </summary>
        private static bool _handlerRegistered;

        public bool TargetSeen { get; private set; }
        public bool Captured { get; private set; }
        public string Error { get; private set; }
        public byte[] Png { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> OtherWindows { get; } = new List<string>();
        public JArray ScrolledTo { get; } = new JArray();
        public JArray Expanded { get; } = new JArray();
        public JObject Grids { get; private set; }
        public JArray VisibleLabels { get; private set; }
        public JObject IsolatedSection { get; private set; }
        public double DpiScale { get; private set; } = 1.0;

        public DialogCaptureSession(CaptureRequest req)
        {
            _req = req;
            // The snapshot is taken here, before Arm, so a message box open at construction is
            // never closed by this session.
            _dialogsBefore = new HashSet<IntPtr>(CaptureNative.ThreadDialogWindows());
        }

        public void Arm()
        {
            if (!_handlerRegistered)
            {
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(OnAnyWindowLoaded));
                _handlerRegistered = true;
            }
            _armed = this;

            // The watchdog runs on the calling thread's dispatcher, so Arm belongs on the UI
            // thread that opens the dialog; the one interval covers both waiting for the dialog
            // and every stage.
            _watchdog = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher)
            {
                Interval = _req.Timeout
            };
            _watchdog.Tick += delegate { OnTimeout(); };
            _watchdog.Start();
        }

        public void Disarm()
        {
            // The static slot is cleared only if this session still holds it, so disarming an
            // older session leaves a newer armed one in place.
            if (ReferenceEquals(_armed, this))
                _armed = null;
            _watchdog?.Stop();
            _watchdog = null;
        }

        private static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
        {
            DialogCaptureSession s = _armed;
            // With no armed session, or a sender that is not a Window, the event is ignored; the
            // event is also handled only when the window itself is its source.
            if (s == null || !(sender is Window w) || !ReferenceEquals(e.OriginalSource, w)) return;
            try
            {
                s.OnWindowLoaded(w);
            }
            catch (Exception ex)
            {
                // A failure in the session's own handling becomes its Error rather than escaping
                // into the window's Loaded event.
                s.Fail("Capture failed while the dialog was loading: " + ex.Message);
            }
        }

        private void OnWindowLoaded(Window w)
        {
            // Each window is handled on its first Loaded only.
            if (_opened.Contains(w)) return;
            _opened.Add(w);
            // The match is on the simple type name, without namespace. A non-matching window, or
            // any window after a target was picked or the session ended, is listed by type name
            // followed by its quoted title when the title is not empty.
            if (_target != null || _finished || w.GetType().Name != _req.WindowType)
            {
                if (!ReferenceEquals(w, _target))
                    OtherWindows.Add(w.GetType().Name + (string.IsNullOrEmpty(w.Title) ? "" : " \"" + w.Title + "\""));
                return;
            }
            _target = w;
            TargetSeen = true;

            // Start once the dialog has rendered its content.
            EventHandler onRendered = null;
            // The handler removes itself, so a later ContentRendered cannot start the stages a
            // second time; ApplicationIdle lets pending layout and render work run first.
            onRendered = delegate
            {
                w.ContentRendered -= onRendered;
                Next(DispatcherPriority.ApplicationIdle, StageLayout);
            };
            w.ContentRendered += onRendered;
        }

        /// <summary>
        /// Queues a stage on the dialog's dispatcher. The wrapper drops the stage if the session
        /// has finished, and turns any exception into Fail, which keeps the first error and closes
        /// the dialog.
        /// </summary>
        private void Next(DispatcherPriority priority, Action stage) =>
            _target.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    if (_finished) return;
                    try { stage(); }
                    catch (Exception ex) { Fail("Capture failed: " + ex.Message); }
                }),
                priority);

        private void StageLayout()
        {
            Window w = _target;

            // The caller's Choose callback runs before anything else, and the layout pass after it
            // lets later steps see what it changed.
            if (_req.Choose != null)
            {
                _req.Choose(w);
                w.UpdateLayout();
            }

            // DPI scale of the monitor the dialog opened on (PrintWindow returns
            // physical pixels).
            DpiScale = VisualTreeHelper.GetDpi(w).DpiScaleX;
            // A scale more than 0.1% away from 1 is warned, e.g. 1.5 reads as "150%" and "1.5x".
            if (Math.Abs(DpiScale - 1.0) > 0.001)
                Warnings.Add($"Display scaling is {DpiScale * 100.0:0}%, not 100%: the image is " +
                             $"{DpiScale:0.##}x the size of the existing docs shots. Move Revit to a 100% display.");

            // Hide the trial banner.
            foreach (var banner in VisualTreeWalk.Descendants(w).OfType<TrialBanner>())
                banner.Visibility = Visibility.Collapsed;

            // Column and row widths.
            foreach (var kv in _req.Grids)
            {
                // FindName searches only the window's own name scope, so the fallback walks the
                // visual tree for the first Grid with that Name, reaching grids inside templates
                // too.
                Grid g = (w.FindName(kv.Key) as Grid) ?? VisualTreeWalk.Descendants(w).OfType<Grid>().FirstOrDefault(x => x.Name == kv.Key);
                if (g == null)
                {
                    Warnings.Add($"grids: no grid named '{kv.Key}' in {_req.WindowType}. Grids with dividers: " +
                                 $"{string.Join(", ", DividerGrids(w).Select(x => x.Name))}.");
                    continue;
                }
                // Item1 holds column lengths and Item2 row lengths; either may be null, and Apply
                // then leaves that axis as it is.
                Apply(g.ColumnDefinitions.Cast<DefinitionBase>().ToList(), kv.Value.Item1, kv.Key, "columns",
                      (d, l) => ((ColumnDefinition)d).Width = l);
                Apply(g.RowDefinitions.Cast<DefinitionBase>().ToList(), kv.Value.Item2, kv.Key, "rows",
                      (d, l) => ((RowDefinition)d).Height = l);
            }

            // Open the expanders and tree nodes named by their text.
            foreach (string label in _req.Expand)
            {
                // Layout is refreshed before each search, since opening the previous label may
                // have added or moved text.
                w.UpdateLayout();
                TextMatch tm = FindText(w, label);
                // MatchOk returns false only under StrictMatch, after the session has already
                // failed, so the stage simply stops.
                if (tm != null && !MatchOk("expand", label, "", tm)) return;
                // The nearest Expander or TreeViewItem above the matched text is what gets opened;
                // text with neither ancestor, or no text at all, goes to Problem.
                DependencyObject parent = tm == null ? null : VisualTreeWalk.Ancestors(tm.Block).FirstOrDefault(a => a is Expander || a is TreeViewItem);
                if (parent is Expander exp)
                {
                    exp.IsExpanded = true;
                    Expanded.Add(tm.Text);
                }
                else if (parent is TreeViewItem tvi)
                {
                    tvi.IsExpanded = true;
                    Expanded.Add(tm.Text);
                }
                else if (!Problem(tm == null ? "expand: no text '" + label + "' in the dialog." :
                                 "expand: '" + tm.Text + "' is not in an expander or tree node."))
                    return;
            }

            // Width and Height are in the units GetWindowRect uses and describe the visible frame;
            // a null one keeps the current frame size on that axis.
            if (_req.Width != null || _req.Height != null)
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                CaptureNative.GetWindowRect(hwnd, out CaptureNative.RECT full);
                CaptureNative.RECT frame = CaptureNative.FrameBounds(hwnd) ?? full;
                // The requested size is the visible frame; the drop-shadow margins
                // around it are added before the window is resized.
                int padX = (full.Right - full.Left) - (frame.Right - frame.Left);
                int padY = (full.Bottom - full.Top) - (frame.Bottom - frame.Top);
                // E.g. a full rect 816 wide around a frame 800 wide gives padX 16, so a requested
                // width of 1000 sets an outer width of 1016 and a visible frame of 1000.
                int outerW = (_req.Width ?? frame.Right - frame.Left) + padX;
                int outerH = (_req.Height ?? frame.Bottom - frame.Top) + padY;
                // The resize applies to the window's normal state, so a maximized or minimized
                // dialog is restored first.
                if (w.WindowState != WindowState.Normal) w.WindowState = WindowState.Normal;
                CaptureNative.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, outerW, outerH,
                    CaptureNative.SWP_NOZORDER | CaptureNative.SWP_NOMOVE | CaptureNative.SWP_NOACTIVATE);
            }
            w.UpdateLayout();
            // The scroll stage waits for idle so the layout that the resize and expanders started
            // has been processed.
            Next(DispatcherPriority.ApplicationIdle, StageScroll);
        }

        private void StageScroll()
        {
            Window w = _target;

            // Isolation runs before any scrolling; a false return means strict mode failed the
            // session, and the stage ends.
            if (!string.IsNullOrWhiteSpace(_req.IsolateSection) && !Isolate(w, _req.IsolateSection)) return;

            // Sequential, one layout pass between targets.
            foreach (var (inName, label) in _req.ScrollTo)
            {
                string inSuffix = inName == null ? "" : " in " + inName;
                FrameworkElement scope = w;
                if (inName != null)
                {
                    // The scope is the first element in tree order with that Name, including
                    // template parts; scroll targets are then searched only inside it.
                    scope = VisualTreeWalk.Descendants(w).OfType<FrameworkElement>().FirstOrDefault(f => f.Name == inName);
                    if (scope == null)
                    {
                        if (!Problem($"scrollTo: no control named '{inName}' in {_req.WindowType}. " +
                                     $"Named scrolling areas: {string.Join(", ", ScrollAreas(w))}.")) return;
                        continue;
                    }
                }

                TextMatch m = FindText(scope, label);
                if (m == null)
                {
                    if (!Problem($"scrollTo: no text '{label}'{inSuffix}.")) return;
                    continue;
                }
                // An inexact or non-header match only warns unless StrictMatch is set, and then
                // the stage stops here.
                if (!MatchOk("scrollTo", label, inSuffix, m)) return;
                // ScrollToTop returns false only when the text has no ScrollViewer above it.
                if (!ScrollToTop(m.Block))
                {
                    if (!Problem($"scrollTo: '{m.Text}'{inSuffix} is not inside a scrolling area.")) return;
                    continue;
                }
                // Each successful scroll reports the requested label, the text it matched, whether
                // the match was exact and a header, the optional scope and the named area that
                // scrolled.
                var t = new JObject { ["to"] = label, ["matched"] = m.Text, ["exact"] = m.Exact, ["header"] = m.Header };
                if (inName != null) t["in"] = inName;
                t["area"] = AreaName(m.Block);
                ScrolledTo.Add(t);
                w.UpdateLayout();
            }

            ClearFocusCues(w);
            w.UpdateLayout();
            // The settle timer is created inside an idle callback, so its 400 ms start after the
            // last layout pass is processed; it stops on its first tick, so the capture runs once.
            Next(DispatcherPriority.ApplicationIdle, () =>
            {
                // Give the items the scroll brought in time to render before the capture.
                DispatcherTimer settle = new DispatcherTimer(DispatcherPriority.ApplicationIdle, w.Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                settle.Tick += delegate
                {
                    settle.Stop();
                    // The watchdog or a failure may have ended the session during the wait.
                    if (_finished) return;
                    try { StageCapture(); }
                    catch (Exception ex) { Fail("Capture failed: " + ex.Message); }
                };
                settle.Start();
            });
        }

        private void StageCapture()
        {
            Window w = _target;
            // The grid report and label list are read from the same layout that PrintWindow draws.
            Grids = ReportGrids(w);
            VisibleLabels = new JArray(CollectVisibleLabels(w).Cast<object>().ToArray());

            IntPtr hwnd = new WindowInteropHelper(w).Handle;
            // WM_NCACTIVATE: draw the frame as active.
            CaptureNative.SendMessage(hwnd, CaptureNative.WM_NCACTIVATE, new IntPtr(1),
                IntPtr.Zero);
            byte[] pixels = CaptureNative.PrintWindowPixels(hwnd,
                out int width, out int height, out int left, out int top);
            PixelWidth = width;
            PixelHeight = height;

            // A dry run still takes the pixels and reports their size but leaves Png null.
            if (!_req.DryRun)
            {
                if (_req.FrameBorder) CaptureImage.PaintFrameBorder(pixels, width, height);
                // CornerMask is scaled by the DPI factor before masking, e.g. 8 at a scale of 1.5
                // rounds to 12 pixels.
                CaptureImage.MaskCorners(pixels, width, height, (int)Math.Round(_req.CornerMask * DpiScale));
                Png = CaptureImage.EncodePng(pixels, width, height);
            }
            Captured = true;
            Finish();
        }

        private void Finish()
        {
            // The flag is set before Close, so any stage still queued returns at once.
            _finished = true;
            _watchdog?.Stop();
            // A failure to close the dialog is only a warning; the capture result stands.
            try { _target?.Close(); }
            catch (Exception ex) { Warnings.Add("Closing the dialog: " + ex.Message); }
        }

        private void Fail(string message)
        {
            // Only the first message is kept; later failures from the same run do not overwrite
            // it.
            if (Error == null) Error = message;
            // Without a target there is no dialog to close; the watchdog keeps running, and its
            // timeout later closes any windows and message boxes that did open.
            if (_target != null) Finish();
            else _finished = true;
        }

        private void OnTimeout()
        {
            _watchdog?.Stop();
            // A capture that completed before the tick is left as it is.
            if (Captured) return;
            if (Error == null)
                Error = TargetSeen
                    ? $"Timed out after {_req.Timeout.TotalSeconds:0} s waiting for {_req.WindowType} to settle."
                    : $"Timed out after {_req.Timeout.TotalSeconds:0} s: {_req.WindowType} never opened" +
                      (OtherWindows.Count > 0 ? " (opened instead: " + string.Join(", ", OtherWindows) + ")." : ".");
            _finished = true;
            // Only windows still loaded are closed, and exceptions from Close are swallowed so one
            // window cannot keep the rest open.
            for (int i = _opened.Count - 1; i >= 0; i--)
                try { if (_opened[i].IsLoaded) _opened[i].Close(); } catch { }
            // Close the message boxes that opened on this thread since the session started.
            foreach (IntPtr h in CaptureNative.ThreadDialogWindows().Where(h => !_dialogsBefore.Contains(h)))
            {
                // Each new dialog handle is recorded with its text, then WM_CLOSE is posted, which
                // does not wait for the box to close.
                OtherWindows.Add("message box \"" + CaptureNative.WindowText(h) + "\"");
                CaptureNative.PostMessage(h, CaptureNative.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Sets lengths pairwise by index and warns on a count mismatch; e.g. two lengths for a
        /// three-column grid warn and set columns 0 and 1, leaving column 2 unchanged.
        /// </summary>
        private void Apply(List<DefinitionBase> defs, List<GridLength> lengths, string grid, string what, Action<DefinitionBase, GridLength> set)
        {
            if (lengths == null) return;
            if (lengths.Count != defs.Count)
                Warnings.Add($"grids.{grid}.{what}: {lengths.Count} given, the grid has {defs.Count}; " +
                             $"the first {Math.Min(lengths.Count, defs.Count)} were applied.");
            for (int i = 0; i < Math.Min(lengths.Count, defs.Count); i++)
                set(defs[i], lengths[i]);
        }

        /// <summary>Scroll the nearest ScrollViewer so the element sits at its top edge.</summary>
        private static bool ScrollToTop(FrameworkElement fe)
        {
            // Only the nearest ScrollViewer above the element is scrolled; outer scrolling areas
            // are left alone.
            var sv = VisualTreeWalk.Ancestors(fe).OfType<ScrollViewer>().FirstOrDefault();
            if (sv == null) return false;

            // Item-based scrolling: the offset is the item's index.
            if (sv.CanContentScroll && VisualTreeWalk.Ancestors(sv).OfType<ItemsControl>().FirstOrDefault() is ItemsControl items)
            {
                // With CanContentScroll the vertical offset counts items, so the item's index in
                // the nearest ItemsControl above the viewer is the offset, e.g. index 11 gives
                // offset 11; without a container it falls through to pixel scrolling.
                var item = items.ContainerFromElement(fe);
                int index = item == null ? -1 : items.ItemContainerGenerator.IndexFromContainer(item);
                if (index >= 0) { sv.ScrollToVerticalOffset(index); return true; }
            }

            // Pixel offsets are measured against the template's content presenter when it exists,
            // otherwise against the viewer itself.
            FrameworkElement extent = sv.Template?.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement ?? sv;
            // Scroll by pixels to the containing DataGridRow, ListBoxItem or TreeViewItem,
            // never looking past sv.
            FrameworkElement subject = VisualTreeWalk.Ancestors(fe).TakeWhile(a => !ReferenceEquals(a, sv))
                .OfType<FrameworkElement>().FirstOrDefault(a => a is DataGridRow || a is ListBoxItem || a is TreeViewItem) ?? fe;
            // Adding the subject's top, measured in the extent, to the current offset moves it to
            // the top edge, e.g. offset 200 with the row at y 150 gives 350.
            Point inExtent = subject.TransformToAncestor(extent).Transform(new Point(0, 0));
            sv.ScrollToVerticalOffset(sv.VerticalOffset + inExtent.Y);
            return true;
        }

        // Named grids that hold a GridSplitter.
        private static IEnumerable<Grid> DividerGrids(Window w) =>
            VisualTreeWalk.Descendants(w).OfType<Grid>()
                .Where(g => !string.IsNullOrEmpty(g.Name) && g.Children.OfType<GridSplitter>().Any());

        private static JObject ReportGrids(Window w)
        {
            var grids = new JObject();
            foreach (Grid g in DividerGrids(w))
            {
                if (grids.ContainsKey(g.Name)) continue; // element names are not unique across a window
                var conv = new GridLengthConverter();
                // Declared lengths are reported as invariant strings such as "Auto", "2*" or
                // "120", beside the rendered sizes rounded to whole units.
                grids[g.Name] = new JObject
                {
                    ["columns"] = new JArray(g.ColumnDefinitions.Select(c => conv.ConvertToInvariantString(c.Width)).ToArray()),
                    ["columnPixels"] = new JArray(g.ColumnDefinitions.Select(c => Math.Round(c.ActualWidth)).ToArray()),
                    ["rows"] = new JArray(g.RowDefinitions.Select(r => conv.ConvertToInvariantString(r.Height)).ToArray()),
                    ["rowPixels"] = new JArray(g.RowDefinitions.Select(r => Math.Round(r.ActualHeight)).ToArray()),
                };
            }
            return grids;
        }

        /// <summary>
        /// Read by reflection because the field is not public; it stays null when the field is
        /// absent, and ClearFocusCues then warns instead.
        /// </summary>
        private static readonly DependencyProperty ShowKeyboardCuesProperty =
            typeof(KeyboardNavigation).GetField("ShowKeyboardCuesProperty",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as DependencyProperty;

        /// <summary>A text block found by its text.</summary>
        private sealed class TextMatch
        {
            public TextBlock Block;
            public string Text;
            public bool Exact;
            public bool Header;
            /// <summary>
            /// True when any visible text block in the searched scope sits in a header row; MatchOk
            /// uses it to flag a non-header match.
            /// </summary>
            public bool AreaHasHeaders;
        }

        private static string Normalize(string s)
        {
            if (s == null) return "";
            // Whitespace runs, newlines included, become one space, then all trailing colons go,
            // e.g. "  Break\non:: " becomes "Break on".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s.TrimEnd(':').Trim(); // "Break on:" matches "Break on"
        }

        /// <summary>
        /// The first visible TextBlock, top to bottom and left to right, that matches the
        /// label: a header with exactly that text, then any text that reads exactly so,
        /// then a header containing it, then any text containing it.
        /// </summary>
        private static TextMatch FindText(FrameworkElement root, string label)
        {
            string want = Normalize(label);
            // An empty or whitespace-only label returns null rather than matching every text by
            // containment.
            if (want.Length == 0) return null;
            // Positions are taken relative to the window, so the order is screen order across the
            // dialog even when root is a smaller scope.
            var origin = Window.GetWindow(root) ?? (Visual)root;
            var blocks = VisualTreeWalk.Descendants(root).OfType<TextBlock>()
                .Where(t => t.IsVisible && !string.IsNullOrWhiteSpace(t.Text))
                .Select(t => (t, pos: SafePos(t, origin))) // blocks that cannot be measured sort last
                .OrderBy(x => x.pos.Y).ThenBy(x => x.pos.X)
                .Select(x => new TextMatch { Block = x.t, Text = Normalize(x.t.Text), Header = IsHeader(x.t) })
                .ToList();
            bool areaHasHeaders = blocks.Any(b => b.Header);
            // Four passes over the same sorted list, each ignoring case; a pass is tried only when
            // every earlier one found nothing.
            TextMatch hit = blocks.FirstOrDefault(b => b.Header && string.Equals(b.Text, want, StringComparison.OrdinalIgnoreCase))
                         ?? blocks.FirstOrDefault(b => string.Equals(b.Text, want, StringComparison.OrdinalIgnoreCase))
                         ?? blocks.FirstOrDefault(b => b.Header && b.Text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? blocks.FirstOrDefault(b => b.Text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null) return null;
            // Exact can be true only for hits from the first two passes, since a text equal to the
            // label would already have been found by one of them.
            hit.Exact = string.Equals(hit.Text, want, StringComparison.OrdinalIgnoreCase);
            hit.AreaHasHeaders = areaHasHeaders;
            return hit;
        }

        /// <summary>
        /// Reports a match that was not exact, or that is not a header in an area that
        /// has header rows; returns whether the capture may go on.
        /// </summary>
        private bool MatchOk(string param, string asked, string where, TextMatch m)
        {
            // The header check runs only for an exact match; an inexact one is reported first and
            // decides the result.
            if (!m.Exact)
                return Problem($"{param}: no text reads exactly '{asked}'{where}; used '{m.Text}', the " +
                               $"first {(m.Header ? "header" : "text")} containing it. Check the image, or pass the full text.");
            if (!m.Header && m.AreaHasHeaders)
                return Problem($"{param}: '{m.Text}'{where} matched text that is not a section or header row, " +
                               $"though the area has header rows. If a header was meant, name its scrolling area with in.");
            return true;
        }

        /// <summary>
        /// Logs a warning, or fails the capture when strictMatch is set; returns
        /// whether the capture may go on.
        /// </summary>
        private bool Problem(string message)
        {
            // Without StrictMatch every problem is only a warning and the caller carries on.
            if (!_req.StrictMatch)
            {
                Warnings.Add(message);
                return true;
            }
            // Fail sets Error and finishes, so each caller returns as soon as this yields false.
            Fail(message + " (strictMatch)");
            return false;
        }

        private static bool IsHeader(TextBlock tb)
        {
            // At most 25 ancestors are walked, stopping at the window; the first DataGridRow,
            // ListBoxItem or TreeViewItem met decides from its DataContext.
            foreach (DependencyObject p in VisualTreeWalk.Ancestors(tb).Take(25))
            {
                if (p is DataGridRow || p is ListBoxItem || p is TreeViewItem)
                    return IsHeaderItem(((FrameworkElement)p).DataContext, out _);
                if (p is Window) break;
            }
            return false;
        }

        /// <summary>The item's Label property, normalized.</summary>
        internal static string ItemLabel(object i) =>
            Normalize(i.GetType().GetProperty("Label")?.GetValue(i)?.ToString());

        /// <summary>
        /// Whether a list item is a section header row, read from its IsHeaderRow or
        /// RowType property; topLevel is set for a top-level header.
        /// </summary>
        private static bool IsHeaderItem(object item, out bool topLevel)
        {
            topLevel = false;
            if (item == null) return false;
            Type type = item.GetType();
            // IsHeaderRow true or RowType "Header" is a top-level header, RowType "SubHeader" is a
            // header but not top-level, and anything else, null included, is no header.
            if (type.GetProperty("IsHeaderRow")?.GetValue(item) is bool b && b) { topLevel = true; return true; }
            string rowType = type.GetProperty("RowType")?.GetValue(item)?.ToString();
            if (rowType == "Header") { topLevel = true; return true; }
            return rowType == "SubHeader";
        }

        /// <summary>Name of the first named scrolling area containing the element.</summary>
        private static string AreaName(FrameworkElement fe) =>
            VisualTreeWalk.Ancestors(fe).OfType<FrameworkElement>()
                .FirstOrDefault(a => IsDialogName(a) &&
                    (a is ItemsControl || a is ScrollViewer))?.Name;

        /// <summary>
        /// Named ScrollViewers and named ItemsControls holding one, template parts excluded and
        /// each name once, offered in scrollTo warnings.
        /// </summary>
        private static IEnumerable<string> ScrollAreas(Window w) =>
            VisualTreeWalk.Descendants(w).OfType<FrameworkElement>()
                .Where(f => IsDialogName(f) &&
                            (f is ScrollViewer || (f is ItemsControl &&
                                VisualTreeWalk.Descendants(f).OfType<ScrollViewer>().Any())))
                .Select(f => f.Name).Distinct();

        // A template-internal name belongs to its template, which is shared by every
        // control using it; only elements the dialog itself declared are valid targets.
        private static bool IsDialogName(FrameworkElement f) =>
            !string.IsNullOrEmpty(f.Name) && f.TemplatedParent == null;

        /// <summary>
        /// Hides the text of every list row outside the named section, without changing
        /// the layout: text blocks are hidden and text boxes drawn transparent.
        /// </summary>
        private bool Isolate(Window w, string section)
        {
            string want = Normalize(section);
            // The section list is the first ItemsControl with at least one header item whose type
            // has a RowType property.
            ItemsControl list = VisualTreeWalk.Descendants(w).OfType<ItemsControl>()
                .FirstOrDefault(ic => ic.Items.Cast<object>().Any(i => IsHeaderItem(i, out _) && i.GetType().GetProperty("RowType") != null));
            if (list == null)
                return Problem("isolateSection: " + _req.WindowType + " has no list of section rows (it works in Project Options).");
            var items = list.Items.Cast<object>().ToList();
            // An exact header label is tried first; only if none is found is the first header
            // containing the text taken.
            int start = items.FindIndex(i => IsHeaderItem(i, out _) && string.Equals(ItemLabel(i), want, StringComparison.OrdinalIgnoreCase));
            bool exact = start >= 0;
            if (start < 0)
                start = items.FindIndex(i => IsHeaderItem(i, out _) && ItemLabel(i).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
            if (start < 0)
                return Problem($"isolateSection: no section header '{section}'. Sections: " +
                               $"{string.Join(", ", items.Where(i => { IsHeaderItem(i, out bool h); return h; }).Select(ItemLabel))}.");
            // An inexact header match is a Problem, which ends isolation under StrictMatch.
            if (!exact && !Problem($"isolateSection: no section header reads exactly '{section}'; " +
                                   $"used '{ItemLabel(items[start])}'.")) return false;
            // Whether the chosen header is top-level decides where its section ends.
            IsHeaderItem(items[start], out bool parent);
            int end = items.Count;
            // A top-level section runs to the next top-level header, passing sub-headers; a
            // sub-header section ends at the next header of either kind. E.g. rows [Header A, row,
            // SubHeader B, row, Header C]: A gives start 0, end 4; B gives start 2, end 4.
            for (int j = start + 1; j < items.Count; j++)
                if (IsHeaderItem(items[j], out bool h) && (h || !parent)) { end = j; break; }
            int hidden = 0, unbuilt = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (i >= start && i < end) continue;
                // A virtualizing list has containers only for realized rows; rows without one are
                // counted as unbuilt and left visible.
                if (!(list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement row)) { unbuilt++; continue; }
                foreach (var tb in VisualTreeWalk.Descendants(row).OfType<TextBlock>())
                    tb.Visibility = Visibility.Hidden; // keeps the layout slot, so nothing moves
                foreach (var tbox in VisualTreeWalk.Descendants(row).OfType<TextBox>())
                {
                    // Transparent text and caret leave the box itself as it is.
                    tbox.Foreground = Brushes.Transparent;
                    tbox.CaretBrush = Brushes.Transparent;
                }
                hidden++;
            }
            if (unbuilt > 0)
                Warnings.Add($"isolateSection: {unbuilt} rows were not built yet and could not be hidden.");
            // rows counts the section's own rows, header included; rowsHidden counts rows outside
            // it that were hidden.
            IsolatedSection = new JObject { ["section"] = ItemLabel(items[start]), ["rows"] = end - start, ["rowsHidden"] = hidden };
            w.UpdateLayout();
            return true;
        }

        /// <summary>
        /// Removes focus rectangles and access-key underlines from the shot.
        /// </summary>
        private void ClearFocusCues(Window w)
        {
            // No focus rectangle on any element.
            foreach (FrameworkElement e in VisualTreeWalk.Descendants(w).OfType<FrameworkElement>())
                e.FocusVisualStyle = null;
            // Take keyboard focus away and give it back, so the focused control redraws
            // without its cue.
            IInputElement keyboard = Keyboard.FocusedElement;
            var fe = keyboard as DependencyObject;
            // Focus is given back only when it was inside this dialog, so focus elsewhere is not
            // pulled back.
            bool hadFocus = fe != null && (ReferenceEquals(fe, w) || VisualTreeWalk.Ancestors(fe).Contains(w));
            Keyboard.ClearFocus();
            if (hadFocus && !(keyboard is GridSplitter)) keyboard.Focus(); // a splitter is left unfocused
            // With the system setting on, underlines are not forced off; only a warning is added.
            // Otherwise the internal property is set to false on the window.
            if (SystemParameters.KeyboardCues)
                Warnings.Add("Windows is set to always underline access keys (Settings > Accessibility > Keyboard), " +
                             "so the dialog's buttons show them. Turn that off for docs shots.");
            else if (ShowKeyboardCuesProperty != null)
                w.SetValue(ShowKeyboardCuesProperty, false);
            else
                Warnings.Add("Could not switch off access-key underlines: this version of WPF has no KeyboardNavigation.ShowKeyboardCuesProperty.");
        }

        private static Point SafePos(Visual v, Visual w)
        {
            // A visual not under w makes TransformToAncestor throw; it gets the largest point, so
            // it sorts after all others.
            try { return v.TransformToAncestor(w).Transform(new Point(0, 0)); }
            catch { return new Point(double.MaxValue, double.MaxValue); }
        }

        /// <summary>
        /// The distinct texts of the TextBlocks that are at least half shown inside the
        /// window's content and inside every scrolling ancestor, top to bottom and left
        /// to right, at most 600.
        /// </summary>
        private static List<string> CollectVisibleLabels(Window w)
        {
            var found = new List<(double y, double x, string text)>();
            FrameworkElement content = w.Content as FrameworkElement;
            // The content's bounds in window coordinates, or the whole window when Content is not
            // a FrameworkElement.
            Rect bounds = content == null
                ? new Rect(0, 0, w.ActualWidth, w.ActualHeight)
                : content.TransformToAncestor(w).TransformBounds(new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            foreach (TextBlock tb in VisualTreeWalk.Descendants(w).OfType<TextBlock>())
            {
                if (!tb.IsVisible || tb.ActualHeight < 1 || tb.ActualWidth < 1) continue;
                string text = Normalize(tb.Text);
                // Texts with no letter, such as numbers or symbols alone, are skipped.
                if (text.Length == 0 || !text.Any(char.IsLetter)) continue;
                Rect box;
                try { box = tb.TransformToAncestor(w).TransformBounds(new Rect(0, 0, tb.ActualWidth, tb.ActualHeight)); }
                catch { continue; } // not in this window's visual tree
                Rect shown = Rect.Intersect(box, bounds);
                // The visible rect is cut by each scrolling ancestor's viewport in turn, innermost
                // first, and the loop stops once nothing is left.
                foreach (ScrollViewer sv in VisualTreeWalk.Ancestors(tb).OfType<ScrollViewer>())
                {
                    if (shown.IsEmpty) break;
                    FrameworkElement extent = sv.Template?.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement ?? sv;
                    Rect viewport;
                    try { viewport = extent.TransformToAncestor(w).TransformBounds(new Rect(0, 0, extent.ActualWidth, extent.ActualHeight)); }
                    catch { shown = Rect.Empty; break; } // not in this window's visual tree: treat as fully clipped
                    shown.Intersect(viewport);
                }
                // E.g. a block 20 high stays with 10 units shown and is dropped with 9.
                if (shown.IsEmpty || shown.Height < box.Height / 2) continue;
                // Y is rounded so blocks on one line sort left to right despite sub-unit offsets.
                found.Add((Math.Round(box.Y), box.X, text));
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // seen.Add as a filter keeps the first occurrence of each text in reading order,
            // before the cap of 600.
            return found.OrderBy(f => f.y).ThenBy(f => f.x).Select(f => f.text).Where(seen.Add).Take(600).ToList();
        }
    }
}
