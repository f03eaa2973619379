/*
 * Isolates one ribbon tab on screen and captures it as a PNG, along with a JSON report and
 * warnings. Start runs Begin at once: it picks the tab, builds a Node tree of its panels and
 * items, resolves the requested items and starts a watchdog. After that, StageOpen, StageHide and
 * StageCapture each run as a separate dispatcher callback queued by Next, so layout can settle
 * between them. Every visual change registers an undo action in _restore, and Finish undoes all of
 * them on success, failure, timeout or Abort. Callers read Png, PixelWidth, PixelHeight, Report
 * and Warnings once Completion has completed.
 */
#pragma warning disable CS1591, SA1600, SA1309

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Windows;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>
    /// Revit's ribbon captured as an image of one tab.
    ///
    /// What this does:
    ///  - a tab is shown on its own: the tabs of the other products are removed, the
    ///    headers of the remaining foreign tabs and the buttons right of the tab row
    ///    are blanked (the WPF Visibility of their controls);
    ///  - items that were not asked to be kept are blanked, so only the kept ones show;
    ///  - a ribbon dropdown (a RibbonListButton) is opened by checking its
    ///    MenuToggleButton, and its popup window is copied into the image;
    ///  - every visibility and toggle value that was changed is put back by UndoChanges.
    /// </summary>
    internal sealed class RibbonCapture
    {
        // The tabs of the other products: they are removed from the image.
        private static readonly string[] Products = new[] { "ElectroBIM", "FireBIM", "DataBIM", "AquaBIM", "AeroBIM" };
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
        /// Finish, which is still in the middle of a dispatcher stage.
        /// </summary>
        private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly RibbonCaptureRequest _req;
        /// <summary>
        /// Undo actions in the order the changes were made; UndoChanges runs them last-first, and
        /// each one swallows its own exceptions.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();
        /// <summary>
        /// Nodes the request asks to keep (command, keep, openDropdown); when empty, StageHide
        /// blanks nothing inside the panels.
        /// </summary>
        private readonly List<Node> _kept = new List<Node>();
        /// <summary>
        /// Filled in StageHide and used by CropToHalf as the split point.
        /// </summary>
        private readonly List<RibbonTab> _keptTabs = new List<RibbonTab>();
        private DispatcherTimer _watchdog;
        private Dispatcher _dispatcher;
        /// <summary>
        /// Set by UndoChanges; from then on, queued stages and later Finish calls do nothing.
        /// </summary>
        private bool _finished;
        private RibbonControl _ribbon;
        private RibbonTab _tab;
        private Node _root;
        private Node _dropdown;                 // the dropdown to open, asked for or holding a kept item
        private bool _dropdownAll;              // asked to open: all its entries stay
        private TextBlock _fileText;            // the 'File' text of the application button
        private FrameworkElement _fileButton;

        public RibbonCapture(RibbonCaptureRequest req)
        {
            _req = req;
        }

        public Task Completion => _done.Task;

        /// <summary>
        /// Stays null on a dry run; PixelWidth and PixelHeight then stay 0.
        /// </summary>
        public byte[] Png { get; private set; }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public JObject Report { get; } = new JObject();

        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Prepare the capture and start the watchdog; the rest runs in dispatcher stages.</summary>
        public void Start()
        {
            // If Begin throws, for example on an unknown tab or item, the active-tab switch is
            // undone before the exception reaches the caller; errors in later stages go to
            // Completion instead.
            try { Begin(); }
            catch { UndoChanges(); throw; }
        }

        private void Begin()
        {
            // Kept so that Next and Abort can post back to the thread the capture started on.
            _dispatcher = Dispatcher.CurrentDispatcher;

            _ribbon = ComponentManager.Ribbon ?? throw new McpException(-32000, "Revit's ribbon is not available (ComponentManager.Ribbon is null).", null);

            var tabs = _ribbon.Tabs.Cast<RibbonTab>().ToList();
            // ?? binds tighter than ?:, so this throw covers only a named tab that matches no
            // title or Id; DefaultTab's result is checked on the next line.
            _tab = _req.Tab is null ? DefaultTab(tabs) : tabs.FirstOrDefault(t => Same(t.Title, _req.Tab) || Same(t.Id, _req.Tab))
                   ?? throw new McpException(-32602, $"No ribbon tab '{_req.Tab}'. Tabs: {string.Join(", ", tabs.Where(t => t.IsVisible).Select(t => Clean(t.Title)))}.", new JObject { ["kind"] = "TabNotFound" });
            // DefaultTab returns null only when no tab fits its rules and the ribbon has no active
            // tab.
            if (_tab is null) throw new McpException(-32602, "No tab is active: pass tab.", null);

            var active = _ribbon.ActiveTab;
            if (active != _tab)
            {
                _ribbon.ActiveTab = _tab;
                // The lambda captures the previously active tab, so UndoChanges switches back to
                // it.
                _restore.Add(() => { try { _ribbon.ActiveTab = active; } catch { } });
            }
            Report["tab"] = Clean(_tab.Title);

            // Built before any Resolve call, because Resolve searches _root.
            _root = BuildTree(_tab);

            if (_req.Command != null) _kept.Add(Resolve(_req.Command, "command"));
            foreach (var keep in _req.Keep) _kept.Add(Resolve(keep, "keep"));

            if (_req.OpenDropdown != null)
            {
                // Resolve throws on an unknown or ambiguous name, which ends Start through its
                // catch.
                _dropdown = Resolve(_req.OpenDropdown, "openDropdown");
                if (!(_dropdown.Item is RibbonListButton)) throw new McpException(-32602, $"openDropdown: '{_dropdown.Text}' is a {_dropdown.Kind}, not a dropdown.", null);
                // Marks that the whole dropdown was asked for, so StageHide leaves all of its
                // entries visible.
                _dropdownAll = true;
                _kept.Add(_dropdown);
            }
            // Without openDropdown, the parent of the first kept entry that sits in a
            // RibbonListButton becomes the dropdown to open.
            _dropdown ??= _kept.FirstOrDefault(n => n.InDropdown)?.Parent;
            // Only one popup can be open and captured, so every kept dropdown entry must share
            // that same parent.
            if (_kept.Any(n => n.InDropdown && !ReferenceEquals(n.Parent, _dropdown)))
                throw new McpException(-32602, "Only one dropdown can be open: the kept items are in different dropdowns.", null);

            // After Timeout, the tick fails the capture at Normal priority, which runs ahead of
            // stages queued at ApplicationIdle; UndoChanges stops the timer.
            _watchdog = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher)
            { Interval = _req.Timeout };
            _watchdog.Tick += (s, e) => Fail($"Timed out after {_req.Timeout.TotalSeconds:0} s.");
            _watchdog.Start();

            Next(StageOpen);
        }

        // ---------------------------------------------------------------------
        // Each stage runs in its own dispatcher turn, once the ribbon is idle,
        // optionally after a settle delay.

        private void Next(Action stage, int settleMs = 0)
        {
            // The stage is posted at ApplicationIdle, so pending layout and rendering run first;
            // with settleMs > 0, an idle-priority timer adds that delay on top.
            var d = _dispatcher;
            Action run = () =>
            {
                // A capture that has already finished (through Fail, Abort or the watchdog) must
                // not touch the ribbon again.
                if (_finished) return;
                try { stage(); }
                catch (Exception ex) { Fail(ex is McpException ? ex.Message : ex.GetType().Name + ": " + ex.Message); }
            };
            d.BeginInvoke(new Action(() =>
            {
                if (settleMs <= 0) { run(); return; }
                var t = new DispatcherTimer(DispatcherPriority.ApplicationIdle, d)
                { Interval = TimeSpan.FromMilliseconds(settleMs) };
                // Stopped on the first tick, so each stage runs once.
                t.Tick += (s, e) => { t.Stop(); run(); };
                t.Start();
            }), DispatcherPriority.ApplicationIdle);
        }

        // ---------------------------------------------------------------------

        private void StageOpen()
        {
            // Lays out the newly activated tab so that its controls exist before FindContainers
            // maps nodes to them.
            _ribbon.UpdateLayout();
            FindContainers();
            // Taken before the dropdown opens, so the reported state is the closed one.
            if (_req.Inspect != null) Report["inspect"] = InspectItem(Resolve(_req.Inspect, "inspect"));
            if (_dropdown != null)
            {
                var by = OpenDropdown(_dropdown);
                Report["dropdownOpenedBy"] = by;
                if (by is null) Warnings.Add("Could not open the dropdown '" + _dropdown.Text + "': its control has no MenuToggleButton, or checking it opened nothing. Pass inspect to see its controls.");
            }
            // The 300 ms delay gives the opened popup time to appear before StageHide searches for
            // its entries.
            Next(StageHide, 300);
        }

        /// <summary>
        /// Open a dropdown by checking its MenuToggleButton. Returns how it was opened,
        /// or null when there is no such button or no popup opened.
        /// </summary>
        private string OpenDropdown(Node n)
        {
            var container = n.Container;
            if (container is null) return null;
            // The toggle is matched by its runtime type name; the first such descendant is used.
            var toggle = VisualTreeWalk.Descendants(container).OfType<ToggleButton>()
                .FirstOrDefault(t => t.GetType().Name == "MenuToggleButton");
            if (toggle is null) return null;
            var was = toggle.IsChecked;
            toggle.IsChecked = true;
            // Only a previous value of true is restored as checked; null or false both restore to
            // unchecked.
            _restore.Add(() => { try { toggle.IsChecked = was == true; } catch { } });
            // Success is reported only if some Popup under the container reports IsOpen right
            // after the check.
            return VisualTreeWalk.Descendants(container).OfType<Popup>().Any(p => p.IsOpen) ? "MenuToggleButton.IsChecked" : null;
        }

        private void StageHide()
        {
            _ribbon.UpdateLayout();
            // Searched again because the opened popup's entries now have controls in their own
            // presentation source.
            FindContainers();

            var keep = new HashSet<Node>(_kept);          // Node has reference equality
            // Every ancestor of a kept node, such as its panel, row panel or dropdown; these are
            // walked into rather than hidden.
            var keepPath = new HashSet<Node>(_kept.SelectMany(Ancestry));
            var missing = new JArray();
            var hidden = new JArray();
            var wholeTab = _kept.Count == 0;

            // Blank the visual of every item that is neither kept nor holds a kept one.
            void Walk(Node n)
            {
                if (wholeTab) return;
                // Panels and holders of kept items are never hidden themselves: in a row panel
                // holding one kept button, only the row's other buttons are blanked.
                if (n.Item is RibbonPanel || keepPath.Contains(n))
                { foreach (var c in n.Children) Walk(c); return; }
                if (keep.Contains(n))
                {
                    // A kept dropdown shows only its kept entries, unless it was asked open as a whole.
                    if (n.Item is RibbonListButton && !(_dropdownAll && n == _dropdown)) foreach (var c in n.Children) Walk(c);
                    return;
                }
                if (n.Item is RibbonSeparator) return;
                // Entries of any other dropdown are skipped: their popup is not open, so there is
                // nothing on screen to blank.
                if (n.InDropdown && !ReferenceEquals(n.Parent, _dropdown)) return;
                // An item with no control cannot be blanked, so it is listed under
                // notFoundOnScreen instead.
                if (n.Container is null) { missing.Add(Describe(n)); return; }
                Hide(n.Container);
                hidden.Add(n.Text ?? n.Id);
            }
            Walk(_root);
            Report["hidden"] = hidden;
            if (missing.Count > 0)
            {
                Report["notFoundOnScreen"] = missing;
                Warnings.Add($"{missing.Count} items have no control on screen (a collapsed panel, or not built) and could not be hidden; see notFoundOnScreen.");
            }

            // The top of the highest visible panel. With no visible panel it is double.MaxValue,
            // so TabHeader's above-the-panels test then passes for any element.
            var panelTop = _root.Children.Where(p => p.Container != null && p.Container.IsVisible).Select(p => ScreenRect(p.Container).Top).DefaultIfEmpty(double.MaxValue).Min();

            // Tabs: the kept ones stay, merged ones are left alone, the other products'
            // tabs are removed and any other tab's header is blanked.
            var tabsShown = new JArray();

            foreach (var t in _ribbon.Tabs.Cast<RibbonTab>().Where(t => t.IsVisible).ToList())
            {
                var title = Clean(t.Title) ?? "";
                // The captured tab is always kept. Otherwise tabs match KeepTabs by title or Id
                // when that list is given, or else the title prefix that DefaultTab also uses.
                var keepTab = t == _tab || (_req.KeepTabs != null
                    ? _req.KeepTabs.Any(k => Same(t.Title, k) || Same(t.Id, k))
                    : title.StartsWith("AeroAquaBIM", StringComparison.OrdinalIgnoreCase));
                if (keepTab) { _keptTabs.Add(t); tabsShown.Add(new JObject { ["title"] = title, ["shown"] = "kept" }); continue; }
                // A merged contextual tab's panels are already in the tree from BuildTree, so the
                // tab itself is left unchanged.
                if (Merged(t)) { tabsShown.Add(new JObject { ["title"] = title, ["shown"] = "merged: its panels are on this tab" }); continue; }

                // Another product's tab is removed from the ribbon, not just blanked.
                if (Products.Any(pr => title.StartsWith(pr, StringComparison.OrdinalIgnoreCase)))
                {
                    var tab = t;
                    // This changes the RibbonTab model rather than an element's Visibility; only
                    // visible tabs reach here, so the undo sets true.
                    t.IsVisible = false;
                    _restore.Add(() => { try { tab.IsVisible = true; } catch { } });
                    tabsShown.Add(new JObject { ["title"] = title, ["shown"] = "removed" });
                    continue;
                }

                var header = TabHeader(t, panelTop);
                // Visibility.Hidden keeps the header's space, so the remaining headers do not
                // move.
                if (header != null) Hide(header);
                tabsShown.Add(new JObject { ["title"] = title, ["shown"] = header != null ? "blanked" : "header not found" });
            }
            Report["tabs"] = tabsShown;

            // The buttons of the tab row right of the last tab header, above the panels.
            var lastHeader = _ribbon.Tabs.Cast<RibbonTab>().Where(t => t.IsVisible).Select(t => TabHeader(t, panelTop)).LastOrDefault(h => h != null);
            if (lastHeader != null)
            {
                var tabsRight = ScreenRect(lastHeader).Right;
                // A row button starts at or right of the last header and ends above the panels,
                // with a 1 px tolerance.
                var rowButtons = VisualTreeWalk.Descendants(_ribbon).OfType<ButtonBase>()
                    .Where(b => b.IsVisible && b.ActualWidth > 0 && ScreenRect(b).Bottom <= panelTop + 1 && ScreenRect(b).Left >= tabsRight)
                    .Where(b => !VisualTreeWalk.Ancestors(b).OfType<ButtonBase>().Any())
                    .ToList();
                foreach (var b in rowButtons) Hide(b);
                if (rowButtons.Count > 0) Report["tabRowButtonsHidden"] = rowButtons.Count;
            }
            FindFileButton();
            if (_req.HideFileText) HideFileText();

            // Laid out again, with a 300 ms settle, so the blanked elements are gone before
            // PrintWindow copies the pixels.
            _ribbon.UpdateLayout();
            Next(StageCapture, 300);
        }

        /// <summary>
        /// The application button, found by its 'File' text; its top can raise the top of the crop.
        /// </summary>
        private void FindFileButton()
        {
            // Falls back to "File" when the ribbon reports no text; matching ignores case and
            // extra whitespace.
            var fileText = Clean(_ribbon.ApplicationMenuButtonText) ?? "File";
            _fileText = VisualTreeWalk.Descendants(_ribbon).OfType<TextBlock>().FirstOrDefault(t => t.IsVisible && string.Equals(Clean(t.Text), fileText, StringComparison.OrdinalIgnoreCase));
            if (_fileText == null) return;
            // The control is the nearest ButtonBase ancestor, or else the first ancestor at least
            // 4 px taller than the text.
            _fileButton = VisualTreeWalk.Ancestors(_fileText).OfType<ButtonBase>().FirstOrDefault()
                       ?? VisualTreeWalk.Ancestors(_fileText).OfType<FrameworkElement>().FirstOrDefault(a => a.ActualHeight >= _fileText.ActualHeight + 4);
        }

        private void HideFileText()
        {
            if (_fileText != null) Hide(_fileText);
            else Warnings.Add("hideFileText: no '" + (Clean(_ribbon.ApplicationMenuButtonText) ?? "File") + "' text found in the ribbon.");
        }

        private void Hide(UIElement e)
        {
            // ReadLocalValue records whether a local value existed. The undo clears the value when
            // there was none, so styles and bindings apply again instead of being pinned.
            var was = e.ReadLocalValue(UIElement.VisibilityProperty);
            // Hidden rather than Collapsed keeps layout unchanged, so the rectangles measured for
            // the crop stay valid.
            e.Visibility = Visibility.Hidden;
            _restore.Add(() =>
            {
                try { if (was == DependencyProperty.UnsetValue) e.ClearValue(UIElement.VisibilityProperty); else e.SetValue(UIElement.VisibilityProperty, was); }
                catch { }
            });
        }

        private void StageCapture()
        {
            // The GetAncestor flag that asks for the root window, whose frame bounds limit the
            // crop's left edge.
            const uint GaRoot = 2;

            var ribbonRect = ScreenRect(_ribbon);
            var panelRects = _root.Children.Where(p => p.Container != null && p.Container.IsVisible).Select(p => ScreenRect(p.Container)).ToList();
            if (panelRects.Count == 0) throw new McpException(-32000, "No panel of tab '" + Clean(_tab.Title) + "' is on screen.", null);
            // The crop spans the visible panels: the right and bottom edges are the largest, and
            // panelTop is the smallest top.
            var right = panelRects.Max(r => r.Right);
            var bottom = panelRects.Max(r => r.Bottom);
            var panelBottom = bottom;
            var panelTop = panelRects.Min(r => r.Top);

            // The right edge also covers every visible tab header.
            foreach (var t in _ribbon.Tabs.Cast<RibbonTab>().Where(t => t.IsVisible))
            {
                var h = TabHeader(t, panelTop);
                if (h != null) right = Math.Max(right, ScreenRect(h).Right);
            }

            // An open dropdown is its own window: its rect comes from its HwndSource.
            Rect popupRect = Rect.Empty;
            HwndSource popup = null;
            if (_dropdown != null)
            {
                // The popup's window is found through the first visible entry control; if that
                // control shares the ribbon's own source, no separate window is open.
                var dropdownContainer = _dropdown.Children.Select(c => c.Container).FirstOrDefault(c => c != null && c.IsVisible);
                var src = dropdownContainer == null ? null : PresentationSource.FromVisual(dropdownContainer) as HwndSource;
                if (src != null && !ReferenceEquals(src, PresentationSource.FromVisual(_ribbon)))
                {
                    popup = src;
                    popupRect = WindowRect(src.Handle);
                    // The crop grows to include the popup's window rectangle.
                    bottom = Math.Max(bottom, popupRect.Bottom);
                    right = Math.Max(right, popupRect.Right);
                }
                else Warnings.Add("The dropdown's entries are not on screen: the image shows the ribbon without the open list.");
            }

            // Left: the ribbon, but not outside the main window's frame.
            var left = ribbonRect.Left;
            var ribbonHwnd = ((HwndSource)PresentationSource.FromVisual(_ribbon)).Handle;
            var frame = CaptureNative.FrameBounds(CaptureNative.GetAncestor(ribbonHwnd, GaRoot));
            // The crop's left edge is never left of the main window's frame, when FrameBounds
            // gives one.
            if (frame.HasValue) left = Math.Max(left, (double)frame.Value.Left);

            var top = ribbonRect.Top;
            if (_fileButton != null)
            {
                var fb = ScreenRect(_fileButton);
                Report["fileButton"] = new JArray((int)fb.Left, (int)fb.Top, (int)fb.Width, (int)fb.Height);
                // Screen y grows downward, so this moves the top edge down to the file button and
                // trims the rows above it. Example: ribbon top 100, button top 130, panelTop 160
                // gives a top of 130.
                if (fb.Top > top && fb.Top < panelTop) top = fb.Top;
            }

            bottom = Math.Max(bottom, panelBottom + 1);   // the separator's one pixel row
            if (_req.Half != RibbonHalf.Full) CropToHalf(panelTop, popupRect, ref left, ref right);
            // Edges are rounded separately: left 10.4 and right 500.6 give X = 10 and width =
            // Round(490.2) = 490.
            var crop = new Int32Rect((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(right - left), (int)Math.Round(bottom - top));

            Report["crop"] = new JObject { ["left"] = crop.X, ["top"] = crop.Y, ["width"] = crop.Width, ["height"] = crop.Height };
            // Taken before Finish closes the popup, so the entries' rectangles can still be
            // measured.
            Report["items"] = DescribeTree(_root);                 // while the popup's visuals still exist

            if (!_req.DryRun)
            {
                // Transparent white, then the ribbon; everything below the panels is cleared
                // again before the dropdown's window is copied on top.
                var pixels = new byte[crop.Width * crop.Height * 4];
                for (int p = 0; p < pixels.Length; p += 4)
                {
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = 255;
                    pixels[p + 3] = 0;
                }
                Blit(pixels, crop, ribbonHwnd);
                // The first canvas row below the panels' bottom row. With panelBottom 250 and
                // crop.Y 100, clearing starts at row 151, wiping whatever of the main window was
                // copied below the ribbon.
                var firstClearRow = (int)Math.Round(panelBottom + 1 - crop.Y);
                for (int p = Math.Max(0, firstClearRow) * crop.Width * 4; p < pixels.Length; p += 4)
                {
                    pixels[p] = pixels[p + 1] = pixels[p + 2] = 255;
                    pixels[p + 3] = 0;
                }
                // Copied after the clearing, so the popup's rows below the panels survive.
                if (popup != null) Blit(pixels, crop, popup.Handle);
                PixelWidth = crop.Width;
                PixelHeight = crop.Height;
                Png = CaptureImage.EncodePng(pixels, crop.Width, crop.Height);
            }

            Finish(null);
        }

        /// <summary>Keep one half of the crop, split at the kept tabs' headers.</summary>
        private void CropToHalf(double panelTop, Rect popupRect, ref double left, ref double right)
        {
            // Each kept tab's header rectangle, found above panelTop.
            var headers = _keptTabs.Select(t => TabHeader(t, panelTop)).Where(h => h != null).Select(ScreenRect).ToList();
            if (headers.Count == 0)
            {
                Warnings.Add("half: no tab header of AeroAquaBIM was found to split the tab at, so the image is the whole tab.");
                return;
            }
            // Left ends one pixel inside the rightmost header's right edge; Right starts one pixel
            // inside the leftmost header's left edge. With headers spanning 400–520, Left keeps x
            // ≤ 519 and Right keeps x ≥ 401.
            if (_req.Half == RibbonHalf.Left) right = headers.Max(h => h.Right) - 1;
            else left = headers.Min(h => h.Left) + 1;
            Report["half"] = _req.Half.ToString().ToLowerInvariant();

            // Nothing kept may be cut in two.
            double cropLeft = left, cropRight = right;
            // A 1 px tolerance on each side matches the one-pixel trim above.
            bool Inside(Rect x) => x.Left >= cropLeft - 1 && x.Right <= cropRight + 1;
            var cut = _kept.Where(n => n.Container != null && n.Container.IsVisible && !Inside(ScreenRect(n.Container)))
                .Select(n => n.Text ?? n.Id).ToList();
            if (!popupRect.IsEmpty && !Inside(popupRect)) cut.Add("the open dropdown");
            if (cut.Count > 0)
            {
                var rest = _req.Half == RibbonHalf.Left ? "right" : "left";
                Warnings.Add($"half {Report["half"]}: {string.Join(", ", cut)} is not wholly inside this half; use half {rest}.");
            }
        }

        /// <summary>Copy a window's pixels into the canvas, clipped to the crop.</summary>
        private static void Blit(byte[] canvas, Int32Rect crop, nint hwnd)
        {
            // PrintWindowPixels gives the window's pixels at four bytes each, plus its screen
            // position.
            var source = CaptureNative.PrintWindowPixels(hwnd, out int width, out int height, out int windowLeft, out int windowTop);
            for (int row = 0; row < height; row++)
            {
                int y = windowTop + row - crop.Y;
                if (y < 0 || y >= crop.Height) continue;
                // Only the columns that overlap the crop are copied. With crop.X 100 and width
                // 300, and a window at left 80 that is 500 wide, columns 20 to 319 of the window
                // go to canvas column 0 onward.
                int first = Math.Max(0, crop.X - windowLeft);
                int last = Math.Min(width, crop.X + crop.Width - windowLeft);
                if (last <= first) continue;
                Buffer.BlockCopy(source, (row * width + first) * 4, canvas, (y * crop.Width + (windowLeft + first - crop.X)) * 4, (last - first) * 4);
            }
        }

        private void Finish(string error)
        {
            // Only the first Finish counts; for example, a watchdog tick that comes after a
            // completed capture changes nothing.
            if (_finished) return;
            UndoChanges();
            // On failure, the exception carries the warnings collected so far.
            if (error is null) _done.TrySetResult(true);
            else _done.TrySetException(new McpException(-32000, error, new JObject { ["kind"] = "CaptureFailed", ["warnings"] = new JArray(Warnings) }));
        }

        private void Fail(string message) => Finish("capture_ribbon: " + message);

        /// <summary>Give back whatever was changed, in reverse order.</summary>
        private void UndoChanges()
        {
            // Set first, so stages or ticks already queued return without acting while the undo
            // runs.
            _finished = true;
            _watchdog?.Stop();
            for (int i = _restore.Count - 1; i >= 0; i--)
            {
                try { _restore[i](); } catch { }
            }
            // Cleared so a second call restores nothing twice.
            _restore.Clear();
        }

        /// <summary>Get out of whatever this is in the middle of.</summary>
        public void Abort(string why)
        {
            // Can be called from another thread, because Fail runs on the capture's dispatcher.
            // Before Begin has set _dispatcher this does nothing.
            _dispatcher?.BeginInvoke(new Action(() => Fail(why)));
        }

        /// <summary>
        /// The visible non-contextual AeroAquaBIM tab that holds the asked command, else the
        /// first of those tabs (the active one first), else the active tab.
        /// </summary>
        private RibbonTab DefaultTab(List<RibbonTab> tabs)
        {
            // Candidates are visible, non-contextual tabs whose cleaned title starts with the
            // product prefix.
            static bool Wanted(RibbonTab t) => t != null && t.IsVisible && !t.IsContextualTab && (Clean(t.Title) ?? "").StartsWith("AeroAquaBIM", StringComparison.OrdinalIgnoreCase);

            // The active tab goes first, so it wins ties.
            var ordered = tabs.Where(Wanted).OrderBy(t => t == _ribbon.ActiveTab ? 0 : 1).ToList();

            // The last non-empty segment of the command path: "Panel > Button" gives "Button".
            var want = _req.Command?.Split('>').Select(Clean).LastOrDefault(x => x != "");
            if (want != null)
            {
                // A tree is built for each candidate tab. A tab matches when an item's Id equals
                // the whole command, or its text equals that last segment.
                var tab = ordered.FirstOrDefault(t => BuildTree(t).Self().Any(n => Same(n.Id, _req.Command) || Same(n.Text, want)));
                if (tab != null) return tab;
            }
            // Falls back to the active tab, which may itself be null.
            return ordered.FirstOrDefault() ?? _ribbon.ActiveTab;
        }

        /// <summary>
        /// A visible contextual tab merged into another tab: its panels are shown on that tab.
        /// </summary>
        private static bool Merged(RibbonTab t) => t.IsVisible && t.IsContextualTab && t.IsMergedContextualTab;

        private Node BuildTree(RibbonTab tab)
        {
            // The root stands for the tab; its Text and Id stay null because a RibbonTab is
            // neither a RibbonItem nor a RibbonPanel.
            var root = new Node { Item = tab, Panel = null };
            var panels = tab.Panels.Where(p => p.IsVisible).ToList();

            // A merged tab has no header of its own, but its panels are shown on the
            // non-contextual tab, so they belong to its tree.
            if (!tab.IsContextualTab) panels.AddRange(_ribbon.Tabs.Cast<RibbonTab>().Where(t => t != tab && Merged(t)).SelectMany(t => t.Panels.Where(p => p.IsVisible)));

            foreach (var panel in panels)
            {
                // The panel's title is copied down to every node beneath it by Add.
                var pn = new Node { Item = panel, Panel = Clean(panel.Source?.Title), Parent = root };
                root.Children.Add(pn);
                if (panel.Source != null)
                    foreach (var item in panel.Source.Items.Where(i => i.IsVisible)) Add(pn, item);
            }
            return root;
        }

        private static void Add(Node parent, RibbonItem item)
        {
            var n = new Node { Item = item, Panel = parent.Panel, Parent = parent };
            parent.Children.Add(n);
            // Only list buttons and row panels have children; any other item is a leaf. Hidden
            // children are skipped.
            System.Collections.IEnumerable kids =
                item is RibbonListButton lb ? lb.Items
                : item is RibbonRowPanel row ? row.Items : null;
            if (kids != null)
                foreach (var k in kids.OfType<RibbonItem>().Where(c => c.IsVisible)) Add(n, k);
        }

        /// <summary> The ancestors of this node, innermost first. </summary>
        private static IEnumerable<Node> Ancestry(Node n) { for (var p = n.Parent; p != null; p = p.Parent) yield return p; }

        /// <summary>
        /// An item by its Id, else by its text, optionally preceded by the texts of what
        /// holds it: 'Panel > Dropdown > Item'. Among several matches the one not inside a
        /// dropdown wins.
        /// </summary>
        private Node Resolve(string what, string param)
        {
            // Only ribbon items can be resolved, so panels and the tab root are never returned.
            var items = _root.Self().Where(n => n.Item is RibbonItem).ToList();
            var byId = items.Where(n => Same(n.Id, what)).ToList();
            // An Id wins only when exactly one item has it; otherwise matching falls back to text.
            if (byId.Count == 1) return byId[0];

            // Whitespace is cleaned and empty segments dropped; the last segment is the item's
            // text.
            var parts = what.Split('>').Select(Clean).Where(x => x.Length > 0).ToArray();
            var want = parts.Length == 0 ? "" : parts[parts.Length - 1];

            bool UnderPath(Node n)
            {
                // Holder texts are matched innermost-first against the ancestors, and non-matching
                // ancestors are skipped. So "Modify > Align" also finds Align in a row panel
                // inside Modify.
                int i = parts.Length - 2;
                for (var p = n.Parent; p != null && i >= 0; p = p.Parent)
                    if (string.Equals(p.Text, parts[i], StringComparison.OrdinalIgnoreCase)) i--;
                return i < 0;
            }

            var byText = items.Where(n => string.Equals(n.Text, want, StringComparison.OrdinalIgnoreCase) && UnderPath(n)).ToList();
            if (byText.Count == 1) return byText[0];
            var outside = byText.Where(n => !n.InDropdown).ToList();
            // Among several matches, a single one outside any dropdown is chosen.
            if (outside.Count == 1) return outside[0];

            // Each match is listed by its full path; Skip(1) drops the tab root, whose text is
            // null.
            if (byText.Count > 1)
                throw new McpException(-32602,
                    $"{param}: '{what}' names {byText.Count} items on tab '{Clean(_tab.Title)}'. Name what it is in, e.g. "
                    + string.Join("; ", byText.Select(n => "\"" + string.Join(" > ", Ancestry(n).Reverse().Skip(1).Select(a => a.Text).Append(n.Text)) + "\""))
                    + ".",
                    new JObject { ["kind"] = "AmbiguousItem" });
            throw new McpException(-32602,
                $"{param}: no item '{what}' on tab '{Clean(_tab.Title)}'. Items: "
                + string.Join("; ", items.Where(n => !string.IsNullOrEmpty(n.Text)).Select(n => (n.InDropdown ? n.Parent.Text + " > " : "") + n.Text))
                + ".",
                new JObject { ["kind"] = "ItemNotFound" });
        }

        /// <summary>
        /// Every presentation source's root is searched, so popups living in their own windows are
        /// covered too.
        /// </summary>
        private static List<Visual> AllRoots() => PresentationSource.CurrentSources.OfType<PresentationSource>().Select(s => s.RootVisual).OfType<Visual>().ToList();

        /// <summary>Find each node's control: the element whose DataContext is its item, a visible one first.</summary>
        private void FindContainers()
        {
            var roots = AllRoots();
            // Reference comparison keeps distinct items apart even if their Equals treats them as
            // equal.
            var wanted = new HashSet<object>(_root.Self().Select(n => n.Item), ReferenceEqualityComparer.Instance);
            var found = new Dictionary<object, FrameworkElement>(ReferenceEqualityComparer.Instance);
            foreach (var root in roots)
            {
                foreach (var fe in VisualTreeWalk.Descendants(root).OfType<FrameworkElement>())
                {
                    var item = fe.DataContext;
                    if (item == null || !wanted.Contains(item)) continue;
                    // The first control found for an item is kept, unless it is invisible and a
                    // later one is visible.
                    if (found.TryGetValue(item, out var had) && (had.IsVisible || !fe.IsVisible)) continue;
                    found[item] = fe;
                }
            }
            foreach (var n in _root.Self())
            {
                if (found.TryGetValue(n.Item, out var container)) n.Container = container;
            }
        }

        /// <summary>
        /// A tab's header: a visible descendant of the ribbon whose DataContext is the tab
        /// and which ends above the panels.
        /// </summary>
        private FrameworkElement TabHeader(RibbonTab tab, double panelTop)
        {
            foreach (var fe in VisualTreeWalk.Descendants(_ribbon).OfType<FrameworkElement>())
            {
                // The element must be visible, at least 1 px tall, and have the tab itself as
                // DataContext.
                if (!(ReferenceEquals(fe.DataContext, tab) && fe.IsVisible) || fe.ActualHeight < 1) continue;
                // The first such element that ends above the panels counts as the header; panel
                // content with the same DataContext sits lower.
                if (ScreenRect(fe).Bottom <= panelTop + 1) return fe;
            }
            return null;
        }

        private JArray DescribeTree(Node root)
        {
            var panels = new JArray();
            foreach (var panel in root.Children)
            {
                var o = Describe(panel);
                o["items"] = new JArray(panel.Children.Select(DescribeDeep));
                panels.Add(o);
            }
            return panels;
        }

        private JObject DescribeDeep(Node n)
        {
            var o = Describe(n);
            if (n.Children.Count > 0) o["items"] = new JArray(n.Children.Select(DescribeDeep));
            return o;
        }

        private JObject Describe(Node n)
        {
            var o = new JObject { ["text"] = n.Text, ["id"] = n.Id, ["kind"] = n.Kind };
            if (n.Container != null && n.Container.IsVisible)
            {
                var r = ScreenRect(n.Container);
                o["rect"] = new JArray((int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
            }
            else o["onScreen"] = false;
            return o;
        }

        /// <summary>An item's description plus the first levels of its control's visual tree.</summary>
        private JObject InspectItem(Node n)
        {
            var o = Describe(n);
            if (n.Container is null) return o;
            var lines = new JArray();

            void Walk(DependencyObject d, int depth)
            {
                // Stops below depth 7, and once more than 150 lines have been written.
                if (depth > 7 || lines.Count > 150) return;
                var state = "";
                foreach (var name in new[] { "IsDropDownOpen", "IsOpen", "IsChecked", "IsPressed" })
                {
                    // State is read by reflection from whichever of these property names the
                    // element's type has.
                    PropertyInfo prop = d.GetType().GetProperty(name);
                    if (prop != null) state += $" {name}={prop.GetValue(d)}";
                }
                var elementName = (d as FrameworkElement)?.Name;
                lines.Add(new string(' ', depth * 2) + d.GetType().FullName + (string.IsNullOrEmpty(elementName) ? "" : " #" + elementName) + state);
                var count = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < count; i++) Walk(VisualTreeHelper.GetChild(d, i), depth + 1);
            }

            Walk(n.Container, 0);
            o["visualTree"] = lines;
            return o;
        }

        private static Rect ScreenRect(FrameworkElement fe)
        {
            var topLeft = fe.PointToScreen(new Point(0, 0));
            var bottomRight = fe.PointToScreen(new Point(fe.ActualWidth, fe.ActualHeight));
            return new Rect(topLeft, bottomRight);
        }

        private static Rect WindowRect(nint hwnd)
        {
            CaptureNative.GetWindowRect(hwnd, out CaptureNative.RECT r);
            return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>
        /// Collapses whitespace runs, including newlines, to one space and trims: "Load\n Family "
        /// gives "Load Family".
        /// </summary>
        private static string Clean(string s) => s == null ? null : Regex.Replace(s, "\\s+", " ").Trim();

        /// <summary>
        /// Null never matches, not even another null.
        /// </summary>
        private static bool Same(string a, string b) => a != null && b != null && string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);

        private sealed class Node
        {
            public object Item;
            public string Panel;
            public Node Parent;
            public FrameworkElement Container;
            public List<Node> Children = new List<Node>();

            /// <summary>
            /// True only for the direct entries of a RibbonListButton.
            /// </summary>
            public bool InDropdown => Parent?.Item is RibbonListButton;

            public string Id => (Item as RibbonItem)?.Id ?? (Item as RibbonPanel)?.Source?.Id;

            /// <summary>
            /// A panel's text is its source's title.
            /// </summary>
            public string Text => Item is RibbonItem item ? Clean(item.Text) : Clean((Item as RibbonPanel)?.Source?.Title);

            public string Kind => Item.GetType().Name;

            /// <summary>This node and all below it, depth first.</summary>
            public IEnumerable<Node> Self()
            {
                yield return this;
                foreach (var c in Children)
                    foreach (var d in c.Self()) yield return d;
            }
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            /// <summary>
            /// Implements the interface method and hides object.Equals(object) instead of
            /// overriding it.
            /// </summary>
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);

            /// <summary>
            /// The identity hash, consistent with the reference comparison above.
            /// </summary>
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}

#pragma warning restore CS1591, SA1600, SA1309
