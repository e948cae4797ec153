/*
 * Runs drag and drop on the configuration tree through Host.Drag, which calls the tree's drag-over
 * and drop handlers at a point before, on or after a target node and returns the effect the tree
 * chose. Each step looks nodes up again by their text path, because a move changes which node sits
 * at each index.
 */
using System.Windows.Forms;

using TorneTec.Hbc.Data;
using torneTec.Common.Foundation.FundamentalTypes;
using torneTec.Common.TreeView;
using Xunit;

namespace torneTec.EIF.GUI.TreeViewControl.Tests
{
    /// <summary>
    /// Drag and drop in the configuration view, and the drop positions that ExtractDropOnInfo
    /// and GetRealParentOfGroup work out.
    /// </summary>
    public class DragDropTests
    {
        [Fact]
        public void NestedOccurrenceMovesBeforeAfterAndOntoAnotherOccurrence()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    string[] task = { "EngineControl", "EngineApp", "ThrottleTask" };
                    // The second child is dropped on the top pixel row of the first, so it moves
                    // to the front. The assertion shows that this child was THROTTLE_RATE.
                    Assert.Equal(DragDropEffects.Move, Host.Drag(tree, Host.Node(tree, task).Nodes[0], Bool3.True, DragDropEffects.Move, Host.Node(tree, task).Nodes[1]));
                    Assert.Equal(new[] { "THROTTLE_RATE", "THROTTLE_POS", "THROTTLE_DEBUG" }, Host.Texts(Host.Node(tree, task)));

                    // THROTTLE_RATE, now the first child, is dropped on the bottom pixel row of
                    // the third child, THROTTLE_DEBUG, so it lands after it as the last child.
                    Assert.Equal(DragDropEffects.Move, Host.Drag(tree, Host.Node(tree, task).Nodes[2], Bool3.False, DragDropEffects.Move, Host.Node(tree, task).Nodes[0]));
                    Assert.Equal(new[] { "THROTTLE_POS", "THROTTLE_DEBUG", "THROTTLE_RATE" }, Host.Texts(Host.Node(tree, task)));

                    TreeNode rate = Host.Node(tree, task).Nodes[2];
                    // Dropping a node onto itself gets no effect, so Drag never calls the drop
                    // handler.
                    Assert.Equal(DragDropEffects.None, Host.Drag(tree, rate, Bool3.Unknown, DragDropEffects.Move, rate));
                    // The target is the THROTTLE_POS occurrence under ThrottleInit. Dropping
                    // THROTTLE_RATE on its middle takes RATE out of ThrottleTask and makes it that
                    // occurrence's only child.
                    Assert.Equal(DragDropEffects.Move, Host.Drag(tree, Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit", "THROTTLE_POS"),
                                                                 Bool3.Unknown, DragDropEffects.Move, rate));
                    Assert.Equal(new[] { "THROTTLE_POS", "THROTTLE_DEBUG" }, Host.Texts(Host.Node(tree, task)));
                    Assert.Equal(new[] { "THROTTLE_RATE" }, Host.Texts(Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit", "THROTTLE_POS")));
                });
        }

        [Fact]
        public void LibraryModuleDropsIntoTheApplicationOfTheGroupOrBeforeAModuleInItButNotOntoAModule()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    string[] group = { "EngineControl", "EngineApp", "SW Modules" };
                    // The dragged nodes come from the library tree, but the events go to the
                    // configuration tree. Dropping on the middle of the group appends CanBusDriver
                    // as the group's last child.
                    Assert.Equal(DragDropEffects.Copy, Host.Drag(tree, Host.Node(tree, group), Bool3.Unknown, DragDropEffects.Copy,
                                                                 Host.Node(host.Library, "Drivers", "CanBusDriver")));
                    // Dropping on the top row of the group's second child inserts LinDriver before
                    // that child, at index 1.
                    Assert.Equal(DragDropEffects.Copy, Host.Drag(tree, Host.Node(tree, group).Nodes[1], Bool3.True, DragDropEffects.Copy,
                                                                 Host.Node(host.Library, "Drivers", "LinDriver")));
                    Assert.Equal(new[] { "ThrottleCtrl", "LinDriver", "IgnitionCtrl", "DiagService", "WatchdogService", "CanBusDriver" },
                                 Host.Texts(Host.Node(tree, group)));

                    TreeNode cruise = Host.Node(host.Library, "Controllers", "CruiseCtrl");
                    // A library module is refused, with no effect, when it is dropped onto a
                    // module in the group or before the group node itself.
                    Assert.Equal(DragDropEffects.None, Host.Drag(tree, Host.Node(tree, group).Nodes[0], Bool3.Unknown, DragDropEffects.Copy, cruise));
                    Assert.Equal(DragDropEffects.None, Host.Drag(tree, Host.Node(tree, group), Bool3.True, DragDropEffects.Copy, cruise));
                });
        }
    }
}
