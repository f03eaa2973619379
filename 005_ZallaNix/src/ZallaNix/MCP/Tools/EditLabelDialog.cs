#if REVIT2024 || REVIT2025 || REVIT2026
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZallaNix.MCP.Tools
{
    /// <summary>The Edit Label dialog's controls, addressed by the ids the dialog's own code uses.</summary>
    internal sealed class EditLabelDialog
    {
        public const int IdOk = 1;
        public const int IdCancel = 2;
        public const int IdList = 2003;
        public const int IdGrid = 2030;
        public const int IdAdd = 2037;
        public const int IdRemove = 2034;
        public const int IdMoveUp = 2005;
        public const int IdMoveDown = 2006;
        public const int IdWrap = 2035;
        public const int IdCategory = 2044;

        public const string ColRowNumber = "Row Number";
        public const string ColName = "Parameter Name";
        public const string ColPrefix = "Prefix";
        public const string ColSample = "Sample Value";
        public const string ColSuffix = "Suffix";
        public const string ColBreak = "Line Break";
        public const string ColSpaces = "Spaces";

        public const int IdAddNew = 2019;
        public const int IdPropsSelect = 2586;
        public const int IdPropsName = 2041;
        public const int IdSharedGroup = 2462;
        public const int IdSharedList = 2461;

        private const int JournalWaitMs = 600;
        private const int StepTimeoutMs = 5000;

        private const int WM_CLOSE = 0x0010;
        private const int WM_GETTEXT = 0x000D;
        private const int WM_GETTEXTLENGTH = 0x000E;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_CHAR = 0x0102;
        private const int WM_COMMAND = 0x0111;
        private const int BM_GETCHECK = 0x00F0;
        private const int BM_CLICK = 0x00F5;
        private const int EM_SETSEL = 0x00B1;
        private const int LB_SETSEL = 0x0185;
        private const int LB_SETCURSEL = 0x0186;
        private const int LB_GETSEL = 0x0187;
        private const int LB_GETCURSEL = 0x0188;
        private const int LB_GETTEXT = 0x0189;
        private const int LB_GETTEXTLEN = 0x018A;
        private const int LB_GETCOUNT = 0x018B;
        private const int LB_GETSELCOUNT = 0x0190;
        private const int LB_GETITEMDATA = 0x0199;
        private const int LBN_SELCHANGE = 1;
        private const int CB_GETCOUNT = 0x0146;
        private const int CB_GETCURSEL = 0x0147;
        private const int CB_GETLBTEXT = 0x0148;
        private const int CB_GETLBTEXTLEN = 0x0149;
        private const int CB_SETCURSEL = 0x014E;
        private const int CBN_SELCHANGE = 1;
        private const int GW_OWNER = 4;
        private const int SMTO_ABORTIFHUNG = 2;
        private const int VK_LEFT = 0x25;
        private const int VK_UP = 0x26;
        private const int VK_RIGHT = 0x27;
        private const int VK_DOWN = 0x28;

        private static readonly string[] KnownColumnOrder =
            { ColRowNumber, ColName, ColSpaces, ColPrefix, ColSample, ColSuffix, ColBreak };

        public readonly IntPtr Dialog;
        private readonly IntPtr _grid;
        private readonly IntPtr _list;
        private readonly JournalTail _journal;
        private readonly HashSet<IntPtr> _windowsBefore;

        public int Row { get; private set; }
        public string RowParameter { get; private set; } = "";
        public string Column { get; private set; } = "";
        public readonly List<string> ColumnsSeen = new List<string>();
        public readonly List<string> Trace = new List<string>();

        private EditLabelDialog(IntPtr dialog, JournalTail journal, HashSet<IntPtr> windowsBefore)
        {
            Dialog = dialog;
            _grid = GetDlgItem(dialog, IdGrid);
            _list = GetDlgItem(dialog, IdList);
            _journal = journal;
            _windowsBefore = windowsBefore;
        }

        public static HashSet<IntPtr> SnapshotWindows()
        {
            var w = new HashSet<IntPtr>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) => { uint p; GetWindowThreadProcessId(h, out p); if (p == pid) w.Add(h); return true; }, IntPtr.Zero);
            return w;
        }

        /// <summary>
        /// The one place that decides a window is the Edit Label dialog: a visible #32770 in this
        /// process that holds the grid, the parameter list and the Add button under the dialog's
        /// own ids. Title, handle, size and position are not used.
        /// </summary>
        public static IntPtr FindDialog()
        {
            IntPtr found = IntPtr.Zero;
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                uint p; GetWindowThreadProcessId(h, out p);
                if (p != pid || !IsWindowVisible(h) || ClassOf(h) != "#32770") return true;
                if (ClassOf(GetDlgItem(h, IdGrid)) == "GXWND"
                    && ClassOf(GetDlgItem(h, IdList)) == "ListBox"
                    && GetDlgItem(h, IdAdd) != IntPtr.Zero)
                { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static EditLabelDialog WaitForOpen(string journalPath, HashSet<IntPtr> windowsBefore,
                                                  int timeoutMs, Func<string> other, out string otherWindow)
        {
            otherWindow = null;
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                IntPtr dialog = FindDialog();
                if (dialog != IntPtr.Zero)
                {
                    return new EditLabelDialog(dialog, new JournalTail(journalPath), windowsBefore);
                }
                // Not our dialog after a second and a half: report what opened instead of guessing.
                if (watch.ElapsedMilliseconds > 1500)
                {
                    otherWindow = other == null ? null : other();
                    if (otherWindow != null) return null;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public bool IsOpen => IsWindow(Dialog) && IsWindowVisible(Dialog);

        public string CheckControls()
        {
            var checks = new[] { (IdList, "ListBox"), (IdGrid, "GXWND"), (IdAdd, "Button"), (IdRemove, "Button"),
                                 (IdMoveUp, "Button"), (IdMoveDown, "Button"), (IdWrap, "Button"), (IdOk, "Button"),
                                 (IdCancel, "Button") };
            var wrong = checks.Where(e => ClassOf(GetDlgItem(Dialog, e.Item1)) != e.Item2)
                              .Select(e => $"{e.Item1} (expected {e.Item2}, found '{ClassOf(GetDlgItem(Dialog, e.Item1))}')").ToList();
            return wrong.Count == 0 ? null
                : $"the Edit Label dialog's controls are not the ones this tool knows: {string.Join(", ", wrong)}";
        }

        public sealed class Available { public int Index; public string Name; public long Id; }

        public List<Available> AvailableParameters()
        {
            var list = new List<Available>();
            int count = (int)Send(_list, LB_GETCOUNT, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < count; i++)
            {
                int n = (int)Send(_list, LB_GETTEXTLEN, (IntPtr)i, IntPtr.Zero);
                var sb = new StringBuilder(Math.Max(n, 0) + 2);
                SendMessageTimeoutSb(_list, LB_GETTEXT, (IntPtr)i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                long id = (long)Send(_list, LB_GETITEMDATA, (IntPtr)i, IntPtr.Zero);
                // The id is a 32-bit parameter element id; on a 64-bit Revit, sign-extend it.
                int id32 = unchecked((int)id);
                list.Add(new Available { Index = i, Name = sb.ToString(), Id = id32 });
            }
            return list;
        }

        /// <summary>The selectable items of the dialog's own "Filter list:" box. Empty when the
        /// combobox is not there.</summary>
        public List<string> CategoryFilters(out int selected)
        {
            var cb = GetDlgItem(Dialog, IdCategory);
            selected = (int)Send(cb, CB_GETCURSEL, IntPtr.Zero, IntPtr.Zero);
            var result = new List<string>();
            int count = (int)Send(cb, CB_GETCOUNT, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < count; i++)
            {
                int n = (int)Send(cb, CB_GETLBTEXTLEN, (IntPtr)i, IntPtr.Zero);
                var sb = new StringBuilder(Math.Max(n, 0) + 2);
                SendMessageTimeoutSb(cb, CB_GETLBTEXT, (IntPtr)i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                result.Add(sb.ToString());
            }
            return result;
        }

        /// <summary>Choose an item of the dialog's own "Filter list:" box and send the dialog the
        /// CBN_SELCHANGE that a user's choice would.</summary>
        public void SelectCategoryFilter(int index)
        {
            var cb = GetDlgItem(Dialog, IdCategory);
            Send(cb, CB_SETCURSEL, (IntPtr)index, IntPtr.Zero);
            Send(Dialog, WM_COMMAND, (IntPtr)((CBN_SELCHANGE << 16) | IdCategory), cb);
            _journal.Read();
        }

        public void AddParameter(Available item, int expectedRowCount)
        {
            // Verify the index still names this parameter -- an index from before a reload could
            // be another parameter.
            var now = AvailableParameters().Where(a => a.Id == item.Id).ToList();
            if (now.Count != 1)
                throw Fail("select", $"'{item.Name}' ({item.Id}) is {(now.Count == 0 ? "no longer" : "more than once")} in the parameter list");
            item = now[0];

            Send(_list, LB_SETSEL, IntPtr.Zero, (IntPtr)(-1));            // every item unselected ...
            Send(_list, LB_SETSEL, (IntPtr)1, (IntPtr)item.Index);        // ... then exactly this one
            // Tell the dialog the selection changed, as a click would.
            Send(Dialog, WM_COMMAND, (IntPtr)((LBN_SELCHANGE << 16) | IdList), _list);
            int selected = (int)Send(_list, LB_GETSELCOUNT, IntPtr.Zero, IntPtr.Zero);
            if (selected != 1 || (int)Send(_list, LB_GETSEL, (IntPtr)item.Index, IntPtr.Zero) <= 0
                || (int)Send(_list, LB_GETITEMDATA, (IntPtr)item.Index, IntPtr.Zero) != item.Id)
                throw Fail("select", $"could not select '{item.Name}' in the parameter list ({selected} selected)");
            Trace.Add($"list: selected '{item.Name}' ({item.Id})");

            PressButton(IdAdd, "Add -->");
            Row = 0; Column = "";
            if (!GoRow(expectedRowCount) || !SameName(RowParameter, item.Name))
                throw Fail("add", $"after Add --> for '{item.Name}', row {expectedRowCount} holds '{RowParameter}'");
        }

        /// <summary>
        /// Add one shared parameter through the dialog's own "Add..." button: it opens Parameter
        /// Properties, whose "Select..." button opens Shared Parameters; there the group and the
        /// parameter are chosen, and both dialogs are confirmed with OK.
        /// </summary>
        public void AddSharedParameter(string group, string name)
        {
            IntPtr props = IntPtr.Zero, shared = IntPtr.Zero;
            try
            {
                props = OpenOwned(Dialog, IdAddNew, "Add...",
                    h => GetDlgItem(h, IdPropsSelect) != IntPtr.Zero && GetDlgItem(h, IdPropsName) != IntPtr.Zero);
                shared = OpenOwned(props, IdPropsSelect, "Select...",
                    h => ClassOf(GetDlgItem(h, IdSharedList)) == "ListBox"
                      && ClassOf(GetDlgItem(h, IdSharedGroup)) == "ComboBox");

                var cb = GetDlgItem(shared, IdSharedGroup);
                var groups = ComboItems(cb);
                int g = groups.IndexOf(group ?? "");
                if (g < 0)
                    throw Fail("add parameter", "the Shared Parameters dialog has no group '" + group + "' (it lists: "
                        + string.Join(", ", groups) + ")");
                if ((int)Send(cb, CB_GETCURSEL, IntPtr.Zero, IntPtr.Zero) != g)
                {
                    Send(cb, CB_SETCURSEL, (IntPtr)g, IntPtr.Zero);
                    Send(shared, WM_COMMAND, (IntPtr)((CBN_SELCHANGE << 16) | IdSharedGroup), cb);
                }

                var list = GetDlgItem(shared, IdSharedList);
                var items = ListItems(list);
                int p = items.IndexOf(name);
                if (p < 0)
                    throw Fail("add parameter", "group '" + group + "' of the Shared Parameters dialog has no '" + name
                        + "' (it lists: " + string.Join(", ", items) + ")");
                Send(list, LB_SETCURSEL, (IntPtr)p, IntPtr.Zero);
                Send(shared, WM_COMMAND, (IntPtr)((LBN_SELCHANGE << 16) | IdSharedList), list);
                if ((int)Send(list, LB_GETCURSEL, IntPtr.Zero, IntPtr.Zero) != p)
                    throw Fail("add parameter", "could not select '" + name + "' in the Shared Parameters dialog");

                CloseOwned(shared, IdOk, "Shared Parameters OK");
                shared = IntPtr.Zero;
                var chosen = GetText(GetDlgItem(props, IdPropsName));
                if (chosen != name)
                    throw Fail("add parameter", "Parameter Properties shows '" + chosen + "', not '" + name + "'");
                CloseOwned(props, IdOk, "Parameter Properties OK");
                props = IntPtr.Zero;
                Trace.Add("added shared parameter '" + name + "' (group '" + group + "')");
            }
            finally
            {
                // Best effort only: whatever is left open is closed or cancelled.
                foreach (var d in new[] { shared, props })
                {
                    if (d == IntPtr.Zero || !IsWindow(d)) continue;
                    foreach (var owned in OwnedWindows(d)) PostMessage(owned, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    PostMessage(GetDlgItem(d, IdCancel), BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                    var watch = Stopwatch.StartNew();
                    while (IsWindow(d) && watch.ElapsedMilliseconds < 3000) Thread.Sleep(30);
                }
            }
        }

        /// <summary>Click a button and return the window owned by <paramref name="owner"/> that
        /// opens and passes <paramref name="isExpected"/>.</summary>
        private IntPtr OpenOwned(IntPtr owner, int buttonId, string what, Func<IntPtr, bool> isExpected)
        {
            IntPtr btn = GetDlgItem(owner, buttonId);
            if (btn == IntPtr.Zero || !IsWindowEnabled(btn))
                throw Fail("add parameter", what + " is missing or disabled");
            PostMessage(btn, BM_CLICK, IntPtr.Zero, IntPtr.Zero);       // posted: the dialog runs it as a modal loop
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 8000)
            {
                foreach (var w in OwnedWindows(owner))
                {
                    if (isExpected(w)) return w;
                    if (watch.ElapsedMilliseconds > 1000)
                        throw Fail("add parameter", what + " opened " + Describe(w));
                }
                Thread.Sleep(30);
            }
            throw Fail("add parameter", what + " did not open its dialog");
        }

        private void CloseOwned(IntPtr dlg, int buttonId, string what)
        {
            PostMessage(GetDlgItem(dlg, buttonId), BM_CLICK, IntPtr.Zero, IntPtr.Zero);
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 8000)
            {
                if (!IsWindow(dlg)) return;
                // Only windows owned by this dialog count: a bare scan for visible #32770 windows
                // would also see the Edit Label dialog this tool is editing.
                foreach (var w in OwnedWindows(dlg))
                    if (watch.ElapsedMilliseconds > 300)
                        throw Fail("add parameter", what + ": Revit showed " + Describe(w));
                Thread.Sleep(30);
            }
            throw Fail("add parameter", what + " did not close its dialog");
        }

        private delegate bool EnumProc(IntPtr h, IntPtr l);

        private static List<IntPtr> OwnedWindows(IntPtr owner)
        {
            var all = new List<IntPtr>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                uint p; GetWindowThreadProcessId(h, out p);
                if (p == pid && IsWindowVisible(h) && GetWindow(h, GW_OWNER) == owner) all.Add(h);
                return true;
            }, IntPtr.Zero);
            return all;
        }

        private static List<string> ComboItems(IntPtr cb)
        {
            var o = new List<string>();
            int n = (int)Send(cb, CB_GETCOUNT, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(cb, CB_GETLBTEXTLEN, (IntPtr)i, IntPtr.Zero);
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(cb, CB_GETLBTEXT, (IntPtr)i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                o.Add(sb.ToString());
            }
            return o;
        }

        private static List<string> ListItems(IntPtr lb)
        {
            var o = new List<string>();
            int n = (int)Send(lb, LB_GETCOUNT, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(lb, LB_GETTEXTLEN, (IntPtr)i, IntPtr.Zero);
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(lb, LB_GETTEXT, (IntPtr)i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                o.Add(sb.ToString());
            }
            return o;
        }

        /// <summary>Press a navigation key in the grid; true when the journal shows the current cell moved.</summary>
        private bool Key(int vk)
        {
            SendKey(_grid, vk);
            return ApplyJournal(out _, evs => evs.Any(e => e.Kind == "MoveCurrentCell"), JournalWaitMs);
        }

        /// <summary>Read the journal until <paramref name="until"/> holds or the wait is over, tracking
        /// the current cell; true when the row or column changed.</summary>
        private bool ApplyJournal(out List<JournalEvent> events, Func<List<JournalEvent>, bool> until, int waitMs)
        {
            events = new List<JournalEvent>();
            bool moved = false;
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var read = _journal.Read();
                foreach (var e in read)
                {
                    if (e.Kind != "MoveCurrentCell" || e.Args.Count < 2) continue;
                    ParseRow(e.Args[0], out int row, out string name);
                    if (row != Row || e.Args[1] != Column) moved = true;
                    Row = row;
                    RowParameter = name;
                    Column = e.Args[1];
                    if (!ColumnsSeen.Contains(Column)) ColumnsSeen.Add(Column);
                }
                events.AddRange(read);
                if (until(events) || watch.ElapsedMilliseconds >= waitMs) return moved;
                Thread.Sleep(15);
            }
        }

        private static void ParseRow(string s, out int row, out string name)
        {
            int dash = s.IndexOf(" - ", StringComparison.Ordinal);
            row = 0;
            name = s;
            if (dash > 0 && int.TryParse(s.Substring(0, dash), out int number))
            {
                row = number;
                name = s.Substring(dash + 3);
            }
        }

        public bool GoTop()
        {
            Row = 0; Column = "";
            foreach (int vk in new[] { VK_DOWN, VK_UP, VK_RIGHT, VK_LEFT })
                if (Key(vk) && Row > 0) break;
            if (Row == 0) return false;
            for (int i = 0; i < 200 && Row > 1; i++)
                if (!Key(VK_UP)) break;
            return Row == 1;
        }

        public int CountRows()
        {
            if (Row == 0 && !GoTop()) return 0;
            OffBreakColumn();
            for (int i = 0; i < 200; i++)
                if (!Key(VK_DOWN)) break;
            return Row;
        }

        public bool GoRow(int target)
        {
            if (Row == 0 && !GoTop()) return false;
            if (target != Row) OffBreakColumn();
            for (int i = 0; i < 400 && Row != target; i++)
                if (!Key(Row < target ? VK_DOWN : VK_UP)) break;
            return Row == target;
        }

        private void OffBreakColumn()
        {
            if (Column == ColBreak) GoColumn(ColPrefix);
        }

        public bool GoColumn(string name)
        {
            if (Column == name) return true;
            int from = Array.IndexOf(KnownColumnOrder, Column);
            int to = Array.IndexOf(KnownColumnOrder, name);
            int[] directions = from >= 0 && to >= 0
                ? new[] { to < from ? VK_LEFT : VK_RIGHT }
                : new[] { VK_RIGHT, VK_LEFT };
            foreach (int vk in directions)
                for (int i = 0; i < 12 && Column != name; i++)
                    if (!Key(vk)) break;
            return Column == name;
        }

        public void Go(int row, string column)
        {
            if (!GoRow(row))
                throw Fail("navigate", $"could not reach row {row} (the current row is {Row})");
            if (!GoColumn(column))
                throw Fail("navigate", $"could not reach column '{column}' in row {row}; the grid's columns seen are {string.Join(", ", ColumnsSeen)}");
        }

        private IntPtr Editor() => FindChildByClass(_grid, "GXEDIT");

        public string CellText(int row, string column)
        {
            Go(row, column);
            IntPtr editor = Editor();
            if (editor == IntPtr.Zero)
                throw Fail("read", $"the grid has no text editor at row {row}, {column}");
            return GetText(editor);
        }

        public void SetCellText(int row, string column, string text)
        {
            if (text.Any(c => c < ' '))
                throw Fail("write", $"{column} text for row {row} contains a control character");
            if (CellText(row, column) == text) return;

            SendChar(_grid, 'x');                      // typing starts the grid's editor
            IntPtr editor = Editor();
            if (editor == IntPtr.Zero || GetText(editor) != "x")
                throw Fail("write", $"typing into row {row}, {column} did not start an edit");
            Send(editor, EM_SETSEL, IntPtr.Zero, (IntPtr)(-1));
            SendChar(editor, '\b');
            foreach (char c in text) SendChar(editor, c);
            if (GetText(editor) != text)
                throw Fail("write", $"row {row}, {column}: the editor holds '{GetText(editor)}' instead of '{text}'");

            string committed = CommitEdit(row, column);
            if (committed != text)
                throw Fail("write", $"row {row}, {column}: Revit committed '{committed}' instead of '{text}'");
            Trace.Add($"row {row} {column} = '{text}'");
        }

        /// <summary>Leave the cell so the grid commits the edit; the value the journal reports, or null.</summary>
        private string CommitEdit(int row, string column)
        {
            foreach (int vk in new[] { VK_RIGHT, VK_LEFT, VK_DOWN, VK_UP })
            {
                SendKey(_grid, vk);
                string value = null;
                ApplyJournal(out var events, e => EditThenMove(e, row, column), JournalWaitMs);
                foreach (var ev in events)
                    if (IsEditOf(ev, row, column)) value = ev.Args[2];
                if (value != null) return value;
            }
            return null;
        }

        private static bool IsEditOf(JournalEvent ev, int row, string column)
            => ev.Kind == "PartialEdit" && ev.Args.Count >= 3 && ev.Args[1] == column && RowNumber(ev.Args[0]) == row;

        private static bool EditThenMove(List<JournalEvent> evs, int row, string column)
        {
            int edit = evs.FindIndex(ev => IsEditOf(ev, row, column));
            return edit >= 0 && evs.Skip(edit + 1).Any(ev => ev.Kind == "MoveCurrentCell");
        }

        private static int RowNumber(string s)
        {
            ParseRow(s, out int row, out _);
            return row;
        }

        private bool ToggleBreak(int row)
        {
            Go(row, ColBreak);
            SendChar(_grid, ' ');
            ApplyJournal(out var events, e => EditThenMove(e, row, ColBreak), JournalWaitMs);
            foreach (var ev in events)
                if (IsEditOf(ev, row, ColBreak)) return YesNo(ev.Args[2], row);
            throw Fail("break", $"toggling Break on row {row} was not reported by Revit");
        }

        private bool YesNo(string v, int row)
        {
            if (string.Equals(v, "Yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "No", StringComparison.OrdinalIgnoreCase)) return false;
            throw Fail("break", $"Break on row {row} reported '{v}', not Yes / No");
        }

        public bool HasBreak(int row)
        {
            Go(row, ColPrefix);
            return GoColumn(ColBreak);
        }

        public bool GetBreak(int row)
        {
            bool first = ToggleBreak(row);
            bool second = ToggleBreak(row);
            if (first == second) throw Fail("break", $"Break on row {row} did not toggle");
            return second;
        }

        public void SetBreak(int row, bool on)
        {
            bool now = ToggleBreak(row);
            if (now != on) now = ToggleBreak(row);
            if (now != on) throw Fail("break", $"Break on row {row} could not be set to {(on ? "on" : "off")}");
            Trace.Add($"row {row} break = {on}");
        }

        public void RemoveRow(int row, int rowCountBefore)
        {
            Go(row, ColPrefix);
            string name = RowParameter;
            PressButton(IdRemove, "<-- Remove");
            Row = 0; Column = "";
            int count = CountRows();
            if (count != rowCountBefore - 1)
                throw Fail("remove", $"removing row {row} ('{name}') left {count} rows, expected {rowCountBefore - 1}");
            Trace.Add($"removed row {row} '{name}'");
        }

        public void MoveRowUp(int row)
        {
            Go(row, ColPrefix);
            string name = RowParameter;
            PressButton(IdMoveUp, "Move Up");
            Row = 0; Column = "";
            if (!GoRow(row - 1) || !SameName(RowParameter, name))
                throw Fail("move", $"Move Up on row {row} ('{name}') did not put it on row {row - 1} (found '{RowParameter}')");
        }

        public bool Wrap
        {
            get => (int)Send(GetDlgItem(Dialog, IdWrap), BM_GETCHECK, IntPtr.Zero, IntPtr.Zero) == 1;
            set
            {
                if (Wrap == value) return;
                PressButton(IdWrap, "Wrap between parameters only");
                if (Wrap != value) throw Fail("wrap", "the Wrap between parameters only checkbox did not change");
            }
        }

        private void PressButton(int id, string what)
        {
            IntPtr btn = GetDlgItem(Dialog, id);
            if (btn == IntPtr.Zero) throw Fail("button", $"the dialog has no {what} button ({id})");
            if (!IsWindowEnabled(btn)) throw Fail("button", what + " is disabled");
            if (!SendTimeout(btn, BM_CLICK, IntPtr.Zero, IntPtr.Zero, StepTimeoutMs))
                throw Fail("button", what + " did not return" + PopupSuffix());
            string popup = NewPopup();
            if (popup != null) throw Fail("button", what + " opened a message: " + popup);
            Trace.Add("pressed " + what);
        }

        /// <summary>Press OK; null when the dialog closed, otherwise what stopped it.</summary>
        public string PressOk(int timeoutMs)
        {
            IntPtr ok = GetDlgItem(Dialog, IdOk);
            PostMessage(ok, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                string popup = NewPopup();
                if (popup != null) return popup;
                if (!IsWindow(Dialog)) return null;
                Thread.Sleep(50);
            }
            return IsWindow(Dialog) ? "the dialog did not close after OK" : null;
        }

        public bool Cancel(int timeoutMs = 5000)
        {
            DismissPopups();
            if (!IsWindow(Dialog)) return true;
            PostMessage(GetDlgItem(Dialog, IdCancel), BM_CLICK, IntPtr.Zero, IntPtr.Zero);
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (!IsWindow(Dialog)) return true;
                DismissPopups();
                Thread.Sleep(50);
            }
            PostMessage(Dialog, WM_COMMAND, (IntPtr)IdCancel, IntPtr.Zero);
            Thread.Sleep(500);
            return !IsWindow(Dialog);
        }

        public string NewPopup()
        {
            foreach (var w in NewPopupWindows()) return Describe(w);
            return null;
        }

        private List<IntPtr> NewPopupWindows()
        {
            var found = new List<IntPtr>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                uint p; GetWindowThreadProcessId(h, out p);
                if (p == pid && h != Dialog && IsWindowVisible(h) && !_windowsBefore.Contains(h)
                    && (ClassOf(h) == "#32770" || GetWindow(h, GW_OWNER) == Dialog))
                    found.Add(h);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public List<string> DismissPopups()
        {
            var seen = new List<string>();
            for (int round = 0; round < 5; round++)
            {
                var popups = NewPopupWindows();
                if (popups.Count == 0) break;
                foreach (var w in popups)
                {
                    seen.Add(Describe(w));
                    IntPtr cancel = GetDlgItem(w, IdCancel);
                    if (cancel != IntPtr.Zero && IsWindowEnabled(cancel))
                        PostMessage(cancel, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                    else
                        PostMessage(w, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                Thread.Sleep(300);
            }
            return seen;
        }

        private string PopupSuffix()
        {
            string popup = NewPopup();
            return popup == null ? "" : " (a message is open: " + popup + ")";
        }

        private static string Describe(IntPtr h)
        {
            var texts = new List<string>();
            EnumChildWindows(h, (c, l) =>
            {
                string cls = ClassOf(c);
                if ((cls == "Static" || cls == "Edit" || cls == "Button" || cls.StartsWith("DirectUI")) && IsWindowVisible(c))
                {
                    string t = GetText(c).Trim();
                    if (t.Length > 0 && texts.Count < 12) texts.Add(t);
                }
                return true;
            }, IntPtr.Zero);
            return "'" + GetText(h) + "'" + (texts.Count > 0 ? ": " + string.Join(" | ", texts) : "");
        }

        public EditLabelException Fail(string step, string message) => new EditLabelException(step, message);

        private static bool SameName(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);

        private static IntPtr Send(IntPtr h, int msg, IntPtr w, IntPtr l)
        {
            SendMessageTimeout(h, msg, w, l, SMTO_ABORTIFHUNG, StepTimeoutMs, out IntPtr result);
            return result;
        }

        private static bool SendTimeout(IntPtr h, int msg, IntPtr w, IntPtr l, int ms)
        {
            return SendMessageTimeout(h, msg, w, l, SMTO_ABORTIFHUNG, ms, out _) != IntPtr.Zero;
        }

        private void SendKey(IntPtr h, int vk)
        {
            if (!SendTimeout(h, WM_KEYDOWN, (IntPtr)vk, (IntPtr)1, StepTimeoutMs))
                throw Fail("key", $"the grid did not answer key {vk}" + PopupSuffix());
            SendTimeout(h, WM_KEYUP, (IntPtr)vk, (IntPtr)unchecked((int)0xC0000001), StepTimeoutMs);
        }

        private void SendChar(IntPtr h, char c)
        {
            if (!SendTimeout(h, WM_CHAR, (IntPtr)(int)c, (IntPtr)1, StepTimeoutMs))
                throw Fail("type", "the grid did not answer a typed character" + PopupSuffix());
        }

        private static string GetText(IntPtr h)
        {
            SendMessageTimeout(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, StepTimeoutMs, out IntPtr len);
            var sb = new StringBuilder((int)len + 2);
            SendMessageTimeoutSb(h, WM_GETTEXT, (IntPtr)((int)len + 1), sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
            return sb.ToString();
        }

        private static string ClassOf(IntPtr h)
        {
            if (h == IntPtr.Zero) return "";
            var sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static IntPtr FindChildByClass(IntPtr parent, string cls)
        {
            IntPtr found = IntPtr.Zero;
            EnumChildWindows(parent, (h, l) =>
            {
                if (ClassOf(h) == cls) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumProc f, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr p, EnumProc f, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "GetDlgItem")]
        private static extern IntPtr GetDlgItem(IntPtr h, int id);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr h, int cmd);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr h, int m, IntPtr w, IntPtr l, int flags, int timeout, out IntPtr result);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeoutSb(IntPtr h, int m, IntPtr w, StringBuilder l, int flags, int timeout, out IntPtr result);
    }
}
#endif
