// Stand-in for the torneTec tree control (torneTec.Common.TreeView), which cannot be had:
// a WinForms tree whose nodes come from the visible relation, with groups named by a group key
// builder, a multi-selection (Ctrl+click), key and mouse view controllers, a context menu and
// drag and drop interpreted from the view files, and refilling after each write transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

using TorneTec.Hbc.Data;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.BasicDataStructures.Containers;
using torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.Foundation.GUIDataStructures.CopyPasteHelper;
using torneTec.Common.Foundation.GUIDataStructures.Misc;
using torneTec.Common.Foundation.GUIDataStructures.ViewController;
using torneTec.Common.Foundation.GUIInterfaces;

namespace torneTec.Common.TreeView
{
    /// <summary>
    /// A tree of a view. The view files (View elements) hold: TopNodes (Relation from the model's
    /// root), Group (Key, Text), DragSource (Effects) and the ContextMenu, DragOver and DragDrop
    /// sections, interpreted by the interpreter.
    /// </summary>
    public class TreeView<T> : System.Windows.Forms.TreeView, ISelectionProvider<T> where T : class
    {
        private readonly Access access;
        private readonly SimpleInterpreter interpreter;
        private readonly List<XmlElement> views;
        private readonly Func<object, string> groupKeyBuilder;
        private readonly int expandedLevel;
        private readonly IRelationAccessor relVisible;
        private readonly IDataAccessor<string> datName;
        private readonly IDataAccessor<string> datEntityTypeName;
        private readonly IDataAccessor<bool> datIsDeleted;
        private readonly Dictionary<T, List<TreeNode>> nodesOfValue = new Dictionary<T, List<TreeNode>>();
        private readonly Dictionary<string, string> groupTexts = new Dictionary<string, string>();
        private VoidFunctor<object, ViewControllerEventArgs> dragOverFunctor;
        private VoidFunctor<object, ViewControllerEventArgs> dragDropFunctor;
        private Point mouseDownLocation;
        private bool dragPossible;

        public TreeView(Access access, SimpleInterpreter interpreter, List<XmlElement> views, Func<object, string> groupKeyBuilder, int expandedLevel)
        {
            this.access = access;
            this.interpreter = interpreter;
            this.views = views;
            this.groupKeyBuilder = groupKeyBuilder;
            this.expandedLevel = expandedLevel;
            this.relVisible = access.DataAspect.GetRelationAccessor("torneTec_EIF_GUIHandler_Objects_Visible");
            this.datName = access.DataAspect.GetDataAccessor<string>("Name");
            this.datEntityTypeName = access.DataAspect.GetDataAccessor<string>("EntityTypeName");
            this.datIsDeleted = access.DataAspect.GetDataAccessor<bool>("IsDeleted");
            foreach (XmlElement group in this.Sections("Group"))
            {
                if (!this.groupTexts.ContainsKey(group.GetAttribute("Key")))
                {
                    this.groupTexts.Add(group.GetAttribute("Key"), group.GetAttribute("Text"));
                }
            }

            this.HideSelection = false;
            this.AllowDrop = true;
            this.SelectionChangeSet = new SelectionSet<T>();
            this.SelectionChangeSet.Changed += (sender, e) => this.ShowSelection();
            this.ViewControllerMouse = new SimpleViewControllerMouse
                                       {
                                           MouseDownFunctor = this.SelectOnMouseDown,
                                           MouseUpFunctor = this.OpenContextMenu,
                                           MouseMoveFunctor = this.StartDrag
                                       };
            AdditionalControlData.GetAdditionalDataAsProperty(this)["Reset"] = new Functor<object, object>(argument =>
                {
                    this.Reset();
                    return null;
                });
            access.TransactionAspect.Changed += this.DataChanged;
        }

        public SimpleViewControllerKey ViewControllerKey { get; set; }

        public SimpleViewControllerMouse ViewControllerMouse { get; set; }

        public SelectionSet<T> SelectionChangeSet { get; private set; }

        public IEnumerable<T> SelectionReadSet
        {
            get { return this.SelectionChangeSet.ToList(); }
        }

        #region Nodes and values
        public IForest<N> CompleteTreeNodesForest<N>()
        {
            return new NodeForest<N>(this.Nodes);
        }

        public T RepresentedValue<N>(N node)
        {
            TreeNode treeNode = (object)node as TreeNode;
            return treeNode == null ? null : treeNode.Tag as T;
        }

        public IEnumerable<T> RepresentedValue(IEnumerable<object> nodes)
        {
            return nodes.Select(node => this.RepresentedValue(node)).ToList();
        }

        public IEnumerable<N> RepresentingTreeNodes<N>(T value)
        {
            List<TreeNode> nodes;
            return value != null && this.nodesOfValue.TryGetValue(value, out nodes) ? nodes.Cast<N>().ToList() : new List<N>();
        }

