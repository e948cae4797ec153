/*
 * Runs every test on one long-lived STA thread that owns a hidden control and runs a message loop.
 * Run queues the test on that thread with BeginInvoke, waits on the calling thread and rethrows
 * any exception the test raised. Each run builds a new main form on the sample model and disposes
 * it at the end. Within a test, Drag and Raise call the controls' protected event methods by
 * reflection, and Pump spins the message queue until a condition holds. WhenOpen polls from a
 * timer, so it can act on a dialog while a blocking ShowDialog holds the test. Test
 * parallelization is switched off for the assembly, so runs queue one after another on that
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

using TorneTec.Hbc.Data;
using torneTec.Common.Foundation.BasicDataStructures.Containers;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.Foundation.GUIDataStructures.CopyPasteHelper;
using torneTec.Common.TreeView;
using torneTec.EIF.Example;
using torneTec.EIF.GUI.Base;
using torneTec.EIF.GUI.Definitions.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.EIF.GUI.TreeViewControl.Tests
{
    /// <summary>
    /// The example's main window on the sample model, on one UI thread, with helpers that find nodes,
    /// pump messages, raise the events that the tree gets and answer the dialogs that a test opens.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Created once, when the type is first used. The control's window handle belongs to the UI
        /// thread, so BeginInvoke on it runs delegates on that thread's message loop.
        /// </summary>
        private static readonly Control Marshal = StartUiThread();

        private Host()
        {
            // The form is shown before the trees are searched, so their handles and node layout
            // exist. Single throws unless exactly one tree carries each name.
            this.MainForm = Program.CreateMainForm("SampleModel.xml");
            this.MainForm.Show();
            List<TreeView<IObjectBase>> trees = Descendants(this.MainForm).OfType<TreeView<IObjectBase>>().ToList();
            this.Configuration = trees.Single(t => t.Name == "Configuration");
            this.Library = trees.Single(t => t.Name == "Library");
            // The direct cast throws if the management access is of any other type.
            IFGUILibrary library = Object.GetInterface<IFGUILibrary>(Object.CreateObject<Object>("torneTec.EIF.GuiConfiguration"));
            this.Access = (Access)library.GetManagementAccess();
            // Lets the newly shown form finish its pending layout and paint messages before the
            // test starts.
            Application.DoEvents();
        }

        public Form MainForm { get; private set; }

        public TreeView<IObjectBase> Configuration { get; private set; }

        public TreeView<IObjectBase> Library { get; private set; }

        public Access Access { get; private set; }

        /// <summary>Runs the test on the UI thread with a new host, failing after a minute.</summary>
        public static void Run(Action<Host> test)
        {
            Exception error = null;
            // The delegate runs on the UI thread. The using block disposes the host even when the
            // test throws, and the exception is kept in a local for the waiting thread.
            IAsyncResult done = Marshal.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        using (Host host = new Host())
                        {
                            test(host);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                }));
            // The wait handle completes only after the delegate has returned, so error can be read
            // safely afterwards. If the wait times out, the test is failed while the delegate may
            // still be running.
            Assert.True(done.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(1)), "the test did not end within a minute");
            if (error != null)
            {
                // Rethrows on the test thread and keeps the original stack trace, so xUnit reports
                // the failure from inside the test body.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>Processes messages until the condition holds, failing after ten seconds.</summary>
        public static void Pump(Func<bool> condition)
        {
            // Must be called on the UI thread, since DoEvents only processes the calling thread's
            // queue. The final assertion checks the condition once more, so a condition that
            // became true on the last pass still succeeds.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition(), "the condition did not come true within ten seconds");
        }

        /// <summary>Once a form of the type is open and the step answers true for it, stops looking.</summary>
        public static void WhenOpen<TForm>(Func<TForm, bool> step) where TForm : Form
        {
            // A Windows Forms timer ticks on the UI thread even inside a modal loop. A step can
            // therefore be registered before ShowDialog blocks and still act on the dialog. Each
            // tick takes the last visible form of the type, and the timer is disposed only once a
            // step answers true.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
                {
                    TForm form = Application.OpenForms.OfType<TForm>().LastOrDefault(f => f.Visible);
                    if (form != null && step(form))
                    {
                        timer.Dispose();
                    }
                };
            timer.Start();
        }

        /// <summary>Once a message box with the caption is open, clicks its button.</summary>
        public static void Answer(string caption, string button)
        {
            // Matches any form whose title equals the caption, so it also finds a message box.
            WhenOpen<Form>(form => form.Text == caption && Click(form, button));
        }

        public static bool Click(Control container, string text)
        {
            // Strips the & mnemonic markers before comparing, so a button shown as "&OK" matches
            // "OK". First throws if no button matches.
            Button button = Descendants(container).OfType<Button>().First(b => b.Text.Replace("&", "") == text);
            button.PerformClick();
            // Returns true so a click can end a chain of conditions joined by && inside a WhenOpen
            // step.
            return true;
        }

        public static IEnumerable<Control> Descendants(Control control)
        {
            // Walks depth first in pre-order: each child is yielded before its own descendants.
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>Calls a protected event method of a control (OnDragOver, OnLeave ...), as WinForms does.</summary>
        public static void Raise(Control control, string method, EventArgs e)
        {
            // The method is looked up by name and by the runtime type of the event arguments.
            // Protected methods that a control inherits are found as well.
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        /// <summary>The node at the path of texts, or null.</summary>
        public static TreeNode Node(TreeView<IObjectBase> tree, params string[] path)
        {
            // Takes the first child with a matching text at each level and returns null at the
            // first level that has none. An empty path also returns null.
            TreeNodeCollection nodes = tree.Nodes;
            TreeNode node = null;
            foreach (string text in path)
            {
                node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
                if (node == null)
                {
                    return null;
                }
                nodes = node.Nodes;
            }
            return node;
        }

        public static string[] Texts(TreeNode node)
        {
            return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        public static void Select(TreeView<IObjectBase> tree, params TreeNode[] nodes)
        {
            // Clears the selection and adds each node's Tag, all inside one transaction. Every Tag
            // must be an IObjectBase, or the cast throws.
            tree.SelectionChangeSet.BeginTransaction(false);
            tree.SelectionChangeSet.Clear();
            foreach (TreeNode node in nodes)
            {
                tree.SelectionChangeSet.Add((IObjectBase)node.Tag);
            }
            tree.SelectionChangeSet.EndTransaction();
        }

        /// <summary>The item of a menu (and its submenus) at the path of texts, or null.</summary>
        public static ToolStripMenuItem Item(ToolStrip menu, params string[] path)
        {
            ToolStripItemCollection items = menu.Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                // Only menu items are matched, so separators and other strip items are skipped.
                // Each level descends through the item's drop-down items.
                item = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);
                if (item == null)
                {
                    return null;
                }
                items = item.DropDownItems;
            }
            return item;
        }

        /// <summary>Drags the values of the nodes over the target, before it (True), after it (False) or
        /// onto it (Unknown), and drops them where the tree shows an effect; answers that effect.</summary>
        public static DragDropEffects Drag(TreeView<IObjectBase> tree, TreeNode target, Bool3 where,
                                           DragDropEffects allowed, params TreeNode[] dragged)
        {
            // Brings the target into view and processes messages, so that Bounds reflects the
            // scrolled layout.
            target.EnsureVisible();
            Application.DoEvents();
            // For a node 16 pixels high: before gives y = 1, onto gives 8 and after gives 15. The
            // x offset of 2 keeps the point inside the node.
            int y = where.IsUnknown ? target.Bounds.Height / 2 : where.IsTrue ? 1 : target.Bounds.Height - 1;
            // Drag events carry screen coordinates, so the client point is converted to screen
            // coordinates.
            System.Drawing.Point point = tree.PointToScreen(new System.Drawing.Point(target.Bounds.Left + 2, target.Bounds.Top + y));
            DataObject data = new DataObject(CopyPasteHelper.DefaultdSPACEFormatName, new Set<IObjectBase>(dragged.Select(n => (IObjectBase)n.Tag)));
            // A key state of 0 means no mouse buttons or modifier keys. The effect starts as None,
            // so only the drag-over handler can allow a drop.
            DragEventArgs e = new DragEventArgs(data, 0, point.X, point.Y, allowed, DragDropEffects.None);
            Raise(tree, "OnDragOver", e);
            if (e.Effect != DragDropEffects.None)
            {
                Raise(tree, "OnDragDrop", e);
            }
            // Returns the effect as it stands after the drop, or the drag-over verdict when no
            // drop was made.
            return e.Effect;
        }

        public void Dispose()
        {
            this.MainForm.Dispose();
        }

        private static Control StartUiThread()
        {
            Control marshal = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
                {
                    // Reading Handle forces the window to be created on this thread, so
                    // BeginInvoke marshals here. The event is set only after that, so the static
                    // initializer never returns a control without a handle.
                    marshal = new Control();
                    marshal.CreateControl();
                    IntPtr handle = marshal.Handle;
                    ready.Set();
                    Application.Run();
                });
            // Windows Forms, the clipboard and drag and drop need a single-threaded apartment. As
            // a background thread, the loop does not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return marshal;
        }
    }
}
