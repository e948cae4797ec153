/*
 * Tests the tree's buffered search and the symbol search dialog. Key strokes go straight to the
 * tree's ViewControllerKey handler, and the title label of the enclosing tab shows the buffer and
 * the chosen symbol. A dialog is either opened by typing or built with Open and shown with
 * ShowDialog. Because ShowDialog blocks the UI thread, each test first registers a WhenOpen step,
 * which waits with Ready until the dialog has listed all symbols. The step then reads the rows,
 * chooses a symbol or cancels. The tests check the outcome only after the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using TorneTec.Hbc.Data;
using torneTec.Common.Foundation.GUIDataStructures.ViewController;
using torneTec.Common.TreeView;
using torneTec.EIF.GUI.Base;
using Xunit;

namespace torneTec.EIF.GUI.TreeViewControl.Tests
{
    /// <summary>
    /// The buffered search in the tree and the symbol search dialog, and the rules they rest on.
    /// </summary>
    public class SearchTests
    {
        [Fact]
        public void TypedKeysFillTheBufferAndTheChosenSymbolsOccurrencesAreWalked()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    // Depends on the tree sitting exactly three containers below the tab control.
                    // The cast throws if the nesting changes.
                    Label title = ((CustomTabCtrl)tree.Parent.Parent.Parent).LabelControlName;
                    TreeNode first = Host.Node(tree, "EngineControl", "EngineApp", "ThrottleTask", "THROTTLE_POS");
                    TreeNode second = Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit", "THROTTLE_POS");

                    // Erasing the only typed character, or pressing Escape after one, leaves the
                    // title with no buffer shown.
                    Type(tree, "x");
                    Press(tree, Keys.Back);
                    Assert.Equal("Configuration", title.Text);
                    Type(tree, "y");
                    Press(tree, Keys.Escape);
                    Assert.Equal("Configuration", title.Text);

                    string listed = null;
                    // If searchString is still null, the assignment makes the step answer false,
                    // and it runs again on the next tick. The dialog opens from within the typing
                    // itself, so the step must be registered before the keys are sent.
                    Host.WhenOpen<BufferSearchDlg>(dialog => Ready(dialog) && (listed = dialog.searchString) != null && Choose(dialog, "THROTTLE_POS"));
                    Type(tree, "thr");
                    // The typed lowercase text appears upper-cased in the title.
                    Assert.Equal("Configuration (THR)", title.Text);
                    Host.Pump(() => tree.SelectedNode == first);
                    Assert.Equal("THR", listed);
                    Assert.Equal("Configuration (THROTTLE_POS)", title.Text);
                    Assert.True(first.IsVisible);
                    // After the dialog closes, the first occurrence is both selected and scrolled
                    // into view, and it is the only object in the selection.
                    Assert.Equal(new[] { first.Tag }, tree.SelectionReadSet);

                    // F3 steps to the next occurrence and Shift+F3 to the previous one. Pressing
                    // F3 on the last of the two occurrences does not wrap around; the title
                    // reports that nothing more was found instead.
                    Press(tree, Keys.F3);
                    Host.Pump(() => tree.SelectedNode == second);
                    Press(tree, Keys.F3 | Keys.Shift);
                    Host.Pump(() => tree.SelectedNode == first);
                    Press(tree, Keys.F3);
                    Host.Pump(() => tree.SelectedNode == second);
                    Press(tree, Keys.F3);
                    Host.Pump(() => title.Text == "Configuration (THROTTLE_POS) <No more objects found>");

                    // Leaving the tree clears the search state shown in the title.
                    Host.Raise(tree, "OnLeave", EventArgs.Empty);
                    Assert.Equal("Configuration", title.Text);
                });
        }

        [Fact]
        public void DialogListsTheMatchingSymbolsWithTheirStatusAndClosesWithTheOccurrences()
        {
            Host.Run(host =>
                {
                    BufferSearchDlg dialog = Open(host, "THR");
                    List<string> rows = null;
                    Host.WhenOpen<BufferSearchDlg>(d => Ready(d) && (rows = Rows(d)) != null && Choose(d, "THROTTLE_POS"));
                    // Choosing a symbol closes the dialog with OK. The rows were captured just
                    // before that, while the dialog still listed all matches in name order.
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog(host.MainForm));
                    Assert.Equal(new[] { "THROTTLE_CMD: filtered", "THROTTLE_MAX: not referenced", "THROTTLE_POS: referenced", "THROTTLE_RATE: referenced" }, rows);
                    Assert.Equal("THROTTLE_POS", dialog.searchString);
                    // Each occurrence is shown by exactly one node, which Single checks. The
                    // parents give their order: the task first, then the init block.
                    Assert.Equal(new[] { "ThrottleTask", "ThrottleInit" }, dialog.occurrences.Select(o => host.Configuration.RepresentingTreeNodes<TreeNode>(o).Single().Parent.Text));
                });
        }

        [Fact]
        public void SearchTextIsAPrefixWithStarsAndTheSymbolsOfEachModuleAreListedByTheirStatus()
        {
            Host.Run(host =>
                {
                    // A leading star matches any start. Without it, "POS" below finds nothing,
                    // because the text is matched as a prefix of the name.
                    Assert.Equal(new[] { "THROTTLE_POS: referenced" }, List(host, "*POS"));
                    // IgnitionCtrl is no add-on code: its symbols are those of its original entity; IGN_DWELL's filter is off
                    Assert.Equal(new[] { "IGN_ANGLE: referenced", "IGN_DWELL: referenced", "IGN_LIMIT: not referenced" }, List(host, "IGN*"));
                    // THROTTLE_DEBUG carries flag 0x10
                    Assert.DoesNotContain("THROTTLE_DEBUG: referenced", List(host, "THROTTLE_D"));
                    // Lowercase text still finds an uppercase symbol, since case sensitivity is
                    // off by default in Open.
                    Assert.Equal(new[] { "LIGHT_STATE: referenced" }, List(host, "light"));
                    // With no match, the dialog lists a single placeholder row whose tooltip fits
                    // no status, so Rows gives it an empty status.
                    Assert.Equal(new[] { "No match found!: " }, List(host, "POS"));
                });
        }

        [Fact]
        public void HeaderClicksSortByNameOrStatusAndToggleTheDirection()
        {
            Host.Run(host =>
                {
                    List<List<string>> orders = new List<List<string>>();
                    Host.WhenOpen<BufferSearchDlg>(d =>
                        {
                            if (!Ready(d))
                            {
                                return false;
                            }
                            // Clicks the status column twice, then the name column twice, and
                            // records the name order after each click. The first status click
                            // sorts not referenced before referenced before filtered, and the
                            // second click reverses that order. The name column sorts ascending,
                            // then descending.
                            foreach (int column in new[] { 1, 1, 0, 0 })
                            {
                                Host.Raise(Grid(d), "OnColumnHeaderMouseClick",
                                           new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
                                orders.Add(Rows(d).Select(r => r.Split(':')[0]).ToList());
                            }
                            return Host.Click(d, "Cancel");
                        });
                    Open(host, "THR").ShowDialog(host.MainForm);
                    Assert.Equal(new[] { "THROTTLE_MAX", "THROTTLE_POS", "THROTTLE_RATE", "THROTTLE_CMD" }, orders[0]);
                    Assert.Equal(new[] { "THROTTLE_CMD", "THROTTLE_RATE", "THROTTLE_POS", "THROTTLE_MAX" }, orders[1]);
                    Assert.Equal(new[] { "THROTTLE_CMD", "THROTTLE_MAX", "THROTTLE_POS", "THROTTLE_RATE" }, orders[2]);
                    Assert.Equal(new[] { "THROTTLE_RATE", "THROTTLE_POS", "THROTTLE_MAX", "THROTTLE_CMD" }, orders[3]);
                });
        }

        [Fact]
        public void SymbolThatIsNotReferencedOrOnlyFilteredIsRefusedWithAMessage()
        {
            Host.Run(host =>
                {
                    int step = 0;
                    Host.WhenOpen<BufferSearchDlg>(d =>
                        {
                            // Choosing a refused symbol opens a "Search Manager" message box.
                            // While it is modal, this timer still ticks, so ticks are skipped
                            // until the box has closed; otherwise the step count would advance
                            // while the box is open.
                            if (!Ready(d) || Application.OpenForms.OfType<Form>().Any(f => f.Text == "Search Manager"))
                            {
                                return false;
                            }
                            step++;
                            if (step < 3)
                            {
                                // The answering step is registered before the click, because
                                // Choose blocks inside the message box until that step clicks OK.
                                // Choose always answers true, so the negation keeps this step
                                // running for the next symbol.
                                Host.Answer("Search Manager", "OK");
                                // The first pass tries the unreferenced THROTTLE_MAX and the
                                // second the filtered THROTTLE_CMD. Neither closes the dialog, so
                                // the third pass cancels it.
                                return !Choose(d, step == 1 ? "THROTTLE_MAX" : "THROTTLE_CMD");
                            }
                            return Host.Click(d, "Cancel");
                        });
                    BufferSearchDlg dialog = Open(host, "THR");
                    Assert.Equal(DialogResult.Cancel, dialog.ShowDialog(host.MainForm));
                    Assert.Equal(3, step);
                    // A cancelled dialog leaves no occurrences.
                    Assert.Null(dialog.occurrences);
                });
        }

        [Fact]
        public void PastedSearchTextKeepsItsCaseWhenCaseSensitiveAndItsOtherCharactersAreMatchedAsThemselves()
        {
            Host.Run(host =>
                {
                    bool pastedOnce = false;
                    string pasted = null;
                    List<string> rows = null;
                    Host.WhenOpen<BufferSearchDlg>(d =>
                        {
                            if (!Ready(d))
                            {
                                return false;
                            }
                            TextBox box = Host.Descendants(d).OfType<TextBox>().Single();
                            // The first ready tick does the pasting and answers false, so that a
                            // later tick can read the rows once the list has been redrawn.
                            if (!pastedOnce)
                            {
                                pastedOnce = true;
                                // The clipboard needs the STA thread that Host runs on. Ctrl+V on
                                // the grid goes through the dialog's own paste handling, and the
                                // case-sensitive dialog keeps the lowercase text.
                                Clipboard.SetText("thr");
                                Host.Raise(Grid(d), "OnKeyDown", new KeyEventArgs(Keys.V | Keys.Control));
                                pasted = box.Text;
                                // the text box's own context menu pastes without the dialog's cleaning
                                box.Text = "THR(";
                                Host.Raise(box, "OnKeyPress", new KeyPressEventArgs('O'));
                                return false;
                            }
                            rows = Rows(d);
                            // Keeps polling until the list has shrunk to the single no-match row,
                            // then cancels.
                            return rows.Count == 1 && Host.Click(d, "Cancel");
                        });
                    Open(host, "", true).ShowDialog(host.MainForm);
                    Assert.Equal("thr", pasted);
                    Assert.Equal(new[] { "No match found!: " }, rows);
                });
        }

        private static void Type(TreeView<IObjectBase> tree, string text)
        {
            foreach (char c in text)
            {
                // Each character is sent through the tree's key controller rather than as a window
                // message, so the tree need not have focus.
                tree.ViewControllerKey.KeyPress(tree, new ViewControllerEventArgs(new KeyPressEventArgs(c)));
            }
        }

        private static void Press(TreeView<IObjectBase> tree, Keys key)
        {
            // Modifiers are passed inside the key data, as with Keys.F3 | Keys.Shift.
            tree.ViewControllerKey.KeyDown(tree, new ViewControllerEventArgs(new KeyEventArgs(key)));
        }

        private static BufferSearchDlg Open(Host host, string buffer, bool caseSensitive = false)
        {
            // The dialog is only built here, not shown. Callers register their WhenOpen steps
            // first and then call ShowDialog.
            BufferSearchDlg dialog = new BufferSearchDlg(host.Access, buffer, caseSensitive);
            dialog.tv = host.Configuration;
            dialog.tf = host.Configuration.CompleteTreeNodesForest<object>();
            return dialog;
        }

        /// <summary>The rows that the dialog lists for the search text.</summary>
        private static List<string> List(Host host, string buffer)
        {
            List<string> rows = null;
            // The rows are captured on the first ready tick, and Cancel closes the dialog so that
            // ShowDialog returns them.
            Host.WhenOpen<BufferSearchDlg>(d => Ready(d) && (rows = Rows(d)) != null && Host.Click(d, "Cancel"));
            Open(host, buffer).ShowDialog(host.MainForm);
            return rows;
        }

        private static DataGridView Grid(BufferSearchDlg dialog)
        {
            return Host.Descendants(dialog).OfType<DataGridView>().Single();
        }

        /// <summary>Whether the dialog has listed all symbols with their status.</summary>
        private static bool Ready(BufferSearchDlg dialog)
        {
            // Single throws unless the dialog has exactly one button labelled Search.
            return Host.Descendants(dialog).OfType<Button>().Single(b => b.Text == "Search").Enabled;
        }

        /// <summary>Each row as "name: status", the status read from the status cell's tooltip.</summary>
        private static List<string> Rows(BufferSearchDlg dialog)
        {
            DataGridView grid = Grid(dialog);
            List<string> rows = new List<string>();
            for (int i = 0; i < grid.RowCount; i++)
            {
                object name = grid.Rows[i].Cells[0].Value;
                object image = grid.Rows[i].Cells[1].Value;
                string tip = grid.Rows[i].Cells[1].ToolTipText ?? "";
                // The checks run in order. A tooltip starting with "No reference" counts as not
                // referenced, even if it mentions filtering. A tooltip that starts with "Symbol"
                // but contains "filtered" counts as filtered.
                string status = tip.StartsWith("No reference") ? "not referenced" : tip.Contains("filtered") ? "filtered" : tip.StartsWith("Symbol") ? "referenced" : "";
                rows.Add(name + ": " + status);
            }
            return rows;
        }

        /// <summary>Selects the row of the symbol and clicks Search.</summary>
        private static bool Choose(BufferSearchDlg dialog, string symbol)
        {
            DataGridView grid = Grid(dialog);
            // Single throws unless exactly one row carries the name.
            int index = Enumerable.Range(0, grid.RowCount).Single(i => (string)grid.Rows[i].Cells[0].Value == symbol);
            // Clears any earlier selection, so that Search acts on this row alone.
            grid.ClearSelection();
            grid.Rows[index].Selected = true;
            return Host.Click(dialog, "Search");
        }
    }
}