        public N ParentTreeNode<N>(N node)
        {
            return (N)(object)((TreeNode)(object)node).Parent;
        }

        public void MakeNodeVisible<N>(N node)
        {
            ((TreeNode)(object)node).EnsureVisible();
        }

        public void SetFocusedNode<N>(N node)
        {
            this.SelectedNode = (TreeNode)(object)node;
            this.Focus();
        }

        /// <summary>The path of each node of a selected value: its value, its parent's, ... up to the top.</summary>
        public List<IEnumerable<T>> SelectedPaths()
        {
            List<IEnumerable<T>> paths = new List<IEnumerable<T>>();
            foreach (T value in this.SelectionReadSet)
            {
                foreach (TreeNode node in this.RepresentingTreeNodes<TreeNode>(value))
                {
                    paths.Add(PathOf(node));
                }
            }
            return paths;
        }

        /// <summary>The context menu that the view files' ContextMenu sections give for the selection.</summary>
        public ContextMenuStrip CreateContextMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            this.interpreter["Sender"] = this;
            this.interpreter["Menu"] = menu;
            foreach (XmlElement command in this.Sections("ContextMenu").SelectMany(s => s.ChildNodes.OfType<XmlElement>()))
            {
                this.interpreter.Interpret(command);
            }
            return menu;
        }

        private static List<T> PathOf(TreeNode node)
        {
            List<T> path = new List<T>();
            for (TreeNode n = node; n != null; n = n.Parent)
            {
                path.Add(n.Tag as T);
            }
            return path;
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in AllNodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }

        /// <summary>What identifies a node across refills: its value, or for a group its parent's value and text.</summary>
        private static object Identity(TreeNode node)
        {
            if (node.Tag is ModelObject)
            {
                return node.Tag;
            }
            return Tuple.Create(node.Parent == null ? null : node.Parent.Tag, node.Text);
        }

        private List<XmlElement> Sections(string name)
        {
            return this.views.SelectMany(v => v.ChildNodes.OfType<XmlElement>()).Where(e => e.Name == name).ToList();
        }

        /// <summary>Interprets the view files' sections, fills the tree and expands it to the expanded level.</summary>
        private void Reset()
        {
            this.dragOverFunctor = this.InterpretSection("DragOver");
            this.dragDropFunctor = this.InterpretSection("DragDrop");
            this.Fill(null);
            this.SelectionChangeSet.Clear();
        }

        private VoidFunctor<object, ViewControllerEventArgs> InterpretSection(string name)
        {
            return this.Sections(name).SelectMany(s => s.ChildNodes.OfType<XmlElement>())
                .Select(e => this.interpreter.Interpret(e)).OfType<VoidFunctor<object, ViewControllerEventArgs>>().FirstOrDefault();
        }

        private void DataChanged(object sender, EventArgs e)
        {
            HashSet<object> expanded = new HashSet<object>(AllNodes(this.Nodes).Where(n => n.IsExpanded).Select(Identity));
            List<T> selected = this.SelectionReadSet.ToList();
            this.Fill(expanded);
            this.SelectionChangeSet.BeginTransaction(false);
            this.SelectionChangeSet.Clear();
            foreach (T value in selected.Where(this.nodesOfValue.ContainsKey))
            {
                this.SelectionChangeSet.Add(value);
            }
            this.SelectionChangeSet.EndTransaction();
        }

        /// <summary>Builds the nodes; expands those that were expanded, or without them, to the expanded level.</summary>
        private void Fill(HashSet<object> expanded)
        {
            this.BeginUpdate();
            this.Nodes.Clear();
            this.nodesOfValue.Clear();
            foreach (XmlElement top in this.Sections("TopNodes"))
            {
                IRelationAccessor relation = this.access.DataAspect.GetRelationAccessor(top.GetAttribute("Relation"));
                foreach (IObjectBase value in relation.Children(this.access.Root).Where(v => !this.datIsDeleted.GetValue(v)))
                {
                    this.Nodes.Add(this.CreateNode(value));
                }
            }
            this.Expand(this.Nodes, 0, expanded);
            this.EndUpdate();
        }

        private TreeNode CreateNode(IObjectBase value)
        {
            TreeNode node = new TreeNode(this.datName.GetValue(value) ?? value.ToString());
            this.Register(node, value);
            this.AddChildren(node.Nodes, this.relVisible.Children(value).ToList());
            return node;
        }

        private void Register(TreeNode node, object value)
        {
            node.Tag = value;
            T key = value as T;
            if (key == null)
            {
                return;
            }
            List<TreeNode> nodes;
            if (!this.nodesOfValue.TryGetValue(key, out nodes))
            {
                nodes = new List<TreeNode>();
                this.nodesOfValue.Add(key, nodes);
            }
            nodes.Add(node);
        }

