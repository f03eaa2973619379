using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZallaNix.MCP.Tools
{
    // Drives Revit's "Edit Titleblock Label" dialog (the same dialog that opens when you pick "Label..." for a title
    // block parameter).  There is no API for labels or their preview, so this is all synthesized input:
    //
    //   - the lists, buttons and checkbox are ordinary Win32 controls, driven with SendMessageTimeout (always with a
    //     timeout, so a message box Revit raises cannot hang the caller);
    //   - the label grid is Revit's own grid control, which accepts typed characters and commits a cell when the
    //     current cell moves away.  Every grid command is verified by reading the events Revit writes to the
    //     journal file.
    //
    // A dialog is "stable" when its controls match these ids/classes; anything else fails the tool so it leaves the
    // title block alone.  Message boxes are closed with posted messages, which do not wait for them.
    internal sealed class EditLabelDialog
    {
        // control ids and classes of the Edit Titleblock Label dialog
        public const int IdOk = 1, IdCancel = 2;
        public const int IdList = 2003;       // ListBox: the parameters that may be added
        public const int IdGrid = 2030;       // GXWND hosting the GXEDIT label editor
        public const int IdAdd = 2037, IdRemove = 2034;
        public const int IdMoveUp = 2005, IdMoveDown = 2006;
        public const int IdWrap = 2035;       // "Wrap between parameters only"
        public const int IdCategory = 2044;   // ComboBox filtering the parameter list by category
        public const int IdAddNew = 2019;     // "Add...": opens Parameter Properties

        // the label grid's column names, as the journal reports them
        public const string ColRowNumber = "Row Number";
        public const string ColName = "Parameter Name";
        public const string ColPrefix = "Prefix";
        public const string ColSample = "Sample Value";
        public const string ColSuffix = "Suffix";
        public const string ColBreak = "Line Break";
        public const string ColSpaces = "Spaces";
        public int Row { get; private set; }            // 1-based row of the grid's current cell; 0 if unknown
        public string RowParameter { get; private set; } = "";  // the name in that row
        public string Column { get; private set; } = "";        // the grid's current column (tracked from the journal)
        public readonly nint Dialog;
        private readonly nint _grid;
        private readonly nint _list;
        private readonly JournalTail _journal;
        /// <summary>
        /// Windows of this process that were open before the tool ran. NewPopupWindows never treats
        /// them as new.
        /// </summary>
        private readonly HashSet<nint> _windowsBefore;
        public readonly List<string> ColumnsSeen = new List<string>();
        public readonly List<string> Trace = new List<string>();   // each grid command the tool ran, with what it verified

        // Parameter Properties / Shared Parameters controls (see AddSharedParameter)
        public const int IdPropsSelect = 2586;  // "Select...": opens the Shared Parameters dialog
        public const int IdPropsName = 2041;    // ComboBox with the chosen parameter's name
        public const int IdSharedGroup = 2462;  // the groups combo of the Shared Parameters dialog
        public const int IdSharedList = 2461;   // the parameter list of one group

        private const int WM_CLOSE = 0x0010, WM_GETTEXT = 0x000D, WM_GETTEXTLENGTH = 0x000E;
        private const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102;
        private const int WM_COMMAND = 0x0111;
        private const int BM_GETCHECK = 0x00F0, BM_CLICK = 0x00F5;
        private const int EM_SETSEL = 0x00B1;
        private const int LB_SETSEL = 0x0185, LB_SETCURSEL = 0x0186, LB_GETSEL = 0x0187, LB_GETCURSEL = 0x0188;
        private const int LB_GETTEXT = 0x0189, LB_GETTEXTLEN = 0x018A, LB_GETCOUNT = 0x018B, LB_GETSELCOUNT = 0x0190, LB_GETITEMDATA = 0x0199;
        private const int LBN_SELCHANGE = 1;
        private const int CB_GETCOUNT = 0x0146, CB_GETCURSEL = 0x0147, CB_GETLBTEXT = 0x0148, CB_GETLBTEXTLEN = 0x0149, CB_SETCURSEL = 0x014E;
        private const int CBN_SELCHANGE = 1;
        private const int GW_OWNER = 4;
        private const int SMTO_ABORTIFHUNG = 0x0002;
        private const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;
        /// <summary>
        /// Also the longest a grid command is waited for, though the wait ends early once the
        /// expected event appears.
        /// </summary>
        private const int JournalWaitMs = 600;     // how long a grid command is given to reach the journal
        private const int StepTimeoutMs = 5000;    // the timeout of every sent message

        private EditLabelDialog(nint dialog, JournalTail journal, HashSet<nint> windowsBefore)
        {
            Dialog = dialog;
            _grid = GetDlgItem(dialog, IdGrid);
            _list = GetDlgItem(dialog, IdList);
            _journal = journal;
            _windowsBefore = windowsBefore;
        }

        // ---- discovery ---------------------------------------------------------------------------------------

        public static HashSet<nint> SnapshotWindows()
        {
            // Taken before the dialog opens, so every window opened later counts as new.
            var set = new HashSet<nint>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) => { GetWindowThreadProcessId(h, out uint p); if (p == pid) set.Add(h); return true; }, nint.Zero);
            return set;
        }

        // The Edit Titleblock Label dialog, or 0 if it is not open.  It looks like any other Revit "#32770" dialog,
        // so it is recognized by its own controls.
        public static nint FindDialog()
        {
            // The first match stops the enumeration, because returning false ends EnumWindows.
            nint found = nint.Zero;
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                GetWindowThreadProcessId(h, out uint p);
                if (p != pid || !IsWindowVisible(h) || ClassOf(h) != "#32770") return true;
                if (ClassOf(GetDlgItem(h, IdGrid)) != "GXWND" || ClassOf(GetDlgItem(h, IdList)) != "ListBox" ||
                    GetDlgItem(h, IdAdd) == nint.Zero) return true;
                found = h;
                return false;
            }, nint.Zero);
            return found;
        }

        // Waits for the dialog to open, then opens the journal cursor.
        // `other` names any other window Revit opens instead of the dialog, so the caller can fail at once.
        public static EditLabelDialog WaitForOpen(string journalPath, HashSet<nint> windowsBefore, int timeoutMs,
                                                  Func<string> other, out string otherWindow)
        {
            // The journal cursor is created only once the dialog is found, so nothing written
            // before that is taken for a grid event.
            otherWindow = null;
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                nint d = FindDialog();
                if (d != nint.Zero)
                {
                    var journal = new JournalTail(journalPath);
                    return new EditLabelDialog(d, journal, windowsBefore);
                }
                // nothing after a second and a half: if Revit opened a different window instead, this is not our dialog
                if (clock.ElapsedMilliseconds > 1500)
                {
                    // other may be null; the wait then simply runs to timeoutMs.
                    otherWindow = other?.Invoke();
                    if (otherWindow != null) return null;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public bool IsOpen => IsWindow(Dialog) && IsWindowVisible(Dialog);

        // Every control the tool uses is there and is what it should be, or a reason it is not.
        public string CheckControls()
        {
            // The category combo and Add... are not part of this check; the steps that use them
            // look them up themselves.
            var need = new[] { (IdList, "ListBox"), (IdGrid, "GXWND"), (IdAdd, "Button"), (IdRemove, "Button"),
                               (IdMoveUp, "Button"), (IdMoveDown, "Button"), (IdWrap, "Button"), (IdOk, "Button"), (IdCancel, "Button") };
            var bad = need.Where(x => ClassOf(GetDlgItem(Dialog, x.Item1)) != x.Item2)
                          .Select(x => x.Item1 + " (expected " + x.Item2 + ", found '" + ClassOf(GetDlgItem(Dialog, x.Item1)) + "')").ToList();
            return bad.Count == 0 ? null : "the Edit Label dialog's controls are not the ones this tool knows: " + string.Join(", ", bad);
        }

        // ---- the parameter list ------------------------------------------------------------------------------

        public sealed class Available { public int Index; public string Name; public long Id; }

        public List<Available> AvailableParameters()
        {
            var result = new List<Available>();
            // Index is the position at the moment of reading. AddParameter re-reads the list
            // before using it.
            int n = (int)Send(_list, LB_GETCOUNT);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(_list, LB_GETTEXTLEN, i);
                // The length excludes the terminator, hence the extra room.
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(_list, LB_GETTEXT, i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                long data = Send(_list, LB_GETITEMDATA, i);
                result.Add(new Available { Index = i, Name = sb.ToString(), Id = (int)data });
            }
            return result;
        }

        // The category filter's entries and which one is current.
        // It is what lets a listed parameter that is not offered under the current filter be reached.
        public List<string> CategoryFilters(out int selected)
        {
            nint cb = GetDlgItem(Dialog, IdCategory);
            selected = (int)Send(cb, CB_GETCURSEL);
            var result = new List<string>();
            int n = (int)Send(cb, CB_GETCOUNT);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(cb, CB_GETLBTEXTLEN, i);
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(cb, CB_GETLBTEXT, i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                result.Add(sb.ToString());
            }
            return result;
        }

        public void SelectCategoryFilter(int index)
        {
            nint cb = GetDlgItem(Dialog, IdCategory);
            Send(cb, CB_SETCURSEL, index);
            // Setting a combo's selection by message sends no CBN_SELCHANGE to its parent, so the
            // notification is sent by hand: notification code in the high word, control id in the
            // low word, control handle as lParam.
            Send(Dialog, WM_COMMAND, (CBN_SELCHANGE << 16) | IdCategory, cb);   // the combo's handler re-fills the list
            _journal.Read();       // drain the writes the re-fill caused, so they cannot be mistaken for a later command's
        }

        // Selects one parameter from the list and presses "Add -->", then verifies that the dialog added exactly it
        // and where.
        public void AddParameter(Available item, int expectedRowCount)
        {
            // the index came from an earlier check; the list is re-checked here, so a change underneath cannot be
            // mistaken for the parameter that was asked for
            var current = AvailableParameters().Where(a => a.Id == item.Id).ToList();
            if (current.Count != 1)
                throw Fail("select", $"'{item.Name}' ({item.Id}) is {(current.Count == 0 ? "no longer" : "more than once")} in the parameter list");
            item = current[0];
            // A wParam of 0 with an index of -1 clears the selection of every item in the
            // multi-select list.
            Send(_list, LB_SETSEL, nint.Zero, -1);                 // deselect everything
            Send(_list, LB_SETSEL, 1, item.Index);                 // select this one
            // As with the combo, LB_SETSEL sends no notification of its own.
            Send(Dialog, WM_COMMAND, (LBN_SELCHANGE << 16) | IdList, _list);   // the list's own handler enables "Add -->"
            int sel = (int)Send(_list, LB_GETSELCOUNT);
            // Passes only when exactly one item is selected, it is this index, and its item data
            // is still this parameter's id.
            if (sel != 1 || (int)Send(_list, LB_GETSEL, item.Index) <= 0 || (int)Send(_list, LB_GETITEMDATA, item.Index) != item.Id)
                throw Fail("select", $"could not select '{item.Name}' in the parameter list ({sel} selected)");
            Trace.Add($"list: selected '{item.Name}' ({item.Id})");
            PressButton(IdAdd, "Add -->");

            // the new row is expected at `expectedRowCount`; its name is read from the grid
            Row = 0; Column = "";
            if (!GoRow(expectedRowCount) || !SameName(RowParameter, item.Name))
                throw Fail("add", $"after Add --> for '{item.Name}', row {expectedRowCount} holds '{RowParameter}'");
        }

        // Presses "Add..." to open Parameter Properties, "Select..." there to open the Shared Parameters dialog,
        // picks an already-defined shared parameter in it, and presses OK there and then in Parameter Properties.
        public void AddSharedParameter(string group, string name)
        {
            // Each handle is zeroed once its dialog has closed normally, so finally only cancels
            // the ones still open.
            nint props = nint.Zero, shared = nint.Zero;
            try
            {
                props = OpenOwned(Dialog, IdAddNew, "Add...",
                    h => GetDlgItem(h, IdPropsSelect) != nint.Zero && GetDlgItem(h, IdPropsName) != nint.Zero);
                shared = OpenOwned(props, IdPropsSelect, "Select...",
                    h => ClassOf(GetDlgItem(h, IdSharedList)) == "ListBox" && ClassOf(GetDlgItem(h, IdSharedGroup)) == "ComboBox");

                nint groups = GetDlgItem(shared, IdSharedGroup);
                var gitems = ComboItems(groups);
                // A null group matches only an empty entry in the combo.
                int gi = gitems.IndexOf(group ?? "");
                if (gi < 0) throw Fail("add parameter", $"the Shared Parameters dialog has no group '{group}' (it lists: {string.Join(", ", gitems)})");
                if ((int)Send(groups, CB_GETCURSEL) != gi)
                {
                    Send(groups, CB_SETCURSEL, gi);
                    Send(shared, WM_COMMAND, (CBN_SELCHANGE << 16) | IdSharedGroup, groups);   // the dialog fills the list on it
                }

                nint list = GetDlgItem(shared, IdSharedList);
                var items = ListItems(list);
                int idx = items.IndexOf(name);
                if (idx < 0) throw Fail("add parameter", $"group '{group}' of the Shared Parameters dialog has no '{name}' (it lists: {string.Join(", ", items)})");
                Send(list, LB_SETCURSEL, idx);
                Send(shared, WM_COMMAND, (LBN_SELCHANGE << 16) | IdSharedList, list);
                if ((int)Send(list, LB_GETCURSEL) != idx)
                    throw Fail("add parameter", $"could not select '{name}' in the Shared Parameters dialog");
                CloseOwned(shared, IdOk, "Shared Parameters OK");
                shared = nint.Zero;

                // Parameter Properties now names what was picked; OK there creates the connection
                string picked = GetText(GetDlgItem(props, IdPropsName));
                if (picked != name) throw Fail("add parameter", $"Parameter Properties shows '{picked}', not '{name}'");
                CloseOwned(props, IdOk, "Parameter Properties OK");
                props = nint.Zero;
                Trace.Add($"added shared parameter '{name}' (group '{group}')");
            }
            finally
            {
                // shared goes before props, because props owns it. Windows owned by each are
                // closed first, then Cancel is posted, and each close is given up to 3 s.
                foreach (nint dlg in new[] { shared, props })
                {
                    if (dlg == nint.Zero || !IsWindow(dlg)) continue;
                    foreach (nint about in OwnedWindows(dlg)) PostMessage(about, WM_CLOSE, nint.Zero, nint.Zero);
                    PostMessage(GetDlgItem(dlg, IdCancel), BM_CLICK, nint.Zero, nint.Zero);
                    var until = Stopwatch.StartNew();
                    while (IsWindow(dlg) && until.ElapsedMilliseconds < 3000) Thread.Sleep(30);
                }
            }
        }

        // Clicks the dialog's button and returns the window it opens, which must be `isExpected`'s shape within
        // 8 seconds; any other owned window still there after a second fails the step.
        private nint OpenOwned(nint owner, int buttonId, string what, Func<nint, bool> isExpected)
        {
            nint b = GetDlgItem(owner, buttonId);
            if (b == nint.Zero || !IsWindowEnabled(b)) throw Fail("add parameter", $"{what} is missing or disabled");
            // Posted, not sent: a sent click on a button that opens a modal dialog would not
            // return until that dialog closed.
            PostMessage(b, BM_CLICK, nint.Zero, nint.Zero);
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 8000)
            {
                foreach (nint w in OwnedWindows(owner))
                {
                    if (isExpected(w)) return w;
                    // For the first second, other owned windows are tolerated while the expected
                    // one appears. After that, any other window fails the step.
                    if (clock.ElapsedMilliseconds > 1000) throw Fail("add parameter", $"{what} opened {Describe(w)}");
                }
                Thread.Sleep(30);
            }
            throw Fail("add parameter", $"{what} did not open its dialog");
        }

        // Closes a dialog by its button and fails if another window opens or the dialog stays.
        private void CloseOwned(nint dlg, int buttonId, string what)
        {
            // Posted for the same reason as in OpenOwned. Windows it opens are allowed 300 ms
            // before failing the step.
            PostMessage(GetDlgItem(dlg, buttonId), BM_CLICK, nint.Zero, nint.Zero);
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 8000)
            {
                if (!IsWindow(dlg)) return;
                foreach (nint w in OwnedWindows(dlg))
                    if (clock.ElapsedMilliseconds > 300) throw Fail("add parameter", $"{what}: Revit showed {Describe(w)}");
                Thread.Sleep(30);
            }
            throw Fail("add parameter", $"{what} did not close its dialog");
        }

        // The visible windows of this process that are owned by `owner` -- how Revit's own dialogs hang off their parent.
        private static List<nint> OwnedWindows(nint owner)
        {
            var result = new List<nint>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) => { GetWindowThreadProcessId(h, out uint p); if (p == pid && IsWindowVisible(h) && GetWindow(h, GW_OWNER) == owner) result.Add(h); return true; }, nint.Zero);
            return result;
        }

        private static List<string> ComboItems(nint cb)
        {
            var result = new List<string>();
            int n = (int)Send(cb, CB_GETCOUNT);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(cb, CB_GETLBTEXTLEN, i);
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(cb, CB_GETLBTEXT, i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                result.Add(sb.ToString());
            }
            return result;
        }

        private static List<string> ListItems(nint lb)
        {
            var result = new List<string>();
            int n = (int)Send(lb, LB_GETCOUNT);
            for (int i = 0; i < n; i++)
            {
                int len = (int)Send(lb, LB_GETTEXTLEN, i);
                var sb = new StringBuilder(Math.Max(len, 0) + 2);
                SendMessageTimeoutSb(lb, LB_GETTEXT, i, sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
                result.Add(sb.ToString());
            }
            return result;
        }

        // ---- the grid ----------------------------------------------------------------------------------------

        // One arrow key, and whether the current cell moved.  The key is delivered with SendMessageTimeout so it has
        // been handled before the journal is read.
        private bool Key(int vk)
        {
            // True only when a MoveCurrentCell event changed the row or column. The wait ends as
            // soon as such an event appears.
            SendKey(_grid, vk);
            return ApplyJournal(out _, evs => evs.Any(e => e.Kind == "MoveCurrentCell"), JournalWaitMs);
        }

        // Applies journal events to the tracked position.  Returns true when the position changed.
        // `events` collects every event seen, in order.
        private bool ApplyJournal(out List<JournalEvent> events, Func<List<JournalEvent>, bool> until, int waitMs)
        {
            // The journal is read at least once even when waitMs is 0.
            events = new List<JournalEvent>();
            bool moved = false;
            var clock = Stopwatch.StartNew();
            while (true)
            {
                var batch = _journal.Read();
                foreach (var e in batch)
                {
                    if (e.Kind == "MoveCurrentCell" && e.Args.Count >= 2)
                    {
                        ParseRow(e.Args[0], out int r, out string name);
                        // An event that reports the same cell again does not count as a move.
                        if (r != Row || e.Args[1] != Column) moved = true;
                        Row = r; RowParameter = name; Column = e.Args[1];
                        if (!ColumnsSeen.Contains(Column)) ColumnsSeen.Add(Column);
                    }
                }
                events.AddRange(batch);
                if (until(events) || clock.ElapsedMilliseconds >= waitMs) break;
                Thread.Sleep(15);
            }
            return moved;
        }

        /// <summary>
        /// For example, "3 - Sheet Number" gives row 3 and name "Sheet Number". Without a leading
        /// number and " - ", row is 0 and name is the whole text.
        /// </summary>
        private static void ParseRow(string s, out int row, out string name)
        {
            int i = s.IndexOf(" - ", StringComparison.Ordinal);
            row = 0; name = s;
            if (i > 0 && int.TryParse(s.Substring(0, i), out int r)) { row = r; name = s.Substring(i + 3); }
        }

        // Moves the grid to row 1 of the current column: arrow keys until the journal reports a row, then keep
        // pressing up until the row is 1.  Returns false if no key made the grid report its position.
        public bool GoTop()
        {
            // The position is cleared so the first reported cell can be told apart from a stale
            // one.
            Row = 0; Column = "";
            // At an edge one arrow moves nothing, so each direction is tried until one makes the
            // grid report a row.
            foreach (int vk in new[] { VK_DOWN, VK_UP, VK_RIGHT, VK_LEFT })
                if (Key(vk) && Row > 0) break;
            if (Row == 0) return false;
            // At most 200 steps up; a key that moves nothing ends the walk.
            for (int i = 0; i < 200 && Row > 1; i++) if (!Key(VK_UP)) break;
            return Row == 1;
        }

        // Returns the number of the last row the down arrow reaches.
        public int CountRows()
        {
            // 0 when the grid never reports a position. Otherwise down is pressed until it stops
            // moving, within 200 steps.
            if (Row == 0 && !GoTop()) return 0;
            OffBreakColumn();
            for (int i = 0; i < 200; i++) if (!Key(VK_DOWN)) break;
            return Row;
        }

        public bool GoRow(int target)
        {
            if (Row == 0) { if (!GoTop()) return false; }
            // Row walking leaves the Line Break column first, via Prefix.
            if (target != Row) OffBreakColumn();
            // At most 400 steps, and a key that moves nothing ends the walk.
            for (int i = 0; i < 400 && Row != target; i++) if (!Key(Row < target ? VK_DOWN : VK_UP)) break;
            return Row == target;
        }

        // Rows are walked from another column than Line Break
        private void OffBreakColumn() { if (Column == ColBreak) GoColumn(ColPrefix); }

        public bool GoColumn(string name)
        {
            if (Column == name) return true;
            // An unknown column, including the empty one after a reset, gives -1.
            int from = Array.IndexOf(KnownColumnOrder, Column);
            int to = Array.IndexOf(KnownColumnOrder, name);
            // with both columns known, walk toward the target; otherwise walk right first, then left
            int[] keys = from >= 0 && to >= 0 ? new[] { to < from ? VK_LEFT : VK_RIGHT } : new[] { VK_RIGHT, VK_LEFT };
            foreach (int vk in keys)
                for (int i = 0; i < 12 && Column != name; i++)
                    if (!Key(vk)) break;
            return Column == name;
        }

        public void Go(int row, string column)
        {
            if (!GoRow(row)) throw Fail("navigate", $"could not reach row {row} (the current row is {Row})");
            if (!GoColumn(column)) throw Fail("navigate", $"could not reach column '{column}' in row {row}; the grid's columns seen are {string.Join(", ", ColumnsSeen)}");
        }

        private nint Editor() => FindChildByClass(_grid, "GXEDIT");

        public string CellText(int row, string column)
        {
            Go(row, column);
            nint ed = Editor();
            if (ed == nint.Zero) throw Fail("read", $"the grid has no text editor at row {row}, {column}");
            return GetText(ed);
        }

        // Types `text` into a cell (replacing its content) and commits it by leaving the cell, then checks Revit's
        // PartialEdit event names that cell and the text it committed.
        public void SetCellText(int row, string column, string text)
        {
            // Control characters are refused, because sent as WM_CHAR a '\b' or '\r' would act as
            // an editing key instead of text.
            if (text.Any(c => c < ' ')) throw Fail("write", $"{column} text for row {row} contains a control character");
            // A cell that already holds the text is left alone, so no edit or commit happens.
            if (CellText(row, column) == text) return;

            // a typed character starts an edit in the grid
            SendChar(_grid, 'x');
            nint ed = Editor();
            if (ed == nint.Zero || GetText(ed) != "x") throw Fail("write", $"typing into row {row}, {column} did not start an edit");
            // select the editor's content and delete it with Backspace
            Send(ed, EM_SETSEL, nint.Zero, -1);
            SendChar(ed, '\b');
            foreach (char c in text) SendChar(ed, c);
            if (GetText(ed) != text) throw Fail("write", $"row {row}, {column}: the editor holds '{GetText(ed)}' instead of '{text}'");

            // committing is moving away: right, left, down and up are tried in that order until one of them
            // commits this cell
            string committed = CommitEdit(row, column);
            if (committed != text) throw Fail("write", $"row {row}, {column}: Revit committed '{committed}' instead of '{text}'");
            Trace.Add($"row {row} {column} = '{text}'");
        }

        // Leaves the cell with each arrow key in turn until Revit reports that the cell committed its text (its
        // PartialEdit naming this row and column), and returns that text; null if no key committed it.
        private string CommitEdit(int row, string column)
        {
            // A key that cannot move the cell, such as right in the last column, commits nothing,
            // so the next key is tried.
            foreach (int key in new[] { VK_RIGHT, VK_LEFT, VK_DOWN, VK_UP })
            {
                SendKey(_grid, key);
                string committed = null;
                // The wait ends once a PartialEdit for this cell is followed by a cell move.
                ApplyJournal(out var evs, e => EditThenMove(e, row, column), JournalWaitMs);
                // When several PartialEdits name this cell, the last one wins.
                foreach (var e in evs)
                    if (e.Kind == "PartialEdit" && e.Args.Count >= 3 && e.Args[1] == column && RowNumber(e.Args[0]) == row)
                        committed = e.Args[2];
                if (committed != null) return committed;
            }
            return null;
        }

        private static bool EditThenMove(List<JournalEvent> evs, int row, string column)
        {
            int i = evs.FindIndex(ev => ev.Kind == "PartialEdit" && ev.Args.Count >= 3 && ev.Args[1] == column && RowNumber(ev.Args[0]) == row);
            return i >= 0 && evs.Skip(i + 1).Any(ev => ev.Kind == "MoveCurrentCell");
        }

        private static int RowNumber(string s) { ParseRow(s, out int row, out _); return row; }

        // The Line Break cell: toggles it with a space and returns the new value Revit reports.
        private bool ToggleBreak(int row)
        {
            Go(row, ColBreak);
            // A space toggles the Yes/No cell. The PartialEdit that follows carries its new value.
            SendChar(_grid, ' ');
            ApplyJournal(out var evs, e => EditThenMove(e, row, ColBreak), JournalWaitMs);
            foreach (var e in evs)
                if (e.Kind == "PartialEdit" && e.Args.Count >= 3 && e.Args[1] == ColBreak && RowNumber(e.Args[0]) == row)
                    return YesNo(e.Args[2], row);
            throw Fail("break", $"toggling Break on row {row} was not reported by Revit");
        }

        private bool YesNo(string v, int row)
        {
            if (string.Equals(v, "Yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "No", StringComparison.OrdinalIgnoreCase)) return false;
            throw Fail("break", $"Break on row {row} reported '{v}', not Yes / No");
        }

        // Whether the Line Break column can be reached from the row's Prefix cell.
        public bool HasBreak(int row) { Go(row, ColPrefix); return GoColumn(ColBreak); }

        // Whether a row's cell breaks after its text.  The cell is toggled twice: the second toggle restores it and
        // reports its original value.
        public bool GetBreak(int row)
        {
            // The first toggle reports the flipped value and the second restores it, so the cell
            // ends as it was.
            bool first = ToggleBreak(row);
            bool second = ToggleBreak(row);
            if (first == second) throw Fail("break", $"Break on row {row} did not toggle");
            return second;
        }

        public void SetBreak(int row, bool on)
        {
            // The first toggle reports the new value. When that is not the one wanted, a second
            // toggle restores the other value.
            bool was = ToggleBreak(row);
            if (was != on) was = ToggleBreak(row);
            if (was != on) throw Fail("break", $"Break on row {row} could not be set to {(on ? "on" : "off")}");
            Trace.Add($"row {row} break = {on}");
        }

        // ---- buttons -----------------------------------------------------------------------------------------

        public void RemoveRow(int row, int rowCountBefore)
        {
            // Going to the row's Prefix cell makes it the current row that Remove acts on.
            Go(row, ColPrefix);
            string name = RowParameter;
            PressButton(IdRemove, "<-- Remove");
            // Remove changes the rows, so the tracked position is dropped and found again.
            Row = 0; Column = "";
            int after = CountRows();
            if (after != rowCountBefore - 1) throw Fail("remove", $"removing row {row} ('{name}') left {after} rows, expected {rowCountBefore - 1}");
            Trace.Add($"removed row {row} '{name}'");
        }

        public void MoveRowUp(int row)
        {
            Go(row, ColPrefix);
            string name = RowParameter;
            PressButton(IdMoveUp, "Move Up");
            Row = 0; Column = "";
            // Row 1 cannot move up: GoRow(0) is never reached, so the step fails.
            if (!GoRow(row - 1) || !SameName(RowParameter, name))
                throw Fail("move", $"Move Up on row {row} ('{name}') did not put it on row {row - 1} (found '{RowParameter}')");
        }

        public bool Wrap
        {
            // Only 1, checked, counts as true; an indeterminate state reads as false.
            get => (int)Send(GetDlgItem(Dialog, IdWrap), BM_GETCHECK) == 1;
            set
            {
                if (Wrap == value) return;
                PressButton(IdWrap, "Wrap between parameters only");
                if (Wrap != value) throw Fail("wrap", "the Wrap between parameters only checkbox did not change");
            }
        }

        private void PressButton(int id, string what)
        {
            nint b = GetDlgItem(Dialog, id);
            if (b == nint.Zero) throw Fail("button", $"the dialog has no {what} button ({id})");
            if (!IsWindowEnabled(b)) throw Fail("button", what + " is disabled");
            // SendMessageTimeout returns zero when the click is not handled within the timeout,
            // which is usually because a message box opened from it.
            if (!SendTimeout(b, BM_CLICK, nint.Zero, nint.Zero, StepTimeoutMs))
                throw Fail("button", what + " did not return" + PopupSuffix());
            string popup = NewPopup();
            if (popup != null) throw Fail("button", what + " opened a message: " + popup);
            Trace.Add("pressed " + what);
        }

        // ---- closing -----------------------------------------------------------------------------------------

        public string PressOk(int timeoutMs)   // returns a message's text if one appears instead of the dialog closing
        {
            nint ok = GetDlgItem(Dialog, IdOk);
            // Posted, so a message that OK raises cannot block this thread. null means the dialog
            // closed.
            PostMessage(ok, BM_CLICK, nint.Zero, nint.Zero);
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                string popup = NewPopup();
                if (popup != null) return popup;
                if (!IsWindow(Dialog)) return null;
                Thread.Sleep(50);
            }
            return IsWindow(Dialog) ? "the dialog did not close after OK" : null;
        }

        // Dismisses whatever message is pending, then closes the dialog with its own Cancel.
        public bool Cancel(int timeoutMs = 5000)
        {
            DismissPopups();
            if (!IsWindow(Dialog)) return true;
            PostMessage(GetDlgItem(Dialog, IdCancel), BM_CLICK, nint.Zero, nint.Zero);
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                if (!IsWindow(Dialog)) return true;
                DismissPopups();
                Thread.Sleep(50);
            }
            // Sends the dialog the Cancel command directly, as if its Cancel button had been
            // pressed.
            PostMessage(Dialog, WM_COMMAND, IdCancel, nint.Zero);   // the dialog's close command itself
            Thread.Sleep(500);
            return !IsWindow(Dialog);
        }

        // ---- messages ----------------------------------------------------------------------------------------

        // A new window of this process that is not the dialog: a message box or a window owned by the dialog.
        public string NewPopup()
        {
            foreach (nint h in NewPopupWindows()) return Describe(h);
            return null;
        }

        // Closes new message windows with their Cancel button, or WM_CLOSE when they have none.  The messages are
        // posted, so nothing here waits inside a message box's own loop.  Returns the message texts; empty when
        // none appeared.
        public System.Collections.Generic.List<string> DismissPopups()
        {
            var texts = new System.Collections.Generic.List<string>();
            // Up to 5 rounds, since closing one message can bring up another.
            for (int i = 0; i < 5; i++)
            {
                var popups = NewPopupWindows();
                if (popups.Count == 0) break;
                foreach (nint h in popups)
                {
                    texts.Add(Describe(h));
                    nint cancel = GetDlgItem(h, IdCancel);
                    if (cancel != nint.Zero && IsWindowEnabled(cancel)) PostMessage(cancel, BM_CLICK, nint.Zero, nint.Zero);
                    else PostMessage(h, WM_CLOSE, nint.Zero, nint.Zero);
                }
                Thread.Sleep(300);
            }
            return texts;
        }

        // A description while a message box is open, "" otherwise -- appended to timeout messages, because a
        // SendMessageTimeout that runs out usually means one opened underneath it.
        private string PopupSuffix()
        {
            string popup = NewPopup();
            return popup == null ? "" : " (a message is open: " + popup + ")";
        }

        private List<nint> NewPopupWindows()
        {
            var result = new List<nint>();
            uint pid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows((h, l) =>
            {
                GetWindowThreadProcessId(h, out uint p);
                if (p != pid || h == Dialog || !IsWindowVisible(h) || _windowsBefore.Contains(h)) return true;
                // Only a new #32770 dialog, or a window owned by the dialog, counts as a popup.
                if (ClassOf(h) != "#32770" && GetWindow(h, GW_OWNER) != Dialog) return true;   // a dialog window or one owned by the dialog
                result.Add(h);
                return true;
            }, nint.Zero);
            return result;
        }

        private static string Describe(nint h)
        {
            var texts = new List<string>();
            EnumChildWindows(h, (c, l) =>
            {
                string cls = ClassOf(c);
                // At most 12 non-empty texts are collected.
                if ((cls == "Static" || cls == "Edit" || cls == "Button" || cls.StartsWith("DirectUI")) && IsWindowVisible(c))
                {
                    string t = GetText(c).Trim();
                    if (t.Length > 0 && texts.Count < 12) texts.Add(t);
                }
                return true;
            }, nint.Zero);
            string title = GetText(h);
            return "'" + title + "'" + (texts.Count > 0 ? ": " + string.Join(" | ", texts) : "");
        }

        // ---- plumbing ----------------------------------------------------------------------------------------

        public EditLabelException Fail(string step, string message) => new EditLabelException(step, message);

        /// <summary>
        /// Both sides are trimmed and compared ordinally; two nulls count as equal.
        /// </summary>
        private static bool SameName(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);

        private static nint Send(nint h, int msg, nint w = default, nint l = default)
        {
            SendMessageTimeout(h, msg, w, l, SMTO_ABORTIFHUNG, StepTimeoutMs, out nint r);
            return r;
        }

        /// <summary>
        /// True only when the window answered within ms.
        /// </summary>
        private static bool SendTimeout(nint h, int msg, nint w, nint l, int ms) =>
            SendMessageTimeout(h, msg, w, l, SMTO_ABORTIFHUNG, ms, out _) != nint.Zero;

        private void SendKey(nint h, int vk)
        {
            if (!SendTimeout(h, WM_KEYDOWN, vk, 1, StepTimeoutMs)) throw Fail("key", $"the grid did not answer key {vk}{PopupSuffix()}");
            SendTimeout(h, WM_KEYUP, vk, unchecked((int)0xC0000001), StepTimeoutMs);   // repeat 1, previous state and transition set
        }

        private void SendChar(nint h, char c)
        {
            if (!SendTimeout(h, WM_CHAR, c, 1, StepTimeoutMs)) throw Fail("type", $"the grid did not answer a typed character{PopupSuffix()}");
        }

        private static string GetText(nint h)
        {
            SendMessageTimeout(h, WM_GETTEXTLENGTH, nint.Zero, nint.Zero, SMTO_ABORTIFHUNG, StepTimeoutMs, out nint len);
            var sb = new StringBuilder((int)len + 2);
            // The WM_GETTEXT count includes the terminator, hence len + 1.
            SendMessageTimeoutSb(h, WM_GETTEXT, (nint)((int)len + 1), sb, SMTO_ABORTIFHUNG, StepTimeoutMs, out _);
            return sb.ToString();
        }

        private static string ClassOf(nint h)
        {
            if (h == nint.Zero) return "";
            var sb = new StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static nint FindChildByClass(nint parent, string cls)
        {
            nint found = nint.Zero;
            EnumChildWindows(parent, (h, l) => { if (ClassOf(h) == cls) { found = h; return false; } return true; }, nint.Zero);
            return found;
        }

        // ---- native ------------------------------------------------------------------------------------------

        private delegate bool EnumProc(nint h, nint l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, nint l);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint p, EnumProc f, nint l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint h);
        [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
        [DllImport("user32.dll")] private static extern nint GetDlgItem(nint h, int id);
        [DllImport("user32.dll")] private static extern nint GetWindow(nint h, int cmd);
        [DllImport("user32.dll")] private static extern bool PostMessage(nint h, int m, nint w, nint l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessageTimeout(nint h, int m, nint w, nint l, int flags, int timeout, out nint result);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
        private static extern nint SendMessageTimeoutSb(nint h, int m, nint w, StringBuilder l, int flags, int timeout, out nint result);

        // ---- vocabulary --------------------------------------------------------------------------------------

        // The grid's column order from left to right.  A column not in this order is searched for by walking
        // right, then left.
        private static readonly string[] KnownColumnOrder =
            { ColRowNumber, ColName, ColSpaces, ColPrefix, ColSample, ColSuffix, ColBreak };
    }
}
