// Stand-in for the torneTec EIF host's own interpreter commands that the view files use:
// a menu item made of a visibility and an apply functor, and the Move and Copy drop functors.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Helpers;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.Common.Foundation.BasicDataStructures.SimpleInterpreter;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.Foundation.GUIDataStructures.GUISimpleInterpreter;
using torneTec.Common.Foundation.GUIDataStructures.Menus;
using torneTec.Common.Foundation.GUIInterfaces;
using torneTec.Common.TreeView;

namespace torneTec.EIF
{
    internal class HostCommands : SimpleInterpreterGUICommandsBase<ISelectionProvider<IObjectBase>>
    {
        private readonly Access access;

        public HostCommands(string dynEnv, SimpleInterpreter sI, Access access)
            : base(dynEnv, sI)
        {
            this.access = access;
        }

        public void Register()
        {
            this.SimpleInterpreter.AddInterpreterFunctor("TreeViewMenuItem", this.InterpretTreeViewMenuItemCommand());
            this.SimpleInterpreter.AddInterpreterFunctor("CanDropMove", Constant("Can-drop functor of Move: onto an occurrence, not into a moved one",
                new Functor<IObjectBase, IObjectBase, IReadSet<IObjectBase>, bool>(this.CanMove)));
            this.SimpleInterpreter.AddInterpreterFunctor("DropMove", Constant("Drop functor of Move: moves occurrences under the parent before the follower",
                new VoidFunctor<IObjectBase, IObjectBase, IReadSet<IObjectBase>>(this.Move)));
            this.SimpleInterpreter.AddInterpreterFunctor("CanDropCopy", Constant("Can-drop functor of Copy: library SW modules onto an application",
                new Functor<IObjectBase, IObjectBase, IReadSet<IObjectBase>, bool>(this.CanCopy)));
            this.SimpleInterpreter.AddInterpreterFunctor("DropCopy", Constant("Drop functor of Copy: inserts library SW modules into the application",
                new VoidFunctor<IObjectBase, IObjectBase, IReadSet<IObjectBase>>(this.Copy)));
        }

        private static DocumentedCommand Constant(string text, object functor)
        {
            DocumentedCommand result = new DocumentedCommand(text);
            result.AddAttribute<string>("Effect", "The drag and drop effect that the functor serves");
            result.CommandFunctor = node => functor;
            return result;
        }

        /// <summary>
        /// A menu item on the selected paths: none where the visibility functor answers False, disabled
        /// where it answers Unknown, enabled (calling the apply functor) where it answers True.
        /// </summary>
        private DocumentedCommand InterpretTreeViewMenuItemCommand()
        {
            DocumentedCommand result = new DocumentedCommand("Menu item that works on the selected nodes with their paths");
            result.AddArgument<string>("Text", "Text of the menu item");
            result.AddRole<Functor<IEnumerable<IEnumerable<IObjectBase>>, Bool3>>("VisibilityFunctor", "Hidden on False, disabled on Unknown");
            result.AddRole<VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>>>("ApplyFunctor", "Called when the item is chosen");
            result.SetReturn<GeneralMenuItem>("Generated menu item");

            result.CommandFunctor = node =>
            {
                TreeView<IObjectBase> tv = (TreeView<IObjectBase>)this.GetSender(node);
                Functor<IEnumerable<IEnumerable<IObjectBase>>, Bool3> visibility = null;
                VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>> apply = null;
                foreach (XmlNode child in node.ChildNodes)
                {
                    object obj = this.SimpleInterpreter.Interpret(child);
                    string role = this.SimpleInterpreter.GetRoleAttribute(child);
                    if (role == "VisibilityFunctor")
                    {
                        visibility = obj as Functor<IEnumerable<IEnumerable<IObjectBase>>, Bool3>;
                    }
                    else if (role == "ApplyFunctor")
                    {
                        apply = obj as VoidFunctor<IEnumerable<IEnumerable<IObjectBase>>>;
                    }
                }

                List<IEnumerable<IObjectBase>> paths = tv.SelectedPaths();
                Bool3 visible = visibility == null ? Bool3.True : visibility(paths);
                if (visible == Bool3.False)
                {
                    return null;
                }
                GeneralMenuItem menuItem = new GeneralMenuItem(this.SimpleInterpreter.GetStringAttribute(node, "Text", ""),
                                                               "TreeView.TreeViewMenuItem", this.GetDynEnv(node));
                menuItem.Enabled = visible.IsTrue;
                if (apply != null)
                {
                    menuItem.Click += (sender, e) => apply(paths);
                }
                MenuHelper.AddMenuItem(this.GetMenu(node), menuItem);
                return menuItem;
            };
            return result;
        }

        private bool CanMove(IObjectBase parent, IObjectBase follower, IReadSet<IObjectBase> moved)
        {
            ModelObject target = parent as ModelObject;
            if (moved == null || target == null || target.EntityTypeName != Access.OccurrenceRelation || moved.Contains(follower))
            {
                return false;
            }
            for (ModelObject o = target; o != null; o = o.Owners(Access.OccurrenceRelation).FirstOrDefault())
            {
                if (moved.Contains(o))
                {
                    return false;
                }
            }
            return moved.All(m => m is ModelObject && ((ModelObject)m).EntityTypeName == Access.OccurrenceRelation);
        }

        private void Move(IObjectBase parent, IObjectBase follower, IReadSet<IObjectBase> moved)
        {
            if (!this.CanMove(parent, follower, moved))
            {
                return;
            }
            using (TransactionHelper.CreateWriteTransaction(this.access, "Move"))
            {
                foreach (ModelObject o in moved)
                {
                    foreach (ModelObject owner in o.Owners(Access.OccurrenceRelation).ToList())
                    {
                        this.access.Unlink(owner, Access.OccurrenceRelation, o);
                    }
                    this.access.Link((ModelObject)parent, Access.OccurrenceRelation, o, follower as ModelObject);
                }
            }
        }

        private bool CanCopy(IObjectBase parent, IObjectBase follower, IReadSet<IObjectBase> copied)
        {
            ModelObject target = parent as ModelObject;
            IRelationAccessor insert = this.access.DataAspect.GetRelationAccessor(LibraryObjectsInsertHandler.Name);
            return copied != null && target != null && target.EntityTypeName == "torneTec_EIF_Application"
                && copied.All(o => insert.CanAdd(o).Succeeded);
        }

        private void Copy(IObjectBase parent, IObjectBase follower, IReadSet<IObjectBase> copied)
        {
            if (!this.CanCopy(parent, follower, copied))
            {
                return;
            }
            IRelationAccessor insert = this.access.DataAspect.GetRelationAccessor(LibraryObjectsInsertHandler.Name);
            using (TransactionHelper.CreateWriteTransaction(this.access, "Copy"))
            {
                foreach (IObjectBase o in copied)
                {
                    insert.Add(o, parent, follower);
                }
            }
        }
    }
}
