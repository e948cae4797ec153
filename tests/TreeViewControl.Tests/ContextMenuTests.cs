/*
 * Exercises the context menus of the configuration and library trees that Host.Run sets up. Each
 * test selects nodes with Host.Select, builds a menu with CreateContextMenu and finds items by
 * their text path with Host.Item. It then checks whether an item is present or enabled, or what
 * clicking it does to the tree, looking nodes up again by their text path after a click.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using TorneTec.Hbc.Data;
using torneTec.Common.TreeView;
using Xunit;

namespace torneTec.EIF.GUI.TreeViewControl.Tests
{
    /// <summary>
    /// Delete, insert service calls and add library objects to the configuration,
    /// through the context menus that the view files build from the registered commands.
    /// </summary>
    public class ContextMenuTests
    {
        [Fact]
        public void DeleteAsksFirstThenRemovesTheSelectedOccurrencesWithAMessageForEach()
        {
            Host.Run(host =>
                {
                    TreeNode task = Host.Node(host.Configuration, "EngineControl", "EngineApp", "ThrottleTask");
                    // ThrottleTask shows THROTTLE_POS, THROTTLE_RATE and THROTTLE_DEBUG, so this
                    // selects the last two. Deleting them should leave only THROTTLE_POS.
                    Host.Select(host.Configuration, task.Nodes[1], task.Nodes[2]);
                    ToolStripMenuItem delete = Host.Item(host.Configuration.CreateContextMenu(), "Delete");
                    Assert.True(delete.Enabled);

                    // Console output is redirected to capture the delete messages. The finally
                    // block restores it even when an assertion fails, so later output does not
                    // land in this log.
                    TextWriter console = Console.Out;
                    StringWriter log = new StringWriter();
                    Console.SetOut(log);
                    try
                    {
                        // The answer is set before each click because the delete asks for
                        // confirmation during PerformClick. After "No", all three occurrences must
                        // remain.
                        Host.Answer("Confirm delete operation", "No");
                        delete.PerformClick();
                        Assert.Equal(3, Host.Node(host.Configuration, "EngineControl", "EngineApp", "ThrottleTask").Nodes.Count);
                        Host.Answer("Confirm delete operation", "Yes");
                        delete.PerformClick();
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    Assert.Equal(new[] { "THROTTLE_POS" }, Host.Texts(Host.Node(host.Configuration, "EngineControl", "EngineApp", "ThrottleTask")));
                    // There is one message per deleted occurrence, in selection order, and the
                    // refused first click adds none. RemoveEmptyEntries drops the empty piece
                    // after the trailing newline.
                    Assert.Equal(new[] { "Entity.Delete: Deleting entity 'THROTTLE_RATE' ...", "Entity.Delete: Deleting entity 'THROTTLE_DEBUG' ..." },
                                 log.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
                });
        }

        [Fact]
        public void DeleteItemIsHiddenWithoutAnEntityAndDisabledWhereTheHandlerRefuses()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    // With nothing selected, the menu has no Delete item. The same holds for the
                    // SW Modules group node below.
                    Host.Select(tree);
                    Assert.Null(Host.Item(tree.CreateContextMenu(), "Delete"));
                    Host.Select(tree, Host.Node(tree, "EngineControl", "EngineApp", "SW Modules"));
                    Assert.Null(Host.Item(tree.CreateContextMenu(), "Delete"));
                    // a top node has no parent to be deleted from
                    Host.Select(tree, Host.Node(tree, "EngineControl"));
                    // The Delete item is present for a top node, but disabled.
                    Assert.False(Host.Item(tree.CreateContextMenu(), "Delete").Enabled);
                });
        }

        [Fact]
        public void ServiceCallsAreInsertedAboveBelowAndAroundTheSelectedOccurrence()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    // The node is looked up anew at each use because the tree's nodes can be
                    // rebuilt after an insertion.
                    Func<TreeNode> init = () => Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit");
                    Host.Select(tree, init().Nodes[0]);
                    ContextMenuStrip menu = tree.CreateContextMenu();
                    Assert.Equal(new[] { "DiagService", "WatchdogService" },
                                 Host.Item(menu, "Insert service calls").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                    // "Above and below" puts one DiagService call directly before THROTTLE_POS and
                    // one directly after it.
                    Host.Item(menu, "Insert service calls", "DiagService", "Above and below").PerformClick();
                    Assert.Equal(new[] { "DiagService", "THROTTLE_POS", "DiagService" }, Host.Texts(init()));

                    // The selection stays on THROTTLE_POS. Above puts WatchdogService right before
                    // it, giving DiagService, WatchdogService, THROTTLE_POS, DiagService. Then all
                    // services Below puts WatchdogService and DiagService right after it, ahead of
                    // the earlier DiagService.
                    Host.Item(tree.CreateContextMenu(), "Insert service calls", "WatchdogService", "Above").PerformClick();
                    Host.Item(tree.CreateContextMenu(), "Insert calls of all services", "Below").PerformClick();
                    Assert.Equal(new[] { "DiagService", "WatchdogService", "THROTTLE_POS", "WatchdogService", "DiagService", "DiagService" },
                                 Host.Texts(init()));
                });
        }

        [Fact]
        public void ServiceMenusFollowTheApplicationsServiceModulesAndTheHandlersAnswer()
        {
            Host.Run(host =>
                {
                    TreeView<IObjectBase> tree = host.Configuration;
                    // BodyApp has one service SW module: no submenu per module, but the item for all
                    Host.Select(tree, Host.Node(tree, "BodyControl", "BodyApp", "LightTask", "LIGHT_STATE"));
                    ContextMenuStrip menu = tree.CreateContextMenu();
                    Assert.Null(Host.Item(menu, "Insert service calls"));
                    Assert.Equal(new[] { "Above", "Below", "Above and below" },
                                 Host.Item(menu, "Insert calls of all services").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                    // a service call refuses service calls of its own
                    Host.Select(tree, Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit", "THROTTLE_POS"));
                    // This inserts the service calls above THROTTLE_POS, so a DiagService call
                    // exists under ThrottleInit for the next selection.
                    Host.Item(tree.CreateContextMenu(), "Insert calls of all services", "Above").PerformClick();
                    Host.Select(tree, Host.Node(tree, "EngineControl", "EngineApp", "ThrottleInit", "DiagService"));
                    menu = tree.CreateContextMenu();
                    // With a service call selected, both service items still appear, but disabled.
                    Assert.False(Host.Item(menu, "Insert service calls", "DiagService").Enabled);
                    Assert.False(Host.Item(menu, "Insert calls of all services").Enabled);

                    // the handler does not support the group of SW modules
                    Host.Select(tree, Host.Node(tree, "EngineControl", "EngineApp", "SW Modules"));
                    menu = tree.CreateContextMenu();
                    Assert.Null(Host.Item(menu, "Insert service calls"));
                    Assert.Null(Host.Item(menu, "Insert calls of all services"));
                });
        }

        [Fact]
        public void LibrarySWModuleIsAddedToTheConfiguration()
        {
            Host.Run(host =>
                {
                    // CanBusDriver is expected to be appended after the existing modules in
                    // EngineApp's SW Modules group.
                    Host.Select(host.Library, Host.Node(host.Library, "Drivers", "CanBusDriver"));
                    ToolStripMenuItem add = Host.Item(host.Library.CreateContextMenu(), "Add to configuration");
                    Assert.True(add.Enabled);
                    add.PerformClick();
                    Assert.Equal(new[] { "ThrottleCtrl", "IgnitionCtrl", "DiagService", "WatchdogService", "CanBusDriver" },
                                 Host.Texts(Host.Node(host.Configuration, "EngineControl", "EngineApp", "SW Modules")));
                });
        }

        [Fact]
        public void AddItemIsDisabledForAModuleInTheConfigurationAndAbsentForALibrary()
        {
            Host.Run(host =>
                {
                    // ThrottleCtrl is already in the configuration, so a selection that includes
                    // it disables the item even alongside CanBusDriver.
                    Host.Select(host.Library, Host.Node(host.Library, "Drivers", "CanBusDriver"), Host.Node(host.Library, "Controllers", "ThrottleCtrl"));
                    Assert.False(Host.Item(host.Library.CreateContextMenu(), "Add to configuration").Enabled);
                    // Selecting a library itself (Drivers) gives no Add item at all.
                    Host.Select(host.Library, Host.Node(host.Library, "Drivers"));
                    Assert.Null(Host.Item(host.Library.CreateContextMenu(), "Add to configuration"));
                });
        }
    }
}