        /// <summary>Each run of children of one entity type becomes a group node where the view files
        /// give its group key a text; otherwise the children stand in the tree themselves.</summary>
        private void AddChildren(TreeNodeCollection nodes, List<IObjectBase> children)
        {
            int i = 0;
            while (i < children.Count)
            {
                string type = this.datEntityTypeName.GetValue(children[i]);
                List<IObjectBase> run = children.Skip(i).TakeWhile(c => this.datEntityTypeName.GetValue(c) == type).ToList();
                i += run.Count;

                Group<object> group = new Group<object>(run);
                string key = this.groupKeyBuilder == null ? null : this.groupKeyBuilder(group);
                string text;
                TreeNodeCollection target = nodes;
                if (key != null && this.groupTexts.TryGetValue(key, out text))
                {
                    TreeNode groupNode = new TreeNode(text);
                    this.Register(groupNode, group);
                    nodes.Add(groupNode);
                    target = groupNode.Nodes;
                }
                foreach (IObjectBase child in run)
                {
                    target.Add(this.CreateNode(child));
                }
            }
        }

        private void Expand(TreeNodeCollection nodes, int level, HashSet<object> expanded)
        {
            foreach (TreeNode node in nodes)
            {
                if (expanded == null ? level < this.expandedLevel : expanded.Contains(Identity(node)))
                {
                    node.Expand();
                }
                this.Expand(node.Nodes, level + 1, expanded);
            }
        }

        private void ShowSelection()
        {
            foreach (TreeNode node in AllNodes(this.Nodes))
            {
                bool selected = this.SelectionChangeSet.Contains(node.Tag as T);
                node.BackColor = selected ? SystemColors.Highlight : Color.Empty;
                node.ForeColor = selected ? SystemColors.HighlightText : Color.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.access.TransactionAspect.Changed -= this.DataChanged;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Keys and mouse
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (this.ViewControllerKey != null)
            {
                this.ViewControllerKey.KeyDown(this, new ViewControllerEventArgs(e));
            }
            if (!e.Handled)
            {
                base.OnKeyDown(e);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (this.ViewControllerKey != null)
            {
                this.ViewControllerKey.KeyPress(this, new ViewControllerEventArgs(e));
            }
            if (!e.Handled)
            {
                base.OnKeyPress(e);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (this.ViewControllerKey != null)
            {
                this.ViewControllerKey.KeyUp(this, new ViewControllerEventArgs(e));
            }
            base.OnKeyUp(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (this.ViewControllerMouse != null)
            {
                this.ViewControllerMouse.MouseDown(this, new ViewControllerEventArgs(e));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (this.ViewControllerMouse != null)
            {
                this.ViewControllerMouse.MouseUp(this, new ViewControllerEventArgs(e));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this.ViewControllerMouse != null)
            {
                this.ViewControllerMouse.MouseMove(this, new ViewControllerEventArgs(e));
            }
        }

        /// <summary>A selection by keys, or by a click on a value that is not selected, selects that value only.</summary>
        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);
            T value = e.Node == null ? null : e.Node.Tag as T;
            bool keep = (ModifierKeys & Keys.Control) != 0 || (MouseButtons != MouseButtons.None && this.SelectionChangeSet.Contains(value));
            if (!keep)
            {
                this.SelectOnly(value);
            }
        }

        private void SelectOnly(T value)
        {
            this.SelectionChangeSet.BeginTransaction(false);
            this.SelectionChangeSet.Clear();
            this.SelectionChangeSet.Add(value);
            this.SelectionChangeSet.EndTransaction();
        }

        private void SelectOnMouseDown(object sender, ViewControllerEventArgs eA)
        {
            MouseEventArgs e = (MouseEventArgs)eA.OriginalEventArgs;
            TreeNode node = this.GetNodeAt(e.Location);
            this.mouseDownLocation = e.Location;
            this.dragPossible = false;
            if (node == null)
            {
                return;
            }
            T value = node.Tag as T;
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) != 0)
            {
                if (this.SelectionChangeSet.Contains(value))
                {
                    this.SelectionChangeSet.Remove(value);
                }
                else
                {
                    this.SelectionChangeSet.Add(value);
                }
                return;
            }
            if (!this.SelectionChangeSet.Contains(value))
            {
                this.SelectOnly(value);
                this.SelectedNode = node;
            }
            this.dragPossible = e.Button == MouseButtons.Left;
        }

        private void OpenContextMenu(object sender, ViewControllerEventArgs eA)
        {
            MouseEventArgs e = (MouseEventArgs)eA.OriginalEventArgs;
            if (e.Button == MouseButtons.Right)
            {
                ContextMenuStrip menu = this.CreateContextMenu();
                if (menu.Items.Count > 0)
                {
                    menu.Show(this, e.Location);
                }
            }
            else if (this.dragPossible)
            {
                // a click without a drag on one of several selected values selects it only
                TreeNode node = this.GetNodeAt(e.Location);
                this.dragPossible = false;
                if (node != null)
                {
                    this.SelectOnly(node.Tag as T);
                }
            }
        }

        /// <summary>Starts a drag of the selected values with the view files' DragSource effects.</summary>
        private void StartDrag(object sender, ViewControllerEventArgs eA)
        {
            MouseEventArgs e = (MouseEventArgs)eA.OriginalEventArgs;
            Size dragSize = SystemInformation.DragSize;
            if (!this.dragPossible || e.Button != MouseButtons.Left
                || (Math.Abs(e.X - this.mouseDownLocation.X) < dragSize.Width && Math.Abs(e.Y - this.mouseDownLocation.Y) < dragSize.Height))
            {
                return;
            }
            this.dragPossible = false;
            DragDropEffects effects = this.Sections("DragSource")
                .Select(s => (DragDropEffects)Enum.Parse(typeof(DragDropEffects), s.GetAttribute("Effects"))).FirstOrDefault();
            if (effects != DragDropEffects.None)
            {
                this.DoDragDrop(new DataObject(CopyPasteHelper.DefaultdSPACEFormatName, new Set<T>(this.SelectionReadSet)), effects);
            }
        }
        #endregion

        #region Drag and drop
        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            this.DragOverNode(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            this.DragOverNode(e);
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            this.SetDropPosition(e);
            if (this.dragDropFunctor != null)
            {
                this.dragDropFunctor(this, new ViewControllerEventArgs(e));
            }
        }

        private void DragOverNode(DragEventArgs e)
        {
            this.SetDropPosition(e);
            e.Effect = DragDropEffects.None;
            if (this.dragOverFunctor != null)
            {
                this.dragOverFunctor(this, new ViewControllerEventArgs(e));
            }
        }

        /// <summary>Keeps the drop position in the additional data: the value under the pointer; before it
        /// (top quarter), after it (bottom quarter) or onto it; the values of its parents; its follower.</summary>
        private void SetDropPosition(DragEventArgs e)
        {
            IDictionary<string, object> data = AdditionalControlData.GetAdditionalDataAsProperty(this);
            foreach (string key in new[] { "DropOnValue", "DropOnVertical", "ParentsOfValue", "FollowerValue" })
            {
                data.Remove(key);
            }
            Point point = this.PointToClient(new Point(e.X, e.Y));
            TreeNode node = this.GetNodeAt(point);
            if (node == null)
            {
                return;
            }
            int offset = point.Y - node.Bounds.Top;
            int quarter = node.Bounds.Height / 4;
            data["DropOnValue"] = node.Tag;
            data["DropOnVertical"] = offset < quarter ? Bool3.True : offset >= node.Bounds.Height - quarter ? Bool3.False : Bool3.Unknown;
            data["ParentsOfValue"] = PathOf(node);
            if (node.NextNode != null)
            {
                data["FollowerValue"] = node.NextNode.Tag;
            }
        }
        #endregion
    }

