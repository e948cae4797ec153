/*
 * Loads the two tree controls' configuration files and checks what they set up. Each control must
 * take its screen position from its own file, and the default filter must decide which occurrences
 * show. Once Host.Run has loaded the view, the test checks where the configuration tree sits under
 * a tab labelled Configuration, its top nodes, the grouping of SW modules, how deep it is expanded
 * and the menu for a selected occurrence. It also checks the library tree's top nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using torneTec.EIF.GUI.Base;
using torneTec.EIF.GUI.Definitions;
using Xunit;

namespace torneTec.EIF.GUI.TreeViewControl.Tests
{
    /// <summary>
    /// Configuring the control and loading its view.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void ControlConfigurationGivesPositionAndItsDefaultFilterHidesFlaggedOccurrences()
        {
            // Each control reads only its own file, so two controls are built to compare the
            // positions the two files give.
            TreeViewControl configuration = new TreeViewControl(null);
            configuration.ImportConfig(new List<Location> { new Location("Config/ConfigurationControl.xml") });
            TreeViewControl library = new TreeViewControl(null);
            library.ImportConfig(new List<Location> { new Location("Config/LibraryControl.xml") });
            Assert.Equal("left", configuration.GetPosition());
            Assert.Equal("right", library.GetPosition());

            Host.Run(host =>
                {
                    TreeNode task = Host.Node(host.Configuration, "EngineControl", "EngineApp", "ThrottleTask");
                    // THROTTLE_CMD carries the flag of the filter on by default, IGN_DWELL that of the one off
                    Assert.Equal(new[] { "THROTTLE_POS", "THROTTLE_RATE", "THROTTLE_DEBUG" }, Host.Texts(task));
                    Assert.NotNull(Host.Node(host.Configuration, "EngineControl", "EngineApp", "IgnitionTask", "IGN_DWELL"));
                    Assert.Equal(1u, host.Access.HiddenFlags);
                });
        }

        [Fact]
        public void LoadBuildsTheTreeExpandedToTheLevelWithTheCommandsRegistered()
        {
            Host.Run(host =>
                {
                    Assert.IsType<CustomTabCtrl>(host.Configuration.Parent.Parent.Parent);
                    Assert.Equal("Configuration", ((CustomTabCtrl)host.Configuration.Parent.Parent.Parent).LabelControlName.Text);
                    Assert.Equal(new[] { "EngineControl", "BodyControl" }, host.Configuration.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    TreeNode application = Host.Node(host.Configuration, "EngineControl", "EngineApp");
                    Assert.Equal(new[] { "SW Modules", "ThrottleTask", "ThrottleInit", "IgnitionTask" }, Host.Texts(application));
                    Assert.Equal(new[] { "ThrottleCtrl", "IgnitionCtrl", "DiagService", "WatchdogService" }, Host.Texts(application.Nodes[0]));
                    // Expansion reaches two levels. EngineControl (level 0) and EngineApp (level
                    // 1) are open, while ThrottleTask (level 2) under them stays closed.
                    Assert.True(application.Parent.IsExpanded && application.IsExpanded);
                    Assert.False(application.Nodes[1].IsExpanded);

                    // The first visible occurrence under ThrottleTask is selected so that the menu
                    // is built for it. The menu must hold exactly the three items asserted below,
                    // in that order.
                    Host.Select(host.Configuration, application.Nodes[1].Nodes[0]);
                    ContextMenuStrip menu = host.Configuration.CreateContextMenu();
                    Assert.Equal(new[] { "Delete", "Insert service calls", "Insert calls of all services" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));

                    Assert.Equal(new[] { "Drivers", "Controllers" }, host.Library.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    Assert.Equal(new[] { "CanBusDriver", "LinDriver" }, Host.Texts(host.Library.Nodes[0]));
                });
        }
    }
}