    /// <summary>
    /// The selection of a tree; listeners hear of a change when no transaction is open.
    /// </summary>
    public class SelectionSet<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> items = new List<T>();
        private int depth;
        private bool changed;

        public event EventHandler Changed;

        public void BeginTransaction(bool undoable)
        {
            this.depth++;
        }

        public void EndTransaction()
        {
            this.depth--;
            this.Notify();
        }

        public void Clear()
        {
            this.items.Clear();
            this.changed = true;
            this.Notify();
        }

        public void Add(T value)
        {
            if (value != null && !this.items.Contains(value))
            {
                this.items.Add(value);
            }
            this.changed = true;
            this.Notify();
        }

        public void Remove(T value)
        {
            this.items.Remove(value);
            this.changed = true;
            this.Notify();
        }

        public bool Contains(T value)
        {
            return value != null && this.items.Contains(value);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private void Notify()
        {
            if (this.depth == 0 && this.changed)
            {
                this.changed = false;
                if (this.Changed != null)
                {
                    this.Changed(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// The tree nodes of a tree as a forest.
    /// </summary>
    internal class NodeForest<N> : IForest<N>
    {
        private readonly List<N> topNodes;

        public NodeForest(TreeNodeCollection nodes)
        {
            this.topNodes = nodes.Cast<N>().ToList();
        }

        public IEnumerable<N> TopNodes
        {
            get { return this.topNodes; }
        }

        public IEnumerable<N> Children(N node)
        {
            TreeNode treeNode = (object)node as TreeNode;
            return treeNode == null ? new List<N>() : treeNode.Nodes.Cast<N>().ToList();
        }
    }
}
